/*
 * Registers its own GameObject as the global map script's area light on Awake.
 */
using UnityEngine;

public class AreaLightManager : MonoBehaviour
{
    private void Awake()
    {
        GlobalSettings.GamePlaySettings.mapScr.areaLight = gameObject;
    }
}
