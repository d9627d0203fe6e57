// Stand-in for UnityEngine.Animator, AnimatorStateInfo, AnimationClip and RuntimeAnimatorController:
// nothing is drawn, and of a clip's curves only a GameObject's "m_IsActive" is applied (an object a
// menu's clips show and hide). A controller's states are its clips (state name = clip name, the first clip
// is the default state); an Animator knows its current state, which Play switches, and that
// state's time, which the frame loop advances by dt * speed (unscaled dt for UnscaledTime).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public partial class AnimationClip : Object
    {
        [SerializeField] float m_Length = 1f;
        [SerializeField] bool m_Loop;

        /// <summary>Seconds. Unity derives it from the clip's curves; the stand-in's clips are given it (1 by default).</summary>
        public float length { get => m_Length; set => m_Length = value; }
        /// <summary>The clip's "Loop Time" setting.</summary>
        public bool isLooping { get => m_Loop; set => m_Loop = value; }

        [SerializeField] List<AnimationEvent> m_Events = new List<AnimationEvent>();
        [SerializeField] List<string> m_ActivePaths = new List<string>();
        [SerializeField] List<AnimationCurve> m_ActiveCurves = new List<AnimationCurve>();

        /// <summary>Only a GameObject's "m_IsActive" is kept: the object at relativePath is active while the curve is above 0.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (type != typeof(GameObject) || propertyName != "m_IsActive") return;
            m_ActivePaths.Add(relativePath);
            m_ActiveCurves.Add(curve);
        }

        /// <summary>Writes the clip's m_IsActive curves at the state's time to the objects under root.</summary>
        internal void Sample(Transform root, float time)
        {
            if (m_Loop && length > 0f) time %= length;
            for (int i = 0; i < m_ActivePaths.Count; i++)
            {
                var t = root.Find(m_ActivePaths[i]);
                if (t != null) t.gameObject.SetActive(m_ActiveCurves[i].Evaluate(time) > 0f);
            }
        }
        public void AddEvent(AnimationEvent evt) { m_Events.Add(evt); m_Events.Sort((a, b) => a.time.CompareTo(b.time)); }

        /// <summary>Sends the events whose time the state passed going from time a to time b.</summary>
        internal void FireEvents(Animator animator, float a, float b)
        {
            if (m_Events.Count == 0 || b < a) return;
            if (m_Loop && length > 0f)
            {
                int cycleA = (int)Math.Floor(a / length), cycleB = (int)Math.Floor(b / length);
                for (int c = cycleA; c <= cycleB; c++)
                    Fire(animator, c == cycleA ? a - c * length : -1f, c == cycleB ? b - c * length : length, c == cycleA && a == 0f);
            }
            else Fire(animator, a, Math.Min(b, length), a == 0f);
        }

        void Fire(Animator animator, float from, float to, bool includeStart)
        {
            foreach (var e in m_Events.ToArray())
                if ((e.time > from && e.time <= to) || (includeStart && e.time == 0f))
                    animator.SendAnimationEvent(e);
        }
    }

    /// <summary>A call a clip makes at its time: a method on the animator's GameObject, by name.</summary>
    [Serializable]
    public sealed class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
        public Object objectReferenceParameter;
        public AnimationEvent() { }
    }

    /// <summary>A controller whose states are its clips, named as they are; the first is the default state.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        [SerializeField] AnimationClip[] m_Clips = new AnimationClip[0];
        public RuntimeAnimatorController() { }
        public RuntimeAnimatorController(string name, params AnimationClip[] clips) { this.name = name; m_Clips = clips ?? new AnimationClip[0]; }
        public AnimationClip[] animationClips { get => m_Clips; set => m_Clips = value ?? new AnimationClip[0]; }

        internal AnimationClip FindState(int hash)
        {
            foreach (var c in m_Clips)
                if (c != null && (Animator.StringToHash(c.name) == hash || Animator.FullPathHash(c.name) == hash)) return c;
            return null;
        }
        internal AnimationClip DefaultState => m_Clips.Length > 0 ? m_Clips[0] : null;
    }

    public struct AnimatorStateInfo
    {
        internal AnimationClip clip;
        internal float stateTime;
        public int fullPathHash => clip != null ? Animator.FullPathHash(clip.name) : 0;
        public bool loop => clip != null && clip.isLooping;
        public bool IsName(string name) => clip != null && (name == clip.name || name == Animator.BaseLayer + "." + clip.name);
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        internal float m_Weight;
        public AnimationClip clip => m_Clip;
    }

    public partial class Animator : Behaviour
    {
        internal const string BaseLayer = "Base Layer";
        static readonly List<Animator> all = new List<Animator>();

        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] AnimatorUpdateMode m_UpdateMode;
        [SerializeField] bool m_KeepStateOnDisable;

        [NonSerialized] bool registered, on, resetOnEnable = true;
        /// <summary>Current state and its time per layer; layer 0 is the base layer, others are added as played.</summary>
        [NonSerialized] AnimationClip[] states = new AnimationClip[1];
        [NonSerialized] float[] times = new float[1];
        [NonSerialized] float m_Speed = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set { m_Controller = value; Rebind(); } }
        public AnimatorUpdateMode updateMode { get => m_UpdateMode; set => m_UpdateMode = value; }
        public float speed { get => m_Speed; set => m_Speed = value; }

        static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();
        internal static int FullPathHash(string stateName) => StringToHash(BaseLayer + "." + stateName);

        /// <summary>CRC-32 of the name's UTF-8 bytes, the hash Unity uses.</summary>
        public static int StringToHash(string name)
        {
            name ??= "";
            lock (hashes) if (hashes.TryGetValue(name, out int h)) return h;
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            int hash = unchecked((int)~crc);
            lock (hashes) hashes[name] = hash;
            return hash;
        }

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>Switches to the state at once; without a normalizedTime a different state starts at 0 and the same
        /// state goes on. Hash 0 means the current state, as in Unity.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime) => GoTo(stateNameHash, layer, normalizedTime);
        bool GoTo(int stateNameHash, int layer, float normalizedTime)
        {
            if (layer < 0) layer = 0;
            if (layer >= states.Length) { Array.Resize(ref states, layer + 1); Array.Resize(ref times, layer + 1); }
            var target = stateNameHash == 0 ? states[layer] : m_Controller != null ? m_Controller.FindState(stateNameHash) : null;
            if (target == null)
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found ({name})");
                return false;
            }
            if (float.IsNegativeInfinity(normalizedTime)) { if (target != states[layer]) times[layer] = 0f; }
            else times[layer] = normalizedTime * target.length;
            states[layer] = target;
            return true;
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && m_Controller != null && m_Controller.FindState(stateID) != null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => layerIndex >= 0 && layerIndex < states.Length ? new AnimatorStateInfo { clip = states[layerIndex], stateTime = times[layerIndex] } : default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
            => layerIndex >= 0 && layerIndex < states.Length && states[layerIndex] != null ? new[] { new AnimatorClipInfo { m_Clip = states[layerIndex], m_Weight = 1f } } : new AnimatorClipInfo[0];

        /// <summary>Back to the default state at its start.</summary>
        public void Rebind()
        {
            states = new AnimationClip[] { m_Controller != null ? m_Controller.DefaultState : null };
            times = new float[1];
        }
        /// <summary>Advances the current state by deltaTime * speed, sends the events passed, then writes the state's curves.</summary>
        public void Update(float deltaTime)
        {
            for (int i = 0; i < states.Length; i++)
            {
                var clip = states[i];
                if (clip == null) continue;
                float from = times[i];
                times[i] += deltaTime * m_Speed;
                clip.FireEvents(this, from, times[i]);
                states[i]?.Sample(transform, times[i]);
            }
        }

        internal void SendAnimationEvent(AnimationEvent e)
        {
            if (go == null || !go.activeInHierarchy || string.IsNullOrEmpty(e.functionName)) return;
            bool any = false;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                foreach (object arg in new object[] { e, e.objectReferenceParameter, e.stringParameter, e.floatParameter, e.intParameter, null })
                {
                    if (arg == null && e.objectReferenceParameter != null) continue;
                    if (SendMessageTo(mb, e.functionName, arg)) { any = true; break; }
                }
            }
            if (!any) Debug.LogError($"'{name}' AnimationEvent '{e.functionName}' has no receiver!");
        }

        static bool SendMessageTo(MonoBehaviour mb, string method, object arg)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (m.Name != method) continue;
                    var ps = m.GetParameters();
                    if (arg == null ? ps.Length != 0 : ps.Length != 1 || !ps[0].ParameterType.IsInstanceOfType(arg)) continue;
                    try { m.Invoke(mb, arg == null ? null : new[] { arg }); }
                    catch (System.Reflection.TargetInvocationException x) { EngineLoop.ReportException(x.InnerException ?? x); }
                    return true;
                }
            return false;
        }
        public void InterruptMatchTarget() { }

        internal override void OnAdded() { if (!registered) { registered = true; all.Add(this); } }
        internal override void DestroyFromObject() { all.Remove(this); base.DestroyFromObject(); }
        internal override void OnHierarchyActivate()
        {
            if (on || !enabled || go == null || !go.activeInHierarchy) return;
            on = true;
            if (resetOnEnable) Rebind();
            resetOnEnable = false;
        }
        internal override void OnHierarchyDeactivate()
        {
            if (!on) return;
            on = false;
            if (!m_KeepStateOnDisable) resetOnEnable = true;
        }

        internal static void UpdateAll(float scaledDt)
        {
            foreach (var a in all.ToArray())
                if (!a.destroyed && a.on && a.isActiveAndEnabled)
                    a.Update(a.m_UpdateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : scaledDt);
        }
        internal static void ResetAll() => all.Clear();
    }

    public static partial class EngineLoop
    {
        static partial void AnimationUpdate(float dt) => Animator.UpdateAll(dt);
    }
}
