/*
 * Reads stored settings as strings from GlobalSettings.GamePlaySettings and applies them to Unity
 * and to public flags that other scripts read. Each Change method writes one key, then either
 * applies it directly or calls UseSetting to re-read and re-apply everything. UseSetting changes
 * the window only when passed true, so the Start pass and frame-rate changes keep the current
 * resolution and mode. Each Apply helper falls back to a fixed default when a value does not
 * parse.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GlobalSettingObj : MonoBehaviour
{
    /// <summary>
    /// These flags are overwritten from storage when Start runs, so values set in the Inspector do
    /// not persist.
    /// </summary>
    [Header("当前设置状态")]
    public bool autoChangeToBaseWeapon, autoPress, autoAim, autoFire, difficulty, VerticalSync, CameraShake;
    // Start is called before the first frame update
    void Start()
    {
        UseSetting(false);
    }

    #region 设置修改方法
    public void ChangeLanguage(int lan)
    {
        // Stores the choice and applies it at once; no other setting is re-read.
        GlobalSettings.GamePlaySettings.WriteSetting("language", lan);
        GlobalSettings.GamePlaySettings.ChanegLanguage(lan);
        Debug.Log($"[Settings] 语言已修改为: {lan}");
    }

    public void ChangeFps(int index)
    {
        GlobalSettings.GamePlaySettings.WriteSetting("MaxFPS", index);
        // Re-reads everything so ApplyFrameRate picks up the new index, without resizing the
        // window.
        UseSetting(false);
    }

    public void ChangeFullScreen(bool isFullscreen)
    {
        GlobalSettings.GamePlaySettings.WriteSetting("fullscreen", isFullscreen);
        // True is needed here because fullscreen is applied only inside ApplyScreenSettings.
        UseSetting(true);
    }

    public void ChangeResolution(int index)
    {
        GlobalSettings.GamePlaySettings.WriteSetting("resolution", index);
        UseSetting(true);
    }

    public void ChangeAutoWeaponSwitch(bool bl)
    {
        GlobalSettings.GamePlaySettings.WriteSetting("OutChangeToBaseWeapon", bl);
        // Sets the flag directly instead of calling UseSetting, so no other setting is reapplied.
        autoChangeToBaseWeapon = bl;
        Debug.Log($"[Settings] 自动切换基础武器: {bl}");
    }

    /// <summary>
    /// 强制刷新当前屏幕设置（用于应用按钮）
    /// </summary>
    public void UpdateScreenNow()
    {
        UseSetting(true);
    }
    #endregion

    #region 设置刷新方法
    /// <summary>
    /// 刷新除屏幕分辨率外的所有全局变量
    /// </summary>
    public void UseSetting(bool refreshScreen = false)
    {
        // 1. 获取原始字符串数据
        string fullStr   = GlobalSettings.GamePlaySettings.GetSettingValue("fullscreen");
        string resStr    = GlobalSettings.GamePlaySettings.GetSettingValue("resolution");
        string langStr   = GlobalSettings.GamePlaySettings.GetSettingValue("language");
        string fpsStr    = GlobalSettings.GamePlaySettings.GetSettingValue("MaxFPS");
        string vsyncStr  = GlobalSettings.GamePlaySettings.GetSettingValue("VSync");
        string shakeStr  = GlobalSettings.GamePlaySettings.GetSettingValue("CameraShake");
        string autoStr   = GlobalSettings.GamePlaySettings.GetSettingValue("OutChangeToBaseWeapon");
        string styleStr  = GlobalSettings.GamePlaySettings.GetSettingValue("FireStyle");
        string diffStr   = GlobalSettings.GamePlaySettings.GetSettingValue("Difficulty");
        // Screen keys are read on every call but applied only when refreshScreen is true.
        if (refreshScreen) ApplyScreenSettings(fullStr, resStr);

        // 2. 设置游戏参数
        if (int.TryParse(langStr, out int lanID)) GlobalSettings.GamePlaySettings.ChanegLanguage(lanID);
        ApplyFrameRate(fpsStr);
        // Only the exact string "True" turns on VSync, CameraShake and auto switch; "true" or "1"
        // count as false here, unlike the fullscreen check.
        VerticalSync = vsyncStr == "True";
        // While vSyncCount is 1, Unity syncs to each vertical blank and ignores targetFrameRate,
        // so the cap set above matters only with VSync off.
        QualitySettings.vSyncCount = VerticalSync ? 1 : 0;
        // 2. 设置游戏变量
        CameraShake = shakeStr == "True";
        autoChangeToBaseWeapon = autoStr == "True";
        ApplyFireStyle(styleStr);
        ApplyDifficulty(diffStr);
        // 5. 设置其他场景。
        if(GlobalSettings.GamePlaySettings.gameProgressScr != null)
            GlobalSettings.GamePlaySettings.gameProgressScr.SetVolume();
        Debug.Log($"全局设置应用完成 (刷新屏幕: {refreshScreen})");
    }

    /// <summary>
    /// 专门处理屏幕分辨率与窗口模式
    /// </summary>
    private void ApplyScreenSettings(string fullStr, string resStr)
    {
        // 解析布尔值（兼容 "True"/"true"/"1"）
        bool isFullscreen = fullStr == "True" || fullStr == "true" || fullStr == "1";
        
        // 解析分辨率索引
        if (!int.TryParse(resStr, out int resIdx)) resIdx = 2;

        // A non-numeric index becomes 2, and an index outside 0–8 matches no case, so both end at
        // 1920x1080.
        int w = 1920, h = 1080; // 默认
        switch (resIdx)
        {
            case 0: w=3840; h=2160; break; // 4K UHD
            case 1: w=2560; h=1440; break; // 2K QHD
            case 2: w=1920; h=1080; break; // 1080p FHD
            case 3: w=1600; h=900;  break; // 900p HD+
            case 4: w=1366; h=768;  break; // 768p HD
            case 5: w=1280; h=720;  break; // 720p HD
            case 6: w=1024; h=768;  break; // XGA
            case 7: w=960;  h=540;  break; // qHD
            case 8: w=800;  h=600;  break; // SVGA
        }

        // For example, fullscreen "1" with index 5 gives a borderless 1280x720 window.
        FullScreenMode mode = isFullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        Screen.SetResolution(w, h, mode);
    }

    /// <summary>
    /// 专门处理最大帧率
    /// </summary>
    private void ApplyFrameRate(string fpsStr)
    {
        // Non-numeric input becomes index 3, and an index outside 0–4 keeps the starting 144.
        if (!int.TryParse(fpsStr, out int idx)) idx = 3;
        int fps = 144;
        switch (idx)
        {
            case 0: fps = 30;  break;
            case 1: fps = 60;  break;
            case 2: fps = 120; break;
            case 3: fps = 144; break;
            // -1 removes the fixed cap and lets Unity use the platform default rate.
            case 4: fps = -1;  break;
        }
        Application.targetFrameRate = fps;
    }

    /// <summary>
    /// 专门处理开火设置
    /// </summary>
    private void ApplyFireStyle(string styleStr)
    {
        // Non-numeric input selects case 0; an integer outside 0–2 matches no case and leaves all
        // three flags unchanged.
        if (!int.TryParse(styleStr, out int idx)) idx = 0;
        switch (idx)
        {
            case 0: autoPress = false; autoAim = false; autoFire = false; break;
            case 1: autoPress = true;  autoAim = false; autoFire = false; break;
            case 2: autoPress = true;  autoAim = true;  autoFire = true;  break;
        }
    }
    
    private void ApplyDifficulty(string diffStr)
    {
        // A missing value becomes index 1, which is passed unchanged to the difficulty manager.
        if (!int.TryParse(diffStr, out int idx)) idx = 1;
        if (GlobalSettings.GamePlaySettings.gameProgressScr != null)
            GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.SetDifficulty(idx);
        Debug.Log($"游戏难度已设定为索引: {idx}");
    }
    #endregion
}
