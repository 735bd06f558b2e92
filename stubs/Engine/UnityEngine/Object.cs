// Stand-in for UnityEngine.Object, GameObject and the scene graph: the engine is not served here, so this runs
// the project's components for real (lifecycle, hierarchy, destroy, clone) without any rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool destroyed;
        string _name;
        /// <summary>
        /// An unset name reads as the class name here, whereas Unity gives an empty string, for
        /// example for a new ScriptableObject.
        /// </summary>
        public virtual string name { get => _name ?? GetType().Name; set => _name = value; }

        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Runtime hash codes can coincide for two live objects, unlike Unity's instance IDs, which
        /// are unique among loaded objects.
        /// </summary>
        public int GetInstanceID() => GetHashCode();

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { PlayerLoop.Delay(t, () => Destroy(obj)); return; }
            PlayerLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => PlayerLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object is detached from its parent and kept, whereas Unity only accepts root
            // objects and warns otherwise.
            go.transform.SetParent(null);
            go.sceneValue = SceneManager.dontDestroyOnLoad;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored: the clone always keeps the original's local values under
        /// parent, so true does not keep its world position as in Unity.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = (T)Clone(original, null);
            var t = (o as GameObject)?.transform ?? (o as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return o;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var o = (T)Clone(original, parent);
            var t = (o as GameObject)?.transform ?? (o as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return o;
        }

        static Object Clone(Object original, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component c)
            {
                var go = (GameObject)Clone(c.gameObject, parent);
                // With two components of the same type this returns the first, whereas Unity
                // returns the copy of the component passed in.
                return go.GetComponent(c.GetType());
            }
            if (original is GameObject g) return g.CloneTree(parent);
            // A shallow copy shares lists and referenced objects with the original, unlike Unity,
            // which copies serialized fields.
            var copy = (Object)original.MemberwiseCloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal object MemberwiseCloneObject() => MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// sortMode is ignored; results come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var result = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T tg) result.Add(tg);
                foreach (var comp in go.components) if (comp is T t && !comp.destroyed) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum PrimitiveType { Cube }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal Scene sceneValue;
        internal bool isPlaceholder;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        GameObject(string name, bool rect)
        {
            this.name = name;
            sceneValue = SceneManager.loadingScene ?? SceneManager.GetActiveScene();
            all.Add(this);
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
        }

        internal static GameObject Bare(string name) => new GameObject(name, false);

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => sceneValue;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActive(after);
        }

        internal void PropagateActive(bool active)
        {
            foreach (var comp in components.ToArray())
                if (comp is Behaviour b && !b.destroyed) b.OnHierarchyActive(active);
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelfValue) child.gameObject.PropagateActive(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var r in req.types) if (r != null && GetComponent(r) == null) AddComponent(r);
            var comp = (Component)Activator.CreateInstance(type, true);
            comp.Attach(this);
            components.Add(comp);
            if (PlayerLoop.fillPlaceholders) Placeholders.Fill(comp);
            if (comp is Behaviour b) b.Created(activeInHierarchy);
            return comp;
        }

        void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.Attach(this);
            t.CopyFrom(old);
            components[0] = t;
            t.TakePlaceOf(old);
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            // A placeholder object adds and returns a missing component, where Unity's
            // GetComponent gives null.
            if (isPlaceholder && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                return AddComponent(type);
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                // includeInactive is ignored and inactive parents are searched too, unlike Unity's
                // default, which skips them.
                var c = t.gameObject.components.Where(x => !x.destroyed).OfType<T>().FirstOrDefault();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var root in all.Where(g => !g.destroyed && g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy))
                {
                    var t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return all.FirstOrDefault(g => !g.destroyed && g.name == name && g.activeInHierarchy);
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag just gives an empty result here, whereas Unity throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            all.Where(g => !g.destroyed && g.tag == tag && g.activeInHierarchy).ToArray();

        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in components.ToArray())
            {
                var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // options are ignored: no error is reported when no component has the method,
                // unlike Unity with RequireReceiver.
                if (m != null) m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        internal GameObject CloneTree(Transform parent)
        {
            var map = new Dictionary<object, object>();
            var copy = CopyShape(this, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component src && !(src is Transform)) Placeholders.CopyFields(src, (Component)pair.Value, map);
            copy.name = name + "(Clone)";
            copy.WakeTree();
            return copy;
        }

        static GameObject CopyShape(GameObject src, Dictionary<object, object> map)
        {
            var go = Bare(src.name);
            go.tag = src.tag;
            go.layer = src.layer;
            go.isPlaceholder = src.isPlaceholder;
            go.activeSelfValue = src.activeSelfValue;
            map[src] = go;
            if (src.transform is RectTransform) go.ReplaceTransform(new RectTransform());
            go.transform.CopyFrom(src.transform);
            map[src.transform] = go.transform;
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var comp = (Component)Activator.CreateInstance(c.GetType(), true);
                comp.Attach(go);
                go.components.Add(comp);
                map[c] = comp;
            }
            foreach (var child in src.transform.children)
            {
                var cc = CopyShape(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
            }
            return go;
        }

        void WakeTree()
        {
            bool active = activeInHierarchy;
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.Created(active);
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeTree();
        }
    }

    public partial class Component : Object
    {
        GameObject _gameObject;
        internal void Attach(GameObject go) => _gameObject = go;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null) => gameObject.SendMessage(method, value);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;
        public RequireComponent(Type type) { types = new[] { type }; }
        public RequireComponent(Type type, Type type2) { types = new[] { type, type2 }; }
    }
}
