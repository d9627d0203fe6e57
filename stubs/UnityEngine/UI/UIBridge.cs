// Stand-in glue: what the UI stand-in reads from parts owned by other helpers (Screen size, Camera
// conversions, Sprite size), found by name at run time so that this part builds on its own; until
// those members exist, the screen is 1920x1080, a camera maps world to screen 1:1 and a sprite's size is unknown (zero).
using System;
using System.Reflection;

namespace UnityEngine.UI
{
    internal static class UIBridge
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Type screenType = typeof(Object).Assembly.GetType("UnityEngine.Screen");
        static readonly PropertyInfo screenWidth = screenType?.GetProperty("width", Any);
        static readonly PropertyInfo screenHeight = screenType?.GetProperty("height", Any);
        static readonly MethodInfo worldToScreen = typeof(Camera).GetMethod("WorldToScreenPoint", Any, null, new[] { typeof(Vector3) }, null);
        static readonly MethodInfo screenToWorld = typeof(Camera).GetMethod("ScreenToWorldPoint", Any, null, new[] { typeof(Vector3) }, null);
        static readonly PropertyInfo spriteRect = typeof(Sprite).GetProperty("rect", Any);
        static readonly PropertyInfo spritePpu = typeof(Sprite).GetProperty("pixelsPerUnit", Any);

        internal static float ScreenWidth => screenWidth != null ? Convert.ToSingle(screenWidth.GetValue(null)) : 1920f;
        internal static float ScreenHeight => screenHeight != null ? Convert.ToSingle(screenHeight.GetValue(null)) : 1080f;

        internal static Vector3 WorldToScreen(Camera cam, Vector3 world)
            => cam != null && worldToScreen != null ? (Vector3)worldToScreen.Invoke(cam, new object[] { world }) : world;

        internal static Vector3 ScreenToWorld(Camera cam, Vector3 screen)
            => cam != null && screenToWorld != null ? (Vector3)screenToWorld.Invoke(cam, new object[] { screen }) : screen;

        /// <summary>Whether the camera converts for real (else world and screen are the same).</summary>
        internal static bool Converts(Camera cam) => cam != null && worldToScreen != null && screenToWorld != null;

        internal static Vector2 SpriteSize(Sprite sprite)
            => sprite != null && spriteRect != null ? ((Rect)spriteRect.GetValue(sprite)).size : Vector2.zero;

        internal static float SpritePixelsPerUnit(Sprite sprite)
            => sprite != null && spritePpu != null ? Convert.ToSingle(spritePpu.GetValue(sprite)) : 100f;
    }
}
