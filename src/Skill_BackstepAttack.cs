/*
 * AI backstep attack. The caster faces its target through a preparation phase and fires once
 * partway through it. It then dashes directly away from the target, accelerating up to
 * maxDashSpeed. Next it decelerates, stops, and sits through a recovery stagger. Runs are tracked
 * per caller by instance ID. A stopRightNow subscription routes external stops into CancelSkill.
 * The finally block and CancelSkill both restore action state, movement and the weapon root, and
 * both zero the rigidbody velocity.
 */
using System.Collections;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewBackstepAttackSkill", menuName = "自定义技能/后撤攻击_带延迟与后摇版")]
public class Skill_BackstepAttack : SkillBase
{
    [Header("时间参数")]
    [Tooltip("整个起手准备阶段的总时间")]
    public float preparationTime = 0.6f;
    [Tooltip("从准备动画开始到真正发出子弹的延迟(需小于准备总时间)")]
    public float fireDelay = 0.2f;

    [Tooltip("后撤冲刺持续时间")]
    public float dashTime = 0.6f;
    [Tooltip("减速阶段时长")]
    public float decelerationTime = 0.3f;
    [Tooltip("技能结束后的硬直后摇时间")]
    public float postSkillRecoveryTime = 0.8f;

    [Header("速度参数")]
    [Tooltip("后撤最大速度")]
    public float maxDashSpeed = 15f;
    [Tooltip("加速度")]
    public float acceleration = 40f;
    [Tooltip("减速时的负加速度")]
    public float deceleration = 30f;

