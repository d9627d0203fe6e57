/*
 * AI shield skill. It applies a defense buff to the caster, which must be alive and not paused. It
 * then holds the caster in a shield pose for a random time between durationMin and durationMax.
 * The asset is shared by every character that uses it, so per-caller state sits in a dictionary
 * keyed by the caster's instance ID. That state is the coroutine, the buff and the stopRightNow
 * callback. The stop event, CancelSkill and the coroutine's finally block all end in CleanupSkill.
 * CleanupSkill restores control and removes the buff, and only the first call per activation does
 * any work.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using CharatorController2D;
using UnityEngine.UI;
using System;

[CreateAssetMenu(fileName = "NewAIRaiseShieldSkill", menuName = "自定义技能/举盾防御")]
public class Skill_AI_RaiseShield : SkillBase
{
    [Tooltip("要施加的防御/无敌Buff预制体")]
    public GameObject defenseBuffPrefab;
    [Header("防御配置")]
    [Tooltip("防御持续时间的最小值")]
    public float durationMin = 1.0f;
    [Tooltip("防御持续时间的最大值")]
    public float durationMax = 2.5f;

    [Header("表现配置")]
    [Tooltip("举盾时播放的动画")]
    public AnimationClip raiseShieldAnimation;
    [Tooltip("收盾时播放的动画 (可选)")]
    public AnimationClip lowerShieldAnimation;

    /// <summary>
    /// One entry per shielding caster, added in DoSkill and removed only by CleanupSkill; a present
    /// key blocks re-casting for that caster.
    /// </summary>
    private readonly Dictionary<int, (Coroutine coroutine, Basic_Buff buff, Action stopCallback)> _activeSkills = new Dictionary<int, (Coroutine, Basic_Buff, Action)>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int callerID = caller.GetInstanceID();

        if (_activeSkills.ContainsKey(callerID))
        {
            return;
        }

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || !chrScr.isAlive || chrScr.isPause) return;

        if (defenseBuffPrefab == null)
        {
            Debug.LogError("DefenseBuffPrefab 未在技能资产中设置！");
            return;
        }

        if (actionAudio)
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position, 1f);

        var buffOnChr = Battle.GiveBuff(defenseBuffPrefab, chrScr, chrScr, Array.Empty<float>());

        var parry = buffOnChr.GetComponent<ParryBuff>();
        // Sets the spawned buff's ParryBuff radius to 10; this assumes the prefab carries a
        // ParryBuff component.
        parry.parryRadius = 10;

        // The callback is declared as null first, so the lambda can refer to itself and
        // unsubscribe from stopRightNow before cancelling.
        Action stopCallback = null;
        stopCallback = () =>
        {
            if(chrScr != null)chrScr.stopRightNow -= stopCallback;

            CancelSkill(caller);
        };

        Coroutine skillCoroutine = chrScr.StartCoroutine(AI_LifecycleCoroutine(chrScr, buffOnChr, stopCallback));

        _activeSkills[callerID] = (skillCoroutine, buffOnChr, stopCallback);
    }

    /// <summary>
    /// One shared wait object is reused on every frame of every shield coroutine, instead of
    /// allocating a new one per yield.
    /// </summary>
    private readonly static WaitForUnpause _waitForUnpause = new WaitForUnpause();

    private IEnumerator AI_LifecycleCoroutine(Basic_CharactorController chrScr, Basic_Buff buffToManage, Action stopCallback)
    {
        chrScr.stopRightNow += stopCallback;

        // For example, with the defaults 1.0 and 2.5, a roll of 1.7 keeps the shield raised for
        // about 1.7 seconds of unpaused time.
        float actualDuration = UnityEngine.Random.Range(durationMin, durationMax);

        try
        {
            chrScr.SetAction(true);
            chrScr.canMove = false;
            chrScr.aniManager.isWeaponRootOpen = false;

            if (chrScr._animator != null && raiseShieldAnimation != null)
                Controller2D.QuickChangeAnimation(chrScr, raiseShieldAnimation, chrScr._animator, 1f, 0);

            float elapsedTime = 0f;
            while (elapsedTime < actualDuration)
            {
                // Called on every frame of the hold, together with re-closing the weapon root, so
                // the lock and the hidden weapon persist while the shield is up.
                chrScr.UnoperableAdd(0.1f);
                chrScr.aniManager.isWeaponRootOpen = false;

                yield return _waitForUnpause;
                // Stops early if the character was destroyed or died during the wait. The finally
                // block still runs cleanup.
                if (chrScr == null || !chrScr.isAlive)
                {
                    yield break;
                }

                // Time only advances after the unpause wait, so time spent paused does not count
                // toward the duration.
                elapsedTime += Time.deltaTime;

                if (buffToManage != null)
                {
                    // Writes the elapsed shield time into the buff's checkt field on every frame.
                    buffToManage.checkt = elapsedTime;
                }
            }

            if (chrScr._animator != null && lowerShieldAnimation != null)
            {
                Controller2D.QuickChangeAnimation(chrScr, lowerShieldAnimation, chrScr._animator, 1f, 0);
                // Gives the lower-shield clip 0.2 seconds to play before cleanup switches the
                // character to idle.
                yield return PausableCoroutine.WaitForSeconds(0.2f);
            }
        }
        finally
        {
            // The finally block runs on normal completion and on the early yield break. It
            // unsubscribes the stop callback and releases the character.
            chrScr.stopRightNow -= stopCallback;
            CleanupSkill(chrScr, buffToManage);
        }
    }

    private void CleanupSkill(Basic_CharactorController chrScr, Basic_Buff buff)
    {
        // The ContainsKey guard makes repeat calls harmless. Cancel followed by the finally block,
        // for example, only restores state once, because the first call removes the ID.
        if (chrScr == null) return;
        int id = chrScr.gameObject.GetInstanceID();
        if (_activeSkills.ContainsKey(id))
        {
            chrScr.SetAction(false);
            chrScr.canMove = true;
            chrScr.aniManager.isWeaponRootOpen = true;
            // Grants 0.1 seconds of invincibility with no effect when the shield drops.
            chrScr.QuickInvicibleForTimeNoEffect(0.1f);

            // The idle clip is only played on a live, enabled character.
            if (chrScr.isAlive && chrScr.isActiveAndEnabled)
                Controller2D.QuickChangeAnimation(chrScr, chrScr.aniManager.idleClip, chrScr._animator, 1f, 0);

            if (buff != null && chrScr.buffManager != null)
            {
                chrScr.buffManager.RemoveBuff(buff);
            }
            _activeSkills.Remove(id);
        }
    }

    /// <summary>
    /// Stops the coroutine, then runs cleanup directly rather than depending on the stopped
    /// coroutine's finally block.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        if (_activeSkills.TryGetValue(id, out var skillData))
        {
            Basic_CharactorController chrScr = caller.GetComponent<Basic_CharactorController>();
            if (chrScr != null)
            {
                chrScr.StopCoroutine(skillData.coroutine);
                CleanupSkill(chrScr, skillData.buff);
            }
        }
    }

    /// <summary>
    /// Clears the tracked callers but does not stop their coroutines or remove their buffs.
    /// </summary>
    public override void Cleanup() => _activeSkills.Clear();
    public override void Reset() => Cleanup();
    public override bool IsActive(GameObject caller) =>
        caller != null && _activeSkills.ContainsKey(caller.GetInstanceID());
}
