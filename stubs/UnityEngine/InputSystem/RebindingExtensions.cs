// Stand-in for UnityEngine.InputSystem.InputActionRebindingExtensions (Input System package):
// binding overrides, their JSON ({"bindings":[{"action":"Map/Action","id","path","interactions",
// "processors"}]}, matched back by binding id), binding display strings, and the interactive
// RebindingOperation, which listens to the devices in the input phase and takes the first matching
// press.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // ---------------- overrides ----------------
        static void SetBinding(InputAction action, int bindingIndex, Func<InputBinding, InputBinding> change)
        {
            var map = action.GetOrCreateActionMap();
            int mi = action.MapIndexOf(bindingIndex);
            map.m_Bindings[mi] = change(map.m_Bindings[mi]);
            InputSystem.BindingsChanged();
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            SetBinding(action, bindingIndex, b => { b.m_OverridePath = path; return b; });
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            SetBinding(action, bindingIndex, b =>
            {
                b.m_OverridePath = bindingOverride.m_OverridePath;
                b.m_OverrideInteractions = bindingOverride.m_OverrideInteractions;
                b.m_OverrideProcessors = bindingOverride.m_OverrideProcessors;
                return b;
            });
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            var map = action.GetOrCreateActionMap();
            foreach (int mi in action.BindingIndicesInMap())
            {
                var b = map.m_Bindings[mi];
                b.m_OverridePath = null; b.m_OverrideInteractions = null; b.m_OverrideProcessors = null;
                map.m_Bindings[mi] = b;
            }
            InputSystem.BindingsChanged();
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            foreach (var a in actions.ToArray()) a.RemoveAllBindingOverrides();
        }

        // ---------------- override JSON ----------------
        static string ActionPath(InputAction a) => a.actionMap != null ? $"{a.actionMap.name}/{a.name}" : a.name;

        static string WriteOverrides(IEnumerable<InputAction> actions)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                w.WriteStartArray("bindings");
                foreach (var a in actions)
                    foreach (var b in a.bindings)
                    {
                        if (!b.hasOverrides) continue;
                        w.WriteStartObject();
                        w.WriteString("action", ActionPath(a));
                        w.WriteString("id", b.m_Id);
                        if (b.m_OverridePath != null) w.WriteString("path", b.m_OverridePath); else w.WriteNull("path");
                        if (b.m_OverrideInteractions != null) w.WriteString("interactions", b.m_OverrideInteractions); else w.WriteNull("interactions");
                        if (b.m_OverrideProcessors != null) w.WriteString("processors", b.m_OverrideProcessors); else w.WriteNull("processors");
                        w.WriteEndObject();
                    }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void ReadOverrides(IEnumerable<InputAction> actions, string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            var list = actions.ToList();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
            if (!doc.RootElement.TryGetProperty("bindings", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var e in arr.EnumerateArray())
            {
                string S(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                string id = S("id"), actionName = S("action");
                foreach (var a in list)
                {
                    var bs = a.bindings;
                    for (int i = 0; i < bs.Count; i++)
                    {
                        if (string.IsNullOrEmpty(id) || !string.Equals(bs[i].m_Id, id, StringComparison.OrdinalIgnoreCase)) continue;
                        if (actionName != null && !string.Equals(actionName, ActionPath(a), StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(actionName, a.name, StringComparison.OrdinalIgnoreCase)) continue;
                        var o = new InputBinding { m_OverridePath = S("path"), m_OverrideInteractions = S("interactions"), m_OverrideProcessors = S("processors") };
                        a.ApplyBindingOverride(i, o);
                    }
                }
            }
        }

        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions) => WriteOverrides(actions.ToArray());

        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true)
        {
            if (removeExisting) actions.RemoveAllBindingOverrides();
            ReadOverrides(actions.ToArray(), json);
        }

        // ---------------- display strings ----------------
        public static string GetBindingDisplayString(this InputAction action, InputBinding.DisplayStringOptions options = default, string group = null)
            => group != null ? action.GetBindingDisplayString(InputBinding.MaskByGroup(group), options) : action.GetBindingDisplayString(default(InputBinding), options);

        /// <summary>Every binding the mask matches (composites as a whole), joined with " | ".</summary>
        public static string GetBindingDisplayString(this InputAction action, InputBinding bindingMask, InputBinding.DisplayStringOptions options = default)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            string result = "";
            var bs = action.bindings;
            for (int i = 0; i < bs.Count; i++)
            {
                if (bs[i].isPartOfComposite) continue;
                if (!bindingMask.Matches(bs[i])) continue;
                string text = action.GetBindingDisplayString(i, options);
                result = result != "" ? $"{result} | {text}" : text;
            }
            return result;
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default)
            => action.GetBindingDisplayString(bindingIndex, out _, out _, options);

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, out string deviceLayoutName, out string controlPath,
            InputBinding.DisplayStringOptions options = default)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            deviceLayoutName = null; controlPath = null;
            var bs = action.bindings;
            if (bindingIndex < 0 || bindingIndex >= bs.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            var b = bs[bindingIndex];
            if (!b.isComposite) return b.ToDisplayString(out deviceLayoutName, out controlPath, options);

            // "{up}/{left}/{down}/{right}" and the other composites' formats, from their parts
            var parts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            for (int i = bindingIndex + 1; i < bs.Count && bs[i].isPartOfComposite; i++)
            {
                string t = bs[i].ToDisplayString(options);
                if (string.IsNullOrEmpty(t)) continue;
                string n = bs[i].name ?? "";
                if (!parts.TryGetValue(n, out var l)) parts[n] = l = new List<string>();
                l.Add(t);
            }
            string P(string n) => parts.TryGetValue(n, out var l) ? string.Join("|", l) : "";
            string type = new InputAction.Composite(b.effectivePath).type.ToLowerInvariant();
            string s;
            switch (type)
            {
                case "2dvector": case "dpad": s = $"{P("up")}/{P("left")}/{P("down")}/{P("right")}"; break;
                case "1daxis": case "axis": s = $"{P("negative")}/{P("positive")}"; break;
                case "buttonwithonemodifier": s = $"{P("modifier")}+{P("button")}"; break;
                case "onemodifier": s = $"{P("modifier")}+{P("binding")}"; break;
                case "buttonwithtwomodifiers": s = $"{P("modifier1")}+{P("modifier2")}+{P("button")}"; break;
                case "twomodifiers": s = $"{P("modifier1")}+{P("modifier2")}+{P("binding")}"; break;
                default: s = string.Join("/", parts.Values.Select(l => string.Join("|", l))); break;
            }
            if ((options & InputBinding.DisplayStringOptions.DontIncludeInteractions) == 0) s = InputBinding.WithInteractions(s, b.effectiveInteractions);
            return s;
        }

        // ---------------- interactive rebinding ----------------
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var op = new RebindingOperation().WithAction(action);
            if (bindingIndex >= 0) op.WithTargetBinding(bindingIndex);
            return op;
        }

        public sealed class RebindingOperation : IDisposable
        {
            public const float kDefaultMagnitudeThreshold = 0.2f;
            internal static readonly List<RebindingOperation> s_Active = new List<RebindingOperation>();

            InputAction m_Action;
            int m_TargetBindingIndex = -1;
            InputBinding? m_BindingMask;
            /// <summary>
            /// Only WithAction and WithTargetBinding set this here; Unity's operation also lets
            /// callers set it directly through WithExpectedControlType.
            /// </summary>
            string m_ExpectedLayout;
            /// <summary>
            /// No method in this stub adds to m_Include, so Accepts never narrows by include paths;
            /// Unity fills such a list through WithControlsHavingToMatchPath.
            /// </summary>
            readonly List<string> m_Include = new List<string>(), m_Exclude = new List<string>(), m_Cancel = new List<string>();
            /// <summary>
            /// No method sets m_WaitAfterMatch or m_Magnitude, so the wait stays 0 and OnEvent
            /// calls Complete on the first match, and the threshold stays at 0.2; Unity changes
            /// them through OnMatchWaitForAnother and WithMagnitudeHavingToBeGreaterThan.
            /// </summary>
            float m_Timeout, m_WaitAfterMatch, m_Magnitude = kDefaultMagnitudeThreshold;
            /// <summary>
            /// m_Generalize stays true and m_AddNewBinding stays false, because no method changes
            /// them: every chosen path is written as "&lt;layout&gt;" plus the control's path below
            /// its device, and a new binding is added only when ApplyOverride finds no binding to
            /// override. Unity changes these through WithoutGeneralizingPath and
            /// WithRebindAddingNewBinding.
            /// </summary>
            bool m_Generalize = true, m_AddNewBinding, m_IgnoreNoisy = true;
            /// <summary>
            /// m_OnPotentialMatch is never set here, so OnEvent's potential-match call does
            /// nothing; Unity sets it through OnPotentialMatch.
            /// </summary>
            Action<RebindingOperation> m_OnComplete, m_OnCancel, m_OnPotentialMatch;
            /// <summary>
            /// No method sets these two callbacks, so Complete always builds the path itself and
            /// writes it through ApplyOverride; Unity sets them through OnGeneratePath and
            /// OnApplyBinding.
            /// </summary>
            Func<InputControl, string> m_OnGeneratePath;
            Action<RebindingOperation, string> m_OnApplyBinding;
            readonly List<InputControl> m_Candidates = new List<InputControl>();
            readonly List<float> m_Scores = new List<float>();
            InputControl m_Selected;
            double m_StartTime = -1, m_LastMatchTime = -1;
            bool m_Started, m_Completed, m_Canceled;
            public InputControl selectedControl => m_Selected;

            public RebindingOperation WithAction(InputAction action)
            {
                m_Action = action;
                if (m_ExpectedLayout == null && !string.IsNullOrEmpty(action?.expectedControlType)) m_ExpectedLayout = action.expectedControlType;
                else if (m_ExpectedLayout == null && action != null && action.type == InputActionType.Button) m_ExpectedLayout = "Button";
                return this;
            }
            public RebindingOperation WithTargetBinding(int bindingIndex)
            {
                m_TargetBindingIndex = bindingIndex;
                var bs = m_Action?.bindings;
                if (bs.HasValue && bindingIndex >= 0 && bindingIndex < bs.Value.Count && bs.Value[bindingIndex].isPartOfComposite && m_Action.type != InputActionType.Button)
                    m_ExpectedLayout = "Button";
                return this;
            }
            public RebindingOperation WithBindingMask(InputBinding? bindingMask) { m_BindingMask = bindingMask; return this; }
            public RebindingOperation WithBindingGroup(string group) => WithBindingMask(new InputBinding { groups = group });
            public RebindingOperation WithControlsExcluding(string path) { m_Exclude.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { m_Cancel.Add(binding); return this; }
            public RebindingOperation WithTimeout(float timeInSeconds) { m_Timeout = timeInSeconds; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_OnCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (m_Started) return this;
                if (m_Action == null) throw new InvalidOperationException("Must set action to rebind (WithAction)");
                if (m_Action.enabled) throw new InvalidOperationException($"Cannot rebind action '{m_Action}' while it is enabled");
                m_Started = true; m_Completed = false; m_Canceled = false;
                m_StartTime = Time.realtimeSinceStartupAsDouble;
                m_LastMatchTime = -1;
                m_Candidates.Clear(); m_Scores.Clear(); m_Selected = null;
                s_Active.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!m_Started || m_Completed || m_Canceled) return;
                m_Canceled = true;
                s_Active.Remove(this);
                if (m_OnCancel != null) InputSystem.InvokeSafe(m_OnCancel, this);
            }

            public void Complete()
            {
                if (!m_Started || m_Completed || m_Canceled) return;
                if (m_Candidates.Count == 0) { Cancel(); return; }
                m_Selected = m_Candidates[0];
                m_Completed = true;
                s_Active.Remove(this);
                string path = m_OnGeneratePath?.Invoke(m_Selected) ?? (m_Generalize ? GeneralPath(m_Selected) : m_Selected.path);
                try
                {
                    if (m_OnApplyBinding != null) m_OnApplyBinding(this, path);
                    else ApplyOverride(path);
                }
                catch (Exception e) { EngineLoop.ReportException(e); }
                if (m_OnComplete != null) InputSystem.InvokeSafe(m_OnComplete, this);
            }

            /// <summary>
            /// The magnitude argument is ignored and a control already listed is skipped without
            /// updating its score; Unity's operation keeps each candidate's magnitude and exposes
            /// the list through its magnitudes property.
            /// </summary>
            public void AddCandidate(InputControl control, float score, float magnitude = -1)
            {
                if (m_Candidates.Contains(control)) return;
                m_Candidates.Add(control); m_Scores.Add(score);
            }

            public void Dispose()
            {
                s_Active.Remove(this);
                m_OnComplete = m_OnCancel = m_OnPotentialMatch = null;
            }

            static bool IsButtonLayout(string l)
                => string.Equals(l, "Button", StringComparison.OrdinalIgnoreCase) || string.Equals(l, "Key", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(l, "AnyKey", StringComparison.OrdinalIgnoreCase);

            static string GeneralPath(InputControl control)
            {
                var dev = control.device;
                string rel = control.path.Substring(dev.path.Length);
                return $"<{dev.layout}>{rel}";
            }

            void ApplyOverride(string path)
            {
                var bs = m_Action.bindings;
                int index = m_TargetBindingIndex;
                if (index < 0 && !m_AddNewBinding)
                    for (int i = 0; i < bs.Count; i++)
                        if (!bs[i].isComposite && (!m_BindingMask.HasValue || m_BindingMask.Value.Matches(bs[i], true))) { index = i; break; }
                if (index < 0)
                {
                    m_Action.AddBinding(path, groups: m_BindingMask?.groups);
                    return;
                }
                m_Action.ApplyBindingOverride(index, path);
            }

            bool Accepts(InputControl c)
            {
                if (m_IgnoreNoisy && c.noisy) return false;
                if (m_Include.Count > 0 && !m_Include.Any(p => InputControlPath.MatchesPrefix(p, c))) return false;
                if (m_Exclude.Any(p => InputControlPath.MatchesPrefix(p, c))) return false;
                if (!string.IsNullOrEmpty(m_ExpectedLayout) && !c.IsLayout(m_ExpectedLayout)) return false;
                return true;
            }

            void OnEvent(InputDevice device, List<ButtonControl> newlyPressed, double now)
            {
                if (newlyPressed.Any(b => m_Cancel.Any(p => InputControlPath.MatchesPrefix(p, b)))) { Cancel(); return; }
                bool found = false;
                foreach (var b in newlyPressed)
                    if (!b.synthetic && Accepts(b)) { AddCandidate(b, 1f); found = true; }
                // actions that want a stick, dpad or axis: the control of that layout actuated past the threshold
                if (!found && !string.IsNullOrEmpty(m_ExpectedLayout) && !IsButtonLayout(m_ExpectedLayout))
                    foreach (var c in device.m_All)
                        if (!(c is ButtonControl) && !c.synthetic && Accepts(c) && c.EvaluateMagnitude() >= m_Magnitude) { AddCandidate(c, c.EvaluateMagnitude()); found = true; }
                if (!found) return;
                m_Selected = m_Candidates[0];
                if (m_OnPotentialMatch != null) InputSystem.InvokeSafe(m_OnPotentialMatch, this);
                if (m_Completed || m_Canceled) return;
                if (m_WaitAfterMatch > 0f) m_LastMatchTime = now;
                else Complete();
            }

            internal static void OnDeviceEvent(InputDevice device, List<ButtonControl> newlyPressed, double now)
            {
                foreach (var op in s_Active.ToArray())
                    if (op.m_Started && !op.m_Completed && !op.m_Canceled) op.OnEvent(device, newlyPressed, now);
            }

            internal static void Tick(double now)
            {
                foreach (var op in s_Active.ToArray())
                {
                    if (!op.m_Started || op.m_Completed || op.m_Canceled) continue;
                    if (op.m_LastMatchTime >= 0 && now - op.m_LastMatchTime >= op.m_WaitAfterMatch) op.Complete();
                    else if (op.m_Timeout > 0f && now - op.m_StartTime >= op.m_Timeout)
                    {
                        if (op.m_Candidates.Count > 0) op.Complete(); else op.Cancel();
                    }
                }
            }
        }
    }
}
