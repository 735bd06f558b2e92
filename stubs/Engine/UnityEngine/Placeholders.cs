// Stand-in for the scene content that is not written: when a component is added, each null serialized reference
// of a UnityEngine.Object type gets a blank placeholder (a GameObject, or a GameObject holding that component, or a
// blank named asset); serialized lists and arrays start empty, strings "". Clones copy serialized fields and point
// references inside the cloned tree at the copies, as Unity's Instantiate does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Placeholders
    {
        [ThreadStatic] static int depth;
        const int MaxDepth = 3;

        public static void Fill(Component comp)
        {
            if (depth >= MaxDepth) return;
            depth++;
            try
            {
                foreach (var f in JsonUtility.SerializedFields(comp.GetType()))
                {
                    var value = f.GetValue(comp);
                    if (value is Object o ? !ReferenceEquals(o, null) : value != null) continue;
                    var made = Make(f.FieldType, f.Name, comp);
                    if (made != null) f.SetValue(comp, made);
                }
            }
            finally { depth--; }
        }

        static object Make(Type type, string name, Component owner)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            if (!typeof(Object).IsAssignableFrom(type))
                return type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
            if (type.IsAbstract) return null;
            if (type == typeof(GameObject)) return Child(name, owner);
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = Child(name, owner);
                bool project = type.Assembly != typeof(Object).Assembly;
                if (project) go.SetActive(false);
                return go.AddComponent(type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type)) { var so = ScriptableObject.CreateInstance(type); so.name = name; return so; }
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) return null;
            var asset = (Object)ctor.Invoke(null);
            asset.name = name;
            return asset;
        }

        static GameObject Child(string name, Component owner)
        {
            var go = GameObject.Bare(name);
            go.isPlaceholder = true;
            go.AddComponent<RectTransform>();
            go.transform.SetParent(owner.transform, false);
            return go;
        }

        internal static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            var core = new[] { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };
            for (var t = src.GetType(); t != null && Array.IndexOf(core, t) < 0; t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    var ft = f.FieldType;
                    // engine stand-ins: their plain state and references; project classes: what Unity serializes
                    bool copy = engine ? ft.IsValueType || ft == typeof(string) || typeof(Object).IsAssignableFrom(ft)
                                       : f.IsPublic || f.IsDefined(typeof(SerializeField));
                    // Unity's Instantiate copies through serialization, so in Unity a public field
                    // marked NonSerialized, or a field of a type Unity cannot serialize, starts
                    // fresh in the clone. This stub copies every public or SerializeField field of
                    // a project class as it stands.
                    if (copy) f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v is Object o && map.TryGetValue(o, out var m)) return m;
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            // Instances of plain serializable classes are returned unchanged, so the clone and its
            // source share them. Unity's Instantiate gives the clone its own copies.
            return v;
        }
    }

}
