/*
 * Syncs the options menu's controls with stored game settings and switches between its root panel
 * and its sub-panels. Each time the object is enabled, InitializeUI reads every setting as a
 * string from GlobalSettings.GamePlaySettings, parses it, writes it into the matching dropdown,
 * toggle or slider, and then calls SetVolume. The isInitializing flag is raised for that whole
 * pass. While it is up, OnManualScreenSettingChanged and OnManualGeneralSettingChanged return at
 * once. Afterwards, user edits go either to UpdateScreenNow or to UseSetting(false).
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionManager : MonoBehaviour
{
    [Header("UI组件引用")]
    public int nowLayer;
    public Dropdown languageDropdown;
    public Dropdown resolutionDropdown;
    public Toggle fullscreenToggle;
    public Dropdown fpsDropdown;
    public Toggle vSyncToggle;
    public Toggle cameraShakeToggle;
    public Slider musicSlider;
    public Slider sfxSlider;

    public GameObject rootPanel;    
    public GameObject[] Panel;

    // 全局状态标记
    private bool isInitializing = false;
    public void BackToRootPanel()
    {
        // 根面板激活，其他面板是能取消
        for (int i = 0; i < Panel.Length; i++)
        {
            Panel[i].SetActive(false);
        }
        rootPanel.SetActive(true);

    }
    /// <summary>
    /// Index n picks the sub-panel to show, and every other entry plus the root are hidden. An n
    /// outside Panel's bounds throws at Panel[n], after the root has already been hidden.
    /// </summary>
    public void OpenPanelAndCloseRoot(int n)
    {
        rootPanel.SetActive(false);
        for (int i = 0; i < Panel.Length; i++)
        {
            if (n != i)
                Panel[i].SetActive(false);
        }
        Panel[n].SetActive(true);
    }
    /// <summary>
    /// Runs on every enable, so reopening the menu reloads all controls from the stored settings.
    /// </summary>
    void OnEnable()
    {
        InitializeUI();
    }
    public void InitializeUI()
    {
        isInitializing = true; // 开启静默模式

        Debug.Log("正在初始化设置UI...");

        // 读取数据
        string language = GlobalSettings.GamePlaySettings.GetSettingValue("language");
        string fullscreen = GlobalSettings.GamePlaySettings.GetSettingValue("fullscreen");
        string resolution = GlobalSettings.GamePlaySettings.GetSettingValue("resolution");
        string fps = GlobalSettings.GamePlaySettings.GetSettingValue("MaxFPS");
        string vSync = GlobalSettings.GamePlaySettings.GetSettingValue("VSync");
        string cam = GlobalSettings.GamePlaySettings.GetSettingValue("CameraShake");
        string music = GlobalSettings.GamePlaySettings.GetSettingValue("music");
        string sound = GlobalSettings.GamePlaySettings.GetSettingValue("sound");

        // 赋值UI
        int langInt;
        // A missing or non-numeric value leaves langInt at 0, which selects the first option.
        // Resolution and FPS use the same fallback, and the sliders fall back to 0.
        int.TryParse(language, out langInt);
        languageDropdown.value = langInt;
        // Updates the dropdown's caption so it matches the index just set.
        languageDropdown.RefreshShownValue();

        // Only the exact string "True" (the form bool.ToString produces) turns a toggle on. "true"
        // or an empty value reads as off.
        bool isFull = (fullscreen == "True");
        fullscreenToggle.isOn = isFull;

        int resInt;
        int.TryParse(resolution, out resInt);
        resolutionDropdown.value = resInt;
        resolutionDropdown.RefreshShownValue();

        int fpsInt;
        int.TryParse(fps, out fpsInt);
        fpsDropdown.value = fpsInt;
        fpsDropdown.RefreshShownValue();

        vSyncToggle.isOn = (vSync == "True");
        cameraShakeToggle.isOn = (cam == "True");

        float mVal;
        float.TryParse(music, out mVal);
        musicSlider.value = mVal;

        float sVal;
        float.TryParse(sound, out sVal);
        sfxSlider.value = sVal;

        GlobalSettings.GamePlaySettings.gameProgressScr.SetVolume();

        isInitializing = false; // 关闭静默模式

        Debug.Log("设置UI初始化完成！");

    }

    public void OnManualScreenSettingChanged()
    {
        // Assigning values in InitializeUI can raise the controls' change events. Without this
        // guard, a wired event would re-apply settings mid-load while some controls still hold old
        // values.
        if (isInitializing) return;
        GlobalSettings.GamePlaySettings.gameProgressScr.setObj.UpdateScreenNow();
    }

    public void OnManualGeneralSettingChanged()
    {
        if (isInitializing) return;
        GlobalSettings.GamePlaySettings.gameProgressScr.setObj.UseSetting(false);
    }

}
