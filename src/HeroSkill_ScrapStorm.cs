/*
 * Scrap-storm skill: a cast locks the caster for actionDuration and can hide the weapon root. It
 * also plays an animation, sounds and floating name text, then applies buffPrefab with its
 * duration overwritten to skillDuration. Running coroutines are tracked per caster instance ID in
 * _activeCoroutines. DoSkill uses that table to refuse a second cast, IsActive reports from it,
 * and both the coroutine's finally block and CancelSkill remove the entry. An interruption arrives
 * through the character's stopRightNow event, which the coroutine subscribes to and routes into
 * CancelSkill, so the same restore steps run there.
 */
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using GlobalSettings;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewScrapStorm", menuName = "自定义技能/废品风暴_优化版")]
public class HeroSkill_ScrapStorm : SkillBase
{
    [Header("表现配置")]
    [Tooltip("施法动画")]
    public AnimationClip fireClip;

    [Tooltip("开始音效")]
    public AudioClip startAudio;

    [Tooltip("施法时是否允许移动")]
    public bool canMoveDuringAction = false;

    [Tooltip("是否隐藏武器节点")]
    public bool hideWeaponRoot = true;

    [Header("数值配置")]
    [Tooltip("动作锁定时长")]
    public float actionDuration = 0.5f;

    [Tooltip("Buff持续时间")]
    public float skillDuration = 10f;

    [Header("Buff配置")]
    [Tooltip("产生的Buff预制体")]
    public GameObject buffPrefab;

