/*
 * Makes an AI character charge its target in three timed phases. First comes a wind-up that keeps
 * facing the target. Then comes a fixed-length sprint that accelerates along a direction locked at
 * the end of the wind-up. Last is a deceleration that stops at near-zero speed or when its time
 * runs out. During the sprint and the deceleration, CheckAndPerformAttack triggers an explosion
 * around the character every attackInterval seconds, and one timer carries over from the sprint
 * into the deceleration. DoSkill starts SkillLifecycleCoroutine on the controller and records it
 * per caller instance ID. CancelSkill is hooked to stopRightNow; it stops and disposes the routine
 * so the finally block restores the character.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;

[CreateAssetMenu(fileName = "NewSkill", menuName = "自定义技能/冲撞")]
public class Skill_SprintSkill : SkillBase
{
    // 关键点1：使用静态 WaitForUnpause，避免每帧切片导致的内存垃圾产生 (GC)
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    [Header("时间参数")]
    public float preparationTime = 1f;      // 蓄力时间
    public float sprintTime = 2f;           // 固定冲锋时间
    [Tooltip("减速阶段的最大持续时间（秒）")]
    public float maxDecelerationTime = 1f;  // 最大减速持续时间
    
    [Header("速度参数")]
    public float maxSprintSpeed = 10f;      // 最大速度
    public float sprintAcceleration = 5f;   // 加速度
    [Tooltip("减速时的负加速度（绝对值）")]
    public float sprintDeceleration = 10f;  // 减速度

    [Header("动画设置")]
    public AnimationClip RushPre;
    public AnimationClip Rush;
    public AnimationClip RushStop;
    public int animationLayer ;

    [Header("伤害参数")]
    public float explosionRadius = 1f;      // 爆炸半径
    public int damageAmount = 5;            // 伤害量
    public int forceAmount = 50;            // 冲击力
    
    public float attackInterval = 0.1f;     // 伤害触发间隔
    
    public AudioClip dashAudio;
    public bool desEnvir;

    /// <summary>
    /// Holds the AudioSource returned for the most recent action sound; CancelSkill destroys it.
    /// </summary>
    private AudioSource ad;

    // 实例级别的协程管理
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();
        // Each caller can have at most one charge running; repeated calls while it runs are
        // ignored.
        if (_activeCoroutines.ContainsKey(callerId)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();
        var rb = caller.GetComponent<Rigidbody2D>();

        if (basChr == null || aiBasic == null || rb == null) return;
        if (basChr.isAction || basChr.unoperable > 0f || aiBasic.target == null) return;

        IEnumerator routine = SkillLifecycleCoroutine(caller, basChr, aiBasic, rb);
        // The iterator is stored so CancelSkill can Dispose it and force the finally block to run
        // after StopCoroutine.
        _activeRoutines[callerId] = routine;
        Coroutine coroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[callerId] = coroutine;
    }

    private IEnumerator SkillLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        int callerId = caller.GetInstanceID();
        System.Action stopCallback = () => { CancelSkill(caller); };

        try
        {
            basChr.stopRightNow += stopCallback;
            // The lock spans the sum of the phase maxima, 1 + 2 + 1 = 4 s with defaults.
            basChr.unoperable = preparationTime + sprintTime + maxDecelerationTime; 
            basChr.SetAction(true);
            
            // 播放输出前摇动画
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, RushPre,basChr._animator, 0f, animationLayer);
            
            if (actionAudio)
            {
                ad = AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
                if (ad != null) ad.transform.SetParent(basChr.transform); // 确保音效跟随角色
            }

            // 1. 蓄力阶段
            float prepTimer = 0f;
            // Facing is refreshed every wind-up frame but nothing moves yet; facing updates are
            // skipped on frames when the target is missing.
            while (prepTimer < preparationTime)
            {
                if (aiBasic.target != null)
                {
                    basChr.AtkTurning(); 
                    basChr.ForceChangeXScale(aiBasic.target.transform.position);
                }
                prepTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // 锁定冲锋方向
            Vector2 lockedSprintDirection = aiBasic.target != null ? (Vector2)(aiBasic.target.transform.position - caller.transform.position).normalized : Vector2.zero;
            // This fallback covers a lost target or one at exactly the caller's position; the
            // horizontal direction follows the sign of localScale.x, so a scale of -2 gives (-1,
            // 0).
            if (lockedSprintDirection == Vector2.zero) 
            {
                lockedSprintDirection = new Vector2(caller.transform.localScale.x, 0).normalized;
            }

            float currentSpeed = 0f;
            float attackTimer = 0f;

            // 播放冲锋时的主循环动画
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, Rush, basChr._animator, 0f,animationLayer);
            
            // 播放冲锋音效
            if (dashAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(dashAudio, basChr.transform.position);
            }

            // 2. 主冲锋阶段 (保持恒定时间加速)
            float elapsedSprintTime = 0f;
            // Speed rises by sprintAcceleration per second up to maxSprintSpeed; with the defaults
            // 5/s and 10, it reaches top speed exactly at the 2 s mark, when the sprint ends.
            while (elapsedSprintTime < sprintTime)
            {
                // The yield comes first, so velocity is first applied one frame after the sprint
                // animation starts.
                yield return _waitForUnpause;
                currentSpeed = Mathf.MoveTowards(currentSpeed, maxSprintSpeed, sprintAcceleration * Time.deltaTime);
                Vector2 currentSprintVelocity = lockedSprintDirection * currentSpeed;
                rb.velocity = currentSprintVelocity;
                // attackTimer carries over into the deceleration loop, so explosion timing does
                // not restart between phases.
                attackTimer = CheckAndPerformAttack(caller, basChr, attackTimer, Time.deltaTime);
                
                elapsedSprintTime += Time.deltaTime;
            }

            //播放冲锋旋转动画 
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, RushStop, basChr._animator, 0f,animationLayer);
    
            // 3. 减速阶段 (换上针对减速时间计算速度的新循环)
            float elapsedDecelTime = 0f; // 统计当前计时器
            basChr.IntoWeak(4);
            // The loop ends on whichever comes first, speed at or below 0.01 or
            // maxDecelerationTime; with the defaults (10 units/s falling at 10/s²), both limits
            // arrive at about 1 s.
            while (currentSpeed > 0.01f && elapsedDecelTime < maxDecelerationTime)
            {
                yield return _waitForUnpause;
                
                // 无论是否减速到了 0，都推进计时器
                currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, sprintDeceleration * Time.deltaTime);
                
                Vector2 currentDeclVelocity = lockedSprintDirection * currentSpeed;
                rb.velocity = currentDeclVelocity;
                
                attackTimer = CheckAndPerformAttack(caller, basChr, attackTimer, Time.deltaTime);
                
                // 将时间严格绑定到减速阶段的生命周期
                elapsedDecelTime += Time.deltaTime;
            }
        }
        finally
        {
            // The finally block runs on normal completion and on Dispose from CancelSkill; it
            // zeroes velocity, ends the action and unsubscribes the same delegate instance that
            // was added.
            if (caller != null)
            {
                if (rb != null) rb.velocity = Vector2.zero;
                if (basChr != null)
                {
                    basChr.SetAction(false);
                    basChr.SetUpZero();
                    basChr.stopRightNow -= stopCallback;
                }
            }

            // Entries are removed even when the caller was destroyed, so the ID does not stay
            // blocked.
            _activeRoutines.Remove(callerId);
            if (_activeCoroutines.ContainsKey(callerId)) 
                _activeCoroutines.Remove(callerId);
        }
    }


    /// <summary>
    /// Accumulates frame time and fires once the interval is reached, returning 0 and dropping any
    /// overshoot; with 0.03 s frames and a 0.1 s interval, it fires on every 4th frame (0.12 s).
    /// </summary>
    private float CheckAndPerformAttack(GameObject caller, Basic_CharactorController basChr, float attackTimer, float deltaTime)
    {
        attackTimer += deltaTime;
        if (attackTimer >= attackInterval)
        {
            // The explosion is centered on the caller's transform, uses the caller's team, and
            // takes its radius, damage and force from the asset fields.
            CharatorController2D.Battle.TriggerExplosion( basChr,basChr.team,caller.transform,explosionRadius, damageAmount,forceAmount, null, true, desEnvir, DamageType.Melee,ElementType.Normal,false);
            return 0f;
        }
        return attackTimer;
    }

    public override void CancelSkill(GameObject caller)
    { 
        // The stored sound is destroyed before the caller check, so it happens even when caller is
        // null.
        if (ad)
        {
            Destroy(ad);
        }
        
        if (caller == null) return;

        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(callerId, out var coroutine))
        {
            var runner = caller.GetComponent<Basic_CharactorController>();
            if (runner != null && runner.isActiveAndEnabled)
            {
                runner.StopCoroutine(coroutine);
            }
            // The pattern check only disposes the routine when it implements IDisposable;
            // disposing it runs SkillLifecycleCoroutine's finally block.
            if (_activeRoutines.TryGetValue(callerId, out var routine) && routine is System.IDisposable disposable)
            {
                disposable.Dispose();
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    public override void Initialize(GameObject caller){ }
    /// <summary>
    /// Forgets tracked coroutines without stopping them or restoring any character.
    /// </summary>
    public override void Cleanup()
    {
        _activeCoroutines.Clear();
    }

    /// <summary>
    /// Takes no caller, so it reports whether any caller currently has a charge running.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;

    public override void Reset()
    {
        _activeCoroutines.Clear();
    }
}
