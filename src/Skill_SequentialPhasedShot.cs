/*
 * Runs a multi-phase ranged attack for an AI-controlled character, with per-caller state kept in
 * dictionaries keyed by the caller's instance ID. DoSkill checks the caller and starts
 * SkillLifecycle as a coroutine on the character. That coroutine runs an optional global charge,
 * then each ShotPhase in list order: a phase charge, then for each shot a tracking window, a
 * locked-aim window, the shot and an interval. Throughout, UpdateAimingAndEffects turns the
 * character toward the target and keeps the caller's single charge effect at the anchor plus
 * offset, rotated to face the target. EndSkill restores the character and clears state; it is
 * reached from the coroutine's finally block or from CancelSkill, which the character's
 * stopRightNow event triggers.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSequentialBurstSkill", menuName = "自定义技能/多段连续射击(位置与角度双同步版)")]
public class Skill_SequentialPhasedShot : SkillBase
{
    /// <summary>
    /// One step of the attack. spawnOffset is measured along the anchor's local right and up axes,
    /// and both the charge effects and the bullet spawn point use it.
    /// </summary>
    [System.Serializable]
    public class ShotPhase
    {
        public string phaseName = "新阶段";

        [Header("角色动画")]
        public AnimationClip preFireClip;   // 预备射击动画
        public AnimationClip fireClip;      // 射击动画

        [Header("位置与阶段预备")]
        public Vector2 spawnOffset;         // 这个Offset将同时影响特效和子弹的起始位置
        [Tooltip("本阶段开始时的长蓄力(只播一次)")]
        public GameObject phaseChargeEffect;// 本阶段开始时的【长蓄力】(只播一次)

        [Header("单次射击蓄力 (每一发都会创建)")]
        [Tooltip("【重要】请务必在这里也拖入红外线预制体")]
        public GameObject singleShotChargeEffect; // 【单次蓄力】
        /// <summary>
        /// Length of each shot's charge. lockLeadTime splits it into a tracking part followed by a
        /// locked part.
        /// </summary>
        public float singleChargeDuration = 0.5f;
        [Tooltip("【核心配置】开火前提前锁定瞄准的时间(秒)。在此时间内红外线和角色停止追踪，留给玩家躲避窗口")]
        public float lockLeadTime = 0.2f;

        [Header("射击参数")]
        public GameObject bulletPrefab;
        public int fireCount = 5;
        public float preFireDuration = 0.5f;
        public float fireInterval = 0.1f;

        [Header("表现")]
        public GameObject muzzleFlashPrefab;
        public AudioClip fireAudio;
    }

    [Header("核心配置")]
    public List<ShotPhase> shotPhases = new List<ShotPhase>();

    [Header("角色基础配置")]
    public bool hideWeaponRoot = true;
    public bool canMove;

    [Header("初始全局蓄力")]
    public float initialChargeTime = 0f;
    public GameObject initialChargeEffectPrefab;

    [Header("修正参数")]
    [Tooltip("如果方向反了180度，请将此值在 0 和 180 之间切换")]
    public float angleOffset = 0f;

    [Header("其它控制")]
    public float aimSpeed = 50f;
    public float endLagTime = 0.5f;

    // 状态管理
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new();
    /// <summary>
    /// SpawnEffect and ClearEffect store and remove the effect, its anchor and its offset together,
    /// so each caller has at most one live charge effect.
    /// </summary>
    private readonly Dictionary<int, GameObject> _activeEffects = new();
    private readonly Dictionary<int, Transform> _effectAnchors = new();
    private readonly Dictionary<int, Vector2> _effectOffsets = new();
    private readonly Dictionary<int, System.Action> _activeStopCallbacks = new();
    /// <summary>
    /// A single instance is reused by every wait loop in every caller's coroutine.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void Reset() => Cleanup();
    /// <summary>
    /// Reports true while any caller has the skill running, not one particular caller.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        // A caller with no phases, or one already running this skill, is ignored.
        if (caller == null || !caller.activeInHierarchy || shotPhases.Count == 0) return;

        int callerID = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(callerID)) return;

        if (!caller.TryGetComponent(out Basic_CharactorController basChr)) return;
        if (!caller.TryGetComponent(out AIUnit_Basic aiBasic)) return;

        if (basChr.isAction || basChr.unoperable > 0f) return;
        // This is the currently active weapon. A character with no weapon array gets null, and the
        // skill does not start.
        Basic_Weapon weapon = (basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[basChr.weapon_Active] : null;
        if (aiBasic.target == null || weapon == null) return;

        // The key is reserved before StartCoroutine because the coroutine runs synchronously up to
        // its first yield. If it ends there, EndSkill removes the key, and the check below then
        // skips storing a handle for a finished run.
        _activeCoroutines[callerID] = null;
        Coroutine coroutine = basChr.StartCoroutine(SkillLifecycle(caller, basChr, aiBasic, weapon));
        if (_activeCoroutines.ContainsKey(callerID)) _activeCoroutines[callerID] = coroutine;
    }

    private IEnumerator SkillLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon)
    {
        int callerID = caller.GetInstanceID();

        // Kept as one delegate instance so that EndSkill can unsubscribe exactly this handler from
        // stopRightNow.
        System.Action stopAction = () => CancelSkill(caller);
        _activeStopCallbacks[callerID] = stopAction;

        // Example: initialChargeTime 0, endLagTime 0.5, and one phase with preFireDuration 0.5,
        // fireCount 5, singleChargeDuration 0.5 and fireInterval 0.1 give 0.5 + 0.5 + 5 × 0.6 =
        // 4.0 seconds.
        float totalDurationEstimate = initialChargeTime + endLagTime;
        foreach (var p in shotPhases)
            totalDurationEstimate += p.preFireDuration + (p.fireCount * (p.singleChargeDuration + p.fireInterval));

        try
        {
            basChr.stopRightNow += stopAction;
            aiBasic.isAttack = true;

            if (!canMove)
            {
                // Locks the character 0.5 s beyond the estimate. EndSkill resets the lock to 0
                // when the skill ends, so the margin only matters if the run takes longer than
                // estimated.
                basChr.unoperable = totalDurationEstimate + 0.5f;
                basChr.SetAction(true);
                basChr.canMove = false;
            }

            if (hideWeaponRoot && basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = false;
            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

            // 1. 全局初始蓄力
            if (initialChargeTime > 0f)
            {
                if (initialChargeEffectPrefab != null)
                    SpawnEffect(callerID, initialChargeEffectPrefab, Vector2.zero, basChr, weapon, aiBasic.target.transform.position);

                // Time is added after each wait, so any positive duration waits at least one
                // frame. Each frame re-checks that the caster is alive and the target still exists
                // before re-aiming.
                for (float t = 0f; t < initialChargeTime; t += Time.deltaTime)
                {
                    yield return _waitForUnpause;
                    if (!basChr.isAlive || aiBasic.target == null) yield break;
                    UpdateAimingAndEffects(basChr, aiBasic.target.transform.position, callerID);
                }
                ClearEffect(callerID);
            }

            // The pre-fire clip restarts from its first frame at the start of every phase.
            foreach (var phase in shotPhases)
            {
                if (!basChr.isAlive || aiBasic.target == null) yield break;

                if (phase.preFireClip != null && basChr._animator != null)
                    basChr._animator.Play(phase.preFireClip.name, 0, 0f);

                // 2. 阶段长蓄力
                if (phase.phaseChargeEffect != null)
                {
                    SpawnEffect(callerID, phase.phaseChargeEffect, phase.spawnOffset, basChr, weapon, aiBasic.target.transform.position);
                    // The phase charge effect stays up for preFireDuration and is cleared before
                    // the shots begin.
                    for (float t = 0f; t < phase.preFireDuration; t += Time.deltaTime)
                    {
                        yield return _waitForUnpause;
                        if (!basChr.isAlive || aiBasic.target == null) yield break;
                        UpdateAimingAndEffects(basChr, aiBasic.target.transform.position, callerID);
                    }
                    ClearEffect(callerID);
                }
                else if (phase.preFireDuration > 0f)
                {
                    // Without a phase effect, the character still aims at the target for the
                    // pre-fire time.
                    for (float t = 0f; t < phase.preFireDuration; t += Time.deltaTime)
                    {
                        yield return _waitForUnpause;
                        if (!basChr.isAlive || aiBasic.target == null) yield break;
                        UpdateAimingAndEffects(basChr, aiBasic.target.transform.position, callerID);
                    }
                }

                // 3. 循环发射
                for (int i = 0; i < phase.fireCount; i++)
                {
                    if (!basChr.isAlive || aiBasic.target == null) yield break;

                    // Example: singleChargeDuration 0.5 and lockLeadTime 0.2 give 0.3 s of
                    // tracking, then 0.2 s locked. A lockLeadTime of 0.8 clamps to 0.5, which
                    // leaves no tracking and a fully locked charge.
                    float timeToLock = Mathf.Clamp(phase.lockLeadTime, 0f, phase.singleChargeDuration);
                    float trackingDuration = Mathf.Max(0f, phase.singleChargeDuration - timeToLock);

                    // Falls back to the phase charge effect when no per-shot effect is set.
                    GameObject chargeVfx = phase.singleShotChargeEffect != null ? phase.singleShotChargeEffect : phase.phaseChargeEffect;

                    if (chargeVfx != null)
                        SpawnEffect(callerID, chargeVfx, phase.spawnOffset, basChr, weapon, aiBasic.target.transform.position);

                    // A. 正常跟踪
                    for (float sTime = 0f; sTime < trackingDuration; sTime += Time.deltaTime)
                    {
                        yield return _waitForUnpause;
                        if (!basChr.isAlive || aiBasic.target == null) yield break;
                        UpdateAimingAndEffects(basChr, aiBasic.target.transform.position, callerID);
                    }

                    // B. 开火前锁定
                    Vector3 lockedTargetPos = (aiBasic.target != null) ? aiBasic.target.transform.position : basChr.transform.position;

                    UpdateAimingAndEffects(basChr, lockedTargetPos, callerID);

                    for (float lockTimer = 0f; lockTimer < timeToLock; lockTimer += Time.deltaTime)
                    {
                        yield return _waitForUnpause;
                        // Only the caster's life is checked here, because the locked position no
                        // longer depends on the target.
                        if (!basChr.isAlive) yield break;
                        UpdateAimingAndEffects(basChr, lockedTargetPos, callerID);
                    }

                    // The charge effect is removed just before the shot leaves.
                    ClearEffect(callerID);
                    if (!basChr.isAlive) yield break;

                    if (phase.fireClip != null && basChr._animator != null)
                        basChr._animator.Play(phase.fireClip.name, 0, 0f);

                    // The bullet heads for the locked position, not where the target is now.
                    FireBullet(phase, basChr, weapon, lockedTargetPos);

                    // Between shots, aim follows the live target again.
                    for (float iTime = 0f; iTime < phase.fireInterval; iTime += Time.deltaTime)
                    {
                        yield return _waitForUnpause;
                        if (!basChr.isAlive || aiBasic.target == null) yield break;
                        UpdateAimingAndEffects(basChr, aiBasic.target.transform.position, callerID);
                    }
                }
            }

            if (endLagTime > 0f)
            {
                for (float t = 0f; t < endLagTime; t += Time.deltaTime)
                {
                    yield return _waitForUnpause;
                    // This leaves only the end-lag loop; the finally block still runs EndSkill, so
                    // losing the target just shortens the lag.
                    if (!basChr.isAlive || aiBasic.target == null) break;
                    UpdateAimingAndEffects(basChr, aiBasic.target.transform.position, callerID);
                }
            }
        }
        finally
        {
            // Runs on normal completion and on every yield break, so those paths release the
            // character. CancelSkill calls EndSkill itself after stopping the coroutine.
            EndSkill(caller, callerID, basChr, aiBasic);
        }
    }

    /// <summary>
    /// Replaces any existing effect for this caller, then places and rotates the new one at once
    /// through UpdateAimingAndEffects.
    /// </summary>
    private void SpawnEffect(int id, GameObject prefab, Vector2 offset, Basic_CharactorController basChr, Basic_Weapon weapon, Vector3 initTargetPos)
    {
        if (prefab == null) return;
        ClearEffect(id);

        // The weapon's fire point is the anchor only when the weapon aims and the weapon root
        // stays visible; otherwise the character's transform is used. FireBullet uses the same
        // rule, so bullets start where the effects sit.
        Transform anchor = (weapon.isAim && !hideWeaponRoot && weapon.firePos != null) ? weapon.firePos.transform : basChr.transform;
        // The effect goes under the map's VFX container when one exists, otherwise at the scene
        // root.
        Transform parent = (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null) ? GlobalSettings.GamePlaySettings.mapScr.VFX.transform : null;

        GameObject inst = Instantiate(prefab, anchor.position, Quaternion.identity, parent);
        _activeEffects[id] = inst;
        _effectAnchors[id] = anchor;
        _effectOffsets[id] = offset;

        UpdateAimingAndEffects(basChr, initTargetPos, id);
    }

    private void ClearEffect(int id)
    {
        if (_activeEffects.TryGetValue(id, out GameObject eff))
        {
            if (eff != null) Destroy(eff);
            _activeEffects.Remove(id);
        }
        _effectAnchors.Remove(id);
        _effectOffsets.Remove(id);
    }

    /// <summary>
    /// Aiming is applied on every call, even when the caller has no effect. The effect part runs
    /// only when the effect, its anchor and its offset are all present.
    /// </summary>
    private void UpdateAimingAndEffects(Basic_CharactorController basChr, Vector3 targetPos, int id)
    {
        if (basChr == null) return;
        basChr.weaponToPos = targetPos;
        basChr.AtkTurningBySpeed(aimSpeed);
        if (hideWeaponRoot) basChr.ForceChangeXScale(targetPos);

        if (_activeEffects.TryGetValue(id, out GameObject eff) && eff != null)
        {
            if (_effectAnchors.TryGetValue(id, out Transform anchor) && anchor != null)
            {
                Vector2 offset = _effectOffsets[id];
                // Example: offset (1, 0.5) on an unrotated anchor at (2, 3) places the effect at
                // (3, 3.5). If the anchor rotates, the offset rotates with it.
                eff.transform.position = anchor.position + anchor.right * offset.x + anchor.up * offset.y;

                Vector2 dir = (Vector2)targetPos - (Vector2)eff.transform.position;
                if (dir != Vector2.zero)
                {
                    // Example: a direction of (0, 1) gives 90°, and an angleOffset of 180 turns
                    // the effect to 270°. A zero direction keeps the previous rotation.
                    float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                    eff.transform.rotation = Quaternion.Euler(0, 0, angle + angleOffset);
                }
            }
        }
    }

    private void FireBullet(ShotPhase phase, Basic_CharactorController basChr, Basic_Weapon weapon, Vector3 targetPosition)
    {
        Transform anchor = (weapon.isAim && !hideWeaponRoot && weapon.firePos != null) ? weapon.firePos.transform : basChr.transform;
        Vector3 spawnPos = anchor.position + anchor.right * phase.spawnOffset.x + anchor.up * phase.spawnOffset.y;

        // If the target sits exactly on the spawn point, normalizing yields zero, so the anchor's
        // right axis is used instead.
        Vector2 dir = ((Vector2)targetPosition - (Vector2)spawnPos).normalized;

        if (dir == Vector2.zero)
        {
            dir = anchor.right;
        }

        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

        if (phase.bulletPrefab != null)
        {
            // The bullet comes from the object pool, already rotated to face the shot direction.
            GameObject bullet = ObjectPoolManager.Instance.GetObject(phase.bulletPrefab, spawnPos, Quaternion.Euler(0, 0, angle));
            if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.bullets != null)
                bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (bullet.TryGetComponent(out BulletsCreate bc))
            {
                // Team, damage and scale are copied from the weapon's fire component, so the
                // pooled bullet carries this caster's stats.
                bc.team = basChr.team; bc.Damage = weapon.Dofire.Damage; bc.weaponScr = weapon; bc.ownerBasicChr = basChr; bc.scale = weapon.Dofire.bulletScale;
            }
        }

        if (phase.muzzleFlashPrefab != null)
        {
            GameObject muzzle = ObjectPoolManager.Instance.GetObject(phase.muzzleFlashPrefab, spawnPos, Quaternion.Euler(0, 0, angle));
            if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                muzzle.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        weapon.Dofire.CameraShake(dir, weapon.Dofire.ShockDr, weapon.Dofire.ShockDis);
        if (phase.fireAudio != null) AudioManager.Instance.PlaySFXAtPosition(phase.fireAudio, basChr.transform.position);
    }

    /// <summary>
    /// Shared by normal completion and cancel. Each lookup tolerates a missing entry, so it still
    /// works after CancelSkill has removed the coroutine key. It resets the lock, action and
    /// movement even when canMove left them untouched.
    /// </summary>
    private void EndSkill(GameObject caller, int id, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        if (basChr != null)
        {
            if (_activeStopCallbacks.TryGetValue(id, out var cb))
            {
                basChr.stopRightNow -= cb;
                _activeStopCallbacks.Remove(id);
            }
            basChr.unoperable = 0f;
            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.SetUpZero();
            if (hideWeaponRoot && basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = true;
            if (basChr.isAlive && basChr.aniManager != null && basChr.aniManager.idleClip != null)
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, basChr.aniManager.idleClip, basChr._animator);
        }
        if (aiBasic != null) aiBasic.isAttack = false;
        ClearEffect(id);
        _activeCoroutines.Remove(id);
    }

    /// <summary>
    /// Stops the coroutine on the character that ran it, then calls EndSkill directly to release
    /// the character.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out var coroutine))
        {
            var runner = caller.GetComponent<Basic_CharactorController>();
            if (runner != null && coroutine != null) runner.StopCoroutine(coroutine);
            _activeCoroutines.Remove(id);
        }
        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();
        EndSkill(caller, id, basChr, aiBasic);
    }

    public override void Cleanup()
    {
        // Destroys the effects and forgets every caller at once, without restoring characters or
        // unsubscribing their stop handlers.
        foreach (var eff in _activeEffects.Values) if (eff != null) Destroy(eff);
        _activeEffects.Clear(); _activeCoroutines.Clear(); _effectAnchors.Clear(); _effectOffsets.Clear(); _activeStopCallbacks.Clear();
    }
}
