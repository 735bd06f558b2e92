// Stand-in for Unity's runtime services the game calls: Debug, Time, Application, PlayerPrefs (kept as JSON under
// persistentDataPath), Resources (JSON assets under Assets/Resources), ScriptableObject and the inspector attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        /// <summary>Every line logged, for the host's screen; the host may replace the writer.</summary>
        public static Action<LogType, string> sink = (type, text) =>
            Console.Out.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");

        static void Write(LogType type, object message) { lock (sink) sink(type, message?.ToString() ?? "Null"); }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here. In Unity it points at an object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// timeScale is stored but never applied: time and deltaTime advance by the host's step as
        /// given, so the scaled and unscaled values always match. In Unity, timeScale scales
        /// deltaTime and time.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => PlayerLoop.Realtime;
        public static float unscaledTime => time;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            frameCount++;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, Android = 11, IPhonePlayer = 8, WebGLPlayer = 17, LinuxServer = 43 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum SystemLanguage { English = 10, German = 15, Latvian = 21, Russian = 30, Spanish = 34, Ukrainian = 38, Unknown = 42 }

    public static partial class Application
    {
        // Set by the host (Unity's part): where the game's data lives, and how it was started.
        public static string dataPath { get; set; } = "Assets";
        public static string streamingAssetsPath { get; set; } = Path.Combine("Assets", "StreamingAssets");
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "game-data");
        public static bool isBatchMode { get; set; }
        public static string version { get; set; } = "1.0.0";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// This is fixed at false, while Unity returns true when running inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>The host's hook for Quit (stops its frame loop).</summary>
        public static event Action quitting;
        public static void Quit() { Debug.Log("[Application] Quit"); quitting?.Invoke(); }
        /// <summary>
        /// The URL is only logged, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"[Application] OpenURL {url}");
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (System.IO.File.Exists(File))
                    foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(File)).Properties())
                        values[p.Name] = p.Value.Type switch
                        {
                            Newtonsoft.Json.Linq.JTokenType.Integer => (object)(int)p.Value,
                            Newtonsoft.Json.Linq.JTokenType.Float => (float)p.Value,
                            _ => (string)p.Value,
                        };
                return values;
            }
        }

        /// <summary>Forgets what was read so that the next read comes from persistentDataPath again.</summary>
        public static void Reload() => values = null;

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

        public static void Save()
        {
            if (values == null) return; // nothing read or set since the last load
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Values));
        }
    }

    public static partial class Resources
    {
        /// <summary>Loads Assets/Resources/{path}.json (or a plain text asset) into a T, as Unity loads an asset.</summary>
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            // Only the Resources folder under dataPath is searched, while Unity finds assets in
            // every Resources folder of the project.
            var file = Path.Combine(Application.dataPath, "Resources", path);
            if (type == typeof(TextAsset))
            {
                foreach (var ext in new[] { ".json", ".txt", "" })
                    if (System.IO.File.Exists(file + ext)) return new TextAsset(System.IO.File.ReadAllText(file + ext)) { name = Path.GetFileName(path) };
                return null;
            }
            if (!System.IO.File.Exists(file + ".json")) return null;
            var obj = (Object)JsonUtility.FromJson(System.IO.File.ReadAllText(file + ".json"), type);
            obj.name = Path.GetFileName(path);
            return obj;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard: kept in memory (no desktop here); copies are logged.</summary>
        static string buffer = "";
        public static string systemCopyBuffer { get => buffer; set { buffer = value ?? ""; Debug.Log($"[Clipboard] {buffer}"); } }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }

        /// <summary>Runs every such method of the assembly whose load type is one of <paramref name="types"/>, as Unity does at start.</summary>
        public static void RunAll(Assembly assembly, params RuntimeInitializeLoadType[] types)
        {
            // Methods run in type and method order whatever their load type, so passing several
            // load types mixes their phases. Unity runs each phase in turn.
            foreach (var type in assembly.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && Array.IndexOf(types, a.loadType) >= 0) m.Invoke(null, null);
                }
        }
    }
}
