using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "Skill_ComboDiveAttack", menuName = "自定义技能/钟摆扫射俯冲连击_面向修正版")]
public class Skill_ComboDiveAttack : SkillBase
{
    [Header("阶段 1：钟摆扫射配置")]
    public AnimationClip comboActionClip;
    /// <summary>
    /// Seconds the pendulum strafe lasts before the ascent begins.
    /// </summary>
    public float strafeDuration = 0.5f;
    /// <summary>
    /// Full swing width in degrees, centred on the target direction; 50 means ±25°.
    /// </summary>
    public float strafeAngleRange = 50f;
    /// <summary>
    /// Multiplies elapsed seconds inside Sin, so it sets how fast the aim swings back and forth.
    /// </summary>
    public float strafeFrequency = 5f;
    public float strafeFireInterval = 0.1f;
    public GameObject strafeBulletPrefab;

    [Header("阶段 2：浮空蓄力")]
    public float flightHeight = 20f;
    public float ascentSpeed = 25f;
    public float chargeDuration = 1.7f;
    public GameObject chargeEffect;
    [Tooltip("冲刺前提前锁定的时间(秒)，在此时间内停止追踪玩家，给玩家走位/翻滚躲避的窗口")]
    public float preLockDuration = 0.3f;

    [Header("阶段 3：锁定俯冲")]
    public float diveSpeed = 50f;
    [Tooltip("最大冲刺距离")]
    public float maxDiveDistance = 25f;
    [Tooltip("落地时距离目标的预留间隔(保持最佳挥砍距离，防止重合)")]
    public float landingOffsetDistance = 0.5f;
    /// <summary>
    /// Maps dive progress t in [0,1] to both the ground position and the height. The default linear
    /// curve gives constant speed.
    /// </summary>
    public AnimationCurve diveCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public AnimationClip diveClip;

    [Header("阶段 4：落地挥砍")]
    public AnimationClip slashClip;
    public GameObject meleeBulletPrefab;
    public int slashBulletCount = 3;
    public float slashSpreadAngle = 120f;
    [Tooltip("挥砍动作硬直时间，播完后 Boss 立即恢复行动")]
    public float slashAnimDuration = 0.35f;
    [Tooltip("施加给 Boss 的虚弱状态持续时间(由底层系统倒计时，Boss 不会因此定身)")]
    public float weakWindow = 3f;

    [Header("音频表现")]
    public AudioClip strafeSfx;
    public AudioClip chargeSfx;
    public AudioClip diveSfx;
    public AudioClip impactSfx;

    // ==================== 多玩家并发安全：Caller 上下文 ====================

    /// <summary>
    /// 每个 Caller 的独立执行上下文，彻底隔离并发状态
    /// </summary>
    private class CallerContext
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine coroutine;
        public GameObject activeEffect;
        public System.Action stopCallback;
        /// <summary>
        /// Body type recorded before the dive switches to Kinematic, so it can be put back on
        /// landing or on abort.
        /// </summary>
        public RigidbodyType2D originalRbType;
        /// <summary>
        /// Landing point EndSkill falls back to if the caller ends somewhere not walkable.
        /// Vector3.zero means nothing is recorded.
        /// </summary>
        public Vector3 safeLandingPos;
        /// <summary>
        /// True only between switching to Kinematic and restoring the body type, so the restore
        /// runs once whichever path ends the combo.
        /// </summary>
        public bool isKinematicActive;
        /// <summary>
        /// Parallel to cachedOriginalLayers: entry i of each list belongs to the same collider,
        /// which RestoreAirColliders relies on.
        /// </summary>
        public readonly List<Collider2D> cachedColliders = new List<Collider2D>(8);
        public readonly List<LayerMask> cachedOriginalLayers = new List<LayerMask>(8);

