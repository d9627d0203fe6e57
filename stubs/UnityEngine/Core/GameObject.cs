// Stand-in for UnityEngine.GameObject: components, activation with Awake/OnEnable/OnDisable,
// tags, layers, lookup by name and path, SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool selfActive = true;
        [NonSerialized] internal bool dontDestroy;
        [NonSerialized] int layerValue;
        [NonSerialized] string tagValue = "Untagged";
        [NonSerialized] internal Scene sceneValue;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = SceneManager.GetActiveScene();
            All.Add(this);
            if (components.Contains(typeof(RectTransform))) AttachComponent(new RectTransform());
            else AttachComponent(new Transform());
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        GameObject(bool bare) { All.Add(this); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer in this stub, whereas Unity accepts only 0 to 31 and logs
        /// an error for any other value.
        /// </summary>
        public int layer { get => layerValue; set => layerValue = value; }
        /// <summary>
        /// Any non-empty string is kept as the tag in this stub, whereas Unity throws when the tag
        /// is not defined in the project's tag settings.
        /// </summary>
        public string tag { get => tagValue; set => tagValue = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// A tag that is not defined simply compares unequal in this stub, whereas Unity also logs
        /// an error for it.
        /// </summary>
        public bool CompareTag(string tag) => tagValue == tag;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => sceneValue;

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed) return;
            bool was = activeInHierarchy;
            if (was && !value) NotifyDeactivate();
            selfActive = value;
            if (!was && activeInHierarchy) NotifyActivate();
        }

        /// <summary>OnDisable for every enabled behaviour in this now-inactive hierarchy; coroutines stop.</summary>
        internal void NotifyDeactivate()
        {
            foreach (var go in HierarchyActive())
                foreach (var c in go.components.ToArray()) c.OnHierarchyDeactivate();
        }

        /// <summary>Awake (first time) and OnEnable for each behaviour in the newly active hierarchy.</summary>
        internal void NotifyActivate()
        {
            foreach (var go in HierarchyActive())
                foreach (var c in go.components.ToArray()) if (go.activeInHierarchy) c.OnHierarchyActivate();
        }

        IEnumerable<GameObject> HierarchyActive()
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { if (!g.selfActive) return; list.Add(g); foreach (Transform c in g.transform.Children().ToArray()) Walk(c.gameObject); }
            Walk(this);
            return list;
        }

        // ---------------- components ----------------
        internal void AttachComponent(Component c)
        {
            c.go = this;
            if (c is Transform t)
            {
                if (components.Count > 0 && components[0] is Transform old) { t.TakeOver(old); components[0] = t; old.destroyed = true; }
                else components.Insert(0, t);
                return;
            }
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) AttachComponent(new RectTransform());
                return transform;
            }
            if (componentType.IsAbstract) throw new ArgumentException($"Cannot add abstract component {componentType}");
            // DisallowMultipleComponent is not checked in this stub, so a second copy of such a
            // component is added where Unity refuses it.
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in r.Types) if (req != null && GetComponent(req) == null && !req.IsAbstract) AddComponent(req);
            var c = (Component)Serializer.NewInstance(componentType);
            Serializer.ApplyDefaults(c);
            AttachComponent(c);
            c.OnAdded();
            if (activeInHierarchy) c.OnHierarchyActivate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var own = GetComponent(type);
            if (own != null) return own;
            foreach (var ch in transform.Children())
            {
                var found = ch.gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.GetComponents(type));
                foreach (var ch in g.transform.Children()) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // ---------------- messages ----------------
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && Messages.Invoke(mb, methodName, value)) any = true;
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void SendMessageUpwards(string methodName, SendMessageOptions options) => SendMessageUpwards(methodName, null, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour mb && Messages.Invoke(mb, methodName, value)) any = true;
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored in this stub, so no error is logged when nothing
            // receives the message, unlike Unity with RequireReceiver.
            foreach (var c in GetComponentsInChildren<MonoBehaviour>(false)) Messages.Invoke(c, methodName, parameter);
        }

        // ---------------- finding ----------------
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                foreach (var root in All.Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == first))
                {
                    var t = path.Length == first.Length ? root.transform : root.transform.Find(path.Substring(first.Length + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        // ---------------- clone / destroy ----------------
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(true) { name = src.name, selfActive = src.selfActive, layerValue = src.layerValue, tagValue = src.tagValue };
            g.sceneValue = SceneManager.GetActiveScene();
            g.selfActive = src.selfActive;
            map[src] = g;
            foreach (var c in src.components)
            {
                if (c.destroyed) continue;
                var nc = (Component)Serializer.NewInstance(c.GetType());
                g.AttachComponent(nc);
                map[c] = nc;
            }
            foreach (var ch in src.transform.Children())
            {
                var cg = CloneHierarchy(ch.gameObject, map);
                cg.transform.SetParentRaw(g.transform);
            }
            return g;
        }

        /// <summary>Deferred Awake/OnEnable of a fresh clone, after its fields are copied.</summary>
        internal void ActivateClone()
        {
            void Walk(GameObject go)
            {
                foreach (var c in go.components.ToArray()) c.OnAdded();
                foreach (var ch in go.transform.Children().ToArray()) Walk(ch.gameObject);
            }
            Walk(this);
            if (activeInHierarchy) NotifyActivate();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) NotifyDeactivate();
            // every OnDestroy of the hierarchy runs while all its components are still found (as in Unity), then they are gone
            var doomed = new List<GameObject>();
            void Walk(GameObject g) { foreach (var ch in g.transform.Children().ToArray()) Walk(ch.gameObject); doomed.Add(g); }
            Walk(this);
            foreach (var g in doomed) foreach (var c in g.components.ToArray()) (c as MonoBehaviour)?.SendOnDestroy();
            foreach (var g in doomed)
            {
                if (g.destroyed) continue;
                foreach (var c in g.components.ToArray()) c.DestroyFromObject();
                g.transform.SetParentRaw(null);
                g.destroyed = true;
                All.Remove(g);
            }
        }
    }
}
