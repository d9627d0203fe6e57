// Stand-in for Unity's serializer as Instantiate uses it: copies the fields Unity would serialize
// (public or [SerializeField], of serializable types; every field not marked [NonSerialized] in the
// stand-in's own classes) and points references into the cloned hierarchy at their clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Serializer
    {
        static readonly Assembly standIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static object NewInstance(Type t) => Activator.CreateInstance(t, true);

        static bool IsStandIn(Type t) => t.Assembly == standIn;

        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    bool marked = f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
                    if (!(IsStandIn(t) || marked)) continue;
                    // A [SerializeReference] field of abstract or interface type fails this check
                    // and is never copied, whereas Unity serializes such fields by reference.
                    if (!IsStandIn(t) && !Serializable(f.FieldType)) continue;
                    list.Add(f);
                }
            var arr = list.ToArray();
            fieldCache[type] = arr;
            return arr;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // A nested array or list counts here when its element type does (List<List<int>>,
            // int[][]), while Unity serializes no collection of collections.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (IsStandIn(t) && t.IsValueType) return true;
            return !t.IsAbstract && !t.IsInterface && t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>
        /// What Unity's deserialization leaves in a scene or prefab object: serialized strings,
        /// arrays, lists and serializable classes are never null (empty string, empty collection,
        /// an instance with its own defaults).
        /// </summary>
        internal static void ApplyDefaults(object obj, int depth = 0)
        {
            if (obj == null || depth > 7 || IsStandIn(obj.GetType())) return;
            foreach (var f in SerializedFields(obj.GetType()))
            {
                Type t = f.FieldType;
                if (IsStandIn(f.DeclaringType)) continue;
                if (typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum || typeof(Delegate).IsAssignableFrom(t)) continue;
                object v = f.GetValue(obj);
                if (v == null)
                {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                    else if (!t.IsAbstract && !t.IsInterface && Serializable(t))
                    {
                        try { v = NewInstance(t); } catch (MissingMethodException) { continue; }
                    }
                    if (v == null) continue;
                    f.SetValue(obj, v);
                }
                if (!(v is string) && !(v is System.Collections.IEnumerable) && !t.IsValueType) ApplyDefaults(v, depth + 1);
            }
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return o is null ? null : (map.TryGetValue(o, out var m) ? m : o);
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) list.Add(CopyValue(e, map, depth + 1));
                return list;
            }
            if (v is IDictionary || v is Type || t.IsPointer) return v;
            if (t.IsValueType && (IsStandIn(t) || t.Namespace == "System")) return v;
            if (!IsStandIn(t) && !t.IsDefined(typeof(SerializableAttribute), false)) return t.IsValueType ? v : null;
            object dst;
            try { dst = NewInstance(t); } catch (MissingMethodException) { dst = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            // Each serializable class value becomes a new object, so two fields that share one
            // [SerializeReference] instance get separate copies, unlike Unity, which keeps them
            // shared.
            CopyFields(v, dst, map, depth + 1);
            return dst;
        }
    }
}
