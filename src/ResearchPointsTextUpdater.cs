/*
 * Shows a points total in a UI Text and keeps it current while the object is enabled. When inGame
 * is set and goCamp is false, it follows InGameEvents.OnPointsSaveChanged and shows rPointSave;
 * otherwise it follows UnlockDataManager.OnPointsChanged and shows currentGrowPoints.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GlobalSettings;

public class ResearchPointsTextUpdater : MonoBehaviour
{
    [SerializeField] public Text _textComponent;
    public bool inGame = false;
    private void OnEnable()
    {
        if (inGame && !GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            // 局内：监听局内点数变化
            InGameEvents.OnPointsSaveChanged += RefreshDisplay; 
        }
        else
        {
            // 局外：监听存档点数变化
            UnlockDataManager.OnPointsChanged += RefreshDisplay;
        }

        // Refreshes once right away so the text is correct before any change event fires.
        RefreshDisplay();
    }

    private void OnDisable()
    {
        // This must use the same test as OnEnable so the handler is removed from the event it was
        // added to.
        if (inGame && !GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            InGameEvents.OnPointsSaveChanged -= RefreshDisplay; 
        }
        else
        {
            UnlockDataManager.OnPointsChanged -= RefreshDisplay;
        }
    }

    private void RefreshDisplay()
    {
        if (UnlockDataManager.Instance != null && _textComponent != null)
        {
            if (inGame && !GamePlaySettings.gameProgressScr.chapterManager.goCamp)
            {
                _textComponent.text = GamePlaySettings.gameProgressScr.inGameEvents.rPointSave.ToString();
            }
            else
            {
                _textComponent.text = UnlockDataManager.Instance.currentGrowPoints.ToString();
            }
        }
    }
}
