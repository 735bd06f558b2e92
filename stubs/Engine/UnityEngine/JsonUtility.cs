// Stand-in for UnityEngine.JsonUtility with Unity's field rules: public and [SerializeField] instance fields of
// serializable types, in declaration order; a null string is written as ""; a null list or [Serializable] object
// as an empty one; enums as numbers; no properties, dictionaries or top-level arrays. Parsing is Newtonsoft's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return Write(obj, obj.GetType(), 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            var obj = Create(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JObject o;
            try
            {
                // dates stay the strings they are (Unity reads a string field as written)
                using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None })
                    o = JObject.Load(reader);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            Fill(objectToOverwrite, o);
        }

        /// <summary>The fields Unity serializes on a type, base class first, in declaration order.</summary>
        public static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && !(t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t)); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.Name.Contains('<') && Serializable(f.FieldType))
                        yield return f;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            return !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object Create(Type type)
        {
            // Gives a new ScriptableObject here, unlike Unity's FromJson, which rejects types
            // derived from UnityEngine.Object and needs FromJsonOverwrite for them.
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            return Activator.CreateInstance(type, true);
        }

        static JToken Write(object value, Type type, int depth)
        {
            if (type == typeof(string)) return new JValue((string)value ?? "");
            if (type.IsEnum) return new JValue(Convert.ToInt64(value));
            if (type.IsPrimitive || type == typeof(decimal)) return new JValue(value);
            if (typeof(Object).IsAssignableFrom(type) && depth > 0)
            {
                // A non-null ScriptableObject field is written out in full with its own fields,
                // whereas Unity writes every Object reference, ScriptableObjects included, as an
                // instanceID entry.
                if (value == null || !(typeof(ScriptableObject).IsAssignableFrom(type))) return new JObject(new JProperty("instanceID", value == null ? 0 : ((Object)value).GetInstanceID()));
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var arr = new JArray();
                if (value != null) foreach (var item in (IEnumerable)value) arr.Add(Write(item, elem, depth + 1));
                return arr;
            }
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly)
            {
                var o = new JObject();
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public)) o[f.Name] = new JValue(f.GetValue(value));
                return o;
            }
            if (depth > 10) return new JObject();
            if (value == null) value = Create(type);
            var result = new JObject();
            foreach (var f in SerializedFields(type)) result[f.Name] = Write(f.GetValue(value), f.FieldType, depth + 1);
            return result;
        }

        static void Fill(object target, JObject o)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                if (!o.TryGetValue(f.Name, out var token)) continue;
                f.SetValue(target, Read(token, f.FieldType, f.GetValue(target)));
            }
        }

        static object Read(JToken token, Type type, object existing)
        {
            if (type == typeof(string)) return token.Type == JTokenType.Null ? null : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            if (type.IsEnum)
            {
                if (token.Type == JTokenType.Integer) return Enum.ToObject(type, (long)token);
                return existing ?? Activator.CreateInstance(type);
            }
            if (type == typeof(bool)) return token.Type == JTokenType.Boolean ? (bool)token : token.Type == JTokenType.Integer ? (long)token != 0 : existing ?? false;
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) return existing ?? Activator.CreateInstance(type);
                return Convert.ChangeType(((JValue)token).Value, type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = token is JArray arr ? arr.Select(t => Read(t, elem, null)).ToList() : new List<object>();
                if (type.IsArray)
                {
                    var a = Array.CreateInstance(elem, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (!(token is JObject jo)) return existing ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            if (typeof(Object).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type)) return existing;
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly)
            {
                object v = existing ?? Activator.CreateInstance(type);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (jo.TryGetValue(f.Name, out var t)) f.SetValue(v, Convert.ChangeType(((JValue)t).Value, f.FieldType, CultureInfo.InvariantCulture));
                return v;
            }
            var target = existing ?? Create(type);
            Fill(target, jo);
            if (target is Object asset && jo.TryGetValue("name", out var n)) asset.name = (string)n;
            return target;
        }
    }
}
