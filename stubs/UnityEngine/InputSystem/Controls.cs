// Stand-in for the Input System package's controls: InputControl, InputControl<T> and
// UnityEngine.InputSystem.Controls (AxisControl, ButtonControl, KeyControl, AnyKeyControl,
// Vector2Control, StickControl, DpadControl, DeltaControl). Leaf controls hold the value the host
// set through InputTestDriver; derived ones (stick directions, dpad axes, anyKey) compute theirs.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Controls form a tree: Add names a child, prefixes a nested child's display name with its
    /// parent's, and links the child to its parent and device. Layout names are class names without
    /// "Control", and IsLayout accepts base classes too, so a KeyControl counts as Key, Button and
    /// Axis. Axes return a stored value or a computed one: stick directions are clamped from the
    /// axes, and dpad axes are differences between its buttons.
    /// </summary>
    public abstract class InputControl
    {
        internal string m_Name, m_DisplayName, m_ShortDisplayName;
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal bool m_Synthetic, m_Noisy;
        internal string[] m_Usages, m_Aliases;

        public string name => m_Name;
        public string displayName => m_DisplayName ?? m_Name;
        public string shortDisplayName => m_ShortDisplayName;
        /// <summary>Layout name: the class name without "Control" (Button, Key, Stick, Keyboard...).</summary>
        public string layout => LayoutName(GetType());
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;
        public bool synthetic => m_Synthetic;
        public bool noisy => m_Noisy;

        public abstract object ReadValueAsObject();
        /// <summary>
        /// Returns 0 for controls that have no magnitude of their own, whereas the Input System's
        /// base InputControl returns -1 to signal that it cannot compute a magnitude.
        /// </summary>
        public virtual float EvaluateMagnitude() => 0f;
        public override string ToString() => $"{layout}:{path}";

        internal static string LayoutName(Type t)
        {
            string n = t.Name;
            return n.EndsWith("Control") && n != "InputControl" ? n.Substring(0, n.Length - 7) : n;
        }
        /// <summary>The layout and the layouts it is based on ("Key", "Button", "Axis").</summary>
        internal bool IsLayout(string layoutName)
        {
            for (Type t = GetType(); t != null && t != typeof(InputControl) && !t.IsGenericType; t = t.BaseType)
                if (string.Equals(LayoutName(t), layoutName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal T Add<T>(T control, string name, string displayName, string shortDisplayName = null, bool synthetic = false) where T : InputControl
        {
            control.m_Name = name;
            // nested controls read "Left Stick Up", "D-Pad Up", "Scroll Up" as Unity shows them
            bool nested = !(this is InputDevice);
            control.m_DisplayName = nested ? this.displayName + " " + displayName : displayName;
            control.m_ShortDisplayName = nested && m_ShortDisplayName != null ? m_ShortDisplayName + " " + (shortDisplayName ?? displayName) : shortDisplayName;
            control.m_Synthetic = synthetic;
            control.m_Parent = this;
            control.m_Device = this as InputDevice ?? m_Device;
            m_Children.Add(control);
            return control;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal abstract TValue Current { get; }
        public TValue ReadValue() => Current;
        public TValue value => Current;
        public override object ReadValueAsObject() => Current;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        internal Func<float> m_Compute;
        internal override float Current => m_Compute != null ? m_Compute() : m_Value;
        public override float EvaluateMagnitude() => Mathf.Min(1f, Mathf.Abs(Current));
    }

    public class ButtonControl : AxisControl
    {
        public float pressPoint = -1f;
        public float pressPointOrDefault => pressPoint >= 0f ? pressPoint : InputSystem.DefaultButtonPressPoint;
        internal bool m_LastPressed;
        internal int m_PressedUpdate = -1, m_ReleasedUpdate = -1;

        public bool IsValueConsideredPressed(float value) => value >= pressPointOrDefault;
        public bool isPressed => IsValueConsideredPressed(Current);
        public bool wasPressedThisFrame => m_PressedUpdate == InputSystem.s_UpdateCount;
        public bool wasReleasedThisFrame => m_ReleasedUpdate == InputSystem.s_UpdateCount;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }
        internal override Vector2 Current => new Vector2(x.value, y.value);
        public override float EvaluateMagnitude() => Current.magnitude;

        internal void AddAxes(Func<float> xs = null, Func<float> ys = null)
        {
            x = Add(new AxisControl { m_Compute = xs }, "x", "X");
            y = Add(new AxisControl { m_Compute = ys }, "y", "Y");
        }
        /// <summary>up/down/left/right buttons computed from the two axes.</summary>
        internal void AddDirections(out ButtonControl up, out ButtonControl down, out ButtonControl left, out ButtonControl right)
        {
            up = Add(new ButtonControl { m_Compute = () => Mathf.Clamp01(y.value) }, "up", "Up", null, true);
            down = Add(new ButtonControl { m_Compute = () => Mathf.Clamp01(-y.value) }, "down", "Down", null, true);
            left = Add(new ButtonControl { m_Compute = () => Mathf.Clamp01(-x.value) }, "left", "Left", null, true);
            right = Add(new ButtonControl { m_Compute = () => Mathf.Clamp01(x.value) }, "right", "Right", null, true);
        }
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        internal StickControl Build()
        {
            AddAxes();
            AddDirections(out var u, out var d, out var l, out var r);
            up = u; down = d; left = l; right = r;
            return this;
        }
    }

    public class DeltaControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        internal DeltaControl Build()
        {
            AddAxes();
            AddDirections(out var u, out var d, out var l, out var r);
            up = u; down = d; left = l; right = r;
            return this;
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        internal DpadControl Build()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
            x = Add(new AxisControl { m_Compute = () => right.value - left.value }, "x", "X", null, true);
            y = Add(new AxisControl { m_Compute = () => up.value - down.value }, "y", "Y", null, true);
            return this;
        }
    }
}
