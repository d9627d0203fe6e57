/*
 * Hides textObj whenever the component is enabled outside the tutorial, provided the in-game
 * events object and textObj both exist.
 */
using CharatorController2D;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SlashUITextController : MonoBehaviour
{
    public GameObject textObj;

    private void OnEnable()
    {
        if (GlobalSettings.GamePlaySettings.inGameEvents != null && textObj != null &&
            !GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
        {
            textObj.SetActive(false);
        }
    }
}
