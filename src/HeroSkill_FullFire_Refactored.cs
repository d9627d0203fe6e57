/*
 * Casting refills the caster's weapon ammo, applies the configured buff for skillTime, shows
 * floating text and can play a cast animation that holds the character for castDuration. DoSkill
 * checks the caster and starts SkillExecutionCoroutine on the AudioManager. The coroutine puts the
 * caster's instance ID into a set that all casters of this asset share, and its finally block
 * hands off to CleanupSkill, which restores action, movement and idle animation and then drops the
 * ID. IsActive reads that set, and Reset and Cleanup empty it without touching any character.
 */
using System.Collections;
using UnityEngine;
using CharatorController2D;
using System.Collections.Generic;

/// <summary>
/// 技能：热火（Full Fire）- 重构版
/// 继承 SkillBase
/// </summary>
[CreateAssetMenu(fileName = "NewFullFireSkill", menuName = "自定义技能/热火 (重构版)")]
public class HeroSkill_FullFire_Refactored : SkillBase
{
    [Header("技能配置")]
    [Tooltip("要施加的“热火”Buff预制体（包含攻速和特效）")]
    public GameObject fullFireBuffPrefab;
    /// <summary>
    /// Each weapon's current ammo becomes (int)(ammoRoom * ammoRate * ammoTotalRate), truncated
    /// toward zero. For example, 30 * 1.5 * 1.0 gives 45, and 7 * 1.5 * 1.0 = 10.5 gives 10.
    /// </summary>
    [Tooltip("弹药填充倍率")]
    public float ammoRate;
    /// <summary>
    /// Overrides whatever duration the buff prefab produced.
    /// </summary>
    [Tooltip("效果持续时间")]
    public float skillTime;
    public AudioClip skillAudio;

    [Header("动画表现")]
    [Tooltip("技能施放时播放的动画（可选）")]
    public AnimationClip castAnimation;
    /// <summary>
    /// If this is zero or less, or castAnimation is empty, the animation and movement lock are
    /// skipped entirely.
    /// </summary>
    [Tooltip("施法动画的持续时间，期间锁定角色动作")]
    public float castDuration = 0.3f;

    #region 状态管理
    // 追踪正在施法的角色 (使用 instanceID 解决空引用问题)
    private readonly HashSet<int> _currentlyCasting = new HashSet<int>();

    // --- 优化：缓存 WaitForUnpause 实例防止GC ---
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    #endregion