    // 记录当前激活的协程
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    /// <summary>
    /// 执行技能入口
    /// </summary>
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // The asset keeps one entry per caster, so a cast while that caster's run is still tracked
        // is ignored.
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID()))
            return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        // Both the character's own pause and the global pause block a cast.
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause || GamePlaySettings.isPause)
            return;

        // The coroutine runs on the character's MonoBehaviour, not on the asset, so its lifetime
        // follows that character.
        var coroutine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr));
        _activeCoroutines[caller.GetInstanceID()] = coroutine;
    }

    /// <summary>
    /// 技能完整生命周期协程
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        // 缓存ID，防止物体销毁后访问Unity对象
        int callerId = chrScr.gameObject.GetInstanceID();

        // --- 1. 注册中断回调 ---
        // 定义中断回调函数：当角色被硬控、死亡等情况下会触发
        System.Action stopCallback = null;
        // The variable is declared as null first so the lambda can capture it and unsubscribe
        // itself.
        stopCallback = () =>
        {
            // 移除回调监听（防止对象销毁后还在执行）
            if (chrScr != null)
            {
                // 解释：中断时先自动清除注册（避免中断回调反复触发）
                chrScr.stopRightNow -= stopCallback;
            }

            // 强制调用取消技能，确保状态与武器恢复
            CancelSkill(chrScr.gameObject);
        };

        // 【try-finally】协程正常结束时执行恢复逻辑
        try
        {
            // Subscribing inside the try means the finally block below always pairs it with an
            // unsubscribe.
            chrScr.stopRightNow += stopCallback; // 注册中断回调

            // --- 2. 进入动作锁定状态 ---
            chrScr.canMove = canMoveDuringAction;

            // 标记角色进入“动作锁定状态”
            chrScr.SetAction(true);

            // 核心操作：武器根节点控制
            if (hideWeaponRoot && chrScr.aniManager != null)
            {
                // 第一步：隐藏武器根节点（该节点是武器动画的父节点）
                chrScr.aniManager.isWeaponRootOpen = false;
            }

            // 播放动作
            if (fireClip != null && chrScr._animator != null)
            {
                // Only runs when both the clip and the animator exist.
                Controller2D.QuickChangeAnimation(chrScr, fireClip, chrScr._animator, 2f, 1);
            }

            // actionAudio plays in addition to startAudio, which ExecuteStormCore plays.
            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position);
            }

            GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GamePlaySettings.inGameEvents.inGameUI.slowText,
                chrScr.gameObject,
                Color.red,
                GamePlaySettings.GetGameString(nameID),
                35
            );

            // --- 3. 执行核心效果 ---
            ExecuteStormCore(chrScr);

            // --- 4. 等待技能动作持续时间 ---
            yield return PausableCoroutine.WaitForSeconds(actionDuration);
        }
        finally
        {
            // --- 5. 恢复逻辑 ---
            if (chrScr != null)
            {
                // Movement is restored to true whatever canMoveDuringAction was set to.
                chrScr.canMove = true;
                chrScr.SetAction(false);
                // Unsubscribes again on normal completion, since stopCallback removes itself only
                // when it fires.
                chrScr.stopRightNow -= stopCallback;
                
                // 恢复武器显示
                if (hideWeaponRoot && chrScr.aniManager != null)
                {
                    // 第二步：动作结束后，恢复武器根节点显示
                    chrScr.aniManager.isWeaponRootOpen = true;
                }
            }

            // 清理协程缓存
            if (_activeCoroutines.ContainsKey(callerId))
            {
                // The ID was cached earlier, so this cleanup does not need chrScr to still exist.
                _activeCoroutines.Remove(callerId);
            }
        }
    }

    /// <summary>
    /// 执行风暴核心逻辑（音效、Buff）
    /// </summary>
    private void ExecuteStormCore(Basic_CharactorController chrScr)
    {
        // 播放音效
        if (startAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(startAudio, chrScr.transform.position);
        }

        // 释放Buff
        if (buffPrefab != null)
        {
            // Battle.GiveBuff may return null; the duration is overwritten only on a returned
            // buff, replacing whatever the prefab held.
            Basic_Buff buff = Battle.GiveBuff(buffPrefab, chrScr, chrScr);
            if (buff != null)
            {
                buff.duration = skillDuration;
            }
        }
    }

    /// <summary>
    /// 取消技能（外部中断）
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        // Does nothing unless this caster has a tracked run.
        if (caller == null) return;

        int id = caller.GetInstanceID();
        // 尝试获取当前角色的协程
        if (_activeCoroutines.TryGetValue(id, out Coroutine routine))
        {
            var chrScr = caller.GetComponent<Basic_CharactorController>();

            // --- 安全检查区域 ---
            // 如果角色存在，先停协程，再恢复状态
            if (chrScr != null)
            {
                // 核心防护：读取物体的 active 状态
                if (chrScr.isActiveAndEnabled)
                {
                    // The coroutine is stopped only while the character is active and enabled; the
                    // restore steps below run either way.
                    chrScr.StopCoroutine(routine);
                }

                // 强制恢复角色状态（无论物体是否被禁用，逻辑层必须恢复）
                chrScr.canMove = true;
                // These mirror the restore steps in the finally block, so the character is left in
                // the same state whether the skill ends or is cut short.
                chrScr.SetAction(false);

                // 技能中断也要恢复武器显示（兜底逻辑）
                if (hideWeaponRoot && chrScr.aniManager != null)
                {
                    chrScr.aniManager.isWeaponRootOpen = true;
                }
            }

            // 移除缓存（角色可能已被销毁，必须处理这个清理）
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// 重置技能状态
    /// </summary>
    public override void Reset()
    {
        // Reset only delegates to Cleanup.
        Cleanup();
    }

    /// <summary>
    /// 终极清理
    /// </summary>
    public override void Cleanup()
    {
        // Clears the tracking table only; running coroutines are not stopped and character state
        // is not restored.
        _activeCoroutines.Clear();
    }

    /// <summary>
    /// 检查技能是否激活
    /// </summary>
    public override bool IsActive(GameObject caller)
    {
        // Reports true while this caster's entry exists, from DoSkill until the finally block or
        // CancelSkill removes it.
        return caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());
    }
}
