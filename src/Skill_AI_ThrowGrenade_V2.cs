/*
 * AI grenade throw with a start-up and a recovery stagger. For a caster that is idle and has a
 * target, DoSkill starts ExecuteThrow on the caster and records it by instance ID, which blocks a
 * second throw. The coroutine locks the caster and picks a landing point near the target. It shows
 * a warning effect at that point, waits preDelay, launches a pooled grenade in an arc, then waits
 * postDelay. The finally block and CancelSkill both restore movement, action state and the weapon
 * root, and both drop the dictionary entry.
 */
using System.Collections;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewAIThrowGrenade_V2", menuName = "自定义技能/AI投掷手雷_V2(带硬直)")]
public class Skill_AI_ThrowGrenade_V2 : SkillBase
{
    [Header("投掷设置")]
    public GameObject grenadePrefab;
    [Tooltip("相对于目标的随机落点偏移")]
    public float randomOffset = 2.0f;

    [Header("硬直与时间")]
    [Tooltip("投掷前摇(硬直时间)")]
    public float preDelay = 0.6f;
    [Tooltip("投掷后摇(硬直时间)")]
    public float postDelay = 0.4f;
    [Tooltip("垂直上升的初始速度(抛物线高度)")]
    public float arcHeightSpeed = 10f;

    [Header("表现表现")]
    public AnimationClip throwClip;
    public AudioClip throwAudio;
    public GameObject landingAlertEffect;

    /// <summary>
    /// Keyed by caller instance ID because one asset instance serves every caster; an entry exists
    /// from DoSkill until the throw ends or is cancelled.
    /// </summary>
    private Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || grenadePrefab == null) return;

        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(callerId)) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();

        // A throw needs a controller, an AI component and a current target, and it is refused
        // while the caster is in an action or still unoperable.
        if (basChr == null || aiBasic == null || aiBasic.target == null) return;
        // 硬直或不可操作时不释放
        if (basChr.isAction || basChr.unoperable > 0f) return;

        Coroutine routine = basChr.StartCoroutine(ExecuteThrow(caller, basChr, aiBasic));
        _activeCoroutines[callerId] = routine;
    }

    private IEnumerator ExecuteThrow(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();
        try
        {
            // The unoperable lock covers both stagger phases at once. With the defaults, 0.6 + 0.4
            // gives 1.0 second.
            float totalLockTime = preDelay + postDelay;
            basChr.UnoperableAdd(totalLockTime);
            basChr.SetAction(true);
            basChr.canMove = false; // 投掷前摇时锁定移动
            basChr.aniManager.isWeaponRootOpen = false;

            // 1. 计算落点：目标当前位置 + 随机偏移
            Vector3 targetPos = aiBasic.target.transform.position;
            // Picks a point inside a circle of radius randomOffset around the target. With the
            // default of 2, the grenade lands up to 2 units away.
            Vector2 offset = Random.insideUnitCircle * randomOffset;
            Vector3 predictedPos = targetPos + new Vector3(offset.x, offset.y, 0f);

            // The landing point is fixed at this moment, so a target that moves during preDelay is
            // not tracked.
            basChr.weaponToPos = predictedPos;
            basChr.ForceChangeXScale(predictedPos); // 强制面向落点

            // 2. 生成落点预警特效
            if (landingAlertEffect != null && Instantiate(landingAlertEffect, predictedPos, Quaternion.identity).TryGetComponent<FxLifeTime>(out var fxTime))
            {
                // The warning effect lasts exactly as long as the start-up stagger, so it
                // disappears when the grenade is thrown.
                fxTime.lifeTime = preDelay;
                fxTime.FreshArea(1.5f);
            }

            // 3. 播放投掷前摇
            if (throwClip != null)
                Controller2D.QuickChangeAnimation(basChr, throwClip, basChr._animator, 0f, 0);

            // 硬直前摇时间
            yield return PausableCoroutine.WaitForSeconds(preDelay);
            // Ends early if the caster object was destroyed during the wait. The finally block
            // still runs.
            if (caller == null) yield break;

            // The grenade spawns from the character body when there is one, otherwise from the
            // caster's root position.
            Vector3 dropPos = basChr.charBody != null ? basChr.charBody.transform.position : caller.transform.position;
            GameObject grenade = ObjectPoolManager.Instance.GetObject(grenadePrefab, dropPos, Quaternion.identity);
            if (GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
                grenade.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);

            Grenade grnadeSrc = grenade.GetComponent<Grenade>();
            if (grnadeSrc != null)
            {
                grnadeSrc.owner = basChr;
                grnadeSrc.UseItem(basChr);
            }
                

            Throw_Basic thrSrc = grenade.GetComponent<Throw_Basic>();
            if (thrSrc != null)
            {
                // Sets the thrown object's starting height to 0.8 and its upward speed to
                // arcHeightSpeed, which controls the height of the arc.
                thrSrc.height = 0.8f;
                thrSrc.heightVelocity = arcHeightSpeed;
            }

            if (throwAudio != null)
                AudioManager.Instance.PlaySFXAtPosition(throwAudio, dropPos, 1f);

            // The recovery stagger keeps the caster locked after the release, before the finally
            // block frees it.
            yield return PausableCoroutine.WaitForSeconds(postDelay); // 硬直后摇时间
        }
        finally
        {
            // This runs on normal completion and on the early yield break, restoring control and
            // letting the same caster throw again.
            basChr.SetAction(false);
            basChr.canMove = true;
            _activeCoroutines.Remove(id);

            basChr.aniManager.isWeaponRootOpen = true;
        }
    }

    /// <summary>
    /// Stops the running throw and restores the same flags as the finally block. Unlike the finally
    /// block, it does not need the coroutine to reach its end.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out Coroutine c))
        {
            caller.GetComponent<Basic_CharactorController>().StopCoroutine(c);
            caller.GetComponent<Basic_CharactorController>().aniManager.isWeaponRootOpen = true;
            caller.GetComponent<Basic_CharactorController>().SetAction(false);
            caller.GetComponent<Basic_CharactorController>().canMove = true;
            _activeCoroutines.Remove(id);
        }
            
    }

    public override void Cleanup() => _activeCoroutines.Clear();
    public override void Reset() => Cleanup();
    /// <summary>
    /// Reports true if any caster is mid-throw, since the dictionary is shared by every user of
    /// this asset.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;
}
