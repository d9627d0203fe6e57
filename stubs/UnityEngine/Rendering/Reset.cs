// Stand-in housekeeping for the rendering, audio and animation part: clears its static state when
// the frame loop resets (a fresh player).
namespace UnityEngine
{
    static class RenderingStandInReset
    {
#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => EngineLoop.Resetting += () =>
        {
            Camera.ResetAll();
            Animator.ResetAll();
            AudioSource.PlayedLog.Clear();
            Shader.globalFloats.Clear();
            Screen.ResetState();
            Cursor.ResetState();
            QualitySettings.ResetState();
            Gizmos.color = Color.white;
        };
    }
}
