/*
 * Drives a repeated dash attack for an AI caster. DoSkill checks that the caster can act, locks it
 * with unoperable and SetAction, and starts PerformMultiSprints on its controller. Each sprint
 * re-aims at the target and accelerates along a heading that turns toward the target every physics
 * step, then slows to rest. Explosions fire around the caster throughout, while bullets spawn only
 * during acceleration. A normal finish goes through EndSkill and an interruption through
 * ForceInterrupt, which is subscribed to stopRightNow; both reset the caster and drop it from
 * stateMap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;

[CreateAssetMenu(fileName = "NewMultiSprintSkill", menuName = "自定义技能/多次冲刺")]
public class Skill_MultiSprintSkill : SkillBase
{
    [Header("冲刺次数参数")]
    public int sprintCount = 3;
    public float sprintInterval = 0.5f;
    
    [Header("时间参数")]
    public float preparationTime = 0.5f;
    public float sprintTime = 0.8f;
    public float decelerationTime = 0.3f;
    
    [Header("速度参数")]
    public float maxSprintSpeed = 12f;
    public float sprintAcceleration = 15f;
    public float turnSpeed = 200f;
    
    [Header("动画设置")]
    public AnimationClip RushPre;    // 准备动画
    public AnimationClip Rush;       // 冲刺动画
    public AnimationClip RushStop;   // 刹车动画
    public AudioClip[] dashAudio;    // 冲刺音效
    
    [Header("伤害参数")]
    public float explosionRadius;
    public int damageAmount;
    public int forceAmount;
    
    [Header("子弹生成")]
    public GameObject bulletPrefab;
    public float bulletSpawnInterval = 0.25f;
    public Vector2 bulletSpawnOffset = new Vector2(0, 0.5f);
    
    // 状态管理
    private Dictionary<GameObject, SprintState> stateMap = new Dictionary<GameObject, SprintState>();
    
    /// <summary>
    /// Per-caster data for one run. The two timers carry over from one sprint to the next rather
    /// than restarting.
    /// </summary>
    private class SprintState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine mainCoroutine;
        public Vector2 currentDirection;
        public float attackTimer;
        public float bulletTimer;
        public Rigidbody2D rb;
        public Action stopDelegate;
        public const float attackInterval = 0.1f;
    }

    public override void Initialize(GameObject caller)
    {
    }

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;

        // A new state is built from the caster's components but stored in stateMap only after
        // every check below passes, so a refused cast leaves nothing behind.
        if (!stateMap.TryGetValue(caller, out SprintState state))
        {
            state = new SprintState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                rb = caller.GetComponent<Rigidbody2D>()
            };
        }
        
        // 1. 基础检查：动作进行中或不可操作时，禁止发动下一次技能
        if (state.basChr == null || state.basChr.isAction || state.basChr.unoperable > 0) return;
        
        // 2. Boss阶段检查
        if (state.basChr.boss2rdState != null && state.basChr.boss2rdState.isChangingPhase) return;
        
        // 3. AI检查
        if (state.aiBasic == null || state.aiBasic.target == null) return;

        stateMap[caller] = state;

        // The delegate is stored so that ResetState can unsubscribe the same instance.
        state.stopDelegate = () => ForceInterrupt(caller);
        state.basChr.stopRightNow += state.stopDelegate;
        
        // 设置行动锁定：准备 + (冲刺 + 减速 + 间隔) * 次数
        float totalDuration = preparationTime + sprintCount * (sprintTime + decelerationTime + sprintInterval);
        // With default settings the lock is 0.5 + 3 × (0.8 + 0.3 + 0.5) = 5.3 s, plus 1 s, giving
        // 6.3 s. ResetState sets it back to zero when the run ends.
        state.basChr.unoperable = totalDuration + 1.0f; // 额外缓冲
        
        // 设置技能开始
        state.basChr.SetAction(true);

        // Starting heading. Each sprint re-aims at its start, and UpdateDirection keeps turning it
        // during acceleration.
        state.currentDirection = (state.aiBasic.target.transform.position - caller.transform.position).normalized;
        state.mainCoroutine = state.basChr.StartCoroutine(PerformMultiSprints(state));
    }

    private IEnumerator PerformMultiSprints(SprintState state)
    {
        // 1. 准备阶段
        if (RushPre)
        {
            Controller2D.QuickChangeAnimation(state.basChr, RushPre, state.basChr._animator);
        }
        if (actionAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position);
        }
        
        yield return PausableCoroutine.WaitForSeconds(preparationTime);

        // 2. 循环冲刺
        for (int i = 0; i < sprintCount; i++)
        {
            // 检查是否被打断或死亡
            if ((state.basChr.boss2rdState != null && state.basChr.boss2rdState.isChangingPhase) ||
                state.basChr.healthReal <= 0) break;
            
            // 更新目标方向
            if (state.aiBasic.target != null)
            {
                // Snaps the heading straight at the target before each sprint. If the target is
                // gone, the previous heading is kept.
                state.currentDirection = (state.aiBasic.target.transform.position - state.caller.transform.position).normalized;
                state.basChr.ForceChangeXScale(state.aiBasic.target.transform.position);
            }
            
            yield return Sprint(state);
            
            // 冲刺间隔 (不是最后一次才等待)
            if (i < sprintCount - 1)
            {
                // 刹车到停止阶段
                if (RushStop)
                {
                    Controller2D.QuickChangeAnimation(state.basChr, RushStop, state.basChr._animator);
                }
                
                // Decelerate has already set velocity to zero, so this only guarantees a
                // standstill. The wait is skipped after the last sprint so EndSkill runs at once.
                state.rb.velocity = Vector2.zero; // 强制停下以模拟刹车
                yield return PausableCoroutine.WaitForSeconds(sprintInterval);
            }
        }
        
        // Reached after all sprints, or after an early break on a phase change or zero health.
        EndSkill(state.caller);
    }

    private IEnumerator Sprint(SprintState state)
    {
        float elapsed = 0f;
        float currentSpeed = 0f;

        // 切换冲刺动画
        if (Rush)
        {
            Controller2D.QuickChangeAnimation(state.basChr, Rush, state.basChr._animator);
        }
        
        // dashAudio must be assigned, though it may be empty. One clip is picked at random for
        // each sprint.
        if (dashAudio.Length > 0)
        {
            AudioManager.Instance.PlaySFXAtPosition(dashAudio[UnityEngine.Random.Range(0, dashAudio.Length)], 
                state.caller.transform.position);
        }

        // Each iteration is one physics step, using fixedDeltaTime and WaitForFixedUpdate.
        // MoveTowards raises speed by sprintAcceleration per second up to maxSprintSpeed. With
        // default settings 15 × 0.8 s = 12, so top speed is reached about as the sprint ends.
        while (elapsed < sprintTime)
        {
            UpdateDirection(state);
            currentSpeed = Mathf.MoveTowards(currentSpeed, maxSprintSpeed, sprintAcceleration * Time.fixedDeltaTime);
            state.rb.velocity = state.currentDirection * currentSpeed;
            
            UpdateAttack(state);
            UpdateBullet(state);
            
            elapsed += Time.fixedDeltaTime;
            yield return new WaitForFixedUpdate();
        }

        // 切换刹车动画并开始减速
        yield return Decelerate(state, currentSpeed);
    }

    /// <summary>
    /// Ramps linearly from the speed reached at the end of the sprint down to zero over
    /// decelerationTime, keeping the last heading. Explosions keep firing, but no bullets spawn.
    /// Velocity is zeroed after the loop because the last lerp sample is still above zero.
    /// </summary>
    private IEnumerator Decelerate(SprintState state, float startSpeed)
    {
        if (RushStop)
        {
            Controller2D.QuickChangeAnimation(state.basChr, RushStop, state.basChr._animator);
        }
        
        float elapsed = 0f;
        while (elapsed < decelerationTime)
        {
            float speed = Mathf.Lerp(startSpeed, 0f, elapsed / decelerationTime);
            state.rb.velocity = state.currentDirection * speed;
            
            UpdateAttack(state);
            elapsed += Time.fixedDeltaTime;
            yield return new WaitForFixedUpdate();
        }
        state.rb.velocity = Vector2.zero;
    }

    /// <summary>
    /// Turns the heading toward the target by at most turnSpeed degrees per second, using signed
    /// angles from the x axis. MoveTowardsAngle takes the shorter way round. With default settings
    /// and a 0.02 s step, that is 4 degrees per step. If the target is lost, the heading stays put.
    /// </summary>
    private void UpdateDirection(SprintState state)
    {
        if (state.aiBasic?.target == null) return;
        Vector2 targetDir = (state.aiBasic.target.transform.position - state.caller.transform.position).normalized;
        float currentAngle = Vector2.SignedAngle(Vector2.right, state.currentDirection);
        float targetAngle = Vector2.SignedAngle(Vector2.right, targetDir);
        float newAngle = Mathf.MoveTowardsAngle(currentAngle, targetAngle, turnSpeed * Time.fixedDeltaTime);
        state.currentDirection = Quaternion.Euler(0, 0, newAngle) * Vector2.right;
    }

    private void UpdateAttack(SprintState state)
    {
        // The timer is set to zero rather than reduced by the interval. Any excess past 0.1 s is
        // dropped, so the cadence rounds up to whole physics steps.
        state.attackTimer += Time.fixedDeltaTime;
        if (state.attackTimer >= SprintState.attackInterval)
        {
            Battle.TriggerExplosion(
                state.basChr, state.basChr.team, state.caller.transform, 
                explosionRadius, damageAmount, forceAmount,
                null, true, true,
                DamageType.Melee, ElementType.Normal, false);
            state.attackTimer = 0;
        }
    }

    private void UpdateBullet(SprintState state)
    {
        if (bulletPrefab == null) return;
        
        state.bulletTimer += Time.fixedDeltaTime;
        if (state.bulletTimer >= bulletSpawnInterval)
        {
            Vector2 pos = (Vector2)state.caller.transform.position + bulletSpawnOffset;
            GameObject bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, pos, Quaternion.identity);
            // Adding a random 0–360 degrees to the heading means each bullet faces a uniformly
            // random direction rather than along the dash.
            float angle = Mathf.Atan2(state.currentDirection.y, state.currentDirection.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(0f, 360f);
            bullet.transform.rotation = Quaternion.Euler(0, 0, angle);
            
            if (bullet.TryGetComponent<BulletsCreate>(out var bc))
            {
                // Team and owner are copied from the caster so the bullet is credited to it.
                bc.team = state.basChr.team;
                bc.ownerBasicChr = state.basChr;
            }
            state.bulletTimer = 0;
        }
    }

    private void EndSkill(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out var state))
        {
            ResetState(state);
            stateMap.Remove(caller);
        }
    }

    private void ForceInterrupt(GameObject caller)
    {
        // The coroutine is stopped first so it does not keep writing velocity after the reset.
        if (stateMap.TryGetValue(caller, out var state))
        {
            if (state.mainCoroutine != null)
                state.basChr.StopCoroutine(state.mainCoroutine);
            
            ResetState(state);
            stateMap.Remove(caller);
        }
    }

    /// <summary>
    /// Undoes the unoperable lock, the action flag and the stopRightNow subscription that DoSkill
    /// added, and brings the body to rest.
    /// </summary>
    private void ResetState(SprintState state)
    {
        if (state.basChr != null)
        {
            state.basChr.stopRightNow -= state.stopDelegate;
            state.basChr.SetAction(false);
            state.basChr.unoperable = 0;
            state.basChr.SetUpZero(); // 恢复移动能力
            
            // 强制切换回待机，防止残留奔跑动画
            if (state.basChr._animator != null)
            {
                state.basChr._animator.Play("Idle");
            }
        }
        
        if (state.rb != null)
        {
            state.rb.velocity = Vector2.zero;
        }
        
        state.mainCoroutine = null;
    }

    public override void CancelSkill(GameObject caller) => ForceInterrupt(caller);
    
    /// <summary>
    /// True when any caster using this asset is mid-run.
    /// </summary>
    public override bool IsActive() => stateMap.Count > 0;
    
    public override void Cleanup()
    {
        // Keys are copied first because ForceInterrupt removes entries, and removing from a
        // dictionary while enumerating it throws.
        foreach (var caller in new List<GameObject>(stateMap.Keys))
        {
            ForceInterrupt(caller);
        }
        stateMap.Clear();
    }

    public override void Reset() => Cleanup();
}
