// Stand-in for the Input System package's devices: InputDevice, Keyboard (Key), Pointer, Mouse,
// Gamepad. A Keyboard and a Mouse exist from the start (a desktop player); gamepads are added by
// the host (InputTestDriver.AddGamepad or InputSystem.AddDevice<Gamepad>()).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal int m_DeviceId;
        internal bool m_Added;
        internal readonly List<InputControl> m_All = new List<InputControl>();
        internal readonly List<ButtonControl> m_Buttons = new List<ButtonControl>();
        internal double m_LastUpdateTime;
        internal int m_LastUpdateCount = -1;

        public int deviceId => m_DeviceId;
        public override object ReadValueAsObject() => null;

        public virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
        /// <summary>Start of an input update: deltas go back to zero. Tells whether anything changed.</summary>
        internal virtual bool ResetDeltas() => false;

        internal void FinishSetup()
        {
            m_Device = this;
            m_All.Clear(); m_Buttons.Clear();
            void Walk(InputControl c)
            {
                foreach (var ch in c.m_Children)
                {
                    ch.m_Device = this;
                    m_All.Add(ch);
                    if (ch is ButtonControl b) m_Buttons.Add(b);
                    Walk(ch);
                }
            }
            Walk(this);
        }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public class Keyboard : InputDevice
    {
        public const int KeyCount = (int)Key.OEM5;
        public static Keyboard current { get; private set; }

        readonly KeyControl[] m_Keys = new KeyControl[KeyCount + 1];
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public Keyboard()
        {
            foreach (var s in Enum.GetNames(typeof(Key)))
            {
                var k = (Key)Enum.Parse(typeof(Key), s);
                if (k == Key.None || k > Key.OEM5 || s_Aliases.Contains(s)) continue;
                KeyNames(s, k, out var n, out var d);
                m_Keys[(int)k] = Add(new KeyControl { keyCode = k }, n, d);
            }
            anyKey = Add(new AnyKeyControl(), "anyKey", "Any Key", null, true);
            anyKey.m_Compute = () => { for (int i = 1; i < m_Keys.Length; i++) if (m_Keys[i] != null && m_Keys[i].m_Value >= 0.5f) return 1f; return 0f; };
            shiftKey = Add(new ButtonControl(), "shift", "Shift", null, true);
            shiftKey.m_Compute = () => Mathf.Max(this[Key.LeftShift].m_Value, this[Key.RightShift].m_Value);
            ctrlKey = Add(new ButtonControl(), "ctrl", "Control", null, true);
            ctrlKey.m_Compute = () => Mathf.Max(this[Key.LeftCtrl].m_Value, this[Key.RightCtrl].m_Value);
            altKey = Add(new ButtonControl(), "alt", "Alt", null, true);
            altKey.m_Compute = () => Mathf.Max(this[Key.LeftAlt].m_Value, this[Key.RightAlt].m_Value);
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i > KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[i];
            }
        }
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];

        public override void MakeCurrent() { current = this; }
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ClearCurrent() { current = null; }

        static readonly HashSet<string> s_Aliases = new HashSet<string> { "AltGr", "LeftWindows", "RightWindows", "LeftApple", "RightApple", "LeftCommand", "RightCommand" };
        static readonly Dictionary<Key, string> s_Display = new Dictionary<Key, string>
        {
            { Key.Backquote, "`" }, { Key.Quote, "'" }, { Key.Semicolon, ";" }, { Key.Comma, "," }, { Key.Period, "." },
            { Key.Slash, "/" }, { Key.Backslash, "\\" }, { Key.LeftBracket, "[" }, { Key.RightBracket, "]" }, { Key.Minus, "-" },
            { Key.Equals, "=" }, { Key.LeftCtrl, "Left Control" }, { Key.RightCtrl, "Right Control" },
            { Key.LeftMeta, "Left System" }, { Key.RightMeta, "Right System" }, { Key.Pause, "Pause/Break" },
            { Key.NumpadDivide, "Numpad /" }, { Key.NumpadMultiply, "Numpad *" }, { Key.NumpadPlus, "Numpad +" },
            { Key.NumpadMinus, "Numpad -" }, { Key.NumpadPeriod, "Numpad ." }, { Key.NumpadEquals, "Numpad =" },
        };

        /// <summary>Control name ("leftShift", "a", "1", "f5") and display name ("Left Shift", "A", "1", "F5").</summary>
        internal static void KeyNames(string s, Key k, out string name, out string display)
        {
            if (s.StartsWith("Digit")) { name = s.Substring(5); display = name; return; }
            if (s.StartsWith("OEM")) { name = s; display = s; return; }
            name = char.ToLowerInvariant(s[0]) + s.Substring(1);
            // Display names here are fixed strings built from the key's enum name. In Unity, a
            // key's displayName follows the active keyboard layout.
            if (s_Display.TryGetValue(k, out display)) return;
            // "LeftShift" -> "Left Shift", "Numpad5" -> "Numpad 5", "F5" stays
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i > 0 && (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(s[i - 1]) && s[0] != 'F'))) sb.Append(' ');
                sb.Append(c);
            }
            display = sb.ToString();
        }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Add(new Vector2Control(), "position", "Position");
            position.AddAxes();
            delta = Add(new DeltaControl(), "delta", "Delta").Build();
            delta.m_Noisy = true;
            press = Add(new ButtonControl(), "press", "Press", null, true);
        }
        public override void MakeCurrent() { current = this; }
        internal override void OnRemoved() { if (current == this) current = null; }
        internal override bool ResetDeltas()
        {
            bool changed = delta.x.m_Value != 0f || delta.y.m_Value != 0f;
            delta.x.m_Value = 0f; delta.y.m_Value = 0f;
            return changed;
        }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; private set; }
        public DeltaControl scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public Mouse()
        {
            scroll = Add(new DeltaControl(), "scroll", "Scroll").Build();
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button", "LMB");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "RMB");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button", "MMB");
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward");
            backButton = Add(new ButtonControl(), "backButton", "Back");
            press.m_Compute = () => leftButton.value;
            position.m_Usages = new[] { "Point" };
            scroll.m_Usages = new[] { "ScrollWheel" };
            leftButton.m_Usages = new[] { "PrimaryAction" };
            rightButton.m_Usages = new[] { "SecondaryAction" };
        }
        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (current == this) current = null; }
        internal static void ClearCurrent() { current = null; Pointer.current = null; }
        internal override bool ResetDeltas()
        {
            bool changed = base.ResetDeltas() | scroll.x.m_Value != 0f | scroll.y.m_Value != 0f;
            scroll.x.m_Value = 0f; scroll.y.m_Value = 0f;
            return changed;
        }
    }

    public class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> s_All = new List<Gamepad>();
        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(s_All.ToArray());

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        internal float m_LowMotor, m_HighMotor;

        public Gamepad()
        {
            dpad = Add(new DpadControl(), "dpad", "D-Pad").Build();
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "A");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West", "X");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North", "Y");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "B");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press", "LSB");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press", "RSB");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick", "LS").Build();
            rightStick = Add(new StickControl(), "rightStick", "Right Stick", "RS").Build();
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger", "LT");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger", "RT");
            buttonSouth.m_Usages = new[] { "PrimaryAction", "Submit" }; buttonSouth.m_Aliases = new[] { "a", "cross" };
            buttonEast.m_Usages = new[] { "Back", "Cancel" }; buttonEast.m_Aliases = new[] { "b", "circle" };
            buttonWest.m_Usages = new[] { "SecondaryAction" }; buttonWest.m_Aliases = new[] { "x", "square" };
            buttonNorth.m_Aliases = new[] { "y", "triangle" };
            startButton.m_Usages = new[] { "Menu" };
            leftStick.m_Usages = new[] { "Primary2DMotion" };
            rightStick.m_Usages = new[] { "Secondary2DMotion" };
            dpad.m_Usages = new[] { "Hatswitch" };
        }

        /// <summary>
        /// This only stores the two speeds in m_LowMotor and m_HighMotor. Unity's Gamepad sends a
        /// rumble command to the device.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { m_LowMotor = lowFrequency; m_HighMotor = highFrequency; }

        public override void MakeCurrent() { current = this; }
        internal override void OnRemoved()
        {
            s_All.Remove(this);
            // When the current gamepad is removed, current falls back to the last gamepad still in
            // s_All. Unity sets Gamepad.current to null in that case.
            if (current == this) current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null;
        }
        internal static void ClearCurrent() { current = null; s_All.Clear(); }
    }
}
