/*
 * Holding the button raises a shield. DoSkill needs an InputAction, gives the caster the
 * invincibility buff with maxDuration as its duration, and starts a lifecycle coroutine on the
 * caster. The coroutine handle, buff and interrupt callback are stored per caster instance ID in
 * _activeSkills, and that entry is the recast lock. The coroutine holds the character unable to
 * act for at least minDuration, then until the button is released or maxDuration passes.
 * CleanupSkill runs from the coroutine's finally or from CancelSkill; it restores movement, weapon
 * root and idle animation, removes the buff and deletes the entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 技能：举盾
/// </summary>
[CreateAssetMenu(fileName = "NewRaiseShieldSkill", menuName = "自定义技能/举盾")]
public class HeroSkill_RaiseShield : SkillBase
{
    /// <summary>
    /// During this first phase releasing the button has no effect, and the character keeps getting
    /// unoperable time.
    /// </summary>
    [Tooltip("技能最短持续时间（秒），防止误触")]
    public float minDuration = 0.2f;

    /// <summary>
    /// Used both as the buff duration and as the total time limit across both phases, counted from
    /// the cast.
    /// </summary>
    [Tooltip("技能最长持续时间（秒）")]
    public float maxDuration = 0.8f;
    [Header("技能配置")]
    [Tooltip("举盾时播放的动画")]
    public AnimationClip raiseShieldAnimation;
    /// <summary>
    /// Overwritten by every cast. Each cast's own buff travels in the _activeSkills tuple, which is
    /// what CleanupSkill removes.
    /// </summary>
    private Basic_Buff lockBuff;
    [Tooltip("要施加的无敌Buff预制体")]
    public GameObject invincibleBuffPrefab;

    // 追踪激活的技能，Dictionary<CasterInstanceID, (Coroutine, Buff, 打断回调)>
    private readonly Dictionary<int, (Coroutine, Basic_Buff, Action)> _activeSkills = new Dictionary<int, (Coroutine, Basic_Buff, Action)>();

    // --- 优化：缓存 WaitForUnpause 实例防止GC ---
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    /// <summary>
    /// The input action is needed because phase two polls IsPressed on it.
    /// </summary>
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // 检查是否已经在施放该技能
        if (caller == null || _activeSkills.ContainsKey(caller.GetInstanceID()))
        {
            return;
        }

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause)
        {
            return;
        }

        // 必须传入 InputActionReference 才能检测按键释放
        if (action == null)
        {
            // Rejecting the cast before the buff is given means no buff is left behind when the
            // action is missing.
            Debug.LogError("RaiseShieldSkill 需要一个有效的 InputActionReference 来检测按键释放！");
            return;
        }

        // 检查Buff配置
        if (invincibleBuffPrefab == null)
        {
            Debug.LogError("InvincibleBuffPrefab 未在技能资产中设置！");
            return;
        }

        // 激活无敌Buff并持续施加
        if (actionAudio)
        {
            // The action sound is parented to the caster so it follows the character. Looping
            // follows isAudioLoop.
            var as1 = AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position);
            as1.transform.SetParent(chrScr.transform);
            as1.loop = isAudioLoop;
        }

        // The buff is applied before the coroutine starts, so invincibility begins on the cast
        // frame.
        lockBuff = Battle.GiveBuff(invincibleBuffPrefab, chrScr, chrScr);
        lockBuff.duration = maxDuration;
        System.Action stopCallback = null;
        // The callback unsubscribes itself first, then cancels through CancelSkill so the same
        // cleanup path is used.
        stopCallback = () =>
        {
            if (chrScr != null)
            {
                chrScr.stopRightNow -= stopCallback;
            }
            CancelSkill(chrScr.gameObject);
        };
        // 启动协程来管理技能持续时间
        Coroutine skillCoroutine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr, action, lockBuff, stopCallback));

        // 将协程、Buff和回调记录下来
        _activeSkills[caller.GetInstanceID()] = (skillCoroutine, lockBuff, stopCallback);
    }

    /// <summary>
    /// StartCoroutine runs this up to its first yield before DoSkill records the tuple.
    /// CleanupSkill only acts once the entry exists.
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr, InputAction action, Basic_Buff buffToManage, System.Action stopCallback)
    {
        // 将 stopRightNow 的订阅移到try块之前，确保总能被注销
        chrScr.stopRightNow += stopCallback;
        try
        {
            Animator refAnime = chrScr._animator;

            // 1. 设置初始状态
            if (refAnime != null && raiseShieldAnimation != null)
            {
                Controller2D.QuickChangeAnimation(chrScr, raiseShieldAnimation, refAnime, 1f);
            }
            // Action, movement lock, unoperable time and hidden weapon root are all undone by
            // CleanupSkill.
            chrScr.SetAction(isDo: true);
            chrScr.canMove = false;
            chrScr.UnoperableAdd(minDuration);
            chrScr.aniManager.isWeaponRootOpen = false;
            // 2. 核心消除逻辑
            chrScr.slashManager.slashRoot.transform.localScale = new Vector3(1, 1, 1); // 强制水平与左右朝向一致
            chrScr.slashManager.slashRoot.transform.rotation = Quaternion.Euler(0, 0, 0);// 强制水平与左右朝向一致
            // One counter covers both phases. With minDuration 0.2 and maxDuration 0.8, a held
            // button keeps the shield up for at most about 0.6 s more after phase one.
            float elapsedTime = 0f;

            // --- 第一阶段：等待最短持续时间 ---
            while (elapsedTime < minDuration)
            {
                // Yields before adding Time.deltaTime, so each pass counts the frame just waited.
                yield return _waitForUnpause;
                if (chrScr == null)
                    yield break;
                elapsedTime += Time.deltaTime;
                // The buff's checkt follows elapsed time only during this phase.
                buffToManage.checkt = elapsedTime;
                // 0.1 s of unoperable time is added every frame so the lock never runs out while
                // the shield is up.
                chrScr.UnoperableAdd(0.1f);// 强制不可操作+
                chrScr.aniManager.isWeaponRootOpen = false;
            }

            // --- 第二阶段：等待玩家松开按键或达到最大时长 ---
            while (elapsedTime < maxDuration)
            {
                yield return _waitForUnpause;
                if (chrScr == null)
                    yield break;

                // 如果按键已松开，则退出协程
                if (!action.IsPressed())
                {
                    // Release is only checked after minDuration, so an early release still holds
                    // the shield for the minimum.
                    break;
                }
                chrScr.UnoperableAdd(0.1f);// 强制不可操作+
                chrScr.aniManager.isWeaponRootOpen = false;
                // Time accumulates only on frames where the button is still held.
                elapsedTime += Time.deltaTime;
            }
        }
        finally
        {
            // 确保技能协程结束后总能清理干净
            chrScr.stopRightNow -= stopCallback;
            // Runs on normal exit, on release and on yield break. After a CancelSkill the entry is
            // already gone, so it does nothing.
            CleanupSkill(chrScr);
        }
    }

    /// <summary>
    /// 清理技能状态，恢复角色
    /// </summary>
    private void CleanupSkill(Basic_CharactorController chrScr)
    {
        // A destroyed controller is skipped entirely.
        if (chrScr == null) return;

        int callerId = chrScr.gameObject.GetInstanceID();
        // Only a registered caster is restored, which makes a second call for the same caster
        // harmless.
        if (_activeSkills.TryGetValue(callerId, out var skillData))
        {
            chrScr.SetAction(isDo: false);
            chrScr.canMove = true;
            chrScr.aniManager.isWeaponRootOpen = true;
            chrScr.QuickInvicible();
            // The idle animation is switched only when the controller is active and enabled.
            if (chrScr.isActiveAndEnabled)
            {
                Controller2D.QuickChangeAnimation(chrScr, chrScr.aniManager.idleClip, chrScr._animator, 1f);
            }

            // Removes the buff that belongs to this cast, not the shared lockBuff field.
            if (skillData.Item2 != null && chrScr.buffManager != null)
            {
                chrScr.buffManager.RemoveBuff(skillData.Item2);
            }

            // Removing the entry releases the recast lock.
            _activeSkills.Remove(callerId);
        }
    }
    #region 代理功能实现

    /// <summary>
    /// Forwards to Cleanup.
    /// </summary>
    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// Forgets all casters without removing their buffs or restoring their characters.
    /// </summary>
    public override void Cleanup()
    {
        // 清理所有激活的技能状态
        _activeSkills.Clear();
    }

    public override bool IsActive(GameObject caller)
    {
        // A null caster is never active.
        if (caller == null) return false;
        // 检查字典中是否存在该调用者
        return _activeSkills.ContainsKey(caller.GetInstanceID());
    }

    /// <summary>
    /// Cancelling stops the coroutine when possible and then runs the same CleanupSkill used on a
    /// normal end.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();
        if (_activeSkills.TryGetValue(callerId, out var skillData))
        {
            var refCaller = caller.GetComponent<Basic_CharactorController>(); // 协程由角色控制器启动
            // 停止正在运行的技能协程
            if (refCaller != null && refCaller.isActiveAndEnabled)
            {
                // StopCoroutine is called only on an active, enabled controller, since the
                // coroutine was started on this controller.
                refCaller.StopCoroutine(skillData.Item1);
            }

            // 强制执行清理和取消操作
            CleanupSkill(caller.GetComponent<Basic_CharactorController>());
        }
    }

    #endregion
}