    [Header("攻击参数")]
    [Tooltip("发射的子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("一次射击产生的子弹数")]
    public int shootCount = 1;
    [Tooltip("射击精准度误差(度)")]
    public float accuracyRadius = 5f;
    [Tooltip("攻击时的音效")]
    public AudioClip shootAudio;

    [Header("动画设置")]
    public AnimationClip preClip;
    public AnimationClip dashClip;
    public AnimationClip stopClip;

    /// <summary>
    /// Holds one running routine per caller. A present key makes DoSkill ignore repeat casts from
    /// that caller.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        int id = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(id)) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        Rigidbody2D rb = caller.GetComponent<Rigidbody2D>();

        // The skill needs a controller, an AI component, a Rigidbody2D and a target. It is refused
        // while the caster is busy or unoperable.
        if (basChr == null || aiBasic == null || rb == null || aiBasic.target == null) return;
        // 硬直或不可操作
        if (basChr.isAction || basChr.unoperable > 0f) return;

        Coroutine skillCoroutine = basChr.StartCoroutine(BackstepRoutine(caller, basChr, aiBasic, rb));
        _activeCoroutines[id] = skillCoroutine;
    }

    /// <summary>
    /// One wait object is shared across all frames and callers to avoid allocating a new one per
    /// yield.
    /// </summary>
    private readonly static WaitForUnpause _waitForUnpause = new WaitForUnpause();

    private IEnumerator BackstepRoutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        int id = caller.GetInstanceID();

        // Subscribed for the whole routine and removed in the finally block, so a stop signal from
        // the character cancels the skill mid-run.
        System.Action stopCallback = () =>
        {
            CancelSkill(caller);
        };
        basChr.stopRightNow += stopCallback;

        try
        {
            // 1. 硬直挂起
            basChr.SetAction(true);
            basChr.canMove = false;
            // Locks the caster for the sum of all phases plus a 0.2 second margin. With the
            // defaults, 0.6 + 0.6 + 0.3 + 0.8 + 0.2 gives 2.5 seconds.
            basChr.UnoperableAdd(preparationTime + dashTime + decelerationTime + postSkillRecoveryTime + 0.2f);
            if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = false;
            // 2. 强制瞄准
            basChr.ForceChangeXScale(aiBasic.target.transform.position);

            // 3. 准备阶段
            if (preClip != null)
                Controller2D.QuickChangeAnimation(basChr, preClip, basChr._animator, 0f, 0);

            float prepTimer = 0f;
            bool hasFired = false;
            // The caster keeps turning toward the target for the whole preparation phase.
            while (prepTimer < preparationTime)
            {
                if (aiBasic.target != null)
                {
                        basChr.ForceChangeXScale(aiBasic.target.transform.position);
                }

                // Fires once, on the first frame where the timer has reached fireDelay. With
                // defaults of 0.2 and 0.6, the shot comes about a third of the way through.
                if (!hasFired && prepTimer >= fireDelay)
                {
                    if (aiBasic.target != null)
                        ExecuteShoot(basChr, aiBasic.target.transform.position);
                    hasFired = true;
                }

                prepTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // Covers the case where fireDelay is not below preparationTime, so the loop never
            // reached it; the shot then fires at the end of preparation.
            if (!hasFired && aiBasic.target != null)
                ExecuteShoot(basChr, aiBasic.target.transform.position);

            // 4. 冲刺
            Vector2 backDir = aiBasic.target != null ? (Vector2)(caller.transform.position - aiBasic.target.transform.position).normalized : Vector2.zero;
            // Caster and target on the same spot, or a lost target, give a zero vector; fall back
            // to the caster's facing reversed.
            if (backDir == Vector2.zero) backDir = -caller.transform.right;

            if (dashClip != null) Controller2D.QuickChangeAnimation(basChr, dashClip, basChr._animator, 0f, 0);
            if (actionAudio != null) AudioManager.Instance.PlaySFXAtPosition(actionAudio, caller.transform.position, 1f);

            float currentSpeed = 0f;
            float dashTimer = 0f;

            while (dashTimer < dashTime)
            {
                // The speed ramps toward the cap at acceleration per second. With 40 and 15, it
                // reaches full speed after about 0.375 seconds, inside the default 0.6 second
                // dash.
                currentSpeed = Mathf.MoveTowards(currentSpeed, maxDashSpeed, acceleration * Time.deltaTime);
                rb.velocity = backDir * currentSpeed;

                dashTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            if (stopClip != null) Controller2D.QuickChangeAnimation(basChr, stopClip, basChr._animator, 0f, 0);

            // 5. 减速衰减
            float decelTimer = 0f;
            // Deceleration stops at decelerationTime or once speed is at or below 0.1, whichever
            // comes first. With defaults, 15 drops by 30 × 0.3 = 9, leaving about 6.
            while (decelTimer < decelerationTime && currentSpeed > 0.1f)
            {
                currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, deceleration * Time.deltaTime);
                rb.velocity = backDir * currentSpeed;

                decelTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // Any speed left over after the deceleration window is cut to zero here.
            rb.velocity = Vector2.zero;

            if (postSkillRecoveryTime > 0f)
            {
                yield return PausableCoroutine.WaitForSeconds(postSkillRecoveryTime);
            }
        }
        finally
        {
            // Restores the controller and unsubscribes the stop callback whether the routine ran
            // to the end or stopped early.
            if (basChr != null)
            {
                basChr.stopRightNow -= stopCallback;
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.SetUpZero();
                if (basChr.aniManager != null)
                    basChr.aniManager.isWeaponRootOpen = true;
            }

            if (rb != null)
                rb.velocity = Vector2.zero;

            // Removing the entry lets this caller cast again.
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// Spawns shootCount pooled bullets from the active weapon's fire point, or from the caster
    /// when there is no fire point. Each bullet is aimed at targetPos with its own random angular
    /// error.
    /// </summary>
    private void ExecuteShoot(Basic_CharactorController basChr, Vector3 targetPos)
    {
        if (bulletPrefab == null) return;

        if (shootAudio != null)
            AudioManager.Instance.PlaySFXAtPosition(shootAudio, basChr.transform.position, 1f);

        // The weapon is read from weapon_Scr at index weapon_Active. Without any weapon, no
        // bullets are fired.
        Basic_Weapon currentWeapon = (basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[basChr.weapon_Active] : null;
        if (currentWeapon == null) return;

        Vector3 spawnPos = currentWeapon.firePos != null ? currentWeapon.firePos.transform.position : basChr.transform.position;

        for (int i = 0; i < shootCount; i++)
        {
            // 依然基于目标点的方向向量
            Vector2 shootDir = (Vector2)(targetPos - spawnPos).normalized;
            // The error is in degrees, within plus or minus accuracyRadius. For a target at 90°
            // with the default 5, each bullet flies between 85° and 95°.
            float angle = Mathf.Atan2(shootDir.y, shootDir.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(-accuracyRadius, accuracyRadius);

            GameObject bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, spawnPos, Quaternion.Euler(0, 0, angle));

            if (GlobalSettings.GamePlaySettings.mapScr.bullets != null)
                bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (bullet.TryGetComponent<BulletsCreate>(out var bulletScript))
            {
                bulletScript.ownerBasicChr = basChr;
                bulletScript.team = basChr.team;
                // Each bullet takes the team, owner and weapon of the caster, and copies the
                // weapon's Dofire damage unchanged.
                bulletScript.Damage = currentWeapon.Dofire.Damage * 1;
                bulletScript.weaponScr = currentWeapon;
            }
        }
    }

    /// <summary>
    /// Stops the running routine, then restores the controller and velocity directly instead of
    /// relying on the stopped routine's finally block.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out Coroutine c))
        {
            Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null)
            {
                basChr.StopCoroutine(c);
                if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = true;
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.SetUpZero();
            }

            if (caller.TryGetComponent<Rigidbody2D>(out Rigidbody2D rb))
                rb.velocity = Vector2.zero;

            _activeCoroutines.Remove(id);
        }
    }

    public override void Cleanup() => _activeCoroutines.Clear();
    public override void Reset() => Cleanup();
    /// <summary>
    /// True while any caller is mid-skill, since the dictionary is shared across every user of this
    /// asset.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;
}
