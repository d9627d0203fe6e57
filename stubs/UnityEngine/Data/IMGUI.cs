// Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule) as the developer console's
// OnGUI uses it. The frame loop calls OnGUI after LateUpdate as the player does: for each input
// event of the frame (left mouse button down and up, key presses carrying their typed character)
// and for the repaint, a layout pass, then the event itself. The focused text field takes the
// typed characters, a button is pressed by a mouse click in its rect; nothing is drawn, the texts
// of the last repaint are kept (GUI.drawn); GUIUtility.systemCopyBuffer keeps what is copied.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    /// <summary>The GUI event being handled; the caller of OnGUI sets current.</summary>
    public sealed partial class Event
    {
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public static Event current { get; set; } = new Event();
        internal char character;
        internal Vector2 mousePosition;
        internal void Use() => type = EventType.Used;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>The texts the last repaint drew (boxes, labels, text fields), for the host to read.</summary>
        public static readonly List<string> drawn = new List<string>();
        static string nextName, focused;
        static Rect? pressed;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static void Box(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);

        public static bool Button(Rect position, string text)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) { pressed = position; e.Use(); }
            else if (e.type == EventType.MouseUp && pressed == position) { pressed = null; e.Use(); return position.Contains(e.mousePosition); }
            Draw(text);
            return false;
        }

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            var e = Event.current;
            bool focus = nextName != null && nextName == focused;
            nextName = null;
            if (focus && e.type == EventType.KeyDown && e.character != '\0') { text += e.character; e.Use(); }
            Draw(text);
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => focused = name;

        static void Draw(string text) { if (Event.current.type == EventType.Repaint) drawn.Add(text); }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static partial class EngineLoop
    {
        /// <summary>The keys whose press the GUI gets as a KeyDown event: letters, digits and space type their character.</summary>
        static readonly KeyCode[] guiKeys = new[] { KeyCode.Return, KeyCode.Space }
            .Concat(Enumerable.Range((int)KeyCode.Alpha0, 10).Concat(Enumerable.Range((int)KeyCode.A, 26)).Select(i => (KeyCode)i)).ToArray();

        static partial void GUIUpdate()
        {
            var events = new List<Event>();
            var mouse = Mouse.current;
            if (mouse != null)
            {
                var p = mouse.position.ReadValue();
                var at = new Vector2(p.x, Screen.height - p.y);   // GUI space has its origin at the top left
                if (mouse.leftButton.wasPressedThisFrame) events.Add(new Event { type = EventType.MouseDown, mousePosition = at });
                if (mouse.leftButton.wasReleasedThisFrame) events.Add(new Event { type = EventType.MouseUp, mousePosition = at });
            }
            foreach (var k in guiKeys)
                if (Input.GetKeyDown(k)) events.Add(new Event { type = EventType.KeyDown, keyCode = k, character = k == KeyCode.Return ? '\0' : (char)k });
            events.Add(new Event { type = EventType.Repaint });
            GUI.drawn.Clear();
            foreach (var e in events)
            {
                Event.current = new Event { type = EventType.Layout };
                CallAll(3);
                Event.current = e;
                CallAll(3);
            }
        }
    }
}
