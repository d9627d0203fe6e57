// Stand-in for UnityEngine.InputSystem.InputActionMap, IInputActionCollection(2) and
// InputControlScheme (Input System package): named actions with their bindings, enabled together,
// restricted by a binding mask and a device list (set by InputUser pairing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public interface IInputActionCollection : IEnumerable<InputAction>
    {
        InputBinding? bindingMask { get; set; }
        ReadOnlyArray<InputDevice>? devices { get; set; }
        ReadOnlyArray<InputControlScheme> controlSchemes { get; }
        bool Contains(InputAction action);
        void Enable();
        void Disable();
    }

    public interface IInputActionCollection2 : IInputActionCollection
    {
        IEnumerable<InputBinding> bindings { get; }
        InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false);
        int FindBinding(InputBinding mask, out InputAction action);
    }

    [Serializable]
    public sealed class InputActionMap : IInputActionCollection2, IDisposable
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal string m_Id;
        [SerializeField] internal List<InputAction> m_Actions = new List<InputAction>();
        [SerializeField] internal List<InputBinding> m_Bindings = new List<InputBinding>();
        [NonSerialized] internal InputActionAsset m_Asset;
        [NonSerialized] internal InputAction m_SingletonAction;
        [NonSerialized] internal InputBinding? m_BindingMask;
        [NonSerialized] internal InputDevice[] m_Devices;
        [NonSerialized] bool m_WasEnabled;

        public event Action<InputAction.CallbackContext> actionTriggered;

        public InputActionMap() { m_Id = Guid.NewGuid().ToString(); }
        public InputActionMap(string name) : this() { m_Name = name; }

        public string name => m_Name;
        public Guid id => Guid.TryParse(m_Id, out var g) ? g : default;
        public InputActionAsset asset => m_Asset;
        public bool enabled => m_Actions.Any(a => a.m_Enabled);
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());
        IEnumerable<InputBinding> IInputActionCollection2.bindings => bindings;
        public ReadOnlyArray<InputControlScheme> controlSchemes => m_Asset != null ? m_Asset.controlSchemes : new ReadOnlyArray<InputControlScheme>(new InputControlScheme[0]);

        public InputBinding? bindingMask
        {
            get => m_BindingMask;
            set { m_BindingMask = value; InputSystem.BindingsChanged(); }
        }

        public ReadOnlyArray<InputDevice>? devices
        {
            get => m_Devices != null ? new ReadOnlyArray<InputDevice>(m_Devices) : m_Asset?.devices;
            set { m_Devices = value?.ToArray(); InputSystem.BindingsChanged(); }
        }

        internal IEnumerable<InputDevice> EffectiveDevices()
        {
            var list = m_Devices ?? m_Asset?.m_Devices;
            return list != null ? list.Where(d => d.m_Added) : InputSystem.s_Devices.ToArray();
        }

        /// <summary>Binding masks of the asset and of the map; a binding without groups passes any mask.</summary>
        internal bool PassesMasks(InputBinding b)
        {
            if (m_BindingMask.HasValue && !m_BindingMask.Value.Matches(b, true)) return false;
            if (m_Asset != null && m_Asset.m_BindingMask.HasValue && !m_Asset.m_BindingMask.Value.Matches(b, true)) return false;
            return true;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            string key = actionNameOrId.Trim('{', '}');
            bool isId = Guid.TryParse(key, out var g);
            foreach (var a in m_Actions)
                if ((isId && a.id == g) || string.Equals(a.m_Name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return null;
        }

        public int FindBinding(InputBinding mask, out InputAction action)
        {
            foreach (var a in m_Actions)
            {
                var bs = a.bindings;
                for (int i = 0; i < bs.Count; i++)
                    if (mask.Matches(bs[i])) { action = a; return i; }
            }
            action = null;
            return -1;
        }

        public bool Contains(InputAction action) => action != null && m_Actions.Contains(action);
        public void Enable() { foreach (var a in m_Actions.ToArray()) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions.ToArray()) a.Disable(); }
        public void Dispose() => Disable();

        internal void OnActionEnabledChanged()
        {
            bool now = enabled;
            if (now == m_WasEnabled) return;
            m_WasEnabled = now;
            if (m_SingletonAction == null) InputSystem.RaiseActionChange(this, now ? InputActionChange.ActionMapEnabled : InputActionChange.ActionMapDisabled);
        }

        internal void RaiseActionTriggered(InputAction.CallbackContext ctx) => InputSystem.InvokeSafe(actionTriggered, ctx);

        public InputActionMap Clone()
        {
            var map = new InputActionMap(m_Name) { m_Id = m_Id };
            foreach (var a in m_Actions)
            {
                var c = new InputAction(a.m_Name, a.m_Type, null, a.m_Interactions, a.m_Processors, a.m_ExpectedControlType) { m_Id = a.m_Id, m_InitialStateCheck = a.m_InitialStateCheck, m_ActionMap = map };
                map.m_Actions.Add(c);
            }
            foreach (var b in m_Bindings)
            {
                var copy = b;
                copy.m_OverridePath = null; copy.m_OverrideInteractions = null; copy.m_OverrideProcessors = null;
                map.m_Bindings.Add(copy);
            }
            return map;
        }

        public IEnumerator<InputAction> GetEnumerator() => ((IEnumerable<InputAction>)m_Actions.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => m_Asset != null ? $"{m_Asset.name}:{m_Name}" : (m_Name ?? "<Unnamed Action Map>");
    }

    [Serializable]
    public struct InputControlScheme : IEquatable<InputControlScheme>
    {
        [SerializeField] internal string m_Name, m_BindingGroup;
        [SerializeField] internal DeviceRequirement[] m_DeviceRequirements;

        public InputControlScheme(string name, IEnumerable<DeviceRequirement> devices = null, string bindingGroup = null)
        {
            m_Name = name;
            m_BindingGroup = string.IsNullOrEmpty(bindingGroup) ? name : bindingGroup;
            m_DeviceRequirements = devices?.ToArray() ?? new DeviceRequirement[0];
        }

        public string name => m_Name;
        public string bindingGroup { get => m_BindingGroup; set => m_BindingGroup = value; }

        /// <summary>Devices out of the given ones that meet the requirements; null when a required one is missing.</summary>
        internal List<InputDevice> PickDevicesFrom(IList<InputDevice> available)
        {
            // a requirement marked isOR belongs to the group of the one before it
            var picked = new List<InputDevice>();
            var reqs = m_DeviceRequirements ?? new DeviceRequirement[0];
            bool group = true;
            for (int i = 0; i < reqs.Length; i++)
            {
                var r = reqs[i];
                if (r.isOR) { if (group) continue; }
                else { if (!group) return null; group = false; }
                var d = available.FirstOrDefault(x => !picked.Contains(x) && InputControlPath.Matches(r.controlPath, x));
                if (d != null) picked.Add(d);
                if (d != null || r.isOptional) group = true;
            }
            return group ? picked : null;
        }

        /// <summary>
        /// Only the name and the binding group are compared here, so two schemes that differ only
        /// in their device requirements are equal. The Input System's own `Equals` compares the
        /// device requirements as well.
        /// </summary>
        public bool Equals(InputControlScheme other) => string.Equals(m_Name, other.m_Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(m_BindingGroup, other.m_BindingGroup, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is InputControlScheme s && Equals(s);
        public override int GetHashCode() => (m_Name ?? "").ToLowerInvariant().GetHashCode();
        public static bool operator ==(InputControlScheme a, InputControlScheme b) => a.Equals(b);
        public static bool operator !=(InputControlScheme a, InputControlScheme b) => !a.Equals(b);
        public override string ToString() => m_Name;

        [Serializable]
        public struct DeviceRequirement : IEquatable<DeviceRequirement>
        {
            [SerializeField] internal string m_ControlPath;
            [SerializeField] internal bool m_IsOptional, m_IsOR;
            public string controlPath { get => m_ControlPath; set => m_ControlPath = value; }
            public bool isOptional { get => m_IsOptional; set => m_IsOptional = value; }
            public bool isOR { get => m_IsOR; set => m_IsOR = value; }
            public bool Equals(DeviceRequirement other) => m_ControlPath == other.m_ControlPath && m_IsOptional == other.m_IsOptional && m_IsOR == other.m_IsOR;
            public override bool Equals(object obj) => obj is DeviceRequirement d && Equals(d);
            public override int GetHashCode() => (m_ControlPath ?? "").GetHashCode();
            public override string ToString() => m_ControlPath + (m_IsOptional ? " (Optional)" : "");
        }
    }
}
