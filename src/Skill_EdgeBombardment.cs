/*
 * Implements a boss bombardment skill. DoSkill starts MainLifecycle on the caster's controller,
 * which holds the caster in a cast animation while a separate DelayedBombardment coroutine drops
 * bombs near the AI target. For each bomb, BombardmentLoop picks a random landing point around the
 * target and a source point high above it. It estimates flight time from the bomb prefab's speed
 * curve, places a pooled warning timed to last until about the impact, and starts FireProjectile
 * to launch the bomb after warningLeadTime. _activeCoroutines keeps every handle per caller
 * instance ID, so CancelSkill can stop them, and its entry also serves as the busy flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewHighDropBombardment", menuName = "自定义技能/高空投弹轰炸_V4_修复版")]
public class Skill_EdgeBombardment : SkillBase
{
    [Tooltip("BOSS施法动作")] public AnimationClip castClip;
    [Tooltip("发射音效")] public AudioClip launchAudio;
    [Tooltip("预警特效预制体")] public GameObject warningPrefab;
    [Tooltip("炸弹(子弹)预制体")] public GameObject bombPrefab;

    [Header("时间与数量")]
    [Tooltip("总共发射的炸弹个数")] public int bombCount = 12;
    [Tooltip("开始播放动画多久后，进入放置第一个Alert的逻辑")] public float startBombDelay = 0.5f;
    [Tooltip("每次发射的间隔随机范围")] public Vector2 intervalRange = new Vector2(0.0f, 0.3f);
    [Tooltip("预警出现到炸弹发射的延迟")] public float warningLeadTime = 0.5f;
    /// <summary>
    /// Only changes the warning's lifetime; the bomb's launch time is unaffected. A negative value
    /// makes the warning vanish before the computed impact.
    /// </summary>
    [Tooltip("飞行时间修正（秒）。如果预警消失太晚，请填负数")] public float flightTimeOffset = -0.5f;

    [Header("位置与速度")]
    [Tooltip("投弹高度（目标点上方多少距离）")] public float dropHeight = 40f;
    [Tooltip("起点相对于终点的随机水平偏差范围")] public float sourceHorizontalOffset = 5f;
    [Tooltip("炸弹飞行的基础速度")] public float projectileSpeed = 30f;
    [Tooltip("炸弹飞行的抛物线高度比例(投弹建议设低，如0.1-0.2)")] public float heightScale = 0.2f;
    [Tooltip("目标点在玩家附近的随机偏移半径")] public float targetRandomRadius = 15f;

    [Header("表现配置")]
    [Tooltip("预警圈的半径大小")] public float alertRadius = 6f;

    /// <summary>
    /// Keyed by GameObject instance ID. Each caster's list holds the lifecycle, the bombardment and
    /// every launch coroutine started so far.
    /// </summary>
    private Dictionary<int, List<Coroutine>> _activeCoroutines = new Dictionary<int, List<Coroutine>>();
    private Dictionary<int, IEnumerator> _lifecycles = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        // A caster with an entry is still bombarding, so a second cast is ignored until
        // DelayedBombardment or CancelSkill removes the entry.
        if (_activeCoroutines.ContainsKey(callerId)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();
        if (basChr == null || aiBasic == null || aiBasic.target == null) return;

        _activeCoroutines[callerId] = new List<Coroutine>();
        // The coroutines run on the caller's character controller. Cancel stops them through the
        // same component.
        IEnumerator lifecycle = MainLifecycle(caller, basChr, aiBasic);
        _lifecycles[callerId] = lifecycle;
        // StartCoroutine runs MainLifecycle up to its first wait before returning, so the
        // bombardment handle enters the list before this one.
        Coroutine coroutine = basChr.StartCoroutine(lifecycle);
        _activeCoroutines[callerId].Add(coroutine);
    }

    /// <summary>
    /// Enters the action, freezes movement and subscribes cancellation, then waits only for the
    /// cast clip (0.1 s without one). The bombs continue independently. The finally block restores
    /// the caster both on normal completion and when CancelSkill disposes the iterator.
    /// </summary>
    private IEnumerator MainLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int callerId = caller.GetInstanceID();
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            basChr.SetAction(true);
            basChr.canMove = false;
            basChr.stopRightNow += stopCallback;

            if (castClip != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, castClip, basChr._animator, 0f);
            }

            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position, 1f);
            }

            // Started as its own coroutine so bombs keep falling after the cast wait and this
            // method's finally block have finished.
            Coroutine bombardmentCoroutine = basChr.StartCoroutine(DelayedBombardment(caller, basChr, aiBasic));
            if (_activeCoroutines.ContainsKey(callerId))
                _activeCoroutines[callerId].Add(bombardmentCoroutine);

            float duration = castClip != null ? castClip.length : 0.1f;
            yield return PausableCoroutine.WaitForSeconds(duration);
        }
        finally
        {
            if (basChr != null)
            {
                basChr.stopRightNow -= stopCallback;
                basChr.SetAction(false);
                basChr.canMove = true;
                // 转阶段中止时，确保释放技能的 mover 不会让 Boss 继续滑动
                basChr.SetUpZero();
                basChr.IntoWeak(1.5f);
            }
        }
    }

    /// <summary>
    /// Removing the entry in finally frees the caster for another cast once the last bomb is
    /// scheduled, even while launches are still waiting. After that, CancelSkill no longer reaches
    /// those pending launches.
    /// </summary>
    private IEnumerator DelayedBombardment(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();
        try
        {
            yield return PausableCoroutine.WaitForSeconds(startBombDelay);
            yield return BombardmentLoop(caller, basChr, aiBasic);
        }
        finally
        {
            _activeCoroutines.Remove(id);
        }
    }

    private IEnumerator BombardmentLoop(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();

        if (bombPrefab == null)
        {
            Debug.LogError($"[{this.name}] 施放失败：bombPrefab 未在 Inspector 中赋值！");
            yield break;
        }

        // 缓存预制体组件以便估算速度
        ProjectileMotion pmTemplate = bombPrefab.GetComponent<ProjectileMotion>();

        for (int i = 0; i < bombCount; i++)
        {
            // Checked both before and after the random wait, because the target or caster can
            // disappear during it. Stopping here drops the remaining bombs.
            if (aiBasic.target == null || !basChr.isAlive) yield break;

            float waitTime = Random.Range(intervalRange.x, intervalRange.y);
            yield return PausableCoroutine.WaitForSeconds(waitTime);

            if (aiBasic.target == null || !basChr.isAlive) yield break;

            // --- 1. 确定轨迹坐标 ---
            Vector3 currentPlayerPos = aiBasic.target.transform.position;
            // With radius 15, the landing point lies within 15 units of the target's position at
            // this moment, not where the target will be on impact.
            Vector2 rndInTarget = Random.insideUnitCircle * targetRandomRadius;
            Vector3 targetGroundPos = currentPlayerPos + new Vector3(rndInTarget.x, rndInTarget.y, 0);
            
            Vector2 rndOffset = Random.insideUnitCircle * sourceHorizontalOffset;
            // Only the x of the random offset is used, so the source sits up to 5 units left or
            // right of the landing point and dropHeight above it.
            Vector3 sourcePos = targetGroundPos + new Vector3(rndOffset.x, dropHeight, 0);

            // --- 2. 飞行时间预测与计算 ---
            float flightDistance = Vector3.Distance(sourcePos, targetGroundPos);
            
            // 预测炸弹此时此刻的真实速度 (基于距离曲线)
            float estimatedSpeed = CalculateEstimatedSpeed(pmTemplate, flightDistance);
            
            // 计算飞行时间：t = S / v
            float calculatedFlightTime = flightDistance / estimatedSpeed;
            
            // 总预警展示时长 = 起始固定延迟 + 物理飞行时间 + 时间修正偏移
            float dynamicEffectLifetime = warningLeadTime + calculatedFlightTime + flightTimeOffset;
            // Example: a 40-unit drop at an estimated 25 gives 1.6 s of flight, so 0.5 + 1.6 - 0.5
            // = 1.6 s of warning. The floor keeps the warning at 0.1 s when the offset would make
            // it zero or negative.
            dynamicEffectLifetime = Mathf.Max(0.1f, dynamicEffectLifetime); // 安全保护

            // --- 3. 放置预警 ---
            if (warningPrefab != null)
            {
                GameObject alertObj = ObjectPoolManager.Instance.GetObject(warningPrefab, targetGroundPos, Quaternion.identity);
                
                // 设置父节点
                if (GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                {
                    alertObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }
                
                // 使用计算出的动态寿命时间
                SetupOwnerAndLifeTime(alertObj, basChr, dynamicEffectLifetime, alertRadius);
            }

            // --- 4. 启动协程发射炸弹 ---
            Coroutine fcoroutine = basChr.StartCoroutine(FireProjectile(basChr, sourcePos, targetGroundPos, projectileSpeed, heightScale));
            
            // Added only while the entry exists, so CancelSkill can still stop launches that are
            // waiting on warningLeadTime.
            if (_activeCoroutines.ContainsKey(id))
                _activeCoroutines[id].Add(fcoroutine);
        }
    }

    /// <summary>
    /// Divides the distance by 100 and clamps it to 0..1 as the curve input, then blends from 20 to
    /// projectileSpeed. A 40-unit drop reads the curve at 0.4; a factor of 0.5 gives 25 with the
    /// default speed of 30.
    /// </summary>
    private float CalculateEstimatedSpeed(ProjectileMotion pm, float dist)
    {
        if (pm == null || pm.distanceToSpeedFactorCurve == null) return projectileSpeed;
        
        float normalized = Mathf.Clamp01(dist / 100f);
        float factor = pm.distanceToSpeedFactorCurve.Evaluate(normalized);
        return Mathf.Lerp(20f, projectileSpeed, factor);
    }

    private IEnumerator FireProjectile(Basic_CharactorController owner, Vector3 source, Vector3 target, float speed, float height)
    {
        // This wait makes the bomb appear warningLeadTime after its warning, which is the same
        // lead counted in the warning's lifetime.
        yield return PausableCoroutine.WaitForSeconds(warningLeadTime);

        if (owner == null || !owner.isAlive) yield break;
        // No bomb is launched while the caster is changing phase, even if its warning is already
        // showing.
        if (owner.boss2rdState != null && owner.boss2rdState.isChangingPhase)
        {
            yield break;
        }

        if (bombPrefab != null)
        {
            GameObject obj = ObjectPoolManager.Instance.GetObject(bombPrefab, source, Quaternion.identity);
            if (GlobalSettings.GamePlaySettings.mapScr.bullets != null) obj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            ApplyOwnerToProjectile(obj, owner);

            // Passes start, end, speed and arc height to the bomb's motion component. A prefab
            // without one is still spawned, parented and given an owner.
            if (obj.TryGetComponent<ProjectileMotion>(out var pm))
            {
                pm.Initialize(source, target, speed, height);
            }

            if (launchAudio != null)
                AudioManager.Instance.PlaySFXAtPosition(launchAudio, source, 1f);
        }
    }

    private void ApplyOwnerToProjectile(GameObject obj, Basic_CharactorController owner)
    {
        if (obj == null || owner == null) return;
        // Includes inactive children, so every owner component in the hierarchy gets the caster.
        var childList = obj.GetComponentsInChildren<Basic_OwnerCreate>(true);
        foreach (var child in childList) child.SetOwner(owner);
        var fxList = obj.GetComponentsInChildren<FxLifeTime>(true);
        foreach (var fx in fxList) fx.InitOwner(owner);
    }

    /// <summary>
    /// Sets owners on all children, but writes lifetime and radius only to an FxLifeTime on the
    /// root object.
    /// </summary>
    private void SetupOwnerAndLifeTime(GameObject alertObj, Basic_CharactorController owner, float lifeTime, float radius)
    {
        if (alertObj == null) return;
        var childList = alertObj.GetComponentsInChildren<Basic_OwnerCreate>(true);
        foreach (var child in childList) child.SetOwner(owner);

        if (alertObj.TryGetComponent<FxLifeTime>(out var fxScr))
        {
            fxScr.lifeTime = lifeTime;
            fxScr.FreshArea(radius);
            if (owner != null) fxScr.InitOwner(owner);
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        // Stops every recorded handle on the controller that started them, then drops the entry so
        // that DoSkill can cast again.
        if (_activeCoroutines.TryGetValue(id, out List<Coroutine> coroutines))
        {
            MonoBehaviour runner = caller.GetComponent<Basic_CharactorController>();
            if (runner != null)
            {
                foreach (var coro in coroutines)
                    if (coro != null) runner.StopCoroutine(coro);
            }
            _activeCoroutines.Remove(id);
            // If the lifecycle has already finished on its own, Dispose has no finally block left
            // to run, so the caster is not restored twice.
            if (_lifecycles.TryGetValue(id, out IEnumerator lifecycle))
            {
                _lifecycles.Remove(id);
                // Runs the lifecycle's finally block, which a stopped coroutine skips.
                (lifecycle as System.IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Emptying the handle lists frees every caster for DoSkill and makes IsActive return false.
    /// </summary>
    public override void Cleanup() => _activeCoroutines.Clear();
    public override void Reset() => Cleanup();
    /// <summary>
    /// True while any caster has an entry. The entry lasts until its last bomb is scheduled, its
    /// loop stops early, or it is cancelled.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;
}
