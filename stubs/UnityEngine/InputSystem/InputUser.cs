// Stand-in for UnityEngine.InputSystem.Users.InputUser (Input System package): users with paired
// devices and associated actions. Pairing sets the actions' device list to the paired devices and
// ActivateControlScheme sets their binding mask to the scheme's group, so each user's actions read
// only its own devices and bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Users
{
    public enum InputUserChange
    {
        Added, Removed, DevicePaired, DeviceUnpaired, ControlSchemeChanged, ControlsChanged
    }

    [Flags]
    public enum InputUserPairingOptions { None = 0, ForcePlatformUserAccountSelection = 1, ForceNoPlatformUserAccountSelection = 2, UnpairCurrentDevicesFromUser = 8 }

    public struct InputUser : IEquatable<InputUser>
    {
        public const uint InvalidId = 0;

        internal sealed class UserData
        {
            public uint id;
            public readonly List<InputDevice> devices = new List<InputDevice>();
            public readonly List<InputDevice> lost = new List<InputDevice>();
            public IInputActionCollection actions;
            public InputControlScheme? scheme;
        }

        static readonly List<UserData> s_Users = new List<UserData>();
        static uint s_NextId = 1;
        /// <summary>PlayerInput's own listener to the users' changes.</summary>
        internal static Action<InputUser, InputUserChange, InputDevice> s_PlayerInputHook;

        readonly uint m_Id;
        internal InputUser(uint id) { m_Id = id; }

        UserData Data { get { uint id = m_Id; return id == InvalidId ? null : s_Users.Find(u => u.id == id); } }

        public bool valid => Data != null;
        public int index { get { uint id = m_Id; return s_Users.FindIndex(u => u.id == id); } }
        public ReadOnlyArray<InputDevice> pairedDevices => new ReadOnlyArray<InputDevice>(Data?.devices.ToArray() ?? new InputDevice[0]);
        public InputControlScheme? controlScheme => Data?.scheme;
        public static event Action<InputControl, InputEventPtr> onUnpairedDeviceUsed;
        public static int listenForUnpairedDeviceActivity { get; set; }

        static void Notify(InputUser user, InputUserChange change, InputDevice device)
        {
            // Changes go only to PlayerInput's hook. This stub has no public InputUser.onChange
            // event, which Unity raises for each of these user changes.
            s_PlayerInputHook?.Invoke(user, change, device);
        }

        public static InputUser CreateUserWithoutPairedDevices()
        {
            var data = new UserData { id = s_NextId++ };
            s_Users.Add(data);
            var user = new InputUser(data.id);
            Notify(user, InputUserChange.Added, null);
            return user;
        }

        public static InputUser PerformPairingWithDevice(InputDevice device, InputUser user = default, InputUserPairingOptions options = InputUserPairingOptions.None)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!user.valid) user = CreateUserWithoutPairedDevices();
            if ((options & InputUserPairingOptions.UnpairCurrentDevicesFromUser) != 0) user.UnpairDevices();
            var data = user.Data;
            if (data.devices.Contains(device)) return user;
            data.devices.Add(device);
            data.lost.Remove(device);
            user.UpdateActionsDevices();
            Notify(user, InputUserChange.DevicePaired, device);
            Notify(user, InputUserChange.ControlsChanged, null);
            return user;
        }

        public void AssociateActionsWithUser(IInputActionCollection actions)
        {
            var data = Data ?? throw new InvalidOperationException("User is not valid");
            if (data.actions == actions) return;
            data.actions = actions;
            UpdateActionsDevices();
            if (actions != null) actions.bindingMask = data.scheme.HasValue ? InputBinding.MaskByGroup(data.scheme.Value.bindingGroup) : (InputBinding?)null;
            Notify(this, InputUserChange.ControlsChanged, null);
        }

        public ControlSchemeChangeSyntax ActivateControlScheme(string schemeName)
        {
            var data = Data ?? throw new InvalidOperationException("User is not valid");
            if (string.IsNullOrEmpty(schemeName)) return ActivateScheme(null);
            if (data.actions == null) throw new InvalidOperationException($"Cannot set control scheme '{schemeName}' on user #{index} without actions");
            foreach (var s in data.actions.controlSchemes)
                if (string.Equals(s.name, schemeName, StringComparison.OrdinalIgnoreCase)) return ActivateScheme(s);
            throw new ArgumentException($"Cannot find control scheme '{schemeName}' in actions '{data.actions}'", nameof(schemeName));
        }

        public ControlSchemeChangeSyntax ActivateControlScheme(InputControlScheme scheme) => ActivateScheme(scheme);

        ControlSchemeChangeSyntax ActivateScheme(InputControlScheme? scheme)
        {
            var data = Data ?? throw new InvalidOperationException("User is not valid");
            if (data.scheme != scheme)
            {
                data.scheme = scheme;
                if (data.actions != null) data.actions.bindingMask = scheme.HasValue ? InputBinding.MaskByGroup(scheme.Value.bindingGroup) : (InputBinding?)null;
                Notify(this, InputUserChange.ControlSchemeChanged, null);
                Notify(this, InputUserChange.ControlsChanged, null);
            }
            return new ControlSchemeChangeSyntax(this);
        }

        public void UnpairDevices()
        {
            var data = Data;
            if (data == null) return;
            data.lost.Clear();
            if (data.devices.Count == 0) return;
            var old = data.devices.ToArray();
            data.devices.Clear();
            UpdateActionsDevices();
            foreach (var d in old) Notify(this, InputUserChange.DeviceUnpaired, d);
            Notify(this, InputUserChange.ControlsChanged, null);
        }

        public void UnpairDevicesAndRemoveUser()
        {
            var data = Data;
            if (data == null) return;
            UnpairDevices();
            s_Users.Remove(data);
            Notify(this, InputUserChange.Removed, null);
        }

        public static ReadOnlyArray<InputDevice> GetUnpairedInputDevices()
            => new ReadOnlyArray<InputDevice>(InputSystem.s_Devices.Where(d => !s_Users.Any(u => u.devices.Contains(d))).ToArray());

        void UpdateActionsDevices()
        {
            var data = Data;
            if (data?.actions != null) data.actions.devices = new ReadOnlyArray<InputDevice>(data.devices.ToArray());
        }

        /// <summary>With listenForUnpairedDeviceActivity on, a press on a device no user has raises onUnpairedDeviceUsed.</summary>
        internal static void OnDeviceActivity(InputDevice device, InputControl control, InputEventPtr eventPtr)
        {
            // This fires only when a button goes down, since RunUpdate passes the first newly
            // pressed button. Unity raises onUnpairedDeviceUsed for any actuated control on an
            // unpaired device, such as a moved stick.
            if (listenForUnpairedDeviceActivity <= 0 || onUnpairedDeviceUsed == null || s_Users.Any(u => u.devices.Contains(device))) return;
            foreach (Action<InputControl, InputEventPtr> h in onUnpairedDeviceUsed.GetInvocationList())
                try { h(control, eventPtr); } catch (Exception e) { EngineLoop.ReportException(e); }
        }

        internal static void ResetAll()
        {
            s_Users.Clear();
            s_NextId = 1;
            onUnpairedDeviceUsed = null;
            listenForUnpairedDeviceActivity = 0;
        }

        public bool Equals(InputUser other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is InputUser u && Equals(u);
        public override int GetHashCode() => (int)m_Id;
        public static bool operator ==(InputUser a, InputUser b) => a.m_Id == b.m_Id;
        public static bool operator !=(InputUser a, InputUser b) => a.m_Id != b.m_Id;
        public override string ToString() => valid ? $"User #{index}" : "<Invalid>";

        /// <summary>
        /// Unity's version has AndPairRemainingDevices to pair the devices the activated scheme
        /// still needs. This stub's has no members, so activating a scheme never pairs devices.
        /// </summary>
        public struct ControlSchemeChangeSyntax
        {
            readonly InputUser m_User;
            internal ControlSchemeChangeSyntax(InputUser user) { m_User = user; }
        }
    }
}
