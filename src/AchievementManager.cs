/*
 * Tracks which achievements are unlocked, keeping an in-memory set filled from PlayerPrefs at
 * startup and, when useSteam is on, mirroring unlocks to Steam. Awake keeps one persistent
 * instance and loads the local records into the cache. Unlock checks the cache, then Steam's own
 * record, and only then runs ExecuteUnlock, which updates the cache, PlayerPrefs and Steam in that
 * order before calling NotifyUI. Save, load and reset all use the same key: "Ach_" plus the enum
 * member name. ResetAllAchievements clears all three stores so unlocks can be tested again.
 */
using System.Collections.Generic;
using UnityEngine;
using Steamworks;

public class AchievementManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake. Any later copy destroys itself in Awake.
    /// </summary>
    public static AchievementManager Instance { get; private set; }

    [Header("核心设置")]
    [Tooltip("是否启用 Steam 对接（发布时务必开启）")]
    public bool useSteam = true;

    [Tooltip("开启后将在控制台输出详细的解锁日志")]
    public bool debugMode = true;

    // 内存缓存：用于运行时快速检查成就状态
    private HashSet<string> _unlockedCache = new HashSet<string>();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Only the surviving instance loads, so the cache is filled once per run.
            LoadLocalAchievements();
        }
        else
        {
            // The whole GameObject is destroyed, so the first instance's cache and settings stay
            // in charge.
            Destroy(gameObject);
        }
    }

    #region 核心调用接口

    public void Unlock(AchievementID achId)
    {
        // The enum member name is both the Steam API name and the PlayerPrefs key suffix. Renaming
        // a member breaks its link to existing saves and to Steam.
        string apiName = achId.ToString();

        // Once an ID is cached, repeated calls return here and do nothing.
        if (_unlockedCache.Contains(apiName)) return;

        // 调试成就系统时关闭，使其能够重复测试
        if (IsPlatformUnlocked(apiName))
        {
            // An achievement already held on Steam is only cached. It is not written to
            // PlayerPrefs and the UI is not notified.
            _unlockedCache.Add(apiName);
            return;
        }

        ExecuteUnlock(apiName);
    }
    #endregion

    #region 底层逻辑处理

    private void ExecuteUnlock(string apiName)
    {
        // 1. 更新内存缓存
        _unlockedCache.Add(apiName);

        // 2. 保存到本地 (PlayerPrefs)
        SaveLocalAchievement(apiName);

        // 3. 处理 Steam 同步
        if (useSteam)
        {
            // The cache is updated before this check. If Steam is not ready, later Unlock calls
            // for this ID return at the cache check and do not resubmit it.
            if (SteamManager.Initialized)
            {
                // 设置 Steam API 成就
                SteamUserStats.SetAchievement(apiName);
                // 上传到 Steam 服务器
                bool success = SteamUserStats.StoreStats();

                if (debugMode) Debug.Log($"<color=cyan>[Steam]</color> 提交成就 {apiName}, 结果: {success}");
            }
            else
            {
                Debug.LogError("<color=red>[成就系统]</color> SteamManager 未初始化，无法同步到 Steam 平台！");
            }
        }

        if (debugMode) Debug.Log($"<color=green>[成就系统]</color> 成功解锁成就: {apiName}");

        // 4. 通知 UI 弹出提示
        NotifyUI(apiName);
    }

    /// <summary>
    /// With Steam on, this returns true only when Steam reports the achievement as achieved.
    /// Without Steam it falls back to the cache, which Unlock has already found empty for this
    /// name.
    /// </summary>
    private bool IsPlatformUnlocked(string apiName)
    {
        if (!useSteam) return _unlockedCache.Contains(apiName);

        // 从 Steam 获取真实进度
        if (SteamManager.Initialized &&
            SteamUserStats.GetAchievement(apiName, out bool bAchieved))
        {
            return bAchieved;
        }
        // An uninitialised Steam or a failed query counts as not unlocked, so Unlock goes on to
        // unlock locally.
        return false;
    }

    #region 本地存档逻辑 (PlayerPrefs)
    private void SaveLocalAchievement(string apiName)
    {
        // The value 1 is the flag that LoadLocalAchievements looks for. PlayerPrefs.Save writes it
        // to disk right away.
        PlayerPrefs.SetInt("Ach_" + apiName, 1);
        PlayerPrefs.Save();
    }

    private void LoadLocalAchievements()
    {
        _unlockedCache.Clear();
        // Only current enum members are read, so keys left over from removed members are ignored.
        foreach (AchievementID id in System.Enum.GetValues(typeof(AchievementID)))
        {
            string key = id.ToString();
            if (PlayerPrefs.GetInt("Ach_" + key, 0) == 1)
            {
                _unlockedCache.Add(key);
            }
        }
    }
    #endregion

    #endregion

    #region 调试工具
    [ContextMenu("Debug/Reset All Achievements")]
    public void ResetAllAchievements()
    {
        // 清除本地
        foreach (AchievementID achId in System.Enum.GetValues(typeof(AchievementID)))
        {
            PlayerPrefs.DeleteKey("Ach_" + achId.ToString());
        }
        PlayerPrefs.Save();
        _unlockedCache.Clear();

        // 清除 Steam
        if (useSteam && SteamManager.Initialized)
        {
            // Passing true makes Steam reset achievements as well as stats. StoreStats then
            // commits the reset.
            SteamUserStats.ResetAllStats(true);
            SteamUserStats.StoreStats();
            Debug.Log("<color=red>[成就系统]</color> Steam 平台记录已完全重置");
        }
        Debug.Log("<color=yellow>[成就系统]</color> 本地记录已清空，现在可以重新测试解锁效果了！");
    }
    #endregion

    private void NotifyUI(string apiName)
    {
    }
}
