// Stand-in for UnityEngine.InputSystem.PlayerInput (Input System package): a MonoBehaviour giving
// one player an actions asset (a copy when another active player already uses it), a player index,
// and an InputUser paired on enable with the devices of the default or first usable control scheme;
// a lone player switches to the scheme of a device no one has when that device is used (unless
// neverAutoSwitchControlSchemes). Controls-changed notices go out as OnControlsChanged messages
// (SendMessages/BroadcastMessages) or onControlsChanged (InvokeCSharpEvents); action callbacks reach
// onActionTriggered (InvokeCSharpEvents).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    public class PlayerInput : MonoBehaviour
    {
        public const string ControlsChangedMessage = "OnControlsChanged";

        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] PlayerNotifications m_NotificationBehavior;
        [SerializeField] string m_DefaultControlScheme;
        [SerializeField] string m_DefaultActionMap;
        [SerializeField] bool m_NeverAutoSwitchControlSchemes;
        [SerializeField] Camera m_Camera;

        [NonSerialized] bool m_ActionsInitialized, m_InputActive, m_Active;
        [NonSerialized] InputUser m_InputUser;
        [NonSerialized] int m_PlayerIndex = -1;
        [NonSerialized] InputActionMap m_CurrentActionMap;
        [NonSerialized] Action<InputAction.CallbackContext> m_Handler;
        [NonSerialized] internal static readonly List<PlayerInput> s_All = new List<PlayerInput>();

        public event Action<InputAction.CallbackContext> onActionTriggered;
        public event Action<PlayerInput> onControlsChanged;

        static PlayerInput() { InputUser.s_PlayerInputHook += OnUserChange; }

        public InputActionAsset actions
        {
            get
            {
                if (!m_ActionsInitialized && gameObject != null && gameObject.activeInHierarchy) InitializeActions();
                return m_Actions;
            }
            set
            {
                if (m_Actions == value) return;
                if (m_ActionsInitialized) { UninstallHandler(); if (m_InputActive) m_Actions?.Disable(); }
                m_Actions = value;
                m_ActionsInitialized = false;
                m_CurrentActionMap = null;
                if (m_Active)
                {
                    InitializeActions();
                    if (m_InputUser.valid) m_InputUser.AssociateActionsWithUser(m_Actions);
                    if (m_InputActive) ActivateInput();
                }
            }
        }

        public PlayerNotifications notificationBehavior { get => m_NotificationBehavior; set => m_NotificationBehavior = value; }
        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }
        /// <summary>The player's camera (split-screen and pointer input use it; kept as set).</summary>
        public Camera camera { get => m_Camera; set => m_Camera = value; }
        public int playerIndex => m_PlayerIndex;
        public InputUser user => m_InputUser;
        public ReadOnlyArray<InputDevice> devices => m_InputUser.valid ? m_InputUser.pairedDevices : new ReadOnlyArray<InputDevice>(new InputDevice[0]);
        public string currentControlScheme => m_InputUser.valid ? m_InputUser.controlScheme?.name : null;

        public InputActionMap currentActionMap
        {
            get => m_CurrentActionMap;
            set
            {
                m_CurrentActionMap?.Disable();
                m_CurrentActionMap = value;
                if (m_InputActive) m_CurrentActionMap?.Enable();
            }
        }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            var map = actions?.FindActionMap(mapNameOrId);
            if (map == null) { Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions '{m_Actions}'"); return; }
            currentActionMap = map;
        }

        public void ActivateInput()
        {
            m_InputActive = true;
            if (m_CurrentActionMap == null && actions != null && !string.IsNullOrEmpty(m_DefaultActionMap)) SwitchCurrentActionMap(m_DefaultActionMap);
            else m_CurrentActionMap?.Enable();
        }

        public void DeactivateInput()
        {
            m_CurrentActionMap?.Disable();
            m_InputActive = false;
        }

        public void SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (!m_InputUser.valid) m_InputUser = InputUser.CreateUserWithoutPairedDevices();
            m_InputUser.UnpairDevices();
            foreach (var d in devices ?? new InputDevice[0]) InputUser.PerformPairingWithDevice(d, m_InputUser);
            if (m_Actions != null) m_InputUser.AssociateActionsWithUser(m_Actions);
            m_InputUser.ActivateControlScheme(controlScheme);
        }

        // ---------------- lifecycle ----------------
        void OnEnable()
        {
            m_Active = true;
            AssignPlayerIndex();
            InitializeActions();
            AssignUserAndDevices();
            ActivateInput();
            s_All.Add(this);
            s_All.Sort((a, b) => a.m_PlayerIndex.CompareTo(b.m_PlayerIndex));
            if (m_NeverAutoSwitchControlSchemes) return;
            InputUser.onUnpairedDeviceUsed += OnUnpairedDeviceUsed;
            InputUser.listenForUnpairedDeviceActivity++;
        }

        void OnDisable()
        {
            m_Active = false;
            s_All.Remove(this);
            if (!m_NeverAutoSwitchControlSchemes)
            {
                InputUser.onUnpairedDeviceUsed -= OnUnpairedDeviceUsed;
                InputUser.listenForUnpairedDeviceActivity--;
            }
            DeactivateInput();
            if (m_InputUser.valid) m_InputUser.UnpairDevicesAndRemoveUser();
            m_InputUser = default;
            m_PlayerIndex = -1;
        }

        void OnDestroy()
        {
            UninstallHandler();
        }

        void AssignPlayerIndex()
        {
            int i = 0;
            while (s_All.Any(p => p != this && p.m_PlayerIndex == i)) i++;
            m_PlayerIndex = i;
        }

        void InitializeActions()
        {
            if (m_ActionsInitialized || m_Actions == null) return;
            // players never share an asset: a second one works on its own copy
            if (s_All.Any(p => p != this && p.m_Actions == m_Actions)) m_Actions = m_Actions.CloneAsset();
            m_Handler = OnActionTriggered;
            foreach (var map in m_Actions.m_ActionMaps) map.actionTriggered += m_Handler;
            m_ActionsInitialized = true;
        }

        void UninstallHandler()
        {
            if (m_Handler != null && m_Actions != null)
                foreach (var map in m_Actions.m_ActionMaps) map.actionTriggered -= m_Handler;
            m_ActionsInitialized = false;
        }

        void AssignUserAndDevices()
        {
            if (m_InputUser.valid)
            {
                if (m_Actions != null) m_InputUser.AssociateActionsWithUser(m_Actions);
                return;
            }
            var available = InputUser.GetUnpairedInputDevices().ToList();
            m_InputUser = InputUser.CreateUserWithoutPairedDevices();
            if (m_Actions == null)
            {
                foreach (var d in available) InputUser.PerformPairingWithDevice(d, m_InputUser);
                return;
            }
            m_InputUser.AssociateActionsWithUser(m_Actions);
            var schemes = m_Actions.m_ControlSchemes;
            if (schemes.Count == 0)
            {
                foreach (var d in available) InputUser.PerformPairingWithDevice(d, m_InputUser);
                return;
            }
            InputControlScheme? chosen = null;
            List<InputDevice> picked = null;
            int def = string.IsNullOrEmpty(m_DefaultControlScheme) ? -1 : m_Actions.FindControlSchemeIndex(m_DefaultControlScheme);
            if (def >= 0) { picked = schemes[def].PickDevicesFrom(available); if (picked != null) chosen = schemes[def]; }
            if (chosen == null)
                foreach (var s in schemes)
                {
                    picked = s.PickDevicesFrom(available);
                    if (picked != null && picked.Count > 0) { chosen = s; break; }
                }
            if (chosen == null) { chosen = def >= 0 ? schemes[def] : schemes[0]; picked = new List<InputDevice>(); }
            foreach (var d in picked) InputUser.PerformPairingWithDevice(d, m_InputUser);
            m_InputUser.ActivateControlScheme(chosen.Value);
        }

        /// <summary>Automatic control scheme switching, for a lone player only: a device no one has, used, brings in the
        /// first control scheme that takes it (with the other unpaired and the player's devices).</summary>
        void OnUnpairedDeviceUsed(InputControl control, InputEventPtr eventPtr)
        {
            if (s_All.Count != 1 || m_Actions == null) return;
            var device = control.device;
            var available = InputUser.GetUnpairedInputDevices().Where(d => d != device).Prepend(device).Concat(devices).ToList();
            foreach (var s in m_Actions.m_ControlSchemes)
            {
                var picked = s.PickDevicesFrom(available);
                if (picked == null || !picked.Contains(device)) continue;
                SwitchCurrentControlScheme(s.name, picked.ToArray());
                foreach (var a in m_Actions) a.TakeDeviceFromRest(device);
                return;
            }
        }

        void OnActionTriggered(InputAction.CallbackContext ctx)
        {
            if (!m_InputActive && !m_Active) return;
            // Action callbacks reach listeners only under InvokeCSharpEvents; Unity's PlayerInput
            // also sends an On<ActionName> message for each action under SendMessages and
            // BroadcastMessages, and fires the action's UnityEvent under InvokeUnityEvents, and
            // neither happens in this stub.
            if (m_NotificationBehavior == PlayerNotifications.InvokeCSharpEvents) InputSystem.InvokeSafe(onActionTriggered, ctx);
        }

        static void OnUserChange(InputUser user, InputUserChange change, InputDevice device)
        {
            foreach (var p in s_All.ToArray())
            {
                if (p.m_InputUser != user) continue;
                // Only ControlsChanged is passed on; Unity's PlayerInput also reacts to a lost or
                // regained device with OnDeviceLost and OnDeviceRegained notices, which this stub
                // never sends.
                if (change == InputUserChange.ControlsChanged) p.Notify(ControlsChangedMessage, p.onControlsChanged);
            }
        }

        void Notify(string message, Action<PlayerInput> csharpEvent)
        {
            // InvokeUnityEvents has no case, so a player set to it gets no controls-changed notice
            // at all, whereas Unity's PlayerInput invokes its controlsChangedEvent.
            switch (m_NotificationBehavior)
            {
                case PlayerNotifications.SendMessages: SendMessage(message, this, SendMessageOptions.DontRequireReceiver); break;
                case PlayerNotifications.BroadcastMessages: BroadcastMessage(message, this, SendMessageOptions.DontRequireReceiver); break;
                case PlayerNotifications.InvokeCSharpEvents: InputSystem.InvokeSafe(csharpEvent, this); break;
            }
        }
    }
}
