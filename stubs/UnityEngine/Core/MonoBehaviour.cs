// Stand-in for UnityEngine.MonoBehaviour: the script lifecycle (Awake, OnEnable, Start, updates,
// OnDisable, OnDestroy), coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, onEnabledCalled, started, startQueued, destroyCalled;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        [NonSerialized] internal int executionOrder;

        internal override void OnHierarchyActivate()
        {
            if (destroyed || go == null || !go.activeInHierarchy) return;
            if (!awoken)
            {
                awoken = true;
                EngineLoop.Register(this);
                Messages.Call(this, "Awake");
                if (destroyed || !go.activeInHierarchy) return;
            }
            if (enabled && !onEnabledCalled)
            {
                onEnabledCalled = true;
                Messages.Call(this, "OnEnable");
                if (!started && !startQueued) { startQueued = true; EngineLoop.QueueStart(this); }
            }
        }

        internal override void OnBehaviourDisabled()
        {
            if (!onEnabledCalled) return;
            onEnabledCalled = false;
            Messages.Call(this, "OnDisable");
        }

        internal override void OnHierarchyDeactivate()
        {
            OnBehaviourDisabled();
            StopAllCoroutines();
        }

        /// <summary>OnDestroy, once, while the behaviour and the components beside it are still found (as in Unity).</summary>
        internal void SendOnDestroy()
        {
            if (destroyed || destroyCalled) return;
            destroyCalled = true;
            StopAllCoroutines();
            EngineLoop.CancelInvokes(this);
            if (awoken) Messages.Call(this, "OnDestroy");
        }

        internal override void DestroyFromObject()
        {
            if (destroyed) return;
            SendOnDestroy();
            destroyed = true;
            EngineLoop.Unregister(this);
        }

        // ---------------- coroutines ----------------
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy || destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopCoroutine(string methodName)
        {
            foreach (var c in coroutines.ToArray()) if (c.methodName == methodName) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToArray()) c.Stop();
        }

        // ---------------- Invoke ----------------
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void CancelInvoke() => EngineLoop.CancelInvokes(this);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
    }

    /// <summary>Finds and calls Unity's message methods by name, public or private, in the class chain.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int args)
        {
            var key = (type, name, args);
            if (cache.TryGetValue(key, out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            cache[key] = m;
            return m;
        }

        /// <summary>Calls a message with no argument; a returned IEnumerator runs as a coroutine.</summary>
        internal static void Call(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name, 0);
            if (m != null) Run(mb, m, null);
        }

        internal static void Call(MonoBehaviour mb, string name, object arg)
        {
            var m = Find(mb.GetType(), name, 1);
            if (m != null) Run(mb, m, new[] { arg });
            else Call(mb, name);
        }

        /// <summary>SendMessage: a method with the name taking no argument or one the value fits.</summary>
        internal static bool Invoke(MonoBehaviour mb, string name, object value)
        {
            var m1 = Find(mb.GetType(), name, 1);
            if (m1 != null && (value == null ? !m1.GetParameters()[0].ParameterType.IsValueType : m1.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
            { Run(mb, m1, new[] { value }); return true; }
            var m0 = Find(mb.GetType(), name, 0);
            if (m0 != null) { Run(mb, m0, null); return true; }
            return false;
        }

        static void Run(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            object result;
            EngineLoop.UseEngineContext();
            try { result = m.Invoke(mb, args); }
            catch (TargetInvocationException e) { EngineLoop.ReportException(e.InnerException ?? e); return; }
            if (result is IEnumerator routine && mb.go != null && mb.go.activeInHierarchy) mb.StartCoroutine(routine);
        }
    }
}
