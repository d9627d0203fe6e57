// The host's hand on the Input System stand-in (no Unity counterpart): the start (play/) and the
// tests press and release keys and buttons, move sticks, triggers and the mouse, and plug gamepads
// in. Changes are queued and take effect in the next input phase of the frame loop
// (EngineLoop.Frame), in the order they were made.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputTestDriver
    {
        public static Keyboard keyboard => Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
        public static Mouse mouse => Mouse.current ?? InputSystem.AddDevice<Mouse>();

        public static Gamepad AddGamepad(string name = null) => InputSystem.AddDevice<Gamepad>(name);

        public static void Press(Key key) => Press(keyboard[key]);
        public static void Release(Key key) => Release(keyboard[key]);
        /// <summary>Press and release within the same frame.</summary>
        public static void Tap(Key key) { Press(key); Release(key); }

        public static void Press(ButtonControl button) => Set(button, 1f);
        public static void Release(ButtonControl button) => Set(button, 0f);
        public static void Tap(ButtonControl button) { Press(button); Release(button); }

        /// <summary>A button's or trigger's value (0..1); for stick directions, the stick's axis.</summary>
        public static void Set(AxisControl control, float value)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (control.m_Compute != null)
            {
                // a derived control: move what it is computed from
                if (control.parent is StickControl || control.parent is DeltaControl)
                {
                    var v = (Vector2Control)control.parent;
                    string n = control.name;
                    InputSystem.QueueChange(control.device, () =>
                    {
                        if (n == "up") v.y.m_Value = value; else if (n == "down") v.y.m_Value = -value;
                        else if (n == "left") v.x.m_Value = -value; else if (n == "right") v.x.m_Value = value;
                    });
                    return;
                }
                throw new ArgumentException($"'{control.path}' is computed from other controls and cannot be set", nameof(control));
            }
            InputSystem.QueueChange(control.device, () => control.m_Value = value);
        }

        /// <summary>A stick, the dpad, the mouse position (with its delta), a delta or the scroll.</summary>
        public static void Set(Vector2Control control, Vector2 value)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (control is DpadControl dpad)
            {
                InputSystem.QueueChange(control.device, () =>
                {
                    dpad.up.m_Value = value.y > 0 ? 1f : 0f; dpad.down.m_Value = value.y < 0 ? 1f : 0f;
                    dpad.right.m_Value = value.x > 0 ? 1f : 0f; dpad.left.m_Value = value.x < 0 ? 1f : 0f;
                });
                return;
            }
            if (control.device is Pointer p && control == p.position)
            {
                InputSystem.QueueChange(control.device, () =>
                {
                    p.delta.x.m_Value += value.x - p.position.x.m_Value;
                    p.delta.y.m_Value += value.y - p.position.y.m_Value;
                    p.position.x.m_Value = value.x; p.position.y.m_Value = value.y;
                });
                return;
            }
            InputSystem.QueueChange(control.device, () => { control.x.m_Value = value.x; control.y.m_Value = value.y; });
        }

        public static void MoveMouse(Vector2 position) => Set(mouse.position, position);
    }
}
