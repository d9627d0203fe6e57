// Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule) as the developer console's
// OnGUI uses it: the frame loop calls no OnGUI, so controls draw nothing, a text field gives back
// its text, a button is not pressed; GUIUtility.systemCopyBuffer keeps what is copied.
namespace UnityEngine
{

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    /// <summary>The GUI event being handled; the caller of OnGUI sets current.</summary>
    public sealed partial class Event
    {
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public static Event current { get; set; } = new Event();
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
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void Box(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static bool Button(Rect position, string text) => false;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
