using System;
using System.Threading;

/// <summary>
/// Generates unique match IDs as a GUID or as a timestamp+counter.
/// </summary>
public static class MatchIdGenerator
{
    private static long _seq;

    /// <summary>
    /// Generates a new GUID string.
    /// </summary>
    /// <returns>A unique GUID string.</returns>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Generates a numeric ID: timestamp (yyyyMMddHHmmssfff) + counter (### hex).
    /// </summary>
    /// <returns>A unique numeric string ID.</returns>
    public static string NewNumericId()
    {
        var timestamp = DateTime.UtcNow;
        // The counter is masked to 12 bits, so it wraps after 4096: the 4097th call gives 001. IDs
        // stay distinct only for fewer than 4096 calls in the same millisecond.
        var counter = Interlocked.Increment(ref _seq) & 0xFFF;

        // The result is 17 timestamp digits plus 3 hex digits, so it can contain A–F.
        return $"{timestamp:yyyyMMddHHmmssfff}{counter:X3}";
    }
}
