/*
 * Gives a character a timed empowered-slash state. The coroutine applies an invincibility buff and
 * saves the current quick-slash area and energy reduction into _activeStates. It plays the cast
 * animation, floating text and start effect, then fills slash energy, widens the quick slash to
 * empoweredSlashArea and sets energy reduction to zero. The character is locked for the clip
 * length, then freed while the boost runs until duration has passed in total. RestoreForCaller,
 * reached from the finally block or from CancelSkill, writes back the saved values, removes the
 * buff and clears both dictionaries for that caller.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using CharatorController2D;
using System.Collections.Generic;

/// <summary>
/// 英雄专属技能：破魔斩 (Demon Slayer Slash)
/// 效果：施法后执行一次强化快速斩击 + 播放英雄自身动画 + 附加自定义特效
/// </summary>
[CreateAssetMenuAttribute(fileName = "NewDemonSlayerSlash", menuName = "自定义技能/破魔斩")]
public class HeroSkill_DemonSlayerSlash : SkillBase
{
    [Header("技能配置")]
    [Tooltip("播放的技能动画")]
    public AnimationClip skillAnimation;     // 播放的技能动画
    [Tooltip("技能激活时生成的特效预制体")]
    public GameObject startVFXPrefab;        // 技能开始时生成的特效

    [Header("Buff 配置")]
    [Tooltip("技能期间施加的无敌Buff预制体")]
    public GameObject invincibleBuffPrefab;  // 无敌buff预制体

    [Tooltip("【增益】效果的总持续时间（秒）")]
    public float duration = 5.0f;           // 从施法到结束的总时间
    [Tooltip("【动作】施法动作的锁定时间（秒）")]
    private float actionLockDuration = 0.3f;  // 施法动作锁定时间
    [Tooltip("【增益】效果期间，快速斩击的范围")]
    public float empoweredSlashArea = 80f;   // 强化后的快速斩击范围

    /// <summary>
    /// Maps caller instance ID to its running coroutine; IsActive reads it to turn away a second
    /// cast by the same caller.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Holds the slash values read before the skill overwrote them, so the finally block or
    /// CancelSkill can put them back.
    /// </summary>
    private readonly Dictionary<int, SkillStateData> _activeStates = new Dictionary<int, SkillStateData>();


    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || IsActive(caller)) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        // Only the character's own pause flag is checked here, not the global gameplay pause.
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause) return;

        if (invincibleBuffPrefab == null)
        {
            Debug.LogWarning($"技能 {this.name} 未配置 InvincibleBuffPrefab，将不会有无敌效果！");
        }

        Coroutine routine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr));
        _activeCoroutines[caller.GetInstanceID()] = routine;
    }

    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        int callerId = chrScr.gameObject.GetInstanceID();
        Basic_Buff appliedBuff = null;

        try
        {
            // --- 0. 施加Buff  ---
            if (invincibleBuffPrefab != null)
            {
                appliedBuff = Battle.GiveBuff(invincibleBuffPrefab, chrScr, chrScr);
                if (appliedBuff != null)
                {
                    // Fixed at 3 seconds, independent of duration and of the clip length.
                    appliedBuff.duration = 3.0f; // 无敌时间需覆盖施法动作
                }
            }

            // The snapshot must be taken before the slash values are overwritten below; otherwise
            // the restore would write the empowered values back.
            _activeStates[callerId] = new SkillStateData
            {
                slashArea = chrScr.slashManager.quickSlashArea,
                slashEnergyReduce = chrScr.slashManager.slashEnergyReduce,
                appliedBuff = appliedBuff,
            };

            // --- 1. 施法动作表现 ---
            actionLockDuration = (skillAnimation != null) ? skillAnimation.length : 0.3f;
            chrScr.UnoperableAdd(actionLockDuration);
            chrScr.SetAction(true);
            chrScr.canMove = false;
            chrScr.aniManager.isWeaponRootOpen = false;

            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position, 1.0f);

            // 在动作锁定期间强制重置旋转和缩放
            chrScr.slashManager.slashRoot.transform.localScale = Vector3.one;
            chrScr.slashManager.slashRoot.transform.rotation = Quaternion.identity;

            if (chrScr._animator != null && skillAnimation != null)
                Controller2D.QuickChangeAnimation(chrScr, skillAnimation, chrScr._animator, 2f, 0);

            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, chrScr.gameObject, Color.red,
                GlobalSettings.GamePlaySettings.GetGameString(nameID), 35);

            if (startVFXPrefab != null)
            {
                // Instantiated rather than taken from the pool. Each of the three owner-bearing
                // components it may carry is tied to the caster, and its area damage is set not to
                // break walls.
                GameObject heroSlashVFX = Instantiate(startVFXPrefab, chrScr.transform.position, chrScr.transform.rotation);
                if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null) heroSlashVFX.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                if (heroSlashVFX.TryGetComponent<Basic_OwnerCreate>(out var basicOwnerCreate))
                    basicOwnerCreate.owner = chrScr;
                if (heroSlashVFX.TryGetComponent<AreaDamage>(out var areaDamage))
                {
                    areaDamage.owner = chrScr;
                    areaDamage.breakWall = false;
                }
                if (heroSlashVFX.TryGetComponent<FxLifeTime>(out var fxLifeTime))
                    fxLifeTime.owner = chrScr;
            }

            // Energy is refilled once at cast; the area and reduction written here stay in effect
            // until RestoreForCaller writes back the snapshot.
            chrScr.slashManager.slashEnergy = chrScr.slashManager.slashEnergyMax;
            chrScr.slashManager.slashEnergyFreshTime = chrScr.slashManager.slashEnergySaveTime;
            chrScr.slashManager.quickSlashArea = empoweredSlashArea;
            chrScr.slashManager.slashEnergyReduce = 0;

            yield return PausableCoroutine.WaitForSeconds(actionLockDuration);

            // The character may have been destroyed during the wait, and Unity's null check
            // catches that before unlocking.
            if (chrScr != null)
            {
                chrScr.SetAction(false);
                chrScr.canMove = true;
                chrScr.aniManager.isWeaponRootOpen = true;
            }

            // --- 2. 等待剩余的增益持续时间 ---
            float remainingDuration = duration - actionLockDuration;
            // With duration 5 and a 0.8 s clip, the boost lasts another 4.2 s; a clip longer than
            // duration skips this wait.
            if (remainingDuration > 0)
            {
                yield return PausableCoroutine.WaitForSeconds(remainingDuration);
            }

        }
        finally
        {
            // The restore only happens when a saved state exists, so a run that ended before the
            // snapshot was taken leaves the slash values as they are. The caller ID is cleared even
            // if the character is gone, so it never stays blocked.
            RestoreForCaller(chrScr, callerId);
        }
    }

    /// <summary>
    /// Drops both entries, so IsActive turns false for the caller and the same snapshot cannot be
    /// restored a second time.
    /// </summary>
    private void CleanupForCaller(int callerId)
    {
        _activeCoroutines.Remove(callerId);
        _activeStates.Remove(callerId);
    }

    /// <summary>
    /// Unlocks the character whenever it still exists, but restores slash values and removes the
    /// buff only when a snapshot was saved; the cleanup runs either way.
    /// </summary>
    private void RestoreForCaller(Basic_CharactorController chrScr, int callerId)
    {
        if (chrScr != null)
        {
            chrScr.SetAction(false);
            chrScr.canMove = true;
            chrScr.aniManager.isWeaponRootOpen = true;
            if (_activeStates.TryGetValue(callerId, out SkillStateData stateData))
            {
                // 恢复攻击参数
                chrScr.slashManager.quickSlashArea = stateData.slashArea;
                chrScr.slashManager.slashEnergyReduce = stateData.slashEnergyReduce;

                // 移除Buff
                if (stateData.appliedBuff != null && chrScr.buffManager != null)
                {
                    chrScr.buffManager.RemoveBuff(stateData.appliedBuff);
                }
            }
        }
        CleanupForCaller(callerId);
    }

    public override void Reset() => Cleanup();

    /// <summary>
    /// Clears tracking and snapshots without restoring anyone, so a character in a running boost
    /// keeps its empowered slash values.
    /// </summary>
    public override void Cleanup()
    {
        _activeCoroutines.Clear();
        _activeStates.Clear();
    }

    public override bool IsActive(GameObject caller)
    {
        if (caller == null) return false;
        return _activeCoroutines.ContainsKey(caller.GetInstanceID());
    }

    /// <summary>
    /// Callers that are null or not tracked are ignored. For a tracked caller, the coroutine is
    /// stopped when the character allows it, and the state is restored straight away.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        // StopCoroutine does not run the coroutine's finally block, so the restore and the
        // cleanup are done here, also when the character can no longer run the coroutine.
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine routine))
        {
            var chrScr = caller.GetComponent<Basic_CharactorController>();
            if (chrScr != null && chrScr.isActiveAndEnabled)
            {
                chrScr.StopCoroutine(routine);
            }
            RestoreForCaller(chrScr, callerId);
        }
    }

    /// <summary>
    /// Per-caller snapshot; appliedBuff is kept so the exact buff instance given at cast is the one
    /// removed.
    /// </summary>
    private struct SkillStateData
    {
        public float slashArea;
        public float slashEnergyReduce;
        public Basic_Buff appliedBuff;
    }
}
