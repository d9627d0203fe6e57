// Stand-in for UnityEngine.ScriptableObject: data assets created in code (the start builds them
// where Unity would load them), with Awake/OnEnable called on creation.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Serializer.NewInstance(type);
            so.name = "";
            Serializer.ApplyDefaults(so);
            so.SendLifecycle("Awake");
            so.SendLifecycle("OnEnable");
            return so;
        }

        internal void SendLifecycle(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (System.Reflection.TargetInvocationException e) { EngineLoop.ReportException(e.InnerException ?? e); }
                return;
            }
        }
    }
}
