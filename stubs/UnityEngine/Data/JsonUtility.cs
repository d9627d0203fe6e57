// Stand-in for UnityEngine.JsonUtility.FromJson: Unity's serializer rules on reading JSON. Public
// and [SerializeField] fields (base class first) of serializable types: primitives, strings, enums
// (as numbers), [Serializable] classes and structs, one-dimensional arrays and List<T>; references
// to UnityEngine.Object are not read. The top level must be a JSON object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Creates an instance of the requested type by reflection, then walks the parsed JSON object
    /// and sets only the fields it names, so fields the JSON leaves out keep what the constructor
    /// set. Fields are gathered once per type and cached, base class first, skipping the ones the
    /// serializer rules exclude. TryValue converts each value by its JSON kind and returns false on
    /// a mismatch, which leaves the field unchanged, while a mismatched array item becomes its
    /// type's default ("" for strings, a new instance for classes). A nested object fills the
    /// field's existing value when it has one, and a JSON parse error is rethrown as an
    /// ArgumentException.
    /// </summary>
    public static class JsonUtility
    {
        static readonly Assembly standIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsAbstract || type.IsSubclassOf(typeof(Object)))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = NewInstance(type);
            Read(json, target);
            return target;
        }

        // ---------------- fields ----------------
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
            {
                // the stand-in's own engine classes hold runtime state, not serialized data
                if (t.Assembly == standIn && t.IsClass) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false))) continue;
                    if (!Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            var arr = list.ToArray();
            fieldCache[type] = arr;
            return arr;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t))
            {
                Type e = ElementOf(t);
                return !e.IsArray && !IsList(e) && Serializable(e);
            }
            if (t.IsAbstract || t.IsInterface || t.IsPointer || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == typeof(object).Assembly) return false; // Dictionary, DateTime, decimal...
            if (t.Assembly == standIn && t.IsValueType) return true; // Vector2/3/4, Color, Quaternion...
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object NewInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        // ---------------- reading ----------------
        static void Read(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Populate(doc.RootElement, target);
            }
        }

        /// <summary>Sets the fields the JSON object names; the others keep their values.</summary>
        static object Populate(JsonElement json, object target)
        {
            var fields = Fields(target.GetType());
            foreach (var p in json.EnumerateObject())
                foreach (var f in fields)
                {
                    if (f.Name != p.Name) continue;
                    if (TryValue(p.Value, f.FieldType, f.GetValue(target), out var value)) f.SetValue(target, value);
                    break;
                }
            return target;
        }

        static bool TryValue(JsonElement e, Type type, object existing, out object value)
        {
            value = null;
            var c = CultureInfo.InvariantCulture;
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    if (type != typeof(string)) return false;
                    value = e.GetString();
                    return true;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type != typeof(bool)) return false;
                    value = e.ValueKind == JsonValueKind.True;
                    return true;
                case JsonValueKind.Number:
                    if (type == typeof(bool) || !(type.IsPrimitive || type.IsEnum)) return false;
                    if (type == typeof(float)) { value = (float)e.GetDouble(); return true; }
                    if (type == typeof(double)) { value = e.GetDouble(); return true; }
                    if (type == typeof(ulong)) { value = e.TryGetUInt64(out var u) ? u : (ulong)e.GetDouble(); return true; }
                    long n = e.TryGetInt64(out var l) ? l : (long)e.GetDouble();
                    if (type.IsEnum) { value = Enum.ToObject(type, n); return true; }
                    if (type == typeof(char)) { value = (char)n; return true; }
                    value = Convert.ChangeType(n, type, c);
                    return true;
                case JsonValueKind.Array:
                    if (!(type.IsArray || IsList(type))) return false;
                    Type et = ElementOf(type);
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray())
                        items.Add(TryValue(item, et, null, out var iv) ? iv : DefaultOf(et));
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                case JsonValueKind.Object:
                    if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsArray || IsList(type)) return false;
                    if (typeof(Object).IsAssignableFrom(type)) return false; // instance ids are not resolved
                    value = Populate(e, existing ?? NewInstance(type));
                    return true;
                default:
                    return false;
            }
        }

        static object DefaultOf(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t)) return null;
            return NewInstance(t);
        }
    }
}
