// Stand-in for UnityEngine.InputSystem.InputAction (Input System package): bindings resolved to the
// controls of the allowed devices (masks, overrides, composites), and the phases Unity gives each
// action type (Button: started/performed on press, canceled on release; Value: started+performed on
// actuation and on each change, canceled back at rest; PassThrough: performed on every change).
// Actions are evaluated in the input phase of the frame loop after each device change.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionChange
    {
        ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled,
        ActionStarted, ActionPerformed, ActionCanceled, BoundControlsAboutToChange, BoundControlsChanged
    }

    [Serializable]
    public sealed class InputAction : IDisposable
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal InputActionType m_Type;
        [SerializeField] internal string m_ExpectedControlType;
        [SerializeField] internal string m_Id;
        [SerializeField] internal string m_Processors;
        /// <summary>
        /// Interactions are stored here, but Evaluate never reads them, so phases follow only the
        /// action type. In Unity, interactions such as hold or tap decide when started, performed
        /// and canceled fire.
        /// </summary>
        [SerializeField] internal string m_Interactions;
        [SerializeField] internal bool m_InitialStateCheck;
        [SerializeField] internal InputBinding[] m_SingletonActionBindings;

        [NonSerialized] internal InputActionMap m_ActionMap;
        [NonSerialized] internal bool m_Enabled;
        [NonSerialized] internal InputActionPhase m_Phase;
        [NonSerialized] List<Source> m_Sources;
        [NonSerialized] int m_ResolvedVersion = -1;
        [NonSerialized] bool m_NeedsEvaluation;
        [NonSerialized] Source m_ActiveSource;
        [NonSerialized] InputControl m_ActiveControl;
        [NonSerialized] object m_Value;
        [NonSerialized] bool m_IsPressed;
        [NonSerialized] int m_PressedUpdate = -1, m_ReleasedUpdate = -1, m_PerformedUpdate = -1;
        [NonSerialized] double m_StartTime, m_Time;

        [NonSerialized] internal static readonly List<InputAction> s_Enabled = new List<InputAction>();

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction() : this(null) { }
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Name = name;
            m_Type = type;
            m_Interactions = interactions;
            m_Processors = processors;
            m_ExpectedControlType = expectedControlType;
            m_Id = Guid.NewGuid().ToString();
            if (binding != null) m_SingletonActionBindings = new[] { new InputBinding(binding, name) { m_Id = Guid.NewGuid().ToString() } };
        }

        public string name => m_Name;
        public InputActionType type => m_Type;
        public Guid id => Guid.TryParse(m_Id, out var g) ? g : default;
        public string expectedControlType { get => m_ExpectedControlType; set => m_ExpectedControlType = value; }
        public bool wantsInitialStateCheck { get => m_Type == InputActionType.Value || m_InitialStateCheck; set => m_InitialStateCheck = value; }
        /// <summary>The map the action is part of; null for an action made on its own.</summary>
        public InputActionMap actionMap => m_ActionMap != null && m_ActionMap.m_SingletonAction == this ? null : m_ActionMap;
        public bool enabled => m_Enabled;
        public InputControl activeControl => m_Enabled && m_Phase != InputActionPhase.Waiting ? m_ActiveControl : null;
        public bool triggered => WasPerformedThisFrame();

        public ReadOnlyArray<InputBinding> bindings
        {
            get
            {
                var map = GetOrCreateActionMap();
                var list = new List<InputBinding>();
                foreach (int i in BindingIndicesInMap()) list.Add(map.m_Bindings[i]);
                return new ReadOnlyArray<InputBinding>(list.ToArray());
            }
        }

        /// <summary>
        /// This gives only "map/name" or the name, and "&lt;Unnamed&gt;" stays prefixed by the map
        /// name. Unity's InputAction.ToString also appends the bound controls in brackets.
        /// </summary>
        public override string ToString()
        {
            string n = m_Name ?? "<Unnamed>";
            return actionMap != null ? $"{actionMap.name}/{n}" : n;
        }

        // ---------------- map membership ----------------
        internal InputActionMap GetOrCreateActionMap()
        {
            if (m_ActionMap == null)
            {
                var map = new InputActionMap { m_SingletonAction = this };
                map.m_Actions.Add(this);
                if (m_SingletonActionBindings != null)
                    foreach (var b in m_SingletonActionBindings) map.m_Bindings.Add(b);
                m_ActionMap = map;
            }
            return m_ActionMap;
        }

        internal bool OwnsBinding(InputBinding b)
        {
            if (m_ActionMap != null && m_ActionMap.m_SingletonAction == this) return true;
            string a = b.m_Action;
            if (string.IsNullOrEmpty(a)) return false;
            if (string.Equals(a, m_Name, StringComparison.OrdinalIgnoreCase)) return true;
            string trimmed = a.Trim('{', '}');
            if (Guid.TryParse(trimmed, out var g) && g == id) return true;
            int slash = a.IndexOf('/');
            return slash >= 0 && m_ActionMap != null && string.Equals(a.Substring(0, slash), m_ActionMap.m_Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Substring(slash + 1), m_Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Indices into the map's binding list of this action's bindings (composite parts follow their composite).</summary>
        internal List<int> BindingIndicesInMap()
        {
            var map = GetOrCreateActionMap();
            var list = new List<int>();
            bool inMine = false;
            for (int i = 0; i < map.m_Bindings.Count; i++)
            {
                var b = map.m_Bindings[i];
                if (b.m_IsPartOfComposite) { if (inMine) list.Add(i); continue; }
                inMine = OwnsBinding(b);
                if (inMine) list.Add(i);
            }
            return list;
        }

        internal int MapIndexOf(int bindingIndex)
        {
            var idx = BindingIndicesInMap();
            if (bindingIndex < 0 || bindingIndex >= idx.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex), $"Binding index {bindingIndex} is out of range for action '{this}' with {idx.Count} bindings");
            return idx[bindingIndex];
        }

        // ---------------- enable / disable ----------------
        public void Enable()
        {
            if (m_Enabled) return;
            var map = GetOrCreateActionMap();
            m_ResolvedVersion = -1;
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            s_Enabled.Add(this);
            EnsureResolved();
            // a Value action (or one asking for it) looks at the controls' current state in the next
            // update; others only react to changes from now on
            foreach (var s in m_Sources)
            {
                if (wantsInitialStateCheck) { s.lastValue = s.ZeroValue(); s.lastMagnitude = 0f; }
                else s.Refresh();
            }
            InputSystem.RaiseActionChange(this, InputActionChange.ActionEnabled);
            map.OnActionEnabledChanged();
        }

        public void Disable()
        {
            if (!m_Enabled) return;
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed) Fire(InputActionPhase.Canceled);
            m_Enabled = false;
            m_Phase = InputActionPhase.Disabled;
            m_ActiveSource = null; m_ActiveControl = null; m_Value = null; m_IsPressed = false;
            s_Enabled.Remove(this);
            InputSystem.RaiseActionChange(this, InputActionChange.ActionDisabled);
            m_ActionMap?.OnActionEnabledChanged();
        }

        public void Dispose() => Disable();

        // ---------------- reading ----------------
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled || m_Phase == InputActionPhase.Waiting || m_Value == null)
            {
                if (m_Type == InputActionType.PassThrough && m_Value != null) return Convert<TValue>(m_Value, m_ActiveControl);
                return default;
            }
            return Convert<TValue>(m_Value, m_ActiveControl);
        }
        public bool IsPressed() => m_Enabled && m_IsPressed;
        public bool WasPerformedThisFrame() => m_Enabled && m_PerformedUpdate == InputSystem.s_UpdateCount;

        /// <summary>
        /// Reading a float from a Vector2 gives its magnitude, a Vector2 widens to a Vector3, and a
        /// float widens to a double. Unity's ReadValue throws when TValue does not match the value
        /// type of the control or composite.
        /// </summary>
        internal TValue Convert<TValue>(object value, InputControl control) where TValue : struct
        {
            if (value is TValue v) return v;
            if (typeof(TValue) == typeof(float) && value is Vector2 v2) return (TValue)(object)v2.magnitude;
            if (typeof(TValue) == typeof(Vector3) && value is Vector2 v3) return (TValue)(object)new Vector3(v3.x, v3.y, 0f);
            if (typeof(TValue) == typeof(double) && value is float f) return (TValue)(object)(double)f;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from control '{control?.path}' bound to action '{this}' (control is a '{control?.GetType().Name}' with value type '{value.GetType().Name}')");
        }

        // ---------------- binding resolution ----------------
        internal sealed class Part { public string name; public InputControl control; public string processors; }

        internal sealed class Composite
        {
            public string type;
            public Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<Part> parts = new List<Part>();

            public Composite(string path)
            {
                path = path ?? "";
                int paren = path.IndexOf('(');
                type = (paren >= 0 ? path.Substring(0, paren) : path).Trim();
                if (paren >= 0)
                    foreach (var kv in path.Substring(paren + 1).TrimEnd(')').Split(','))
                    {
                        int eq = kv.IndexOf('=');
                        if (eq > 0) parameters[kv.Substring(0, eq).Trim()] = kv.Substring(eq + 1).Trim();
                    }
            }

            float Param(string name, float def) => parameters.TryGetValue(name, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;

            /// <summary>The strongest control bound to the named part and its value.</summary>
            float PartValue(string name, out InputControl strongest)
            {
                float best = 0f; strongest = null;
                foreach (var p in parts)
                {
                    if (!string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    object v = Processors.Apply(Source.ReadControl(p.control), p.processors);
                    float f = v is float ff ? ff : v is Vector2 vv ? vv.magnitude : 0f;
                    if (strongest == null || Mathf.Abs(f) > Mathf.Abs(best)) { best = f; strongest = p.control; }
                }
                return best;
            }

            bool Pressed(string name, out InputControl c) => PartValue(name, out c) >= InputSystem.DefaultButtonPressPoint;

            public object Read(out InputControl active)
            {
                active = null;
                InputControl c1, c2, c3, c4;
                string t = type.ToLowerInvariant();
                switch (t)
                {
                    case "2dvector":
                    case "dpad":
                    {
                        int mode = (int)Param("mode", t == "dpad" ? 1 : 0); // 0 DigitalNormalized, 1 Digital, 2 Analog
                        float up = PartValue("up", out c1), down = PartValue("down", out c2), left = PartValue("left", out c3), right = PartValue("right", out c4);
                        if (mode != 2)
                        {
                            float pp = InputSystem.DefaultButtonPressPoint;
                            up = up >= pp ? 1f : 0f; down = down >= pp ? 1f : 0f; left = left >= pp ? 1f : 0f; right = right >= pp ? 1f : 0f;
                        }
                        var v = new Vector2(right - left, up - down);
                        if (mode == 0 && v.sqrMagnitude > 1f) v = v.normalized;
                        float best = -1f;
                        foreach (var (val, c) in new[] { (up, c1), (down, c2), (left, c3), (right, c4) })
                            if (c != null && val > best) { best = val; active = c; }
                        return v;
                    }
                    case "1daxis":
                    case "axis":
                    {
                        float neg = PartValue("negative", out c1), pos = PartValue("positive", out c2);
                        float min = Param("minValue", -1f), max = Param("maxValue", 1f);
                        int wins = (int)Param("whichSideWins", 0);
                        bool n = Mathf.Abs(neg) > 0f, p = Mathf.Abs(pos) > 0f;
                        float mid = (min + max) / 2f;
                        float value;
                        if (n && p) value = wins == 1 ? max * pos : wins == 2 ? min * neg : mid;
                        else if (n) value = mid + (min - mid) * Mathf.Abs(neg);
                        else if (p) value = mid + (max - mid) * Mathf.Abs(pos);
                        else value = mid;
                        active = Mathf.Abs(pos) >= Mathf.Abs(neg) ? (c2 ?? c1) : (c1 ?? c2);
                        return value;
                    }
                    case "buttonwithonemodifier":
                    case "onemodifier":
                    {
                        bool mod = Pressed("modifier", out c1);
                        float b = PartValue(t == "onemodifier" ? "binding" : "button", out c2);
                        active = c2;
                        return mod ? b : 0f;
                    }
                    case "buttonwithtwomodifiers":
                    case "twomodifiers":
                    {
                        bool m1 = Pressed("modifier1", out c1), m2 = Pressed("modifier2", out c2);
                        float b = PartValue(t == "twomodifiers" ? "binding" : "button", out c3);
                        active = c3;
                        return m1 && m2 ? b : 0f;
                    }
                    // Unity reports a composite name that has no registered composite as an error
                    // while resolving bindings. Here it is read as the part with the largest
                    // absolute value.
                    default:
                    {
                        // an unknown composite: the strongest part
                        float best = 0f;
                        foreach (var p in parts)
                        {
                            float f = PartValue(p.name, out var c);
                            if (active == null || Mathf.Abs(f) > Mathf.Abs(best)) { best = f; active = c; }
                        }
                        return best;
                    }
                }
            }
        }

        internal sealed class Source
        {
            public int mapBindingIndex;
            public InputControl control;
            public Composite composite;
            public string processors, actionProcessors;
            public object lastValue;
            public float lastMagnitude;
            public InputControl lastControl;

            internal static object ReadControl(InputControl c)
            {
                switch (c)
                {
                    case InputControl<float> f: return f.ReadValue();
                    case InputControl<Vector2> v: return v.ReadValue();
                    default: return c.ReadValueAsObject() ?? 0f;
                }
            }

            public object Read(out float magnitude, out InputControl active)
            {
                object v;
                if (control != null) { v = ReadControl(control); active = control; }
                else v = composite.Read(out active);
                v = Processors.Apply(v, processors);
                v = Processors.Apply(v, actionProcessors);
                magnitude = v is float f ? Mathf.Abs(f) : v is Vector2 vv ? vv.magnitude : 0f;
                return v;
            }

            public object ZeroValue()
            {
                var v = Read(out _, out _);
                return v is Vector2 ? (object)Vector2.zero : 0f;
            }

            /// <summary>Takes the current state as the baseline; tells whether it differs from the last one.</summary>
            public bool Refresh()
            {
                var v = Read(out var m, out var c);
                bool changed = !ValueEquals(v, lastValue);
                lastValue = v; lastMagnitude = m; lastControl = c;
                return changed;
            }

            static bool ValueEquals(object a, object b)
            {
                if (a == null || b == null) return a == b;
                if (a is float fa && b is float fb) return fa == fb;
                if (a is Vector2 va && b is Vector2 vb) return va.x == vb.x && va.y == vb.y;
                return a.Equals(b);
            }
        }

        internal void EnsureResolved()
        {
            if (m_Sources != null && m_ResolvedVersion == InputSystem.s_BindingsVersion) return;
            bool hadSources = m_Sources != null;
            m_ResolvedVersion = InputSystem.s_BindingsVersion;
            var map = GetOrCreateActionMap();
            var devices = map.EffectiveDevices();
            var list = new List<Source>();
            var mb = map.m_Bindings;
            foreach (int i in BindingIndicesInMap())
            {
                var b = mb[i];
                if (b.m_IsPartOfComposite) continue;
                if (b.m_IsComposite)
                {
                    var comp = new Composite(b.effectivePath);
                    for (int j = i + 1; j < mb.Count && mb[j].m_IsPartOfComposite; j++)
                    {
                        var part = mb[j];
                        if (!map.PassesMasks(part)) continue;
                        foreach (var c in InputControlPath.FindControls(part.effectivePath, devices))
                            comp.parts.Add(new Part { name = part.m_Name, control = c, processors = part.effectiveProcessors });
                    }
                    if (comp.parts.Count > 0)
                        list.Add(new Source { mapBindingIndex = i, composite = comp, processors = b.effectiveProcessors, actionProcessors = m_Processors });
                    continue;
                }
                if (!map.PassesMasks(b)) continue;
                foreach (var c in InputControlPath.FindControls(b.effectivePath, devices))
                    list.Add(new Source { mapBindingIndex = i, control = c, processors = b.effectiveProcessors, actionProcessors = m_Processors });
            }
            // keep the state of sources that stay bound; new ones start from the current state
            var old = m_Sources;
            foreach (var s in list)
            {
                Source same = old?.Find(o => o.mapBindingIndex == s.mapBindingIndex && o.control == s.control && (o.composite == null) == (s.composite == null));
                if (same != null && s.control != null) { s.lastValue = same.lastValue; s.lastMagnitude = same.lastMagnitude; s.lastControl = same.lastControl; }
                else s.Refresh();
            }
            if (m_ActiveSource != null && !list.Contains(m_ActiveSource))
                m_ActiveSource = list.Find(s => s.mapBindingIndex == m_ActiveSource.mapBindingIndex && s.control == m_ActiveSource.control);
            m_Sources = list;
            if (hadSources && m_Enabled && m_Phase != InputActionPhase.Waiting) m_NeedsEvaluation = true;
        }

        /// <summary>The device's controls count as at rest for the next evaluation: the event that brought the device in (a
        /// control scheme switch) then reaches the action, as in Unity, which switches before the event's state is applied.</summary>
        internal void TakeDeviceFromRest(InputDevice device)
        {
            if (!m_Enabled) return;
            EnsureResolved();
            foreach (var s in m_Sources)
                if (s.control != null ? s.control.device == device : s.composite.parts.Exists(p => p.control.device == device))
                { s.lastValue = s.ZeroValue(); s.lastMagnitude = 0f; }
        }

        // ---------------- evaluation ----------------
        internal static void ProcessAll()
        {
            foreach (var a in s_Enabled.ToArray())
                if (a.m_Enabled) a.Evaluate();
        }

        void Evaluate()
        {
            EnsureResolved();
            var changed = new List<Source>();
            foreach (var s in m_Sources) if (s.Refresh()) changed.Add(s);
            if (changed.Count == 0 && !m_NeedsEvaluation) return;
            m_NeedsEvaluation = false;

            float pp = InputSystem.DefaultButtonPressPoint;
            if (m_Type == InputActionType.PassThrough)
            {
                foreach (var s in changed)
                {
                    if (!m_Enabled) return;
                    m_ActiveSource = s; m_ActiveControl = s.lastControl; m_Value = s.lastValue;
                    UpdatePressed(s.lastMagnitude, pp);
                    Fire(InputActionPhase.Performed);
                }
                return;
            }

            Source best = null;
            foreach (var s in m_Sources)
                if (best == null || s.lastMagnitude > best.lastMagnitude || (s.lastMagnitude == best.lastMagnitude && s == m_ActiveSource)) best = s;
            float mag = best?.lastMagnitude ?? 0f;
            object oldValue = m_Value;
            if (mag > 0f) { m_ActiveSource = best; m_ActiveControl = best.lastControl; m_Value = best.lastValue; }
            UpdatePressed(mag, pp);

            if (m_Type == InputActionType.Button)
            {
                switch (m_Phase)
                {
                    case InputActionPhase.Waiting:
                        if (mag > 0f)
                        {
                            Fire(InputActionPhase.Started);
                            if (m_Enabled && m_Phase == InputActionPhase.Started && mag >= pp) Fire(InputActionPhase.Performed);
                        }
                        break;
                    case InputActionPhase.Started:
                        if (mag >= pp) Fire(InputActionPhase.Performed);
                        else if (mag <= 0f) Fire(InputActionPhase.Canceled);
                        break;
                    case InputActionPhase.Performed:
                        if (mag < pp * InputSystem.ButtonReleaseThreshold) Fire(InputActionPhase.Canceled);
                        break;
                }
            }
            else
            {
                if (mag > 0f)
                {
                    if (m_Phase == InputActionPhase.Waiting)
                    {
                        Fire(InputActionPhase.Started);
                        if (m_Enabled && m_Phase == InputActionPhase.Started) Fire(InputActionPhase.Performed);
                    }
                    else if (oldValue == null || !oldValue.Equals(m_Value)) Fire(InputActionPhase.Performed);
                }
                else if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed) Fire(InputActionPhase.Canceled);
            }
        }

        void UpdatePressed(float magnitude, float pressPoint)
        {
            if (!m_IsPressed && magnitude >= pressPoint) { m_IsPressed = true; m_PressedUpdate = InputSystem.s_UpdateCount; }
            else if (m_IsPressed && magnitude < pressPoint * InputSystem.ButtonReleaseThreshold) { m_IsPressed = false; m_ReleasedUpdate = InputSystem.s_UpdateCount; }
        }

        void Fire(InputActionPhase newPhase)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            m_Phase = newPhase;
            m_Time = now;
            if (newPhase == InputActionPhase.Started) m_StartTime = now;
            if (newPhase == InputActionPhase.Performed) { m_PerformedUpdate = InputSystem.s_UpdateCount; if (m_Type == InputActionType.PassThrough) m_StartTime = now; }
            var ctx = new CallbackContext(this, newPhase, m_ActiveControl, newPhase == InputActionPhase.Canceled ? null : m_Value, now, m_StartTime);
            var handlers = newPhase == InputActionPhase.Started ? started : newPhase == InputActionPhase.Performed ? performed : canceled;
            InputSystem.InvokeSafe(handlers, ctx);
            m_ActionMap?.RaiseActionTriggered(ctx);
            InputSystem.RaiseActionChange(this, newPhase == InputActionPhase.Started ? InputActionChange.ActionStarted
                : newPhase == InputActionPhase.Performed ? InputActionChange.ActionPerformed : InputActionChange.ActionCanceled);
            if (newPhase == InputActionPhase.Canceled && m_Phase == InputActionPhase.Canceled)
            {
                m_Phase = m_Enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
                m_ActiveSource = null; m_Value = null;
            }
        }

        // ---------------- callback context ----------------
        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputActionPhase m_Phase;
            readonly InputControl m_Control;
            readonly object m_Value;
            readonly double m_Time, m_StartTime;

            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control, object value, double time, double startTime)
            {
                m_Action = action; m_Phase = phase; m_Control = control; m_Value = value; m_Time = time; m_StartTime = startTime;
            }

            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} control={m_Control} value={m_Value} }}";
        }
    }

    /// <summary>The processors bindings and actions name ("invertVector2", "scale(factor=2)", "normalizeVector2", ...).</summary>
    internal static class Processors
    {
        internal static object Apply(object value, string processors)
        {
            if (string.IsNullOrEmpty(processors)) return value;
            foreach (var raw in SplitTop(processors))
            {
                string p = raw.Trim();
                if (p.Length == 0) continue;
                int paren = p.IndexOf('(');
                string name = (paren >= 0 ? p.Substring(0, paren) : p).Trim().ToLowerInvariant();
                var args = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                if (paren >= 0)
                    foreach (var kv in p.Substring(paren + 1).TrimEnd(')').Split(','))
                    {
                        int eq = kv.IndexOf('=');
                        if (eq > 0 && float.TryParse(kv.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) args[kv.Substring(0, eq).Trim()] = f;
                        else if (eq > 0 && bool.TryParse(kv.Substring(eq + 1).Trim(), out var bl)) args[kv.Substring(0, eq).Trim()] = bl ? 1f : 0f;
                    }
                float A(string k, float d) => args.TryGetValue(k, out var v) ? v : d;
                // Only the processor names in this switch change the value. Any other name passes
                // the value through untouched, whereas Unity reports a processor name that has no
                // registered processor as an error during binding resolution.
                switch (name)
                {
                    case "invert": if (value is float fi) value = -fi; break;
                    case "invertvector2": if (value is Vector2 vi) value = new Vector2(A("invertX", 1) != 0 ? -vi.x : vi.x, A("invertY", 1) != 0 ? -vi.y : vi.y); break;
                    case "scale": if (value is float fs) value = fs * A("factor", 1f); break;
                    case "scalevector2": if (value is Vector2 vs) value = new Vector2(vs.x * A("x", 1f), vs.y * A("y", 1f)); break;
                    case "normalizevector2": if (value is Vector2 vn) value = vn.normalized; break;
                    case "clamp": if (value is float fc) value = Mathf.Clamp(fc, A("min", 0f), A("max", 1f)); break;
                    case "axisdeadzone":
                        if (value is float fa)
                        {
                            float min = A("min", 0.125f), max = A("max", 0.925f), abs = Mathf.Abs(fa);
                            value = abs < min ? 0f : abs > max ? Mathf.Sign(fa) : Mathf.Sign(fa) * ((abs - min) / (max - min));
                        }
                        break;
                    case "stickdeadzone":
                        if (value is Vector2 vd)
                        {
                            float min = A("min", 0.125f), max = A("max", 0.925f), m = vd.magnitude;
                            value = m < min ? Vector2.zero : vd.normalized * (m > max ? 1f : (m - min) / (max - min));
                        }
                        break;
                }
            }
            return value;
        }

        static IEnumerable<string> SplitTop(string s)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') depth--;
                else if (s[i] == ',' && depth == 0) { yield return s.Substring(start, i - start); start = i + 1; }
            }
            yield return s.Substring(start);
        }
    }
}
