// Stand-in for UnityEngine.InputSystem.InputSystem (Input System package): the device list, device
// and action notifications (onDeviceChange, onEvent, onActionChange) and the input update the frame
// loop runs in its input phase (EngineLoop.InputUpdate): state changes queued by the host through
// InputTestDriver are applied there in order, each followed by its onEvent, the actions' phases and
// any interactive rebinding; so wasPressedThisFrame holds for exactly the frame of the change.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset
    }

    public static class InputSystem
    {
        internal const float DefaultButtonPressPoint = 0.5f;
        internal const float ButtonReleaseThreshold = 0.75f;

        internal static int s_UpdateCount;
        internal static int s_BindingsVersion = 1;
        internal static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly List<(InputDevice device, Action apply)> s_Queue = new List<(InputDevice, Action)>();
        static int s_NextDeviceId = 1;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action<InputEventPtr, InputDevice> onEvent;
        public static event Action<object, InputActionChange> onActionChange;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            EngineLoop.Resetting -= ResetAll;
            EngineLoop.Resetting += ResetAll;
            if (s_Devices.Count == 0) CreateDefaultDevices();
        }

        static void CreateDefaultDevices()
        {
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        internal static InputDevice CreateDevice(string layout)
        {
            switch ((layout ?? "").ToLowerInvariant())
            {
                case "keyboard": return new Keyboard();
                case "mouse": return new Mouse();
                case "pointer": return new Pointer();
                case "gamepad": return new Gamepad();
                default: return null;
            }
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
            => (TDevice)AddDevice((InputDevice)Activator.CreateInstance(typeof(TDevice)), name);

        static InputDevice AddDevice(InputDevice device, string name)
        {
            string baseName = string.IsNullOrEmpty(name) ? device.layout : name;
            string unique = baseName;
            for (int n = 1; s_Devices.Exists(d => string.Equals(d.name, unique, StringComparison.OrdinalIgnoreCase)); n++) unique = baseName + n;
            device.m_Name = unique;
            if (device.m_DisplayName == null) device.m_DisplayName = baseName;
            if (device.m_DeviceId == 0) device.m_DeviceId = s_NextDeviceId++;
            device.FinishSetup();
            device.m_Added = true;
            s_Devices.Add(device);
            if (device is Gamepad g && !Gamepad.s_All.Contains(g)) Gamepad.s_All.Add(g);
            device.MakeCurrent();
            BindingsChanged();
            RaiseDeviceChange(device, InputDeviceChange.Added);
            return device;
        }

        internal static void QueueChange(InputDevice device, Action apply)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.m_Added) throw new InvalidOperationException($"Device '{device}' has not been added");
            s_Queue.Add((device, apply));
        }

        internal static void BindingsChanged() => s_BindingsVersion++;

        internal static void RunUpdate()
        {
            s_UpdateCount++;
            double now = Time.realtimeSinceStartupAsDouble;
            // pointer deltas and scroll go back to zero at the start of each update
            foreach (var d in s_Devices.ToArray())
                if (d.ResetDeltas()) RecordTransitions(d);
            // actions enabled since the last update look at the state they start from
            InputAction.ProcessAll();

            var batch = s_Queue.ToArray();
            s_Queue.Clear();
            foreach (var (device, apply) in batch)
            {
                if (!device.m_Added) continue;
                apply();
                device.m_LastUpdateTime = now;
                device.m_LastUpdateCount = s_UpdateCount;
                device.MakeCurrent();
                var pressed = RecordTransitions(device);
                var ptr = new InputEventPtr(StateEvent.Type, device.deviceId, now);
                // Here onEvent runs after the queued change has already been applied to the
                // device, and the event is built from just its type, device id and time. In Unity,
                // onEvent handlers get the event before its state is written to the device.
                if (onEvent != null)
                    foreach (Action<InputEventPtr, InputDevice> h in onEvent.GetInvocationList())
                        try { h(ptr, device); } catch (Exception e) { EngineLoop.ReportException(e); }
                if (pressed.Count > 0) InputUser.OnDeviceActivity(device, pressed[0], ptr);
                InputAction.ProcessAll();
                InputActionRebindingExtensions.RebindingOperation.OnDeviceEvent(device, pressed, now);
            }
            InputActionRebindingExtensions.RebindingOperation.Tick(now);
        }

        /// <summary>Marks the buttons that went down or up; returns the ones that went down.</summary>
        static List<ButtonControl> RecordTransitions(InputDevice device)
        {
            var pressed = new List<ButtonControl>();
            foreach (var b in device.m_Buttons)
            {
                bool p = b.isPressed;
                if (p == b.m_LastPressed) continue;
                b.m_LastPressed = p;
                if (p) { b.m_PressedUpdate = s_UpdateCount; pressed.Add(b); }
                else b.m_ReleasedUpdate = s_UpdateCount;
            }
            return pressed;
        }

        internal static void InvokeSafe<T>(Action<T> handlers, T arg)
        {
            if (handlers == null) return;
            foreach (Action<T> h in handlers.GetInvocationList())
                try { h(arg); } catch (Exception e) { EngineLoop.ReportException(e); }
        }

        internal static void RaiseActionChange(object actionOrMap, InputActionChange change)
        {
            if (onActionChange == null) return;
            foreach (Action<object, InputActionChange> h in onActionChange.GetInvocationList())
                try { h(actionOrMap, change); } catch (Exception e) { EngineLoop.ReportException(e); }
        }

        internal static void RaiseDeviceChange(InputDevice device, InputDeviceChange change)
        {
            if (onDeviceChange == null) return;
            foreach (Action<InputDevice, InputDeviceChange> h in onDeviceChange.GetInvocationList())
                try { h(device, change); } catch (Exception e) { EngineLoop.ReportException(e); }
        }

        /// <summary>A fresh player: default keyboard and mouse, no gamepads, users, players, enabled actions or listeners.</summary>
        static void ResetAll()
        {
            foreach (var a in InputAction.s_Enabled.ToArray()) { a.m_Enabled = false; a.m_Phase = InputActionPhase.Disabled; }
            InputAction.s_Enabled.Clear();
            InputActionRebindingExtensions.RebindingOperation.s_Active.Clear();
            PlayerInput.s_All.Clear();
            InputUser.ResetAll();
            foreach (var d in s_Devices) { d.m_Added = false; d.OnRemoved(); }
            s_Devices.Clear();
            s_Queue.Clear();
            Keyboard.ClearCurrent(); Mouse.ClearCurrent(); Gamepad.ClearCurrent();
            onDeviceChange = null; onEvent = null; onActionChange = null;
            s_UpdateCount = 0;
            s_NextDeviceId = 1;
            BindingsChanged();
            CreateDefaultDevices();
        }
    }
}

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static partial void InputUpdate() => InputSystem.InputSystem.RunUpdate();
    }
}
