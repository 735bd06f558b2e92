// Stand-in for UnityEngine's display and device facts (Camera, Screen, Resolution, QualitySettings, SystemInfo): the
// engine is not served here and this machine has no display. The screen starts as a 1920x1080 full-screen desktop and
// then reflects what SetResolution / fullScreen set; the camera maps world to screen points as a plain orthographic
// view; SystemInfo reads this machine (cores, battery under /sys) and reports no graphics memory (there is no GPU).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        static readonly Resolution desktop = new Resolution { width = 1920, height = 1080 };
        static readonly (int w, int h)[] modes =
            { (640, 480), (800, 600), (1024, 768), (1280, 720), (1280, 1024), (1366, 768), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) };

        public static int width { get; private set; } = desktop.width;
        public static int height { get; private set; } = desktop.height;
        public static bool fullScreen { get; set; } = true;

        /// <summary>The display's mode: the one set while full screen, else the desktop's.</summary>
        public static Resolution currentResolution => fullScreen ? new Resolution { width = width, height = height } : desktop;

        /// <summary>The modes the desktop display supports (those not larger than it), smallest first.</summary>
        public static Resolution[] resolutions =>
            modes.Where(m => m.w <= desktop.width && m.h <= desktop.height).Select(m => new Resolution { width = m.w, height = m.h }).ToArray();

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    /// <summary>Unity's six default quality levels; the level starts at Medium.</summary>
    public static class QualitySettings
    {
        static int level = 2;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public enum BatteryStatus { Unknown = 0, Charging = 1, Discharging = 2, NotCharging = 3, Full = 4 }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static int graphicsMemorySize => 0;

        static string Battery(string file)
        {
            const string root = "/sys/class/power_supply";
            if (!Directory.Exists(root)) return null;
            var bat = Directory.GetDirectories(root, "BAT*").FirstOrDefault();
            var path = bat == null ? null : Path.Combine(bat, file);
            return path != null && File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>0..1, or -1 where the machine has no battery.</summary>
        public static float batteryLevel => int.TryParse(Battery("capacity"), out var p) ? p / 100f : -1f;

        public static BatteryStatus batteryStatus => Battery("status") switch
        {
            "Charging" => BatteryStatus.Charging,
            "Discharging" => BatteryStatus.Discharging,
            "Not charging" => BatteryStatus.NotCharging,
            "Full" => BatteryStatus.Full,
            _ => BatteryStatus.Unknown,
        };
    }

    public sealed class Camera : Behaviour
    {
        const float OrthographicSize = 5f;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        float PixelsPerUnit => Screen.height / (2f * OrthographicSize);

        /// <summary>An orthographic view centred on the camera: world units to pixels from the bottom-left corner.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var d = (position - transform.position) * PixelsPerUnit;
            return new Vector3(d.x + Screen.width / 2f, d.y + Screen.height / 2f, position.z - transform.position.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var p = transform.position;
            return new Vector3(p.x + (position.x - Screen.width / 2f) / PixelsPerUnit, p.y + (position.y - Screen.height / 2f) / PixelsPerUnit, p.z + position.z);
        }
    }
}
