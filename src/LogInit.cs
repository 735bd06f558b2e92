/*
 * Builds log lines with local wall-clock time, a level tag and an optional prefix, then sends them
 * to Unity's console at the matching severity. Each public method checks its level against a fixed
 * minimum before building any string. A context object, when given, is passed on so the console
 * entry links to it.
 */
using System;
using Object = UnityEngine.Object;
using UnityEngine;

/// <summary>
/// Static logger with no Update overhead; all writes are on-demand (event-based).
/// This avoids per-frame cost when logs are idle.
/// </summary>
public static class LogInit
{
    /// <summary>
    /// Calls whose level compares below this value return before any text is formatted.
    /// </summary>
    private const LogLevel MinimumLevel = LogLevel.Info;

    public static void Info(string message, Object context = null)
    {
        if (!ShouldLog(LogLevel.Info))
        {
            return;
        }

        // Local time to the second, e.g. 14:05:09; no date is included.
        var ts = DateTime.Now.ToString("HH:mm:ss");
        var line = $"[{ts}][INFO]{FormatPrefix()}{message}";

        if (context != null)
        {
            Debug.Log(line, context);
        }
        else
        {
            Debug.Log(line);
        }
    }

    public static void Warn(string message, Object context = null)
    {
        if (!ShouldLog(LogLevel.Warn))
        {
            return;
        }

        var ts = DateTime.Now.ToString("HH:mm:ss");
        var line = $"[{ts}][WARN]{FormatPrefix()}{message}";

        if (context != null)
        {
            Debug.LogWarning(line, context);
        }
        else
        {
            Debug.LogWarning(line);
        }
    }

    public static void Error(string message, Object context = null)
    {
        if (!ShouldLog(LogLevel.Error))
        {
            return;
        }

        var ts = DateTime.Now.ToString("HH:mm:ss");
        var line = $"[{ts}][ERROR]{FormatPrefix()}{message}";

        if (context != null)
        {
            Debug.LogError(line, context);
        }
        else
        {
            Debug.LogError(line);
        }
    }

    private static bool ShouldLog(LogLevel level)
    {
        return level >= MinimumLevel;
    }

    private static string FormatPrefix()
    {
        // _prefix is a readonly empty string, so this yields a single space and lines read like
        // "[14:05:09][INFO] message".
        return string.IsNullOrEmpty(_prefix) ? " " : $"[{_prefix}] ";
    }

    private static readonly string _prefix = string.Empty;
}
