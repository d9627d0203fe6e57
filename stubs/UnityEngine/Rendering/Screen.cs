// Stand-in for UnityEngine.Screen, Cursor, QualitySettings, Gizmos and ColorUtility:
// settings kept as set (screen 1920x1080 by default), gizmo calls drawing nothing, HTML colour
// strings parsed for real.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        static int w = 1920, h = 1080;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        public static int width => w;
        public static int height => h;
        public static bool fullScreen { get => mode != FullScreenMode.Windowed; set => mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        /// <summary>
        /// Takes effect at once here; Unity applies a resolution change only when the current frame
        /// finishes, so there width and height still give the old size within that frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { w = width; h = height; mode = fullscreenMode; }
        internal static void ResetState() { w = 1920; h = 1080; mode = FullScreenMode.FullScreenWindow; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// Keeps nothing: the texture, hotspot and mode are ignored, where Unity changes the cursor
        /// image.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
        internal static void ResetState() { visible = true; lockState = CursorLockMode.None; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        internal static void ResetState() { vSyncCount = 1; antiAliasing = 0; }
    }

    /// <summary>Gizmos are drawn only in the editor: every call here draws nothing.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, Color32> named = new Dictionary<string, Color32>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = new Color32(255, 0, 0, 255), ["cyan"] = new Color32(0, 255, 255, 255), ["blue"] = new Color32(0, 0, 255, 255),
            ["darkblue"] = new Color32(0, 0, 160, 255), ["lightblue"] = new Color32(173, 216, 230, 255), ["purple"] = new Color32(128, 0, 128, 255),
            ["yellow"] = new Color32(255, 255, 0, 255), ["lime"] = new Color32(0, 255, 0, 255), ["fuchsia"] = new Color32(255, 0, 255, 255),
            ["white"] = new Color32(255, 255, 255, 255), ["silver"] = new Color32(192, 192, 192, 255), ["grey"] = new Color32(128, 128, 128, 255),
            ["gray"] = new Color32(128, 128, 128, 255), ["black"] = new Color32(0, 0, 0, 255), ["orange"] = new Color32(255, 165, 0, 255),
            ["brown"] = new Color32(165, 42, 42, 255), ["maroon"] = new Color32(128, 0, 0, 255), ["green"] = new Color32(0, 128, 0, 255),
            ["olive"] = new Color32(128, 128, 0, 255), ["navy"] = new Color32(0, 0, 128, 255), ["teal"] = new Color32(0, 128, 128, 255),
            ["aqua"] = new Color32(0, 255, 255, 255), ["magenta"] = new Color32(255, 0, 255, 255),
        };

        /// <summary>"#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name, as Unity reads them.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                if (!named.TryGetValue(htmlString, out var c)) return false;
                color = c; return true;
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in hex) sb.Append(ch).Append(ch);
                hex = sb.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
