/*
 * Runs a three-phase charge for an AI-driven caster: a windup that keeps facing the target, a
 * straight dash that ramps up speed, and a short slowdown. DoSkill checks the caster's components
 * and busy flags, then starts FireSprintCoroutine on the caster's controller. While the dash runs,
 * it drops fire objects along the path and applies area damage at fixed intervals. The try/finally
 * in the coroutine owns all cleanup of the caster's flags and of the per-caller dictionaries.
 * CancelSkill, which is also hooked to the controller's stopRightNow event, ends the run early by
 * stopping and disposing the coroutine so that the finally block still runs.
 */
using System.Collections;
using CharatorController2D;
using UnityEngine;

[CreateAssetMenu(fileName = "NewFireSprint", menuName = "自定义技能/烈焰冲锋_最终修复版")]
public class Skill_FireSprint : SkillBase
{
    [Header("时间与速度")]
    public float preparationTime = 0.8f; 
    public float sprintTime = 1.5f;      
    public float maxSprintSpeed = 25f;   
    public float sprintAcceleration = 60f;
    [Tooltip("结束后的减速缓冲时间")]
    public float decelerationTime = 0.3f;

    [Header("火焰路径设置")]
    public GameObject firePrefab;        
    public float spawnDistanceInterval = 1.2f; 
    public float spawnYOffset = -0.2f;   

    [Header("碰撞伤害 (可选)")]
    public float explosionRadius = 1.5f; 
    public int damageAmount = 10;        
    public float attackInterval = 0.15f;

    [Header("表现配置")]
    public AnimationClip RushPre;
    public AnimationClip Rush;
    public AnimationClip RushStop;
    public AudioClip chargeAudio;
    public AudioClip rushAudio;

    /// <summary>
    /// Per-caster bookkeeping keyed by the caller's instance ID, so one skill asset can drive
    /// several casters at once; an entry exists only while that caster's sprint is running.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Coroutine> _activeCoroutines = new System.Collections.Generic.Dictionary<int, Coroutine>();
    /// <summary>
    /// The raw iterator is kept next to its Coroutine handle because CancelSkill needs it to call
    /// Dispose, which is what runs the finally block after StopCoroutine.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, IEnumerator> _activeRoutines = new System.Collections.Generic.Dictionary<int, IEnumerator>();
    /// <summary>
    /// Static and readonly, so every caster and every iteration yields the same instance instead of
    /// allocating a new one.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;

        int callerID = caller.GetInstanceID();
        // A caster that already has a running sprint is ignored, so repeated calls cannot stack
        // dashes.
        if (_activeCoroutines.ContainsKey(callerID)) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        Rigidbody2D rb = caller.GetComponent<Rigidbody2D>();

        if (basChr == null || aiBasic == null || rb == null) return;
        if (aiBasic.target == null) return;
        // The sprint starts only when the caster is idle: no current action, no lock time left
        // (unoperable must be 0 or less), and no attack flagged on the AI.
        if (basChr.isAction || basChr.unoperable > 0 || aiBasic.isAttack) return;

