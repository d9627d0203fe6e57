// Stand-in glue: what the UI stand-in reads from the rendering part (Screen size, Camera
// conversions, Sprite size).
namespace UnityEngine.UI
{
    internal static class UIBridge
    {
        internal static float ScreenWidth => Screen.width;
        internal static float ScreenHeight => Screen.height;
        internal static Vector3 WorldToScreen(Camera cam, Vector3 world) => cam != null ? cam.WorldToScreenPoint(world) : world;
        internal static Vector3 ScreenToWorld(Camera cam, Vector3 screen) => cam != null ? cam.ScreenToWorldPoint(screen) : screen;
        /// <summary>Whether the camera converts (else world and screen are the same).</summary>
        internal static bool Converts(Camera cam) => cam != null;
        internal static Vector2 SpriteSize(Sprite sprite) => sprite != null ? sprite.rect.size : Vector2.zero;
        internal static float SpritePixelsPerUnit(Sprite sprite) => sprite != null ? sprite.pixelsPerUnit : 100f;
    }
}
