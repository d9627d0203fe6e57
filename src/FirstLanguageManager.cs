using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// First-run language choice. GameProgressControll calls GameStart once the loading screen is
/// gone. While the "beginner" setting is still "0" (a new player) the language panel is shown
/// first; otherwise, and after a language is picked, the logo intro starts, whose Intro.GoAnyKey
/// then opens the any-key screen.
/// </summary>
public class FirstLanguageManager : MonoBehaviour
{
    [Header("首次语言选择")]
    [Tooltip("语言选择面板")] public GameObject languagePanel;
    [Tooltip("面板打开时选中的按钮")] public GameObject firstSelect;
    [Tooltip("开场Logo动画")] public Intro intro;

    public void GameStart()
    {
        // Only a new player chooses the language here; later starts use the saved "language".
        if (GlobalSettings.GamePlaySettings.GetSettingValue("beginner") == "0")
        {
            languagePanel.SetActive(true);
            if (EventSystem.current != null && firstSelect != null)
            {
                EventSystem.current.SetSelectedGameObject(firstSelect);
            }
            return;
        }
        StartIntro();
    }

    /// <summary>
    /// Called by the language buttons with the language index (0 简体中文, 1 繁体中文, 2 English...).
    /// The choice is saved and applied like the options dropdown, which is refreshed to show it.
    /// </summary>
    public void ChooseLanguage(int lan)
    {
        GameProgressControll progress = GlobalSettings.GamePlaySettings.gameProgressScr;
        progress.OnLanguageDropdownChanged(lan);
        progress.optionManager.InitializeUI();

        languagePanel.SetActive(false);
        StartIntro();
    }

    private void StartIntro()
    {
        intro.gameObject.SetActive(true);
    }
}
