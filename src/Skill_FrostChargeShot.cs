/*
 * Runs a four-phase frost attack: aim and fire an opening bullet, pause, sprint in a fixed
 * direction while pulsing area damage and scattering ice effects to the sides, then fire a closing
 * bullet and hold a short recovery. DoSkill builds a SkillState holding the coroutine and its stop
 * handler, starts SkillLifecycle on the character's controller, and records the state under the
 * caller's instance ID, which blocks a second cast by that caller. SkillLifecycle locks the
 * character and times each frame loop with Time.deltaTime. Its finally block calls CleanupState,
 * and CancelSkill calls the same method after stopping the coroutine; CleanupState also removes
 * the dictionary entry.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;

[CreateAssetMenuAttribute(fileName = "NewFrostChargeSkill", menuName = "自定义技能/冰霜冲锋射击_攻击增强版")]
public class Skill_FrostChargeShot : SkillBase
{
    // 静态共享等待对象：支持 Time Pause 挂起
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    /// <summary>
    /// Pairs the coroutine handle with the exact delegate subscribed to stopRightNow, because
    /// removing an event handler needs the same delegate instance that was added.
    /// </summary>
    private class SkillState
    {
        public Coroutine coroutine;
        public System.Action stopHandler;
    }

    [Header("第一阶段：射击")]
    public AnimationClip shootCastClip;
    public float shootDelay = 0.5f;
    public GameObject initialBullet;
    public AudioClip shootAudio;

    [Header("第二阶段：过渡")]
    public float waitBeforeSprint = 0.3f;

    [Header("第三阶段：冲刺与伤害")]
    public AnimationClip sprintClip;
    public float sprintDuration = 1.2f;
    /// <summary>
    /// Applied as a constant velocity, so the defaults cover roughly 18 × 1.2 = 21.6 units.
    /// </summary>
    public float sprintSpeed = 18f;
    [Tooltip("冲刺时是否破坏墙体/环境")]
    public bool desEnvir = true;
    [Tooltip("冲刺时的攻击半径")]
    public float explosionRadius = 1.5f;
    [Tooltip("每段冲刺伤害")]
    public int damageAmount = 5;

    [Tooltip("每段冲刺击退力")]
    public int forceAmount = 50;
    /// <summary>
    /// The timer resets to zero after each hit, so leftover time is dropped and the real gap rounds
    /// up to whole frames. At 0.1 s, a 1.2 s sprint gives about a dozen hits.
    /// </summary>
    [Tooltip("冲刺攻击频率")]
    public float attackInterval = 0.1f;

    [Header("特效设置")]
    public GameObject icePillarVFX;
    /// <summary>
    /// Both ranges are read as (min, max) by Random.Range: the time gap sets when the next ice
    /// effect may appear, and the radius sets how far from the caster it lands.
    /// </summary>
    [Tooltip("特效生成的随机时间间隔")]
    public Vector2 vfxTimeGapRange = new Vector2(0.05f, 0.2f);
    [Tooltip("侧向扇形的半径范围")]
    public Vector2 vfxRadiusRange = new Vector2(1f, 3f);
    [Tooltip("侧向扇形的张开角度")]
    public float sectorAngle = 60f;

    [Header("第四阶段：结束")]
    public AnimationClip endClip;
    public GameObject finalBullet;
    public AudioClip finalAudio;
    public float endLagTime = 0.5f;

    /// <summary>
    /// One entry per casting character, keyed by instance ID, from DoSkill until CleanupState
    /// removes it.
    /// </summary>
    private readonly Dictionary<int, SkillState> _activeStates = new Dictionary<int, SkillState>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        if (_activeStates.ContainsKey(callerId)) return;

        if (!caller.TryGetComponent(out Basic_CharactorController basChr)) return;
        if (!caller.TryGetComponent(out AIUnit_Basic aiBasic)) return;

        SkillState newState = new SkillState();
        // The lambda is stored so that SkillLifecycle adds, and CleanupState removes, the very
        // same instance.
        newState.stopHandler = () => CancelSkill(caller);
        newState.coroutine = basChr.StartCoroutine(SkillLifecycle(caller, basChr, aiBasic, newState));

        // The entry is written after StartCoroutine returns, and by then the coroutine has already
        // run up to its first yield.
        _activeStates[callerId] = newState;
    }

    private IEnumerator SkillLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, SkillState state)
    {
        // If rb is null, the sprint still deals damage and spawns effects but does not move the
        // caster.
        Rigidbody2D rb = basChr.rig2D;
        Vector2 lockedDirection = Vector2.right;

        try
        {
            basChr.stopRightNow += state.stopHandler;
            basChr.SetAction(true);
            basChr.canMove = false;
            // Sum of all four phase durations: with the defaults 0.5 + 0.3 + 1.2 + 0.5 = 2.5 s.
            // CleanupState sets it back to 0.
            basChr.unoperable = shootDelay + waitBeforeSprint + sprintDuration + endLagTime;

            if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = false;

            // 【阶段 1：准备与瞄准】
            if (shootCastClip)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, shootCastClip, basChr._animator, speed: 0);
            }

            // 技能吟唱阶段播放音效
            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

            // 使用标准 Unity 计时器与自定义 Wait 实现完全可受 Time.timeScale 影响
            float prepTimer = 0f;
            // The timer advances by Time.deltaTime each time the loop resumes, and the character
            // keeps turning toward the target until the delay ends.
            while (prepTimer < shootDelay)
            {
                if (aiBasic.target != null)
                {
                    basChr.weaponToPos = aiBasic.target.transform.position;
                    basChr.AtkTurningBySpeed(1000f);
                }
                prepTimer += Time.deltaTime;
                yield return _waitForUnpause; // 挂起点，允许 Pause 系统控制
            }

            // The direction is fixed here and reused for the opening bullet, the whole sprint and
            // the closing bullet, even if the target moves afterwards.
            if (aiBasic.target != null)
            {
                lockedDirection = ((Vector2)aiBasic.target.transform.position - (Vector2)caller.transform.position).normalized;
            }
            else
            {
                // Without a target the caster fires horizontally, opposite to the sign of its X
                // scale: a scale of 1 gives (-1, 0).
                lockedDirection = new Vector2(-caller.transform.localScale.x, 0).normalized;
            }

            // 【阶段 2：发射初始碎冰弹】
            FireSpecificBullet(basChr, initialBullet, lockedDirection);
            if (shootAudio) AudioManager.Instance.PlaySFXAtPosition(shootAudio, caller.transform.position);

            yield return PausableCoroutine.WaitForSeconds(waitBeforeSprint);

            // 【阶段 3：执行冲锋与生成特效】
            if (sprintClip)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, sprintClip, basChr._animator, speed: 0);
            }

            float sprintTimer = 0f;
            float nextVfxTime = 0f;
            float attackTimer = 0f;

            while (sprintTimer < sprintDuration)
            {
                // Leaving with yield break still runs the finally block, so a death mid-sprint
                // still goes through CleanupState.
                if (!basChr.isAlive) yield break;

                if (rb != null)
                {
                    // Velocity is set every frame so the sprint keeps to the locked line.
                    rb.velocity = lockedDirection * sprintSpeed;
                }

                attackTimer += Time.deltaTime;
                if (attackTimer >= attackInterval)
                {
                    // Each pulse is centred on the caster's transform, so the hit area travels
                    // with the sprint; radius, damage, knockback and wall breaking come from the
                    // fields above.
                    CharatorController2D.Battle.TriggerExplosion(
                        basChr, basChr.team, basChr.transform,
                        explosionRadius,
                        damageAmount,
                        forceAmount,
                        null,
                        true,
                        desEnvir,
                        DamageType.Melee,
                        ElementType.Ice,
                        false
                    );
                    attackTimer = 0f;
                }

                // nextVfxTime starts at 0, so the first effect appears on the first sprint frame;
                // each later one follows after a random gap from vfxTimeGapRange.
                if (sprintTimer >= nextVfxTime)
                {
                    SpawnSectorVFX(basChr, lockedDirection);
                    nextVfxTime = sprintTimer + Random.Range(vfxTimeGapRange.x, vfxTimeGapRange.y);
                }

                sprintTimer += Time.deltaTime;
                yield return _waitForUnpause; // 挂起点，允许 Pause 系统控制
            }

            // Zeroing velocity here, and not only in cleanup, keeps the caster still through the
            // endLagTime wait.
            if (rb != null) rb.velocity = Vector2.zero;

            // 【阶段 4：收尾与锁定恢复】
            if (endClip)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, endClip, basChr._animator, speed: 0);
            }

            FireSpecificBullet(basChr, finalBullet, lockedDirection);
            if (finalAudio) AudioManager.Instance.PlaySFXAtPosition(finalAudio, caller.transform.position);

            yield return PausableCoroutine.WaitForSeconds(endLagTime);
        }
        finally
        {
            CleanupState(caller, basChr, state);
        }
    }

    /// <summary>
    /// Places ice effects on one or both sides of the sprint line. axisA is moveDir turned 90
    /// degrees counterclockwise and axisB points the opposite way, so moving along (1, 0) gives (0,
    /// 1) and (0, -1). A dice roll below 0.45 picks A, below 0.90 picks B, and anything higher
    /// picks both: 45% for each side alone and 10% for both.
    /// </summary>
    private void SpawnSectorVFX(Basic_CharactorController basChr, Vector2 moveDir)
    {
        if (icePillarVFX == null) return;

        Vector2 axisA = new Vector2(-moveDir.y, moveDir.x);
        Vector2 axisB = new Vector2(moveDir.y, -moveDir.x);

        float dice = Random.value;

        if (dice < 0.45f)
        {
            CreateVFXInSector(basChr, axisA);
        }
        else if (dice < 0.90f)
        {
            CreateVFXInSector(basChr, axisB);
        }
        else
        {
            CreateVFXInSector(basChr, axisA);
            CreateVFXInSector(basChr, axisB);
        }
    }

    /// <summary>
    /// Turns the side axis by a random angle within half of sectorAngle in either direction, then
    /// pushes out a random distance. With 60 degrees and a radius range of 1 to 3, the effect lands
    /// within 30 degrees of the perpendicular and 1 to 3 units from the caster.
    /// </summary>
    private void CreateVFXInSector(Basic_CharactorController basChr, Vector2 baseAxis)
    {
        float randomAngleOffset = Random.Range(-sectorAngle * 0.5f, sectorAngle * 0.5f);
        Vector2 sectorDir = (Vector2)(Quaternion.Euler(0, 0, randomAngleOffset) * baseAxis);
        float distance = Random.Range(vfxRadiusRange.x, vfxRadiusRange.y);

        Vector3 spawnPos = (Vector2)basChr.transform.position + (sectorDir * distance);

        // 使用 ObjectPoolManager.Instance.GetObject 获取冰晶特效
        GameObject ice = ObjectPoolManager.Instance.GetObject(icePillarVFX, spawnPos, Quaternion.identity);

        // 将其挂载到当前战斗地图的 VFX 大类层级下，方便统一管理
        ice.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);


        // Only effects that carry Basic_OwnerCreate get the caster as owner; other effects are
        // placed with no owner set.
        if (ice.TryGetComponent(out Basic_OwnerCreate fxScr))
        {
            fxScr.owner = basChr;
        }
    }

    /// <summary>
    /// Spawns one pooled bullet facing along direction, parents it under the map's bullets node,
    /// and copies the caster's owner and team onto it.
    /// </summary>
    private void FireSpecificBullet(Basic_CharactorController basChr, GameObject bulletPrefab, Vector2 direction)
    {
        if (bulletPrefab == null) return;

        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

        // 使用 ObjectPoolManager 获取子弹
        GameObject bulletObj = ObjectPoolManager.Instance.GetObject(
            bulletPrefab,
            basChr.transform.position,
            Quaternion.Euler(0, 0, angle)
        );

        // 父级设定为地图下的 bullets 分类大节点
        bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

        if (bulletObj.TryGetComponent(out BulletsCreate bulletScr))
        {
            bulletScr.team = basChr.team;
            bulletScr.ownerBasicChr = basChr;

            // Damage is copied from the active weapon only when its index is in range; otherwise
            // the bullet keeps the damage value it already has.
            if (basChr.weapon_Active < basChr.weapon_Scr.Length)
            {
                bulletScr.Damage = basChr.weapon_Scr[basChr.weapon_Active].Dofire.Damage;
            }
        }
    }

    /// <summary>
    /// Shared by the finally block and CancelSkill. Unlike the multi-slash skill, it restores the
    /// character even after death. A second run changes nothing, because removing an absent handler
    /// or a missing key does nothing.
    /// </summary>
    private void CleanupState(GameObject caller, Basic_CharactorController basChr, SkillState state)
    {
        if (basChr != null)
        {
            basChr.stopRightNow -= state.stopHandler;
            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.unoperable = 0f;
            basChr.SetUpZero();

            if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = true;
            if (basChr.rig2D != null) basChr.rig2D.velocity = Vector2.zero;
        }

        if (caller != null)
        {
            _activeStates.Remove(caller.GetInstanceID());
        }
    }

    /// <summary>
    /// Stops the coroutine on its controller, then runs CleanupState itself rather than relying on
    /// the coroutine's finally block.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        if (_activeStates.TryGetValue(callerId, out SkillState state))
        {
            Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null)
            {
                basChr.StopCoroutine(state.coroutine);
            }
            CleanupState(caller, basChr, state);
        }
    }

    /// <summary>
    /// Forgets every tracked caller without stopping their coroutines or restoring the characters.
    /// </summary>
    public override void Cleanup()
    {
        _activeStates.Clear();
    }

    public override void Reset()
    {
        Cleanup();
    }

    public override bool IsActive()
    {
        return _activeStates.Count > 0;
    }

    /// <summary>
    /// Nothing to prepare here; all per-caller state is created in DoSkill.
    /// </summary>
    public override void Initialize(GameObject caller)
    {
    }
}
