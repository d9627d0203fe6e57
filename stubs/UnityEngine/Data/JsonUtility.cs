// Stand-in for UnityEngine.JsonUtility: Unity's serializer rules on JSON. Public and
// [SerializeField] fields (base class first) of serializable types: primitives, strings, enums
// (as numbers), [Serializable] classes and structs, one-dimensional arrays and List<T>; references
// to UnityEngine.Object are written as {"instanceID":n} and not read back. The top level must be
// a JSON object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Assembly standIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (obj is Object && !(obj is MonoBehaviour || obj is ScriptableObject))
                throw new ArgumentException("JsonUtility.ToJson does not support engine types.");
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), prettyPrint, 0);
            return sb.ToString();
        }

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

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite is Object && !(objectToOverwrite is MonoBehaviour || objectToOverwrite is ScriptableObject))
                throw new ArgumentException("Engine types cannot be overwritten from JSON outside of the Editor.");
            Read(json, objectToOverwrite);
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

        // ---------------- writing ----------------
        static void Indent(StringBuilder sb, bool pretty, int level)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', level * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int level)
        {
            var fields = level > MaxDepth ? Array.Empty<FieldInfo>() : Fields(type);
            if (fields.Length == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Indent(sb, pretty, level + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].GetValue(obj), fields[i].FieldType, pretty, level + 1);
            }
            Indent(sb, pretty, level);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int level)
        {
            var c = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (type == typeof(float)) { sb.Append(Real(((float)v).ToString("R", c))); return; }
            if (type == typeof(double)) { sb.Append(Real(((double)v).ToString("R", c))); return; }
            if (type == typeof(char)) { sb.Append((int)(char)v); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(v, c).ToString(c)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(v, c)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = v as Object;
                sb.Append(pretty ? "{\"instanceID\": " : "{\"instanceID\":").Append(o is null ? 0 : o.GetInstanceID()).Append('}');
                return;
            }
            if (type.IsArray || IsList(type))
            {
                Type e = ElementOf(type);
                var items = (IList)v;
                if (items == null || items.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Indent(sb, pretty, level + 1);
                    WriteValue(sb, items[i], e, pretty, level + 1);
                }
                Indent(sb, pretty, level);
                sb.Append(']');
                return;
            }
            // Unity has no null for serializable classes: a missing one is written as a new one
            WriteObject(sb, v ?? NewInstance(type), type, pretty, level);
        }

        static string Real(string s) => s.IndexOfAny(new[] { '.', 'E', 'e', 'N', 'I' }) < 0 ? s + ".0" : s;

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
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
