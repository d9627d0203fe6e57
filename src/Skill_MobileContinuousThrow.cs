/*
 * Runs a bombing sequence for an AI caster. DoSkill checks the caller and starts ThrowSequence on
 * the caster's controller. Each round, ThrowSequence plays the throw pose, picks a random point
 * near the current target, shows a warning marker there and schedules DelayedLaunch to spawn the
 * bomb after warningLeadTime. State is kept per caster, keyed by GameObject instance ID, so one
 * asset can serve several casters at once. The caster's canMovefromAct is forced true for the run
 * and its saved value is put back by whichever of the finally block or CancelSkill runs first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewMobileThrowSkill", menuName = "自定义技能/持续投掷燃烧弹(移动施法)_逻辑修复版")]
public class Skill_MobileContinuousThrow : SkillBase
{
    [Header("投掷参数")]
    public int bombCount = 4;
    public float throwInterval = 0.8f;
    public float targetRandomRadius = 4f;
    public float warningLeadTime = 0.4f;
    public float flightTimeOffset = -0.1f;

    [Header("动画表现")]
    [Tooltip("动作锁定时间(建议小于等于预警时间)")]
    public float visualLockTime = 0.3f;
    public AnimationClip throwClip;
    public AudioClip throwAudio;

    public GameObject warningPrefab;
    public GameObject bombPrefab;
    [Header("飞行设置")]
    public float projectileSpeed = 25f;
    public float heightScale = 0.5f;

    [Header("表现配置")]
    public float alertRadius = 3f;

    /// <summary>
    /// One entry per caster with a sequence in progress. The value is null between the reservation
    /// in DoSkill and the return of StartCoroutine.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Holds canMovefromAct as it was before the run. Restoring removes the entry, so the value is
    /// written back only once.
    /// </summary>
    private readonly Dictionary<int, bool> _savedMoveFromAct = new Dictionary<int, bool>();

    #region 核心逻辑

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        int id = caller.GetInstanceID();
        // An existing entry means the caster is mid-sequence, so a second cast is ignored until
        // the entry is removed.
        if (_activeCoroutines.ContainsKey(id)) return;

        if (!caller.TryGetComponent<Basic_CharactorController>(out var basChr)) return;
        if (!caller.TryGetComponent<AIUnit_Basic>(out var aiBasic)) return;
        if (aiBasic.target == null) return;

        // The ID is reserved before starting because StartCoroutine runs ThrowSequence
        // synchronously up to its first yield.
        _activeCoroutines[id] = null;
        Coroutine co = basChr.StartCoroutine(ThrowSequence(caller, basChr, aiBasic));
        // The handle is stored only if the entry still exists. With no bombPrefab, a bombCount of
        // zero, or a dead or targetless caster, the sequence has already finished and removed the
        // entry inside StartCoroutine, and writing it back would leave the caster marked active
        // for good.
        if (_activeCoroutines.ContainsKey(id)) _activeCoroutines[id] = co;
    }

    private IEnumerator ThrowSequence(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();

        if (bombPrefab == null)
        {
            _activeCoroutines.Remove(id);
            yield break;
        }

        Action stopCallback = () => CancelSkill(caller);

        try
        {
            basChr.stopRightNow += stopCallback;
            aiBasic.isAttack = true;
            _savedMoveFromAct[id] = basChr.canMovefromAct;
            basChr.canMovefromAct = true;

            var pmTemplate = bombPrefab.GetComponent<ProjectileMotion>();
            Transform bulletParent = GlobalSettings.GamePlaySettings.mapScr.bullets.transform;

            for (int i = 0; i < bombCount; i++)
            {
                // Checked before each throw, so death or loss of the target ends the loop and
                // falls through to the finally cleanup.
                if (!basChr.isAlive || aiBasic.target == null) break;

                // === 1. 投掷动作 (上半身) ===
                if (throwClip != null)
                {
                    // 播放扔东西的动作
                    Controller2D.QuickChangeAnimation(basChr, throwClip, basChr._animator, 0f);

                    // 设置为动作中
                    basChr.SetAction(true);

                    // 独立协程在短时间后解除动作锁定
                    basChr.StartCoroutine(ReleaseVisualAction(basChr, visualLockTime));
                }

                // === 2. 投掷音效 (施法瞬间) ===
                if (actionAudio)
                {
                    AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
                }

                // === 3. 计算目标位置 ===
                Vector3 currentTargetPos = aiBasic.target.transform.position;
                // insideUnitCircle scaled by targetRandomRadius lands anywhere within 4 units of
                // the target by default. The z value is taken from the target unchanged.
                Vector2 randomOffset = UnityEngine.Random.insideUnitCircle * targetRandomRadius;
                Vector3 finalTargetPos = new Vector3(currentTargetPos.x + randomOffset.x, currentTargetPos.y + randomOffset.y, currentTargetPos.z);

                // === 4. 转向 ===
                basChr.ForceChangeXScale(finalTargetPos);

                // === 5. 预测与预警计算 ===
                Vector3 spawnPos = basChr.charBody != null ? basChr.charBody.transform.position : basChr.transform.position;

                float dist2D = Vector2.Distance(
                    new Vector2(spawnPos.x, spawnPos.y),
                    new Vector2(finalTargetPos.x, finalTargetPos.y)
                );

                // With default settings, a dist2D of 30 and a curve value of 0.5 give a speed of
                // 22.5 and a flight time of 30 / 22.5 ≈ 1.33 s. The fuse is then 0.4 + 1.33 − 0.1
                // ≈ 1.63 s, which becomes the warning marker's lifetime.
                float estimatedSpeed = CalculateEstimatedSpeed(pmTemplate, dist2D);
                float bombFlightTime = dist2D / estimatedSpeed;
                float totalFuseTime = warningLeadTime + bombFlightTime + flightTimeOffset;

                if (warningPrefab != null)
                {
                    var warnObj = ObjectPoolManager.Instance.GetObject(warningPrefab, finalTargetPos, Quaternion.identity);
                    if (warnObj.TryGetComponent<FxLifeTime>(out var fxComp))
                    {
                        // Floored at 0.1 s so that a very short throw or a negative
                        // flightTimeOffset cannot give the marker a zero or negative lifetime.
                        fxComp.lifeTime = Mathf.Max(0.1f, totalFuseTime);
                        fxComp.FreshArea(alertRadius);
                    }
                }

                // === 6. 启动发射协程 ===
                // (无论动作是否结束，炸弹都会在 warningLeadTime 时刻飞出)
                basChr.StartCoroutine(DelayedLaunch(basChr, bulletParent, finalTargetPos, estimatedSpeed, heightScale));

                // DelayedLaunch runs on its own coroutine, so this wait starts at once. If
                // throwInterval is shorter than warningLeadTime, several bombs can be pending at
                // the same time.
                yield return PausableCoroutine.WaitForSeconds(throwInterval);
            }
        }
        finally
        {
            if (basChr != null)
            {
                basChr.stopRightNow -= stopCallback;
                // Remove returns false if CancelSkill has already restored the value, so it is not
                // written twice.
                if (_savedMoveFromAct.Remove(id, out bool moveFromAct)) basChr.canMovefromAct = moveFromAct;
                if (basChr.isAlive)
                {
                    // 确保最终归还动画权
                    basChr.SetAction(false);
                    aiBasic.isAttack = false;
                    basChr.IntoWeak(1f);
                }
            }
            // Frees the caster for another cast after a normal finish or an early break.
            _activeCoroutines.Remove(id);
        }
    }

    // 仅负责解除动作状态的协程
    private IEnumerator ReleaseVisualAction(Basic_CharactorController basChr, float delay)
    {
        // 等待动画演示时间
        yield return PausableCoroutine.WaitForSeconds(delay);

        // 角色存活时解除动作占用
        if (basChr != null && basChr.isAlive)
        {
            basChr.SetAction(false);
        }
    }

    private IEnumerator DelayedLaunch(Basic_CharactorController owner, Transform parent, Vector3 target, float speed, float height)
    {
        // 严格遵守预警时间
        yield return PausableCoroutine.WaitForSeconds(warningLeadTime);

        // The caster is checked again after the wait, since it may have died during the warning.
        // In that case the warned bomb is never thrown.
        if (owner == null || !owner.isAlive) yield break;

        if (bombPrefab != null)
        {
            // 使用动作块当前位置（或身体位置）作为发射点
            Vector3 liveSpawnPos = owner.charBody != null ? owner.charBody.transform.position : owner.transform.position;

            // 确保Z轴归位
            Vector3 finalTarget = new Vector3(target.x, target.y, liveSpawnPos.z);

            // The spawn point is read at launch rather than when the warning appeared, so a caster
            // that moved during the wait throws from its new spot. The speed still comes from the
            // earlier distance, and the target's z is matched to the spawn z.
            var bomb = ObjectPoolManager.Instance.GetObject(bombPrefab, liveSpawnPos, Quaternion.identity);

            if (parent != null) bomb.transform.SetParent(parent);

            if (bomb.TryGetComponent<Basic_OwnerCreate>(out var ownerCreate))
            {
                ownerCreate.SetOwner(owner);
            }

            if (bomb.TryGetComponent<FxLifeTime>(out var fxComp))
            {
                fxComp.InitOwner(owner);
            }

            if (bomb.TryGetComponent<ProjectileMotion>(out var motion))
            {
                motion.Initialize(liveSpawnPos, finalTarget, speed, height);
            }

            if (throwAudio != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(throwAudio, liveSpawnPos);
            }
        }
    }

    /// <summary>
    /// Maps distance to a speed between a fixed 20 and projectileSpeed. The distance is divided by
    /// 100 and clamped to 0–1, then run through the bomb prefab's distanceToSpeedFactorCurve, and
    /// that value interpolates the two speeds. Any dist2D of 100 or more clamps to 1. The bomb
    /// prefab must carry a ProjectileMotion component.
    /// </summary>
    private float CalculateEstimatedSpeed(ProjectileMotion pm, float dist2D)
    {
        float normalizedDist = Mathf.Clamp01(dist2D / 100f);
        float factor = pm.distanceToSpeedFactorCurve.Evaluate(normalizedDist);
        return Mathf.Lerp(20f, projectileSpeed, factor);
    }

    /// <summary>
    /// Also runs through stopRightNow while a sequence is subscribed. Besides stopping the
    /// coroutine, it resets canMove and the AI's keepFireTime, which the normal finish does not
    /// touch.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        if (_activeCoroutines.TryGetValue(id, out Coroutine co))
        {
            if (co != null && caller.TryGetComponent<Basic_CharactorController>(out var mb))
            {
                mb.StopCoroutine(co);
            }
            _activeCoroutines.Remove(id);
        }

        // 强制中断时彻底恢复
        if (caller.TryGetComponent<Basic_CharactorController>(out var basChr))
        {
            basChr.SetAction(false);
            basChr.canMove = true;
            if (_savedMoveFromAct.Remove(id, out bool moveFromAct)) basChr.canMovefromAct = moveFromAct;
        }

        if (caller.TryGetComponent<AIUnit_Basic>(out var ai))
        {
            ai.isAttack = false;
            ai.keepFireTime = 0;
        }
    }

    #endregion

    #region Common Methods

    public override void Cleanup() => _activeCoroutines.Clear();
    public override void Reset() => Cleanup();
    /// <summary>
    /// True when any caster using this asset is mid-sequence, not only a particular caller.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;

    #endregion
}