        public CallerContext(Skill_ComboDiveAttack skill, GameObject callerObj, Basic_CharactorController chr, AIUnit_Basic ai)
        {
            caller = callerObj;
            basChr = chr;
            aiBasic = ai;
            // One delegate is built per context and stored, so the same instance can be added to
            // stopRightNow and later removed. It reads the context's caller field when invoked, so
            // the reference refreshed in DoSkill is the one cancelled.
            stopCallback = () => skill.CancelSkill(caller);
        }
    }

    /// <summary>
    /// The skill asset is shared by every caster, so per-caster state lives here, keyed by instance
    /// ID. Entries are only removed by Cleanup.
    /// </summary>
    private readonly Dictionary<int, CallerContext> _contextMap = new Dictionary<int, CallerContext>();
    /// <summary>
    /// One shared yield object is reused for every wait instead of being allocated per frame.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();
    /// <summary>
    /// One slot is enough because the caller only checks whether any wall overlaps.
    /// </summary>
    private static readonly Collider2D[] _colliderBuffer = new Collider2D[1];
    /// <summary>
    /// -1 means the layer has not been looked up yet. If NameToLayer finds no such layer it stays
    /// -1 and the lookup repeats on the next dive.
    /// </summary>
    private static int _airLayer = -1;

    // ==================== 核心技能逻辑 ====================

    /// <summary>
    /// 并发安全的技能释放：通过 instanceID 查找或创建 Caller 上下文
    /// </summary>
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // Inactive or missing callers are ignored, so no context is ever created for them.
        if (caller == null || !caller.activeInHierarchy) return;

        int callerID = caller.GetInstanceID();
        // A caller whose coroutine handle is still set is mid-combo, so a second call for it
        // returns here; EndSkill clears the handle, which allows the next cast.
        if (_contextMap.TryGetValue(callerID, out var ctx) && ctx.coroutine != null) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        // The combo reads aiBasic.target in nearly every phase, so it refuses to start without a
        // target.
        if (basChr == null || aiBasic == null || aiBasic.target == null) return;
        if (basChr.isAction || basChr.unoperable > 0f) return;

        if (ctx == null)
        {
            ctx = new CallerContext(this, caller, basChr, aiBasic);
            _contextMap[callerID] = ctx;
        }
        else
        {
            // 每次启动时刷新组件引用，防止怪物复活（对象池复用）后引用失效或变空
            ctx.caller = caller;
            ctx.basChr = basChr;
            ctx.aiBasic = aiBasic;
        }

        // The coroutine runs on the caller's own controller, and CancelSkill later stops it
        // through that same component.
        ctx.coroutine = basChr.StartCoroutine(ComboWorkflow(ctx));
    }

    /// <summary>
    /// 完整工作流：全部局部变量来自 Caller 上下文，支持多玩家并发
    /// </summary>
    private IEnumerator ComboWorkflow(CallerContext ctx)
    {
        GameObject caller = ctx.caller;
        Basic_CharactorController basChr = ctx.basChr;
        AIUnit_Basic aiBasic = ctx.aiBasic;
        Rigidbody2D rb = basChr.rig2D;

        try
        {
            // These flags mark the caster busy for the whole combo; EndSkill reverses each of
            // them.
            aiBasic.isAttack = true;
            basChr.SetAction(true);
            basChr.canMove = false;
            basChr.stopRightNow += ctx.stopCallback;

            if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = true;
            Basic_Weapon weapon = (basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[basChr.weapon_Active] : null;

            // ====== 阶段 1：钟摆扫射 ======
            if (comboActionClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, comboActionClip, basChr._animator, 0f);
            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

            float timer = 0f;
            float fireTimer = 0f;
            while (timer < strafeDuration)
            {
                yield return _waitForUnpause;
                // yield break still runs the finally block, so dying or losing the target
                // mid-strafe goes through EndSkill.
                if (!basChr.isAlive || aiBasic.target == null) yield break;

                basChr.ForceChangeXScale(aiBasic.target.transform.position);

                Vector2 vToTarget = (aiBasic.target.transform.position - caller.transform.position).normalized;
                // Normalizing a zero offset gives zero when caster and target coincide, so the aim
                // falls back to facing right.
                if (vToTarget == Vector2.zero) vToTarget = Vector2.right;

                float baseAngle = Mathf.Atan2(vToTarget.y, vToTarget.x) * Mathf.Rad2Deg;
                // Example with the defaults: at timer ≈ 0.314 s, Sin(0.314×5) ≈ 1, so the shot
                // aims 25° above the target line. Half a period later it aims 25° below.
                float pendulum = Mathf.Sin(timer * strafeFrequency) * (strafeAngleRange / 2f);
                float currentFireAngle = baseAngle + pendulum;

                fireTimer += Time.deltaTime;
                // The timer resets to zero rather than carrying the remainder. At 60 fps with a
                // 0.1 s interval this fires about every 7th frame, roughly every 0.117 s.
                if (fireTimer >= strafeFireInterval)
                {
                    if (weapon != null && strafeBulletPrefab != null)
                    {
                        FireCustomBullet(weapon, strafeBulletPrefab, currentFireAngle);
                        if (strafeSfx) AudioManager.Instance.PlaySFXAtPosition(strafeSfx, caller.transform.position);
                        fireTimer = 0f;
                    }
                }
                timer += Time.deltaTime;
            }

            if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = false;
            // Applied before the ascent, so the caster cannot be hit while airborne. It is applied
            // again just before the dive.
            ProtectFromExecution(basChr);
            if (rb != null) rb.velocity = Vector2.zero;

            // ====== 阶段 2：平滑升空 ======
            while (basChr.height < flightHeight)
            {
                yield return _waitForUnpause;
                if (!basChr.isAlive) yield break;

                // MoveTowards never overshoots, so the loop ends exactly at flightHeight. With the
                // defaults, 0 to 20 at 25/s takes 0.8 s.
                basChr.height = Mathf.MoveTowards(basChr.height, flightHeight, ascentSpeed * Time.deltaTime);
                // Zeroing heightVelocity each frame keeps anything else that moves height from
                // pulling the caster back down while the skill owns it.
                basChr.heightVelocity = 0f;
                if (aiBasic.target != null) basChr.ForceChangeXScale(aiBasic.target.transform.position);
            }

            // ====== 阶段 3：悬停蓄力与提前锁定 ======
            if (chargeSfx) AudioManager.Instance.PlaySFXAtPosition(chargeSfx, caller.transform.position);

            if (chargeEffect != null)
            {
                // The effect is parented to the caster so it follows the hover. It is remembered
                // in the context so EndSkill can remove it early if the combo aborts.
                GameObject effectObj = Instantiate(chargeEffect, caller.transform.position, Quaternion.identity);
                effectObj.transform.SetParent(caller.transform);
                ctx.activeEffect = effectObj;
                Destroy(effectObj, chargeDuration);
            }

            // Splits the charge into a tracking part and a locked part. With the defaults, 1.7 s
            // becomes 1.4 s tracking and 0.3 s locked. If preLockDuration is 2, it clamps to 1.7
            // and tracking drops to 0.
            float lockLeadTime = Mathf.Clamp(preLockDuration, 0f, chargeDuration);
            float trackingTime = Mathf.Max(0f, chargeDuration - lockLeadTime);

            float chargeTimer = 0f;
            while (chargeTimer < trackingTime)
            {
                yield return _waitForUnpause;
                if (!basChr.isAlive) yield break;
                basChr.height = flightHeight;
                basChr.heightVelocity = 0f;
                if (aiBasic.target != null) basChr.ForceChangeXScale(aiBasic.target.transform.position);
                chargeTimer += Time.deltaTime;
            }

            // The target position is captured once here and never updated. Without a target the
            // lock falls on the caster's own spot, which makes the dive distance zero.
            Vector3 lockedTargetPos = (aiBasic.target != null) ? aiBasic.target.transform.position : caller.transform.position;
            basChr.ForceChangeXScale(lockedTargetPos);

            float lockTimer = 0f;
            while (lockTimer < lockLeadTime)
            {
                yield return _waitForUnpause;
                if (!basChr.isAlive) yield break;
                basChr.height = flightHeight;
                basChr.heightVelocity = 0f;
                lockTimer += Time.deltaTime;
            }

            // By now the Destroy scheduled for chargeDuration has fired or is about to, so the
            // reference is dropped instead of destroyed twice.
            ctx.activeEffect = null;
            if (!basChr.isAlive) yield break;

            // ====== 阶段 4：计算 Hitbox 衔接安全着地坐标 ======
            ProtectFromExecution(basChr);

            Vector3 startAirPos = caller.transform.position;
            Vector3 finalLandingPos = GetValidDivePos(startAirPos, lockedTargetPos, landingOffsetDistance);
            // Stored before any movement so an abort during the dive can still fall back to this
            // point.
            ctx.safeLandingPos = finalLandingPos;

            if (rb != null)
            {
                ctx.originalRbType = rb.bodyType;
                rb.velocity = Vector2.zero;
                rb.angularVelocity = 0f;
                // Kinematic mode keeps physics forces from fighting the per-frame position writes
                // during the dive.
                rb.bodyType = RigidbodyType2D.Kinematic;
                ctx.isKinematicActive = true;
            }

            float startHeight = basChr.height;
            float dist = Vector2.Distance(startAirPos, finalLandingPos);
            // Duration comes from distance and speed: 20 units at 50/s gives 0.4 s. Near-zero
            // distances use 0.1 s so the division never hits zero.
            float diveDuration = dist > 0.1f ? dist / diveSpeed : 0.1f;

            if (diveClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, diveClip, basChr._animator, 0f);
            if (diveSfx) AudioManager.Instance.PlaySFXAtPosition(diveSfx, caller.transform.position);

            basChr.ForceChangeXScale(finalLandingPos);

            // 空中忽略空气墙
            IgnoreAirColliders(ctx);

            timer = 0f;
            while (timer < diveDuration)
            {
                yield return _waitForUnpause;
                if (!basChr.isAlive) yield break;

                timer += Time.deltaTime;
                // Clamping keeps the final frame from overshooting the curve when deltaTime passes
                // the end.
                float t = Mathf.Clamp01(timer / diveDuration);
                float curveT = diveCurve.Evaluate(t);

                Vector2 posNow = Vector2.Lerp(startAirPos, finalLandingPos, curveT);
                caller.transform.position = posNow;
                if (rb != null) rb.position = posNow;

                // Height descends along the same curve as ground progress, so the caster touches
                // down as it reaches the landing point.
                basChr.height = Mathf.Lerp(startHeight, 0f, curveT);
                basChr.heightVelocity = 0f;
            }

            // ====== 落地定点 ======
            caller.transform.position = finalLandingPos;
            if (rb != null)
            {
                rb.position = finalLandingPos;
                rb.velocity = Vector2.zero;
                if (ctx.isKinematicActive)
                {
                    rb.bodyType = ctx.originalRbType;
                    ctx.isKinematicActive = false;
                }
            }

            basChr.height = 0f;
            if (basChr.charBody) basChr.charBody.transform.localPosition = Vector3.zero;

            // 恢复碰撞体
            RestoreAirColliders(ctx);

            // ====== 落地音效 + 近战连击弹道 ======
            if (impactSfx) AudioManager.Instance.PlaySFXAtPosition(impactSfx, caller.transform.position);

            if (slashClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, slashClip, basChr._animator, 0f);

            if (weapon != null && meleeBulletPrefab != null)
            {
                Vector2 toTarget = (lockedTargetPos - finalLandingPos).normalized;
                if (toTarget == Vector2.zero)
                    toTarget = (caller.transform.localScale.x < 0) ? Vector2.right : Vector2.left;

                float centralAngle = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;

                for (int i = 0; i < slashBulletCount; i++)
                {
                    float step = (slashBulletCount > 1) ? slashSpreadAngle / (slashBulletCount - 1) : 0f;
                    // With 3 bullets over 120°, the step is 60°, giving angles of centre−60°,
                    // centre and centre+60°.
                    float currentAngle = centralAngle - (slashSpreadAngle / 2f) + (step * i);
                    FireCustomBullet(weapon, meleeBulletPrefab, currentAngle);
                }
            }

            // ====== 阶段 5：挥砍硬直 → 虚弱 → 结算 ======
            if (slashAnimDuration > 0)
                yield return PausableCoroutine.WaitForSeconds(slashAnimDuration);

            // 结算虚弱：给 Boss 上虚弱状态，持续 weakWindow 秒后由底层自动解除
            basChr.canBeHit = true;
            basChr.IntoWeak(weakWindow);

            // 恢复行动能力
            basChr.SetUpZero();
        }
        finally
        {
            EndSkill(ctx);
        }
    }

    // ==================== 物理图层处理 ====================

    private void IgnoreAirColliders(CallerContext ctx)
    {
        // The layer index is looked up once and cached in a static field. Without that layer, no
        // collider is changed and the dive ignores nothing.
        if (_airLayer == -1) { _airLayer = LayerMask.NameToLayer("AirCollider"); if (_airLayer == -1) return; }

        ctx.cachedColliders.Clear();
        ctx.cachedOriginalLayers.Clear();
        ctx.caller.GetComponentsInChildren<Collider2D>(true, ctx.cachedColliders);

        int count = ctx.cachedColliders.Count;
        int excludeMask = (1 << _airLayer);
        for (int i = 0; i < count; i++)
        {
            Collider2D col = ctx.cachedColliders[i];
            if (col != null)
            {
                // Each original mask is saved before OR-ing in the air layer, so restoring brings
                // back exactly what was there, including other excluded layers.
                ctx.cachedOriginalLayers.Add(col.excludeLayers);
                col.excludeLayers |= excludeMask;
            }
            else ctx.cachedOriginalLayers.Add(0);
        }
    }

    private void RestoreAirColliders(CallerContext ctx)
    {
        int count = ctx.cachedColliders.Count;
        for (int i = 0; i < count; i++)
        {
            Collider2D col = ctx.cachedColliders[i];
            if (col != null) col.excludeLayers = ctx.cachedOriginalLayers[i];
        }
        ctx.cachedColliders.Clear();
        ctx.cachedOriginalLayers.Clear();

        // Re-enables the main collider even when no masks were cached.
        if (ctx.basChr != null && ctx.basChr.collider2d != null) ctx.basChr.collider2d.enabled = true;
    }

    /// <summary>
    /// Sets the caster's hit, slash and weak flags to their protected values. It runs before the
    /// ascent and again before the dive.
    /// </summary>
    private void ProtectFromExecution(Basic_CharactorController basChr)
    {
        if (basChr == null) return;
        basChr.canBeHit = false;
        basChr.inSlashed = false;
        basChr.isSlashLocked = false;
        basChr.isWeak = false;
        basChr.outWeakTime = -1f;
        basChr.teetered = false;
        basChr.teeteredTimeNow = 0f;
        basChr.teeterMultiplier = 0f;
        basChr.teeteredProtectTime = 2f;
    }

    /// <summary>
    /// Shared teardown, reached from the coroutine's finally and from CancelSkill. Each step checks
    /// its own state (non-null effect, isKinematicActive, non-zero safeLandingPos), so the outcome
    /// does not depend on how far the combo got.
    /// </summary>
    private void EndSkill(CallerContext ctx)
    {
        RestoreAirColliders(ctx);

        if (ctx.activeEffect != null) { Destroy(ctx.activeEffect); ctx.activeEffect = null; }

        Basic_CharactorController basChr = ctx.basChr;
        if (basChr != null)
        {
            basChr.stopRightNow -= ctx.stopCallback;
            Rigidbody2D rb = basChr.rig2D;
            if (rb != null && ctx.isKinematicActive)
            {
                rb.bodyType = ctx.originalRbType;
                ctx.isKinematicActive = false;
            }

            // Zero is used as "no landing point recorded". The position is only corrected when the
            // caster ends up outside a walkable 3×3 area.
            if (ctx.safeLandingPos != Vector3.zero)
            {
                MapCreator currentMap = GlobalSettings.GamePlaySettings.mapScr;
                if (currentMap != null && !currentMap.Is3x3AreaWalkable(ctx.caller.transform.position))
                {
                    ctx.caller.transform.position = ctx.safeLandingPos;
                    if (rb != null) rb.position = ctx.safeLandingPos;
                }
                // Cleared so a later EndSkill for this context cannot teleport the caster to an
                // old landing point.
                ctx.safeLandingPos = Vector3.zero;
            }

            if (basChr.collider2d != null) basChr.collider2d.enabled = true;
            basChr.canBeHit = true;
            basChr.isSlashLocked = false;
            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.SetUpZero();
            basChr.height = 0f;
            if (basChr.charBody) basChr.charBody.transform.localPosition = Vector3.zero;
            if (rb != null) rb.velocity = Vector2.zero;

            if (basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = true;
            if (basChr.isAlive && basChr.aniManager != null && basChr.aniManager.idleClip != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, basChr.aniManager.idleClip, basChr._animator, 0f);
            }
        }

        if (ctx.aiBasic != null) ctx.aiBasic.isAttack = false;
        // Clearing the handle lets DoSkill start again for this caller and lets IsActive report it
        // idle.
        ctx.coroutine = null;
    }

    private Vector3 GetValidDivePos(Vector3 start, Vector3 target, float offsetDis)
    {
        Vector2 toTarget = (Vector2)target - (Vector2)start;
        float distToTarget = toTarget.magnitude;
        Vector2 dir = (distToTarget > 0.001f) ? toTarget / distToTarget : Vector2.right;

        // Example: start (0,0), target (30,0), offset 0.5. Base distance 29.5 is capped by
        // maxDiveDistance 25, giving (25,0).
        float baseDiveDist = Mathf.Max(0f, distToTarget - offsetDis);
        float finalDiveDist = Mathf.Min(baseDiveDist, maxDiveDistance);
        Vector3 initialTargetPos = start + (Vector3)dir * finalDiveDist;

        MapCreator currentMap = GlobalSettings.GamePlaySettings.mapScr;
        if (currentMap == null) return initialTargetPos;

        // Only a landing point inside a wall triggers the search; otherwise the capped point is
        // used directly.
        if (Physics2D.OverlapPoint(initialTargetPos, GlobalSettings.GamePlaySettings.wallMask))
        {
            float stepSize = currentMap.cellWidth > 0 ? (currentMap.cellWidth * 0.8f) : 1.0f;
            Vector3 tempPos = initialTargetPos;
            // With cellWidth 1, the step is 0.8 and the search allows Ceil(25/0.8)+2 = 34 steps
            // back toward the start.
            int maxSearchSteps = Mathf.CeilToInt(maxDiveDistance / stepSize) + 2;

            for (int i = 0; i < maxSearchSteps; i++)
            {
                if (currentMap.Is3x3AreaWalkable(tempPos))
                {
                    // A walkable cell is accepted only if no wall collider lies within 0.4 cells
                    // of the point.
                    int count = Physics2D.OverlapCircleNonAlloc(tempPos, currentMap.cellWidth * 0.4f, _colliderBuffer, GlobalSettings.GamePlaySettings.wallMask);
                    if (count == 0) return tempPos;
                }
                tempPos -= (Vector3)dir * stepSize;
                // Stops once stepping has passed the start point along the dive direction. If
                // nothing qualified, the original point is returned.
                if (Vector2.Dot(tempPos - start, dir) <= 0f) break;
            }
        }
        return initialTargetPos;
    }

    // ==================== 弹道发射 ====================

    private void FireCustomBullet(Basic_Weapon weapon, GameObject prefab, float angle)
    {
        if (weapon == null || prefab == null) return;

        // Bullets spawn at the weapon's fire point when it has one, else at the weapon itself.
        Vector3 spawnPos = (weapon.firePos != null) ? weapon.firePos.transform.position : weapon.transform.position;
        // Bullets come from the object pool with rotation set to the given angle, so the angle is
        // their travel direction in degrees.
        GameObject newBullet = ObjectPoolManager.Instance.GetObject(prefab, spawnPos, Quaternion.Euler(0, 0, angle));

        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.bullets != null)
            newBullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

        // Owner, team, damage and weapon are copied from the firing weapon, so these bullets are
        // tied to the caster like normal weapon shots.
        if (newBullet.TryGetComponent<BulletsCreate>(out BulletsCreate bScr))
        {
            bScr.ownerBasicChr = weapon.controllerScript;
            bScr.team = weapon.controllerScript.team;
            bScr.Damage = weapon.Dofire.Damage;
            bScr.weaponScr = weapon;
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerID = caller.GetInstanceID();
        if (_contextMap.TryGetValue(callerID, out var ctx) && ctx.coroutine != null)
        {
            // Stops the coroutine on the controller that started it, then runs EndSkill directly,
            // so cancelling restores the caster the same way finishing does.
            MonoBehaviour runner = (ctx.basChr != null) ? (MonoBehaviour)ctx.basChr : caller.GetComponent<MonoBehaviour>();
            if (runner != null) runner.StopCoroutine(ctx.coroutine);
            EndSkill(ctx);
        }
    }

    /// <summary>
    /// 全局清理：销毁残留特效，清除上下文缓存。
    /// </summary>
    public override void Cleanup()
    {
        // Destroys leftover charge effects and empties every cached collider list, then drops all
        // contexts.
        foreach (var kvp in _contextMap)
        {
            var ctx = kvp.Value;
            if (ctx.activeEffect != null)
                Destroy(ctx.activeEffect);
            ctx.cachedColliders.Clear();
            ctx.cachedOriginalLayers.Clear();
        }
        _contextMap.Clear();
    }

    /// <summary>
    /// 技能重置：清理技能实例内部状态。
    /// </summary>
    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// 检查是否有技能正在执行（任意 Caller 活跃则返回 true）
    /// </summary>
    public override bool IsActive()
    {
        // Returns true as soon as any caller still holds a coroutine handle.
        foreach (var kvp in _contextMap)
        {
            if (kvp.Value.coroutine != null)
                return true;
        }
        return false;
    }
}