        IEnumerator routine = FireSprintCoroutine(caller, basChr, aiBasic, rb);
        // The routine is recorded before StartCoroutine, which runs the body up to its first yield
        // straight away.
        _activeRoutines[callerID] = routine;
        Coroutine skillCoroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[callerID] = skillCoroutine;
    }

    private IEnumerator FireSprintCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        int id = caller.GetInstanceID();

        // One delegate instance is kept so the same reference can be removed from stopRightNow in
        // the finally block.
        System.Action stopCallback = () => 
        {
            CancelSkill(caller);
        };

        // The trail starts from where the caster stood when the skill began.
        Vector3 lastSpawnPos = caller.transform.position;

        try
        {
            // 核心状态锁
            aiBasic.isAttack = true; 
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);
            basChr.canMove = false;
            // This is a lock time for the whole skill plus 0.5 s of margin. With the defaults it
            // is 0.8 + 1.5 + 0.3 + 0.5 = 3.1 s.
            basChr.unoperable = preparationTime + sprintTime + decelerationTime + 0.5f;

            // ==========================================
            // 【准备阶段 (Windup)】
            // ==========================================
            if (RushPre) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, RushPre, basChr._animator);
            if (chargeAudio) AudioManager.Instance.PlaySFXAtPosition(chargeAudio, caller.transform.position);
        
            // During windup the caster keeps turning toward the target and updating weaponToPos,
            // but it does not move.
            for (float prepTimer = 0f; prepTimer < preparationTime; prepTimer += Time.deltaTime)
            {
                yield return _waitForUnpause;
                if (aiBasic.target != null)
                {
                    basChr.weaponToPos = aiBasic.target.transform.position;
                    basChr.ForceChangeXScale(aiBasic.target.transform.position);
                }
            }

            // If the target is gone after windup, yield break still passes through the finally
            // block, so the caster is released without dashing.
            if (aiBasic.target == null) yield break;
            // The dash direction is fixed here. Later movement by the target does not steer the
            // charge.
            Vector2 dashDir = (aiBasic.target.transform.position - caller.transform.position).normalized;

            // ==========================================
            // 【冲锋阶段 (Dashing)】
            // ==========================================
            if (Rush) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, Rush, basChr._animator);
            if (rushAudio) AudioManager.Instance.PlaySFXAtPosition(rushAudio, caller.transform.position);
        
            float elapsed = 0f;
            float currentSpeed = 0f;
            float attackTimer = 0f; 

            while (elapsed < sprintTime)
            {
                yield return _waitForUnpause;
                if (caller == null) yield break;

                // Speed rises linearly up to the cap. With 60 per second toward 25, it reaches
                // full speed after about 0.42 s.
                currentSpeed = Mathf.MoveTowards(currentSpeed, maxSprintSpeed, sprintAcceleration * Time.deltaTime);
                rb.velocity = dashDir * currentSpeed;

                // Fire is placed at the previous spawn point, not the current position, so the
                // flames trail behind the caster. A new one is placed each time the caster has
                // moved at least spawnDistanceInterval (1.2 by default).
                float distanceToLastSpawn = Vector2.Distance(caller.transform.position, lastSpawnPos);
                if (distanceToLastSpawn >= spawnDistanceInterval)
                {
                    SpawnFire(caller, basChr, lastSpawnPos);
                    lastSpawnPos = caller.transform.position;
                }

                // Damage ticks are timed separately from movement. With 0.15 s between ticks over
                // a 1.5 s dash, the target can be hit about ten times.
                attackTimer += Time.deltaTime;
                if (attackTimer >= attackInterval)
                {
                    CharatorController2D.Battle.TriggerExplosion(
                        basChr, basChr.team, 
                        caller.transform, 
                        explosionRadius, damageAmount, 50, 
                        null, true, false, 
                        DamageType.Melee, ElementType.Normal, false
                    );
                    attackTimer = 0f;
                }

                elapsed += Time.deltaTime;
            }

            // ==========================================
            // 【收尾阶段 (Cooldown)】
            // ==========================================
            if (RushStop) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, RushStop, basChr._animator);
        
            // The slowdown rate is maxSprintSpeed / decelerationTime, or 25 / 0.3 ≈ 83 per second.
            // At that rate, a dash that reached full speed stops in exactly decelerationTime.
            for (float decelTimer = 0f; decelTimer < decelerationTime; decelTimer += Time.deltaTime)
            {
                yield return _waitForUnpause;
                if (caller == null) yield break;
                currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, (maxSprintSpeed / decelerationTime) * Time.deltaTime);
                rb.velocity = dashDir * currentSpeed;
            }
        }
        finally
        {
            // This block runs on normal completion, on yield break, and when CancelSkill disposes
            // the iterator. It zeroes velocity, unhooks the stop callback, restores control and
            // returns the caster to its idle clip if it is still alive.
            if (basChr != null)
            {
                if (rb != null) rb.velocity = Vector2.zero;
                basChr.stopRightNow -= stopCallback;
                
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.SetUpZero();

                if (basChr.isAlive && basChr.aniManager != null)
                    CharatorController2D.Controller2D.QuickChangeAnimation(basChr, basChr.aniManager.idleClip, basChr._animator);
            }

            if(aiBasic) aiBasic.isAttack = false;

            // Removing both entries here makes the caster eligible for a new sprint in DoSkill.
            if (_activeCoroutines.ContainsKey(id)) _activeCoroutines.Remove(id);
            _activeRoutines.Remove(id);
        }
    }

    /// <summary>
    /// Takes a fire object from the pool at the given point, shifted by spawnYOffset on y and with
    /// z set to the point's y. It then parents the object under the map's VFX root when one exists
    /// and gives the caster's controller to the fire's owner components.
    /// </summary>
    private void SpawnFire(GameObject caller, Basic_CharactorController basChr, Vector3 pos)
    {
        if (firePrefab == null) return;

        // 3D 排序优化：应用 Y 偏移
        Vector3 spawnPos = new Vector3(pos.x, pos.y + spawnYOffset, pos.y);
        GameObject fire = ObjectPoolManager.Instance.GetObject(firePrefab, spawnPos, Quaternion.identity);

        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
        {
            fire.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        if (fire.TryGetComponent(out Basic_OwnerCreate oc)) oc.SetOwner(basChr);
        if (fire.TryGetComponent(out FxLifeTime fl)) fl.owner = basChr;
    }

    /// <summary>
    /// Stopping the coroutine and disposing its routine runs its finally block, which also removes
    /// the dictionary entry.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        // StopCoroutine alone would skip the finally block, so the stored iterator is disposed
        // right after it to run that cleanup.
        if (_activeCoroutines.TryGetValue(id, out Coroutine co))
        {
            Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null) basChr.StopCoroutine(co);
            if (_activeRoutines.TryGetValue(id, out IEnumerator routine)) (routine as System.IDisposable)?.Dispose();
            _activeCoroutines.Remove(id);
        }
        
        // The AI attack flag is cleared even when this caster had no running sprint.
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        if (aiBasic != null) aiBasic.isAttack = false;
    }

    /// <summary>
    /// Only forgets the tracked entries. Coroutines already running are not stopped here.
    /// </summary>
    public override void Cleanup() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
    public override void Reset() => Cleanup();
    /// <summary>
    /// Reports whether this particular caster currently has a sprint running.
    /// </summary>
    public override bool IsActive(GameObject caller) => caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());
}
