/*
 * Makes a character take off, hover briefly, then dive through its target's position and past it
 * while dropping pairs of bombs on both sides of its path. DoSkill builds a SkillContext per
 * caller instance ID and starts StrafingWorkflow. The workflow turns off physics and colliders,
 * climbs along ascentCurve while drifting back from its facing, waits lockOnDelay, then flies to a
 * landing point from CalculateSmartLandingPos. Dive time is set by distance divided by diveSpeed,
 * and ExecuteFire and SpawnMissile fire along the way. RestoreCharacterState undoes those changes
 * and is called from the workflow's finally block, from CancelSkill and from Cleanup.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "Skill_Yecha_DiveStrafing", menuName = "自定义技能/夜叉_俯冲扫射_曲线平滑版")]
public class Skill_StrafingRun : SkillBase
{
    [Header("一阶段：起飞观察")]
    public float ascentDuration = 0.8f;
    public Vector2 ascentOffset = new Vector2(2f, 2f);
    public float maxFlightHeight = 35f;
    public float lockOnDelay = 0.3f;
    public AnimationCurve ascentCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f); // 起飞曲线

    [Header("二阶段：俯冲扫射")]
    public float diveSpeed = 45f; 
    public float fireStartDelay = 0.2f; 
    public float overshootDistance = 15f; 
    public AnimationCurve diveCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);  // 俯冲曲线

    [Header("扫射布局")]
    public int bombsPerSide = 6;         
    public float longitudinalSpacing = 5f; 
    public float shotInterval = 0.125f;
    public float sideOffset = 3.5f;       
    public float forwardLeadDistance = 15f; 

    [Header("表现与弹药")]
    public GameObject bombPrefab;
    public float bombProjectileSpeed = 600f;
    public float bombHeightScale;
    public GameObject bombAlertEffect;
    public AnimationClip preClip;
    public AnimationClip flyingClip;
    public AnimationClip landClip;

    public AudioClip flyAudio; // 飞行音效（嗡嗡声）
    public AudioClip fireAudio; // 发射音效（机炮声）
    
    /// <summary>
    /// One context per running caller, keyed by instance ID; its presence blocks a second DoSkill
    /// from that caller.
    /// </summary>
    private readonly Dictionary<int, SkillContext> _activeContexts = new Dictionary<int, SkillContext>();
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    /// <summary>
    /// Bundles what CancelSkill and Cleanup need to stop the coroutine and undo its state changes
    /// without the workflow's local variables.
    /// </summary>
    private class SkillContext
    {
        public Coroutine coroutine;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public System.Action stopCallback;
    }

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        if (_activeContexts.ContainsKey(id)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();

        if (basChr == null || aiBasic == null || aiBasic.target == null) return;
        // aiBasic.isAttack is checked as well as the action flags, and the workflow sets it for
        // its own duration.
        if (basChr.isAction || basChr.unoperable > 0f || aiBasic.isAttack) return;

        SkillContext ctx = new SkillContext
        {
            basChr = basChr,
            aiBasic = aiBasic,
            stopCallback = () => { CancelSkill(caller); }
        };

        // StartCoroutine runs the workflow up to its first yield before this returns, so the
        // context is stored only after the takeoff setup has already run.
        ctx.coroutine = basChr.StartCoroutine(StrafingWorkflow(caller, ctx));
        _activeContexts[id] = ctx;
    }

    private IEnumerator StrafingWorkflow(GameObject caller, SkillContext ctx)
    {
        int id = caller.GetInstanceID();
        var basChr = ctx.basChr;
        var aiBasic = ctx.aiBasic;
        var rb = basChr.rig2D;

        try
        {
            aiBasic.isAttack = true;
            basChr.SetAction(true);
            basChr.canMove = false;
            basChr.stopRightNow += ctx.stopCallback;
            basChr.UnoperableAdd(6.0f); 

            if (rb != null)
            {
                rb.velocity = Vector2.zero;
                // The body is made kinematic and both colliders are switched off so physics and
                // contacts don't disturb the scripted flight; RestoreCharacterState turns them
                // back on.
                rb.isKinematic = true;
            }
            if (basChr.trigger2d != null) basChr.trigger2d.enabled = false;
            if (basChr.collider2d != null) basChr.collider2d.enabled = false;

            Vector3 startPos = caller.transform.position;
            if (preClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, preClip, basChr._animator, 0f,0);
            if (flyAudio != null) AudioManager.Instance.PlaySFXAtPosition(flyAudio, startPos);

            // ==========================================
            // 1. 起飞阶段：引入攀升曲线 (支持手感慢起)
            // ==========================================
            float timer = 0f;
            // The peak is pushed against the sign of localScale.x; with scale.x = 1 and offset (2,
            // 2) it lies at start + (-2, 2).
            Vector3 peakGroundPos = startPos + new Vector3(ascentOffset.x * -Mathf.Sign(caller.transform.localScale.x), ascentOffset.y, 0);
            
            while (timer < ascentDuration)
            {
                // The loop only reaches a curve value below 1, so the position is snapped to the
                // peak after it ends.
                yield return _waitForUnpause;
                
                // 获取曲线偏移比例 (0~1)
                float normalizedTime = timer / ascentDuration;
                float curveFactor = ascentCurve.Evaluate(normalizedTime);

                // 高度和位置完全跟随曲线变化，而非死板线性
                basChr.height = Mathf.Lerp(0, maxFlightHeight, curveFactor);
                caller.transform.position = Vector3.Lerp(startPos, peakGroundPos, curveFactor);
                timer += Time.deltaTime;
            }
            caller.transform.position = peakGroundPos;
            
            // 顶点一瞬间停留锁定
            yield return PausableCoroutine.WaitForSeconds(lockOnDelay);

            // yield break still runs the finally block, so losing the target after the climb lands
            // the character in place and restores it.
            if (aiBasic == null || aiBasic.target == null) yield break;

            // ==========================================
            // 2. 俯冲扫射阶段：固定时间计算速度 + 曲线变速
            // ==========================================
            Vector3 currentPeakPos = caller.transform.position;
            Vector3 targetPos = aiBasic.target.transform.position;
            Vector2 diveDir = ((Vector2)targetPos - (Vector2)currentPeakPos).normalized;
            // This guards the case where the peak sits exactly on the target, where normalizing
            // would give a zero direction.
            if (diveDir == Vector2.zero) diveDir = Vector2.right;

            // The scale is set to -1 when diving right and 1 otherwise, which replaces any other
            // magnitude of scale.x with 1.
            float facingSign = diveDir.x > 0 ? -1f : 1f;
            caller.transform.localScale = new Vector3(facingSign, caller.transform.localScale.y, caller.transform.localScale.z);

            // The aim point lies overshootDistance beyond the target along the dive, so the path
            // crosses the target instead of stopping on it.
            Vector3 finalOvershootTarget = targetPos + (Vector3)diveDir * overshootDistance;
            Vector3 finalLandingPos = CalculateSmartLandingPos(currentPeakPos, finalOvershootTarget);

            float totalDiveDistance = Vector2.Distance(currentPeakPos, finalLandingPos);
            // 用户参数只决定总耗时！
            float diveDuration = totalDiveDistance / diveSpeed; 
            if (flyingClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, flyingClip, basChr._animator, 0f,0);

            timer = 0f; 
            int pairsDropped = 0; 
            Vector3 lastDropPos = currentPeakPos;
            // Starting shotTimer at shotInterval keeps the interval test from delaying the first
            // pair.
            float shotTimer = shotInterval;

            while (timer < diveDuration)
            {
                yield return _waitForUnpause;
                if (caller == null) yield break;

                // 按纯时间比在俯冲曲线上取值
                float pureTimeRatio = timer / diveDuration;
                
                // 如果你用的是内置的 Linear 曲线，它与纯时间比 100% 重合。
                // 如果你曲线加了弯，那么这边的时间会依据 Inspector 确保进度按你的手感前慢后快。
                float curveFactor = diveCurve.Evaluate(pureTimeRatio); 

                caller.transform.position = Vector3.Lerp(currentPeakPos, finalLandingPos, curveFactor);
                basChr.height = Mathf.Lerp(maxFlightHeight, 0, curveFactor);

                shotTimer += Time.deltaTime;
                // The first pair drops on the first frame at or after fireStartDelay, and later
                // pairs need both longitudinalSpacing and shotInterval. With defaults on a linear
                // curve, 5 units take about 0.11 s at speed 45, so the 0.125 s interval governs.
                // Six pairs then need roughly 0.2 + 5 × 0.125 ≈ 0.83 s of dive, and shorter dives
                // drop fewer pairs.
                if (timer >= fireStartDelay && pairsDropped < bombsPerSide)
                {
                    float distFromLast = Vector2.Distance(caller.transform.position, lastDropPos);
                    if (pairsDropped == 0 || (distFromLast >= longitudinalSpacing && shotTimer >= shotInterval))
                    {
                        ExecuteFire(basChr, caller.transform.position, diveDir);
                        pairsDropped++;
                        lastDropPos = caller.transform.position;
                        shotTimer = 0;
                    }
                }
                timer += Time.deltaTime; // 纯单向线性推进！绝不受曲线干扰速度！
            }

            if (landClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, landClip, basChr._animator, 0f,0);
            basChr.IntoWeak(0.6f);
        }
        finally
        {
            RestoreCharacterState(ctx);
            _activeContexts.Remove(id);
        }
    }

    // ==========================================
    // 底层安全函数
    // ==========================================
    private void RestoreCharacterState(SkillContext ctx)
    {
        if (ctx == null) return;
        var basChr = ctx.basChr;
        var aiBasic = ctx.aiBasic;

        if (basChr != null)
        {
            if (ctx.stopCallback != null) basChr.stopRightNow -= ctx.stopCallback;

            if (basChr.trigger2d != null) basChr.trigger2d.enabled = true;
            if (basChr.collider2d != null) basChr.collider2d.enabled = true;
            if (basChr.rig2D != null) basChr.rig2D.isKinematic = false;
            
            basChr.height = 0f; 
            if (basChr.charBody != null) basChr.charBody.transform.localPosition = Vector3.zero;

            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.SetUpZero();

            // The idle animation is only forced on a living character.
            if (basChr.isAlive && basChr.aniManager != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, basChr.aniManager.idleClip, basChr._animator, 0f,0);
            }
        }
        if (aiBasic != null) aiBasic.isAttack = false;
    }

    /// <summary>
    /// The coroutine is stopped and the state restored directly here, instead of by disposing the
    /// iterator.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        if (_activeContexts.TryGetValue(id, out SkillContext ctx))
        {
            if (ctx.basChr != null && ctx.coroutine != null) ctx.basChr.StopCoroutine(ctx.coroutine);
            RestoreCharacterState(ctx);
            _activeContexts.Remove(id);
        }
    }

    public override void Cleanup()
    {
        // The dictionary is cleared only after the loop, since the loop body itself removes
        // nothing.
        foreach (var pair in _activeContexts)
        {
            SkillContext ctx = pair.Value;
            if (ctx.basChr != null && ctx.coroutine != null) ctx.basChr.StopCoroutine(ctx.coroutine);
            RestoreCharacterState(ctx);
        }
        _activeContexts.Clear();
    }

    public override void Reset() { Cleanup(); }
    /// <summary>
    /// Takes no caller, so it is true while any caller is mid-strafe.
    /// </summary>
    public override bool IsActive() => _activeContexts.Count > 0;

    private void ExecuteFire(Basic_CharactorController basChr, Vector3 planePos, Vector2 forward)
    {
        // perp is forward rotated 90° counter-clockwise. For a plane at (0, 10) heading (1, 0)
        // with defaults, the center is (15, 10), targetLeft is (15, 6.5) and targetRight is (15,
        // 13.5).
        Vector2 perp = new Vector2(-forward.y, forward.x);
        Vector3 impactCenter = planePos + (Vector3)forward * forwardLeadDistance;
        Vector3 targetLeft = impactCenter - (Vector3)perp * sideOffset;
        Vector3 targetRight = impactCenter + (Vector3)perp * sideOffset;
        // Each target's z is set equal to its y value before spawning.
        targetLeft.z = targetLeft.y; targetRight.z = targetRight.y;
        // Bombs start at the plane's drawn height above its ground position, not at the ground
        // point.
        Vector3 spawnPos = planePos + new Vector3(0, basChr.height, 0);
        SpawnMissile(basChr, spawnPos, targetLeft);
        SpawnMissile(basChr, spawnPos, targetRight);
        if(fireAudio != null)AudioManager.Instance.PlaySFXAtPosition(fireAudio, planePos,1.5f);
    }

    private void SpawnMissile(Basic_CharactorController basChr, Vector3 start, Vector3 target)
    {
        if (bombAlertEffect != null)
        {
            // A pooled warning effect is placed at each impact point; when it carries FxLifeTime,
            // its lifetime is set to 0.4 s.
            var effect = ObjectPoolManager.Instance.GetObject(bombAlertEffect,target, Quaternion.identity);
            if (effect.TryGetComponent(out FxLifeTime fxLife))
            {
                fxLife.lifeTime = 0.4f;
                fxLife.FreshArea(1.5f); 
            }
            effect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        if (bombPrefab)
        {
            Vector3 dir = target - start;
            // Only the x and y of the offset set the spawn rotation, so the bomb faces its target
            // in the 2D plane.
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            GameObject bombObj = ObjectPoolManager.Instance.GetObject(bombPrefab,start, Quaternion.Euler(0, 0, angle));
            var parent = GlobalSettings.GamePlaySettings.mapScr.bullets;
            if (parent)
            {
                bombObj.transform.SetParent(parent.transform);
            }
            var projectile = bombObj.GetComponent<ProjectileMotion>();
            if (projectile) projectile.Initialize(start, target, bombProjectileSpeed,bombHeightScale);
            // Team and owner are copied from the diving character so the bomb is credited to it.
            if (bombObj.TryGetComponent(out BulletsCreate bullet))
            {
                bullet.team = basChr.team;
                bullet.ownerBasicChr = basChr;
            }
        }
    }

    /// <summary>
    /// Steps back from the target toward start one cell width at a time, up to 15 tries, and
    /// returns the first in-bounds cell whose value is neither 1 nor 3. Out-of-bounds positions are
    /// skipped, and if every try fails, the dive lands back at start. With cellWidth 2, a target at
    /// (9, 4) is checked as cell (4, 2).
    /// </summary>
    private Vector3 CalculateSmartLandingPos(Vector3 start, Vector3 target)
    {
        if (GlobalSettings.GamePlaySettings.mapScr == null) return target;
        float cellSize = GlobalSettings.GamePlaySettings.mapScr.cellWidth;
        int[,] grid = GlobalSettings.GamePlaySettings.mapScr.mapArray2D;
        if (grid == null) return target;

        Vector3 checkPos = target;
        for (int i = 0; i < 15; i++)
        {
            int x = Mathf.FloorToInt(checkPos.x / cellSize);
            int y = Mathf.FloorToInt(checkPos.y / cellSize);
            if (x >= 0 && x < grid.GetLength(0) && y >= 0 && y < grid.GetLength(1))
            {
                if (grid[x, y] != 1 && grid[x, y] != 3) return checkPos;
            }
            checkPos -= (target - start).normalized * cellSize;
        }
        return start;
    }
}