    #region 公共方法

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        // The instance ID recorded by the coroutine acts as the recast lock, so a second cast
        // during the animation wait is ignored.
        if (caller == null || _currentlyCasting.Contains(caller.GetInstanceID()))
        {
            return;
        }

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        // Dead or paused characters cannot cast, and nothing is logged.
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause)
        {
            return;
        }

        // 检查Buff配置
        if (fullFireBuffPrefab == null)
        {
            Debug.LogError("FullFireBuffPrefab 未在技能资产中设置！");
            return;
        }

        // The coroutine runs on the AudioManager rather than the hero, so disabling the hero does not
        // stop it; the finally block in SkillExecutionCoroutine is what releases the lock.
        AudioManager.Instance.StartCoroutine(SkillExecutionCoroutine(chrScr));
    }

    #endregion

    #region 协程与核心逻辑

    /// <summary>
    /// 核心协程：处理施法动作和Buff施加
    /// </summary>
    private IEnumerator SkillExecutionCoroutine(Basic_CharactorController chrScr)
    {
        // StartCoroutine runs the body up to its first yield before returning, so the ID is
        // already in the set by the time DoSkill returns.
        int callerId = chrScr.gameObject.GetInstanceID();
        _currentlyCasting.Add(callerId);

        // Without an animation the body never yields, so the finally block runs inside the
        // StartCoroutine call and the lock lasts no longer than that call.
        try
        {
            // 1. 施展动作并播放声音
            if (actionAudio)
            {
                var as1 = AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position);
                as1.transform.SetParent(chrScr.transform);
                as1.loop = isAudioLoop;
            }
            // --- 1. 强制刷新弹药逻辑 ---
            
            foreach (var wpcScr in chrScr.weapon_Scr)
            {
                // Null entries in weapon_Scr are skipped. Ammo is overwritten, not added, so
                // casting with a fuller magazine still sets the same value.
                if (wpcScr != null)
                {
                    // 计算公式：(基础容量 * 倍率 * Buff总倍率)
                    wpcScr.Dofire.ammoRoomNow = (int)(wpcScr.Dofire.ammoRoom * ammoRate * chrScr.buffManager.ammoTotalRate);
                }
            }


            // 2. 施加Buff让效果生效
            var buffInstance = Battle.GiveBuff(fullFireBuffPrefab, chrScr, chrScr);
            buffInstance.duration = skillTime;
            // The floating text label comes from the game string for this skill's nameID.
            Debug.Log($"火热已施加buff{buffInstance.duration}");
            AudioManager.Instance.PlaySFXAtPosition(skillAudio, chrScr.transform.position);
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, chrScr.gameObject, Color.red, GlobalSettings.GamePlaySettings.GetGameString(nameID), 35);
            // 3. 播放动画并等待施法持续时间结束
            if (castAnimation != null && castDuration > 0)
            {
                // Action flag and movement lock stay on until CleanupSkill reverses them.
                chrScr.SetAction(isDo: true);
                chrScr.canMove = false;
                Controller2D.QuickChangeAnimation(chrScr, castAnimation, chrScr._animator, 1f);

                // Each pass yields the shared WaitForUnpause first and then adds Time.deltaTime.
                // At 60 fps a castDuration of 0.3 takes about 18 passes.
                for (float elapsedTime = 0f; elapsedTime < castDuration; elapsedTime += Time.deltaTime)
                {
                    yield return _waitForUnpause;
                    // This comparison uses Unity's destroyed-object check. yield break still runs
                    // the finally block.
                    if (chrScr == null)
                        yield break;
                }
            }
        }
        finally
        {
            // 确保技能协程结束后总能清理干净
            CleanupSkill(chrScr);
        }
    }

    /// <summary>
    /// 清理技能状态，恢复角色
    /// </summary>
    private void CleanupSkill(Basic_CharactorController chrScr)
    {
        if (chrScr == null) return;

        int callerId = chrScr.gameObject.GetInstanceID();
        // State is restored only for a caster still registered, so clearing the set first turns
        // this into a no-op.
        if (_currentlyCasting.Contains(callerId))
        {
            chrScr.SetAction(isDo: false);
            chrScr.canMove = true;
            // The idle animation is switched only on an active, enabled controller. Action and
            // movement flags are reset either way.
            if (chrScr.isActiveAndEnabled)
            {
                Controller2D.QuickChangeAnimation(chrScr, chrScr.aniManager.idleClip, chrScr._animator, 1f);
            }

            _currentlyCasting.Remove(callerId);
        }
    }
    #endregion

    #region 代理功能实现

    /// <summary>
    /// Same as Cleanup: forgets all casters without restoring any character.
    /// </summary>
    public override void Reset()
    {
        Cleanup();
    }

    public override void Cleanup()
    {
        // 实现：清理所有施法状态
        _currentlyCasting.Clear();
    }

    /// <summary>
    /// True only while the caster's ID is in the set, which in practice means during the cast
    /// animation wait.
    /// </summary>
    public override bool IsActive(GameObject caller)
    {
        // 实现：检查是否正在施法
        return caller != null && _currentlyCasting.Contains(caller.GetInstanceID());
    }

    /// <summary>
    /// Nothing is stopped, so a running cast continues to its own end.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        // 实现：热火是即时技能，无法打断，此方法留空
    }

    #endregion
}
