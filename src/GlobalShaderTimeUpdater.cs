/*
 * Each frame sends unscaled time to all shaders, so effects keep animating while Time.timeScale is
 * 0; the second value runs twenty times slower.
 */
using UnityEngine;

public class GlobalShaderTimeUpdater : MonoBehaviour
{
    private static readonly int UnscaledTimeID = Shader.PropertyToID("_UnscaledTime");
    private static readonly int UnscaledTimeDiv20ID = Shader.PropertyToID("_UnscaledTimeDiv20");

    void Update()
    {
        Shader.SetGlobalFloat(UnscaledTimeID, Time.unscaledTime);
        Shader.SetGlobalFloat(UnscaledTimeDiv20ID, Time.unscaledTime / 20f);
    }
}
