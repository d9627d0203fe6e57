/*
 * Switches the scene between lit and dark presentation by toggling the global light object
 * together with the map creator's walls, environments, waters, chests, clouds, grounds and
 * dropThings objects; turnOffLight and turnOnLight act on the same set in opposite directions.
 */
using UnityEngine;

public class BaseGroundManager : MonoBehaviour
{
    public GameObject globalLight;
    /// <summary>
    /// Start overwrites this with the global light's Light2D intensity when that component exists;
    /// otherwise the Inspector value stays.
    /// </summary>
    public float areaLightStrength;

    public void turnOffLight()
    {
        // Deactivating each container hides all of its children at once, and turnOnLight brings
        // back exactly the same set.
        globalLight.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.walls.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.environments.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.waters.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.chests.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.clouds.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.grounds.SetActive(false);
        GlobalSettings.GamePlaySettings.mapScr.dropThings.SetActive(false);
    }

    public void turnOnLight()
    {
        globalLight.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.walls.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.environments.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.waters.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.chests.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.clouds.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.grounds.SetActive(true);
        GlobalSettings.GamePlaySettings.mapScr.dropThings.SetActive(true);
    }

    void Start()
    {
        if (globalLight != null && globalLight.TryGetComponent(out UnityEngine.Rendering.Universal.Light2D light2d))
            areaLightStrength = light2d.intensity;
    }


}
