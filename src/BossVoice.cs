/*
 * Plays boss voice lines in response to intro, skill-cast, phase-change, death and execution
 * events. OnEnable subscribes through baseScr and OnDisable unsubscribes the same handlers. Each
 * request picks a random base name and resolves a language-specific address with a fallback
 * through Addressables location lookups. It then loads the AudioClip and plays it through
 * AudioManager, keeping the returned source so a later line can stop it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;



public class BossVoice : MonoBehaviour
{
    [Header("核心设置")]
    [Tooltip("如果勾选，新的语音可以打断上一句（立即播放）。如果不勾选，则会等待上一句播放完毕。")]
    public bool canInterrupt = false;

    [Tooltip("主角脚本")]
    public Basic_CharactorController baseScr;

    [Header("语音库 (使用音频基础文件名)")]
    [Tooltip("登场时播放的语音文件名列表")]
    public string[] introAudioBaseNames;

    [Tooltip("被斩击时播放的音效表")]
    public string[] excutedAudioBaseNames;

    [Tooltip("转阶段时播放的语音文件名列表")]
    public string[] phaseTransitionAudioBaseNames;

    [Tooltip("死亡时播放的语音文件名列表")]
    public string[] deathAudioBaseNames;

    [Tooltip("每个技能对应的语音列表")]
    public List<SkillVoiceMapping> skillVoices;


    // 内部状态，新增追踪变量
    private AudioSource currentPlayingVoiceSource;
    /// <summary>
    /// Subscribes only to sources that exist at enable time. OnDisable removes the same handlers,
    /// so baseScr and its references should stay the same between the two calls.
    /// </summary>
    private void OnEnable()
    {
        if (baseScr == null) return;

        if (baseScr.aIBasic != null)
        {
            baseScr.aIBasic.OnBossIntro += HandleBossIntro;
            // 订阅技能释放事件
            if (baseScr.aIBasic.aiSkillManager != null)
            {
                baseScr.aIBasic.aiSkillManager.OnBossSkillCast += HandleSkillCast;
            }
        }
        if (baseScr.boss2rdState != null)
        {
            baseScr.boss2rdState.OnBossPhaseTransition += HandlePhaseTransition;
        }
        baseScr.onDead += HandleDeath;
        baseScr.onExcuted += HandleExcuted;
    }
    private void OnDisable()
    {
        if (baseScr == null) return;

        if (baseScr.aIBasic != null)
        {
            baseScr.aIBasic.OnBossIntro -= HandleBossIntro;
            if (baseScr.aIBasic.aiSkillManager != null)
            {
                baseScr.aIBasic.aiSkillManager.OnBossSkillCast -= HandleSkillCast;
            }
        }
        if (baseScr.boss2rdState != null)
        {
            baseScr.boss2rdState.OnBossPhaseTransition -= HandlePhaseTransition;
        }
        baseScr.onDead -= HandleDeath;
        baseScr.onExcuted -= HandleExcuted;
    }
    private void OnDestroy()
    {
        StopCurrentVoice();
    }

    // --- 事件处理 ---
    private async void HandleBossIntro() => await TryPlayVoiceLine(introAudioBaseNames);
    /// <summary>
    /// The event carries aiBasic's GameObject, so this handler matches only when that component
    /// sits on this same GameObject. FirstOrDefault on this struct yields a mapping with a null
    /// skill when nothing matches, and the null check catches that.
    /// </summary>
    private async void HandleSkillCast(GameObject boss, SkillBase skill)
    {
        // 1. 检查这个事件是不是由本BOSS发出的
        if (boss != gameObject) return;
        // 2. 增加发声概率判断
        // 这里设置为80%的概率发声，可以根据想要的语音频率来调整这个数值。
        if (UnityEngine.Random.Range(0f, 1f) < 0.8f)
        {
            // 3. 查找与当前技能匹配的语音映射
            SkillVoiceMapping mapping = skillVoices.FirstOrDefault(m => m.skill == skill);

            // 检查是否真的找到了匹配的语音映射
            // 直接判断 mapping.skill 是否为空
            if (mapping.skill != null)
            {
                await TryPlayVoiceLine(mapping.audioBaseNames);
            }
        }
    }
    /// <summary>
    /// The phase, death and execution handlers stop the current line first, so they play even when
    /// canInterrupt is false.
    /// </summary>
    private async void HandlePhaseTransition()
    {
        StopCurrentVoice();
        await TryPlayVoiceLine(phaseTransitionAudioBaseNames);
    }
    private async void HandleDeath()
    {
        StopCurrentVoice();
        await TryPlayVoiceLine(deathAudioBaseNames);
    }
    private async void HandleExcuted()
    {
        StopCurrentVoice(); // 先打断可能正在播放的语音
        await TryPlayVoiceLine(excutedAudioBaseNames); // 播放斩杀专属语音
    }

    // --- 核心语音播放逻辑 ---
    private async Task TryPlayVoiceLine(string[] baseNames)
    {
        // The playing check runs before the asynchronous lookups, so it only sees lines that have
        // already started.
        if (baseNames == null || baseNames.Length == 0) return;

        // 检查是否可以播放
        if (IsVoicePlaying())
        {
            if (canInterrupt)
            {
                StopCurrentVoice(); // 如果允许打断，则立即打断
            }
            else
            {
                return; // 如果不允许打断且正在播放，则直接返回
            }
        }

        // 从列表中随机挑选一个基础文件名
        string selectedBaseName = baseNames[UnityEngine.Random.Range(0, baseNames.Length)];

        // Language values 0 and 1 use one address for both, so the second lookup below is skipped.
        // Other languages try the _EN clip first, then the plain one.
        string primaryAddress;
        string fallbackAddress;

        // 按语言拼接资源地址
        // 判断是否为中文
        if (GlobalSettings.GamePlaySettings.language == 0 || GlobalSettings.GamePlaySettings.language == 1)
        {
            // 中文语音文件名拼接
            primaryAddress = "Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/" + selectedBaseName + ".WAV";
            fallbackAddress = primaryAddress;
        }
        else
        {
            // 假定为英语环境
            primaryAddress = "Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/" + selectedBaseName + "_EN.WAV";
            fallbackAddress = "Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/" + selectedBaseName + ".WAV";
        }

        // --- 声明一个新变量来存储能成功定位到的地址 ---
        string validAddressToLoad = null;

        // ==========================================================
        // --- 无论何种语言，都执行相同的两级资源检查逻辑 ---
        // ==========================================================

        // 第1次检查：查找主地址（主语言）
        var primaryCheckHandle = Addressables.LoadResourceLocationsAsync(primaryAddress);
        // The location lookup confirms an address exists before loading, so a missing clip logs an
        // error instead of failing the load. Each handle is released once its status has been
        // read.
        await primaryCheckHandle.Task;

        // 如果主语言地址找到了，就把它记为有效地址
        if (primaryCheckHandle.Status == AsyncOperationStatus.Succeeded && primaryCheckHandle.Result.Count > 0)
        {
            validAddressToLoad = primaryAddress;
        }
        Addressables.Release(primaryCheckHandle); // 释放句柄，无论成功与否都要释放

        // 第2次检查（主语言 -> 备用语言）：如果在第 1 次检查中没能找到有效地址
        // validAddressToLoad 为空，且备用地址和主地址不同
        if (validAddressToLoad == null && primaryAddress != fallbackAddress)
        {
            Debug.LogWarning($"主语言语音 '{primaryAddress}' 不存在，尝试备用语音 '{fallbackAddress}'...");

            var fallbackCheckHandle = Addressables.LoadResourceLocationsAsync(fallbackAddress);
            await fallbackCheckHandle.Task;

            // 如果备用语言地址可用，则使用备用地址
            if (fallbackCheckHandle.Status == AsyncOperationStatus.Succeeded && fallbackCheckHandle.Result.Count > 0)
            {
                validAddressToLoad = fallbackAddress;
            }
            Addressables.Release(fallbackCheckHandle); // 释放句柄
        }

        // ==========================================================
        // --- 统一加载阶段 ---
        // ==========================================================
        // 只要找到了任何一个有效的地址，就执行加载
        if (validAddressToLoad != null)
        {
            // 加载实际资源
            var loadHandle = Addressables.LoadAssetAsync<AudioClip>(validAddressToLoad);
            // AudioManager plays by clip name, and the returned source is stored for
            // IsVoicePlaying and StopCurrentVoice.
            AudioClip voiceClip = await loadHandle.Task;

            // 检查加载是否成功
            if (loadHandle.Status == AsyncOperationStatus.Succeeded && voiceClip != null)
            {
                // 使用加载到的 AudioClip 的名称（不带后缀）来播放声音
                currentPlayingVoiceSource = AudioManager.Instance.PlayVoiceAtTransform(voiceClip.name, this.transform, 10);
            }
            // 加载用过的 asset 在播放后应在合适的时机 Release !!
            Addressables.Release(loadHandle);
        }
        else
        {
            // 主地址和备用地址都未找到可用资源
            Debug.LogError($"加载音频失败！主语言和备用语言中都未找到与 '{selectedBaseName}' 相关的资源。", this.gameObject);
        }
    }
 
    /// <summary>
    /// Also false when the source has been destroyed, since Unity's null comparison covers
    /// destroyed objects.
    /// </summary>
    private bool IsVoicePlaying()
    {
        // 增加对 source 是否为 null 的检查
        return currentPlayingVoiceSource != null && currentPlayingVoiceSource.isPlaying;
    }
    /// <summary>
    /// Returns the source to the pool only while it is still playing; the reference is cleared in
    /// every case.
    /// </summary>
    private void StopCurrentVoice()
    {
        if (IsVoicePlaying())
        {
           AudioManager.Instance.ReturnSFXToPool(currentPlayingVoiceSource);
        }
        currentPlayingVoiceSource = null;

    }
    /// <summary>
    /// Matched by reference against the skill passed with OnBossSkillCast, which is the configured
    /// skill asset, not the runtime copy.
    /// </summary>
    [System.Serializable]
    public struct SkillVoiceMapping
    {
        [Tooltip("拖入技能资产（ScriptableObject或Prefab）")]
        public SkillBase skill;      // 直接引用技能

        [Tooltip("该技能对应的语音文件名")]
        public string[] audioBaseNames;
    }
}
