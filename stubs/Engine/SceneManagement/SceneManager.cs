// Stand-in for UnityEngine.SceneManagement: scenes are made by factories that the host (Unity's part) registers by
// name; each factory creates the scene's root objects with the game's real components. Loading a scene Single
// destroys the objects of the loaded scenes (not DontDestroyOnLoad's) and runs the factory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return GameObject.all.Where(g => !g.destroyed && g.transform.parent == null && g.sceneValue.data == d).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    internal sealed class SceneData
    {
        public string name;
        public bool loaded;
        public int buildIndex;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action<Scene>> factories = new Dictionary<string, Action<Scene>>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active;
        internal static Scene? loadingScene;
        internal static readonly Scene dontDestroyOnLoad = new Scene(new SceneData { name = "DontDestroyOnLoad", loaded = true, buildIndex = -1 });

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static void Reset()
        {
            loaded.Clear();
            active = null;
        }

        /// <summary>The host registers how each scene is made (its root objects and their components).</summary>
        public static void Register(string name, Action<Scene> factory) => factories[name] = factory;
        public static bool Has(string name) => factories.ContainsKey(name);

        public static int sceneCount => loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);
        public static Scene GetActiveScene()
        {
            if (active == null) { active = new SceneData { name = "", loaded = true }; loaded.Add(active); }
            return new Scene(active);
        }
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = GetActiveScene();
            active = scene.data;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        /// <summary>
        /// Loads at once, within the call; Unity's LoadScene finishes the load in the next frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => Load(name, mode);

        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            PlayerLoop.Post(() =>
            {
                // allowSceneActivation is read only once here: when it is false, the load still
                // runs one posted step later, whereas Unity holds the operation until the flag is
                // set true.
                if (!op.allowSceneActivation) { PlayerLoop.Post(() => { Load(name, mode); op.isDone = true; }); return; }
                Load(name, mode);
                op.isDone = true;
            });
            return op;
        }

        /// <summary>Loads a scene now: Single unloads every loaded scene first.</summary>
        public static Scene Load(string name, LoadSceneMode mode)
        {
            if (!factories.TryGetValue(name, out var factory))
                throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has no factory in the host.");
            if (mode == LoadSceneMode.Single)
                foreach (var s in loaded.ToArray()) Unload(s);
            // The build index is the scene's place in the load list, not its index in the build
            // settings as in Unity.
            var data = new SceneData { name = name, buildIndex = loaded.Count };
            loaded.Add(data);
            var scene = new Scene(data);
            var old = active;
            if (mode == LoadSceneMode.Single || active == null) active = data;
            loadingScene = scene;
            try { factory(scene); }
            finally { loadingScene = null; }
            data.loaded = true;
            Debug.Log($"[Scene] Loaded {name}");
            if (active == data && old != data) activeSceneChanged?.Invoke(new Scene(old), scene);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            PlayerLoop.Post(() => { if (scene.data != null) Unload(scene.data); op.isDone = true; });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string name) => UnloadSceneAsync(GetSceneByName(name));

        static void Unload(SceneData data)
        {
            if (!loaded.Contains(data)) return;
            foreach (var go in new Scene(data).GetRootGameObjects()) PlayerLoop.DestroyNow(go);
            loaded.Remove(data);
            data.loaded = false;
            if (active == data) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
