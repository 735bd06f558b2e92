// Stand-in for UnityEngine.AddressableAssets (Addressables, AssetReference) as the game calls it. Content is local,
// so there are no catalogs to update and nothing to download. Where an address comes from (first match wins):
//   - a factory the host registered with Addressables.RegisterFactory(key, make): called for each load/instantiate;
//   - a scene: the factory the host registered with SceneManager.Register(key, ...) (LoadSceneAsync only);
//   - a ScriptableObject: the JSON file Assets/Addressables/<key>.json (Application.dataPath), read by JsonUtility;
//   - a GameObject (InstantiateAsync, LoadAssetAsync<GameObject>): a blank placeholder GameObject named by the key,
//     which hands out a fresh component on GetComponent<T> (see Placeholders);
//   - any other asset type with a parameterless constructor (sprite, clip, atlas, video...): a blank asset named by the key.
// Anything else ends the handle Failed with an exception, as Unity does for an unknown key. Every operation completes on
// the frame loop (PlayerLoop.Post), never inside the call. An AssetReference's key is its address (non-empty = valid).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public enum MergeMode { None, UseFirst, Union, Intersection }

        static readonly Dictionary<string, Func<object>> factories = new Dictionary<string, Func<object>>();
        static readonly Dictionary<GameObject, Operation> instances = new Dictionary<GameObject, Operation>();

        /// <summary>The host registers how the asset or prefab instance at an address is made (a fresh object per call).</summary>
        public static void RegisterFactory(string key, Func<object> make) => factories[key] = make;

        static string KeyOf(object key) => key is AssetReference r ? r.RuntimeKey?.ToString() : key?.ToString();

        /// <summary>Starts an operation that runs <paramref name="work"/> on the frame loop and completes with its value.</summary>
        static Operation Run(string name, Func<object> work)
        {
            var op = new Operation(name);
            PlayerLoop.Post(() =>
            {
                object value;
                try { value = work(); }
                catch (Exception ex) { op.Complete(null, ex); return; }
                op.Complete(value, null);
            });
            return op;
        }

        static void AutoRelease(Operation op, bool autoRelease)
        {
            if (autoRelease) op.OnCompleted(null, () => op.Release(op.version));
        }

        public static AsyncOperationHandle InitializeAsync() => new AsyncOperationHandle(Run("InitializeAsync", () => null));

        /// <summary>The catalogs that have a newer remote version: none, content being local.</summary>
        public static AsyncOperationHandle<List<string>> CheckForCatalogUpdates(bool autoReleaseHandle = true)
        {
            var op = Run("CheckForCatalogUpdates", () => new List<string>());
            AutoRelease(op, autoReleaseHandle);
            return new AsyncOperationHandle<List<string>>(op);
        }

        public static AsyncOperationHandle UpdateCatalogs(IEnumerable<string> catalogs = null, bool autoReleaseHandle = true)
        {
            var op = Run("UpdateCatalogs", () => null);
            AutoRelease(op, autoReleaseHandle);
            return new AsyncOperationHandle(op);
        }

        /// <summary>Bytes still to download for the keys: none, every address being served from this machine.</summary>
        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable keys) =>
            new AsyncOperationHandle<long>(Run("GetDownloadSizeAsync", () => 0L));

        public static AsyncOperationHandle DownloadDependenciesAsync(IEnumerable keys, MergeMode mode, bool autoReleaseHandle = false)
        {
            var op = Run("DownloadDependenciesAsync", () => null);
            AutoRelease(op, autoReleaseHandle);
            return new AsyncOperationHandle(op);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var k = KeyOf(key);
            return new AsyncOperationHandle<TObject>(Run($"LoadAssetAsync<{typeof(TObject).Name}>('{k}')", () => Make(k, typeof(TObject))));
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            var k = KeyOf(key);
            foreach (var dead in new List<GameObject>(instances.Keys)) if (dead == null) instances.Remove(dead);
            Operation op = null;
            op = Run($"InstantiateAsync('{k}')", () =>
            {
                var go = (GameObject)Make(k, typeof(GameObject));
                if (parent != null) go.transform.SetParent(parent, instantiateInWorldSpace);
                instances[go] = op;
                op.onReleased = () => { if (instances.Remove(go)) Object.Destroy(go); };
                return go;
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        /// <summary>Destroys an instance made by InstantiateAsync and releases its handle; false for any other object.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (ReferenceEquals(instance, null) || !instances.TryGetValue(instance, out var op)) return false;
            instances.Remove(instance);
            Object.Destroy(instance);
            op.Release(op.version);
            return true;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.op == null || !handle.op.Release(handle.version))
                Debug.LogError("[Addressables] Attempting to release an invalid operation handle.");
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true)
        {
            var load = new SceneLoad { name = KeyOf(key), mode = loadMode };
            var op = Run($"LoadSceneAsync('{load.name}')", () =>
            {
                if (string.IsNullOrEmpty(load.name) || !SceneManager.Has(load.name))
                    throw new KeyNotFoundException($"No scene is registered for the address '{load.name}'.");
                if (activateOnLoad) load.ActivateNow();
                return new SceneInstance(load);
            });
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        /// <summary>Unloads the handle's scene (if still loaded) and releases the load handle.</summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            var op = new Operation("UnloadSceneAsync");
            if (!handle.IsValid())
            {
                PlayerLoop.Post(() => op.Complete(null, new InvalidOperationException("Attempting to unload a scene through an invalid handle.")));
                return new AsyncOperationHandle<SceneInstance>(op);
            }
            handle.op.OnCompleted(null, () =>
            {
                var instance = handle.Result;
                void Done()
                {
                    handle.op.Release(handle.version);
                    op.Complete(instance, null);
                }
                if (instance.Scene.isLoaded) SceneManager.UnloadSceneAsync(instance.Scene).completed += _ => Done();
                else PlayerLoop.Post(Done);
            });
            AutoRelease(op, autoReleaseHandle);
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        static object Make(string key, Type type)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("The address is empty.");
            if (factories.TryGetValue(key, out var make))
            {
                var made = make();
                if (made is Component c && type == typeof(GameObject)) made = c.gameObject;
                if (type.IsInstanceOfType(made)) return made;
                throw new InvalidCastException($"The factory for '{key}' made {made?.GetType().Name ?? "null"}, not {type.Name}.");
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var file = Path.Combine(Application.dataPath, "Addressables", key + ".json");
                if (!File.Exists(file)) throw new KeyNotFoundException($"No data file {file} for the {type.Name} address '{key}'.");
                var asset = (Object)JsonUtility.FromJson(File.ReadAllText(file), type);
                asset.name = Path.GetFileName(key);
                return asset;
            }
            if (type == typeof(GameObject))
            {
                var go = new GameObject(key) { isPlaceholder = true };
                go.AddComponent<RectTransform>();
                return go;
            }
            var ctor = typeof(Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && !type.IsAbstract
                ? type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                : null;
            if (ctor == null) throw new KeyNotFoundException($"No factory or data is registered for the {type.Name} address '{key}'.");
            var blank = (Object)ctor.Invoke(null);
            blank.name = Path.GetFileName(key);
            return blank;
        }
    }

    /// <summary>A serialized reference to an addressable asset by its address.</summary>
    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";
        AsyncOperationHandle handle;

        public AssetReference() { }
        public AssetReference(string key) { m_AssetGUID = key ?? ""; }

        public virtual object RuntimeKey => m_AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        /// <summary>The handle of this reference's LoadAssetAsync while it is held.</summary>
        public AsyncOperationHandle OperationHandle => handle;

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (handle.IsValid()) return handle.Convert<TObject>();
            var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            handle = h;
            return h;
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) =>
            Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);

        public override string ToString() => $"[{m_AssetGUID}]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT() { }
        public AssetReferenceT(string key) : base(key) { }
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject() { }
        public AssetReferenceGameObject(string key) : base(key) { }
    }
}
