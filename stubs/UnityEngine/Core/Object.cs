// Stand-in for UnityEngine.Object: identity, the destroyed-equals-null rule, Instantiate (clone of
// a hierarchy with its serialized fields, references inside the clone pointed at the clone),
// Destroy at the end of the frame, and the Find* searches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int nextId = 1;
        [NonSerialized] internal int instanceId = nextId++;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objName = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objName;
        internal virtual void SetName(string value) { objName = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---------------- Instantiate ----------------
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, true, null, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // an asset (ScriptableObject and the like): a copy of its serialized state
                var copy = (Object)Serializer.NewInstance(original.GetType());
                Serializer.CopyFields(original, copy, new Dictionary<Object, Object>());
                Serializer.ApplyDefaults(copy);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneHierarchy(srcGo, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component c) { Serializer.CopyFields(c, pair.Value, map); Serializer.ApplyDefaults(pair.Value); }
                if (pair.Key is Transform t) ((Transform)pair.Value).CopyLocalFrom(t);
            }
            clone.name = srcGo.name + "(Clone)";
            Transform ct = clone.transform;
            if (pos.HasValue)
            {
                ct.SetParent(parent, false);
                ct.position = pos.Value;
                ct.rotation = rot.Value;
            }
            else if (parent != null)
            {
                if (worldStays) { var p = srcGo.transform.position; var r = srcGo.transform.rotation; ct.SetParent(parent, false); ct.position = p; ct.rotation = r; }
                else ct.SetParent(parent, false);
            }
            else
            {
                ct.localPosition = srcGo.transform.position;
                ct.localRotation = srcGo.transform.rotation;
            }
            clone.ActivateClone();
            return map[original];
        }

        // ---------------- Destroy ----------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t <= 0f) EngineLoop.QueueDestroy(obj);
            else EngineLoop.Schedule(Time.time + t, () => { if (!IsNull(obj)) EngineLoop.QueueDestroy(obj); });
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored in this stub, whereas Unity refuses to destroy an
            // asset unless it is true.
            if (!IsNull(obj)) obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        // ---------------- Find ----------------
        static IEnumerable<Component> AllComponents(bool includeInactive)
            => GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored in this stub, so InstanceID does not sort the result as it does in
        /// Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject) || type == typeof(Object))
                return GameObject.All.Where(g => includeInactive || g.activeInHierarchy).Cast<Object>().ToArray();
            return AllComponents(includeInactive).Where(type.IsInstanceOfType).Cast<Object>().ToArray();
        }
    }
}
