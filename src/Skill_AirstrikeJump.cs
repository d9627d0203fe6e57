/*
 * Performs a leap attack for an AI character: it picks a landing point near the AI target and
 * warns of it, then flies the character in an arc toward it while dropping bombs on the target,
 * and finally forces a landing. DoSkill starts LifecycleCoroutine on the caller's
 * Basic_CharactorController. That routine yields the nested FlightAndBombing, which moves the
 * transform, raises height and calls ExecuteSingleBomb on a schedule. Collision and physics are
 * switched off for the flight and back on after landing or in CancelSkill. Runs are tracked per
 * caller instance ID. CancelSkill, also hooked to stopRightNow, stops and disposes the routine so
 * its finally block releases the character.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewAirstrikeSkill", menuName = "自定义技能/飞行轰炸_V3_Final")]
public class Skill_AirstrikeJump : SkillBase
{
    public GameObject bombPrefab;

    [Header("飞行参数")]
    [Tooltip("落点距离目标的随机半径")]
    public float landingRadius = 6f;
    [Tooltip("最小飞行距离 (强制移动距离)")]
    public float minFlightDistance = 5f;
    [Tooltip("基础飞行速度")]
    public float flightSpeed = 8f;
    [Tooltip("最大垂直高度")]
    public float maxFlightHeight = 6f;

    [Header("运动曲线")]
    [Tooltip("建议使用S型曲线，使中间飞行段平滑")]
    public AnimationCurve flightProgressCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("轰炸参数")]
    [Tooltip("投弹数量")]
    public int bombCount = 3;
    [Tooltip("投弹间隔")]
    public float bombInterval = 0.5f;
    [Tooltip("投弹随机偏移")]
    public float bombRandomOffset = 2.5f;
    /// <summary>
    /// Passed together with bombSpeed to ProjectileMotion.Initialize for each bomb.
    /// </summary>
    public float bombHeightScale = 0.5f;
    public float bombSpeed = 15f;

    [Header("表现配置")]
    public AnimationClip preClip;
    public AnimationClip upClip;
    public AnimationClip fallClip;
    public AnimationClip downClip;
    public AudioClip jumpAudio;
    public AudioClip bombAudio;
    public AudioClip landAudio;
    public GameObject landingAlertEffect;
    public GameObject bombAlertEffect;
    public GameObject landFx;

    /// <summary>
    /// Keyed by caller instance ID. The Coroutine handle stops the run, and the IEnumerator in
    /// _activeBodies is disposed so the lifecycle's finally block executes.
    /// </summary>
    private Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    private Dictionary<int, IEnumerator> _activeBodies = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int instanceId = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(instanceId)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();

        if (basChr == null || aiBasic == null || aiBasic.target == null) return;
        // A character that is already acting, or still locked by unoperable, cannot start the
        // skill.
        if (basChr.isAction || basChr.unoperable > 0) return;

        IEnumerator body = LifecycleCoroutine(caller, basChr, aiBasic);
        Coroutine routine = basChr.StartCoroutine(body);
        _activeCoroutines[instanceId] = routine;
        _activeBodies[instanceId] = body;
    }

    private IEnumerator LifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();
        System.Action stopCallback = () => CancelSkill(caller);
        GameObject landAlert = null;

        try
        {
            Vector3 startPos = caller.transform.position;
            Vector3 targetPosInitial = aiBasic.target.transform.position;
            // The landing point is fixed once, from the target's position at cast time.
            Vector3 landingPos = CalculateSmartLandingPos(startPos, targetPosInitial);

            // 1. 预备状态
            basChr.SetAction(true);
            basChr.canMove = false;
            basChr.stopRightNow += stopCallback;

            if (preClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, preClip, basChr._animator);
            
            if (landingAlertEffect != null)
            {
                landAlert = ObjectPoolManager.Instance.GetObject(landingAlertEffect, landingPos, Quaternion.identity);
                if (landAlert.TryGetComponent<FxLifeTime>(out var fx)) fx.FreshArea(2f);
                landAlert.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }

            // A 0.4 second wind-up between showing the warning and taking off.
            yield return PausableCoroutine.WaitForSeconds(0.4f);

            // 2. 飞行与轰炸
            yield return FlightAndBombing(caller, basChr, aiBasic, landingPos);

            // 3. 强制落地
            basChr.height = 0f;
            // After the flight the body offset is zeroed, and the collision and physics disabled
            // in FlightAndBombing are turned back on; the skill then ends with IntoWeak(1.0f).
            if (basChr.charBody) basChr.charBody.transform.localPosition = Vector3.zero;
            basChr.trigger2d.enabled = true;
            basChr.collider2d.enabled = true;
            if (basChr.rig2D != null) basChr.rig2D.isKinematic = false;

            if (landAudio != null) AudioManager.Instance.PlaySFXAtPosition(landAudio, caller.transform.position, 1f);
            if (landFx != null) Instantiate(landFx, caller.transform.position, Quaternion.identity);
            if (downClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, downClip, basChr._animator);
            
            basChr.IntoWeak(1.0f);
        }
        finally
        {
            // Runs on normal completion, on yield break and on CancelSkill, which disposes the
            // routine, releasing the stop hook, the landing warning and the action lock.
            basChr.stopRightNow -= stopCallback;
            // The landing warning exists only if landingAlertEffect was set.
            if (landAlert != null) Destroy(landAlert);
            basChr.SetAction(false);
            basChr.canMove = true;
            // Removing the entries lets the same caller cast again.
            _activeCoroutines.Remove(id);
            _activeBodies.Remove(id);
        }
    }

    private IEnumerator FlightAndBombing(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Vector3 landingPos)
    {
        Vector3 startPos = caller.transform.position;
        // Captured at takeoff and used as the fallback aim for bombs dropped after the target is
        // gone.
        Vector3 lastKnownTargetPos = (aiBasic.target != null) ? aiBasic.target.transform.position : landingPos;

        // 1. 动态计算总时长
        float arrivalTime = Vector2.Distance(startPos, landingPos) / flightSpeed;
        // The flight lasts long enough for both the trip and every bomb. For example, distance 10
        // at flightSpeed 8 takes 1.25 s, while 3 bombs 0.5 s apart need 0.3 + 1.0 + 0.4 = 1.7 s.
        // Duration is therefore 1.7 s, and the bombs fall at timer 0.3, 0.8 and 1.3.
        float bombingFinishTime = 0.3f + (bombCount - 1) * bombInterval + 0.4f;
        float duration = Mathf.Max(arrivalTime, bombingFinishTime);

        float timer = 0f;
        int bombsDropped = 0;
        float nextBombTimer = 0.3f;

        // 2. 飞行前置状态
        basChr.trigger2d.enabled = false;
        basChr.collider2d.enabled = false;
        if (basChr.rig2D != null) basChr.rig2D.isKinematic = true;
        if (jumpAudio != null) AudioManager.Instance.PlaySFXAtPosition(jumpAudio, startPos, 1f);

        bool upPlayed = false;
        bool fallPlayed = false;

        while (timer < duration)
        {
            // While paused the timer does not advance, so the flight resumes where it stopped.
            if (GlobalSettings.GamePlaySettings.isPause) { yield return null; continue; }
            if (caller == null) yield break;

            float rawT = timer / duration;
            float curveT = flightProgressCurve.Evaluate(rawT);

            // Ground position follows the curve. Height is sin(π·curveT) times maxFlightHeight: 0
            // at both ends and a full 6 units at curveT 0.5 with the defaults.
            caller.transform.position = Vector3.Lerp(startPos, landingPos, curveT);
            basChr.height = Mathf.Sin(Mathf.PI * curveT) * maxFlightHeight;

            // 动作表现切换
            if (curveT < 0.2f && !upPlayed)
            {
                if (upClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, upClip, basChr._animator);
                upPlayed = true;
            }
            else if (curveT >= 0.8f && bombsDropped >= bombCount && !fallPlayed)
            {
                // The fall clip waits until every bomb is dropped and the path is at least 80%
                // done, and plays on the first frame meeting both conditions.
                if (fallClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, fallClip, basChr._animator);
                fallPlayed = true;
            }

            // 轰炸逻辑 (保留最后已知位置)
            if (bombsDropped < bombCount && timer >= nextBombTimer)
            {
                // Drops at most one bomb per frame. Because nextBombTimer advances by a fixed
                // step, a long frame is caught up one bomb per following frame.
                ExecuteSingleBomb(caller, basChr, aiBasic, lastKnownTargetPos);
                bombsDropped++;
                nextBombTimer += bombInterval;
            }

            timer += Time.deltaTime;
            yield return null;
        }

        // Snaps to the exact landing point, since the last loop frame can stop short of curveT 1.
        caller.transform.position = landingPos;
        basChr.height = 0f;
    }
    /// <summary>
    /// Drops one bomb. It aims at the target's current position, or at the given fallback when the
    /// target is gone, plus a random offset within bombRandomOffset. It then shows a short warning
    /// at that point and launches a pooled bomb.
    /// </summary>
    private void ExecuteSingleBomb(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Vector3 targetPos)
    {
        if (caller == null) return;

        // 每次投弹前，实时获取目标坐标
        Vector3 currentTargetPos = (aiBasic.target != null) ? aiBasic.target.transform.position : targetPos;
        // charBody is used when present, so the bomb starts from the body's current position
        // rather than the root transform.
        Vector3 throwOrigin = (basChr.charBody != null) ? basChr.charBody.transform.position : caller.transform.position;

        Vector2 rOffset = Random.insideUnitCircle * bombRandomOffset;
        Vector3 landingTarget = currentTargetPos + new Vector3(rOffset.x, rOffset.y, 0f);

        // 生成警示圈
        if (bombAlertEffect != null)
        {
            GameObject alert = Instantiate(bombAlertEffect, landingTarget, Quaternion.identity);
            if (alert.TryGetComponent<FxLifeTime>(out var alertFx))
            {
                alertFx.lifeTime = 0.5f;
                alertFx.FreshArea(1.5f);
            }
        }

        // 生成炸弹
        if (bombPrefab)
        {
            // Taken from the object pool and parented under the map's bullet container when one
            // exists.
            var tempBomb = ObjectPoolManager.Instance.GetObject(bombPrefab, throwOrigin, Quaternion.identity);
            if (GlobalSettings.GamePlaySettings.mapScr.bullets)
                tempBomb.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (tempBomb.TryGetComponent<ProjectileMotion>(out var p))
                p.Initialize(throwOrigin, landingTarget, bombSpeed, bombHeightScale);
        }

        if (bombAudio != null) AudioManager.Instance.PlaySFXAtPosition(bombAudio, throwOrigin, 0.8f);
    }
    /// <summary>
    /// Drops bombCount bombs one after another, with bombInterval between them, aiming at the live
    /// target each time and stopping as soon as the caller or target is gone. Unlike
    /// ExecuteSingleBomb, it instantiates bombs instead of pooling them and requires a target.
    /// </summary>
    private IEnumerator BombingRoutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        for (int i = 0; i < bombCount; i++)
        {
            if (caller == null || aiBasic.target == null) yield break;

            Vector3 throwOrigin = (basChr.charBody != null) ? basChr.charBody.transform.position : caller.transform.position;
            Vector3 targetPos = aiBasic.target.transform.position;
            Vector2 offset = Random.insideUnitCircle * bombRandomOffset;
            Vector3 landingTarget = targetPos + new Vector3(offset.x, offset.y, 0f);

            if (bombAlertEffect != null)
            {
                GameObject alert = Instantiate(bombAlertEffect, landingTarget, Quaternion.identity);
                if (alert.TryGetComponent<FxLifeTime>(out var alertFx))
                {
                    alertFx.lifeTime = 0.5f;
                    alertFx.FreshArea(1.5f);
                }
            }

            GameObject tempBomb;
            ProjectileMotion p;

            if (bombPrefab)
            {
                tempBomb = Instantiate(bombPrefab, throwOrigin, Quaternion.identity);
                if (GlobalSettings.GamePlaySettings.mapScr.bullets)
                    tempBomb.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

                if (tempBomb.TryGetComponent< ProjectileMotion>(out p))
                    p.Initialize(throwOrigin, landingTarget, bombSpeed, bombHeightScale);
            }

            if (bombAudio != null) AudioManager.Instance.PlaySFXAtPosition(bombAudio, throwOrigin, 0.8f);
            yield return PausableCoroutine.WaitForSeconds(bombInterval);
        }
    }

    /// <summary>
    /// Tries up to 100 random points on circles around the target. It returns the first point that
    /// is at least minFlightDistance from the start and whose map cell passes both matrix checks.
    /// Otherwise it lands minFlightDistance from the start toward the target, without checking the
    /// map.
    /// </summary>
    private Vector3 CalculateSmartLandingPos(Vector3 start, Vector3 target)
    {
        float w = GlobalSettings.GamePlaySettings.mapScr.cellWidth;
        var matrix = GlobalSettings.GamePlaySettings.mapScr.mapArray2D;
        var funcMatrix = GlobalSettings.GamePlaySettings.mapScr.mapArray2DFunc;

        for (int i = 0; i < 100; i++)
        {
            // 关键：偏移量分布在 MinFlightDistance 到 landingRadius 之间
            float r = Mathf.Lerp(minFlightDistance, landingRadius + i * 0.1f, i / 100f);
            Vector2 rCircle = Random.insideUnitCircle.normalized;
            Vector3 cand = target + (Vector3)(rCircle * r);

            // 双重校验：必须满足最小飞行距离 + 地形可行走
            if (Vector2.Distance(start, cand) >= minFlightDistance)
            {
                // World coordinates map to cells by dividing by cellWidth. The first matrix
                // dimension is the column (x) and the second the row (y); points outside the grid
                // are rejected.
                int col = Mathf.FloorToInt(cand.x / w);
                int row = Mathf.FloorToInt(cand.y / w);
                if (col >= 0 && col < matrix.GetLength(0) && row >= 0 && row < matrix.GetLength(1))
                {
                    // Cells holding 1 or 3 in mapArray2D, or 8 in mapArray2DFunc, are refused.
                    bool isWalkable = (matrix[col, row] != 1 && matrix[col, row] != 3);
                    bool isNoFly = (funcMatrix != null && funcMatrix[col, row] == 8);
                    if (isWalkable && !isNoFly) return cand;
                }
            }
        }

        // 最终兜底：沿角色指向目标的方向，强制返回最小飞行距离处的位置
        Vector3 dir = (target - start).normalized;
        // When start equals target the direction is zero, so it falls back to world right.
        if (dir == Vector3.zero) dir = Vector3.right;
        return start + (dir * minFlightDistance);
    }

    /// <summary>
    /// Stops and disposes the running lifecycle, which runs its finally block, then resets height,
    /// body offset, collision and physics. This reset happens even when the caller had no run
    /// active.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        int instanceId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(instanceId, out var routine))
        {
            var charActor = caller.GetComponent<Basic_CharactorController>();
            if (charActor != null) charActor.StopCoroutine(routine);
            _activeCoroutines.Remove(instanceId);
            if (_activeBodies.TryGetValue(instanceId, out var body))
            {
                _activeBodies.Remove(instanceId);
                (body as System.IDisposable)?.Dispose();
            }
        }

        var basChr = caller.GetComponent<Basic_CharactorController>();
        if (basChr != null)
        {
            basChr.height = 0f;
            if (basChr.charBody) basChr.charBody.transform.localPosition = Vector3.zero;
            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.trigger2d.enabled = true;
            basChr.collider2d.enabled = true;
            if (basChr.rig2D != null) basChr.rig2D.isKinematic = false;
        }
    }
    public override void Cleanup() => _activeCoroutines.Clear();
    public override void Reset() => Cleanup();

    /// <summary>
    /// Reports whether any caller has a run in progress, not this caller in particular.
    /// </summary>
    public override bool IsActive()
    {
        return _activeCoroutines.Count > 0;
    }
}
