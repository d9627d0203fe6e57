/*
 * Runs a boss-style attack in which an AI character charges, fires a bullet and dashes toward its
 * target a set number of times. DoSkill checks the caller and then starts ThrustLifecycle as a
 * coroutine on the character controller. It records both the Coroutine handle and the iterator
 * under the caller's instance ID, so one asset can drive several callers but only one run per
 * caller at a time. Each cycle aims while holding still, then dashes in a straight line whose
 * length is capped by a shape cast in CalculateSafeDashDistance and by a per-frame grid check in
 * IsPointInsideWallOrOuter. It then nudges the body out of any wall and aims through a recovery
 * wait. CancelSkill is also hooked to the controller's stopRightNow event; it stops the coroutine
 * and disposes the iterator so the finally block restores the character.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewMultiThrustSkill", menuName = "自定义技能/BOSS多重突进(含位移)")]
public class Skill_MultiThrust_WithDash : SkillBase
{
    [Header("流程配置")]
    [Tooltip("突进的总段数")]
    public int sprintCount = 3;
    [Tooltip("每段前的蓄力时间")]
    public float prepDuration = 0.6f;
    [Tooltip("突进位移的持续时间")]
    public float dashMoveDuration = 0.2f;
    [Tooltip("每段后的后摇时间")]
    public float postDuration = 0.4f;

    [Header("动画配置")]
    [Tooltip("角色施法动作（全程播放）")]
    public AnimationClip charCastClip;
    [Tooltip("武器蓄力/准备动作")]
    public AnimationClip weaponPrepClip;
    [Tooltip("武器攻击/发射动作")]
    public AnimationClip weaponFireClip;

    [Header("移动参数")]
    [Tooltip("突进时的移动速度")]
    public float dashSpeed = 15f;
    public AudioClip[] dashAudio;
    [Tooltip("瞄准旋转速度")]
    public float aimSpeed = 120f;

    [Header("防卡墙安全配置（参考Bullet_Basic）")]
    [Tooltip("停在障碍物前的缓冲安全间距")]
    public float wallStopMargin = 0.35f;
    [Tooltip("如果已经轻微嵌墙，尝试回弹推出的修正速度")]
    public float pushOutForce = 5f;

    [Header("战斗参数")]
    [Tooltip("发射的子弹预制体")]
    public GameObject bulletPrefab;

    /// <summary>
    /// An entry exists only while that caller's run is live, and it makes a second DoSkill for the
    /// same caller return early; the finally block removes it.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new();
    /// <summary>
    /// The iterator is kept so CancelSkill can dispose it after StopCoroutine, which is what runs
    /// the iterator's finally block; the Coroutine handle alone cannot do that.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new();

    /// <summary>
    /// One shared instance is yielded by every wait loop of every caller, so no new yield object is
    /// created per frame.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new();
    /// <summary>
    /// Static, so all instances and callers share it; a cast records at most 16 hits and drops the
    /// rest, and the buffer is cleared after each use.
    /// </summary>
    private static readonly RaycastHit2D[] _hitBuffer = new RaycastHit2D[16];
    private static readonly Collider2D[] _overlapBuffer = new Collider2D[8];

    /// <summary>
    /// Any failed check returns silently. The checks are: a null caller, a run already active, a
    /// missing controller, AI or Rigidbody2D component, no target, no active weapon, or a character
    /// already in an action or unoperable.
    /// </summary>
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        if (_activeCoroutines.ContainsKey(id)) return;

        if (!caller.TryGetComponent<Basic_CharactorController>(out var basChr)) return;
        if (!caller.TryGetComponent<AIUnit_Basic>(out var aiBasic)) return;
        if (!caller.TryGetComponent<Rigidbody2D>(out var rb)) return;

        // An empty or null weapon array gives null here, which then blocks the skill in the next
        // check.
        Basic_Weapon weapon = (basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0)
            ? basChr.weapon_Scr[basChr.weapon_Active]
            : null;

        if (aiBasic.target == null || weapon == null) return;
        if (basChr.isAction || basChr.unoperable > 0) return;

        // The iterator is stored before StartCoroutine because StartCoroutine runs the body
        // synchronously up to its first yield, and that part already subscribes the stop callback.
        var routine = ThrustLifecycle(caller, basChr, aiBasic, rb, weapon);
        _activeRoutines[id] = routine;
        var coroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[id] = coroutine;
    }

    private IEnumerator ThrustLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb, Basic_Weapon weapon)
    {
        int id = caller.GetInstanceID();
        // The same delegate instance is kept so finally can unsubscribe it; a second lambda
        // written there would not match and would stay subscribed.
        System.Action stopCallback = () => CancelSkill(caller);

        // The finally block restores state on normal completion, on break, and when the coroutine
        // is stopped through CancelSkill, since CancelSkill disposes the stopped iterator.
        try
        {
            // ====== 开始施法 ======
            basChr.stopRightNow += stopCallback;
            // Every flag set here is undone in finally, whichever way the run ends.
            basChr.SetAction(true);
            basChr.canMove = false;
            aiBasic.isAttack = true;
            weapon.isAim = true;

            // 播放角色施法动画
            if (charCastClip != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, charCastClip, basChr._animator, 0f, 0);
            }

            // Each pass is prep, dash, then post. With the defaults one pass takes about 0.6 + up
            // to 0.2 + 0.4 = 1.2 s, so three passes take about 3.6 s.
            for (int i = 0; i < sprintCount; i++)
            {
                if (aiBasic.target == null || !basChr.isAlive) break;

                #region 阶段 1: 蓄力 (Prep)
                // 播放武器准备动画
                if (weaponPrepClip != null && weapon.weaponAnimator != null)
                {
                    weapon.weaponAnimator.Play(weaponPrepClip.name, 0, 0);
                }

                // The phase ends on the first frame where the summed deltaTime reaches
                // prepDuration, so the real wait rounds up to whole frames; a value of 0 or less
                // skips it.
                float timer = 0f;
                while (timer < prepDuration)
                {
                    UpdateWeaponAim(basChr, aiBasic, weapon);
                    // Velocity is forced to zero every frame so that outside pushes cannot move
                    // the character while it charges.
                    rb.velocity = Vector2.zero;

                    timer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
                #endregion

                // The target can vanish during prep, and the direction below dereferences it.
                if (aiBasic.target == null) break;

                #region 阶段 2: 执行突进并播放开场音效 (Move)
                // The direction is fixed once per dash, so the path does not bend if the target
                // moves mid-dash; only aiming keeps following it.
                Vector2 dashDir = (aiBasic.target.transform.position - caller.transform.position).normalized;
                // If the two positions coincide, normalized returns zero, so the caller's right
                // axis is used instead.
                if (dashDir.sqrMagnitude < 0.0001f) dashDir = caller.transform.right;

                UpdateWeaponAim(basChr, aiBasic, weapon);

                // 在正式突进的瞬间播放音效
                if (dashAudio != null && dashAudio.Length > 0)
                {
                    AudioManager.Instance.PlaySFXAtPosition(
                        dashAudio[UnityEngine.Random.Range(0, dashAudio.Length)],
                        caller.transform.position
                    );
                }

                // 播放武器发射动画
                if (weaponFireClip != null && weapon.weaponAnimator != null)
                {
                        weapon.weaponAnimator.Play(weaponFireClip.name, 0, 0);
                }

                // 发射子弹
                if (bulletPrefab != null)
                {
                    weapon.Dofire.CreateTheBullet(weapon.gameObject, 0f, bulletPrefab, false, true, true, false);
                }

                if (actionAudio)
                {
                    AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
                }

                // ✅ 防卡墙：预先计算在当前可突进距离（速度*时长）、且不穿墙情况下，最大安全突进允许距离
                float maxPossibleDash = dashSpeed * dashMoveDuration;
                float allowedDashDist = CalculateSafeDashDistance(caller.transform.position, dashDir, maxPossibleDash, basChr.collider2d);

                float dashTimer = 0f;
                float traveledDist = 0f;
                while (dashTimer < dashMoveDuration)
                {
                    // The dash can end early once the safe distance is used up, even though time
                    // remains.
                    if (traveledDist >= allowedDashDist)
                    {
                        rb.velocity = Vector2.zero; // 主动拦截，不再往前顶
                        break;
                    }

                    float moveDist = dashSpeed * Time.deltaTime;
                    // The last step is clamped so the total never passes the cap. At 60 fps a step
                    // is 0.25; with a 1.65 cap, six steps reach 1.5 and the seventh shrinks to
                    // 0.15.
                    if (traveledDist + moveDist > allowedDashDist)
                    {
                        moveDist = allowedDashDist - traveledDist;
                    }

                    // This is a second guard that reads the map grid rather than physics
                    // colliders, checked one step ahead before the body moves.
                    Vector2 nextPos = (Vector2)caller.transform.position + dashDir * moveDist;
                    if (IsPointInsideWallOrOuter(nextPos))
                    {
                        rb.velocity = Vector2.zero;
                        break;
                    }

                    // 计算标准速度值以兼容物理系统
                    rb.velocity = dashDir * (moveDist / Mathf.Max(Time.deltaTime, 0.0001f));
                    traveledDist += moveDist;

                    UpdateWeaponAim(basChr, aiBasic, weapon);
                    dashTimer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
                // Reached whether the loop ended by time, by distance or by a blocked point, so no
                // momentum carries into the post phase.
                rb.velocity = Vector2.zero;

                // ✅ 防卡墙：突进收尾时若有轻微交叠，强制将角色物理中心推回安全区间
                PushOutOfWallIfStuck(caller.transform, basChr.collider2d);
                #endregion

                #region 阶段 3: 后摇 (Post)
                // The post phase, unlike prep, does not zero velocity; only aiming runs each
                // frame.
                timer = 0f;
                while (timer < postDuration)
                {
                    UpdateWeaponAim(basChr, aiBasic, weapon);
                    timer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
                #endregion
            }
        }
        finally
        {
            // ====== 恢复状态 ======
            if (caller != null)
            {
                // The rigidbody, weapon and controller are restored only if the caller still
                // exists, but the AI flag and dictionary entries below are cleared either way.
                if (rb != null) rb.velocity = Vector2.zero;

                if (weapon != null)
                {
                    weapon.isAim = false;
                    // Scale and rotation are reset before Turning, so the weapon re-aims from a
                    // neutral transform at a point 5 units along the caller's right axis.
                    weapon.transform.localScale = Vector3.one;
                    weapon.transform.localRotation = Quaternion.identity;

                    Vector3 aimPoint = caller.transform.position + (caller.transform.right * 5f);
                    weapon.Turning(aimPoint, true, true, true);
                }

                if (basChr != null)
                {
                    basChr.stopRightNow -= stopCallback;
                    basChr.SetAction(false);
                    basChr.canMove = true;
                    basChr.SetUpZero();
                    // Every run, including a cancelled one, leaves the character in IntoWeak for 2
                    // seconds.
                    basChr.IntoWeak(2f);

                    // ✅ 动作恢复后，切回待机动画
                    if (basChr.isAlive && basChr.aniManager != null)
                    {
                        CharatorController2D.Controller2D.QuickChangeAnimation(basChr, basChr.aniManager.idleClip, basChr._animator, 0f, 0);
                    }
                }
            }

            if (aiBasic != null) aiBasic.isAttack = false;
            // Removing both entries is what lets a later DoSkill start this caller again.
            _activeCoroutines.Remove(id);
            _activeRoutines.Remove(id);
        }
    }

    /// <summary>
    /// 射线追踪计算安全突进距离，防止角色本体深入墙壁
    /// </summary>
    private float CalculateSafeDashDistance(Vector2 startPos, Vector2 direction, float maxDistance, CapsuleCollider2D col)
    {
        // Returns the nearest valid hit distance minus wallStopMargin, clamped at zero, or
        // maxDistance when nothing counts as a hit.
        float allowedDist = maxDistance;
        LayerMask wallMask = GlobalSettings.GamePlaySettings.wallMaskValue | GlobalSettings.GamePlaySettings.canBeatMask.value | GlobalSettings.GamePlaySettings.canBeatMask2.value;

        int hitCount = 0;
        if (col != null)
        {
            // 使用缩小10%的胶囊体避免踢到角落墙
            hitCount = Physics2D.CapsuleCastNonAlloc(
                startPos + col.offset, col.size * 0.9f, col.direction, 0f, direction, _hitBuffer, maxDistance, wallMask);
        }
        else
        {
            // Without a collider, a fixed circle of radius 0.5 is cast from the transform
            // position, with no offset.
            hitCount = Physics2D.CircleCastNonAlloc(startPos, 0.5f, direction, _hitBuffer, maxDistance, wallMask);
        }

        for (int i = 0; i < hitCount; i++)
        {
            var hit = _hitBuffer[i];
            if (hit.collider == null) continue;

            // Colliders whose LiveObject has isGrass set never shorten the dash.
            if (hit.collider.TryGetComponent<LiveObject>(out var lo) && lo.isGrass) continue;

            // 防止起步重叠面导致的误判
            Vector2 hitVec = hit.point - startPos;
            // A near-zero-distance hit whose point lies behind the start is a surface already
            // touched at the start, which the dash moves away from.
            if (hit.distance < 0.01f && Vector2.Dot(hitVec, direction) < 0f) continue;

            // Example: a hit at 0.2 with a 0.35 margin yields 0, so the dash does not move at all.
            float safeDist = Mathf.Max(0, hit.distance - wallStopMargin);
            if (safeDist < allowedDist)
            {
                allowedDist = safeDist;
            }
        }

        // Clearing drops the collider references that the static buffer would otherwise keep
        // between calls.
        System.Array.Clear(_hitBuffer, 0, _hitBuffer.Length);
        return allowedDist;
    }

    /// <summary>
    /// 快速判断某世界坐标点是否位于墙体或地图外框内
    /// </summary>
    private bool IsPointInsideWallOrOuter(Vector2 worldPos)
    {
        // A point maps to a cell by dividing by cellWidth and rounding, so cell centres sit at
        // multiples of cellWidth; with width 1, x = 3.6 gives gridX 4. Without a map or a positive
        // width, every point passes.
        var map = GlobalSettings.GamePlaySettings.mapScr;
        if (map == null || map.cellWidth <= 0) return false;

        int gridX = Mathf.RoundToInt(worldPos.x / map.cellWidth);
        int gridY = Mathf.RoundToInt(worldPos.y / map.cellWidth);

        // Out-of-range cells count as blocked, which also keeps the array reads below in bounds; x
        // is bounded by mapLength and y by mapWidth.
        if (gridX < 0 || gridX >= map.mapLength || gridY < 0 || gridY >= map.mapWidth)
        {
            return true; // 脱离地图边界
        }

        // 墙体层判定
        if (map.mapArray2DFunc != null && map.mapArray2DFunc[gridX, gridY] == 5)
        {
            // A cell whose mapArray2DFunc value is 5 blocks when its mapArray2D value is nonzero;
            // any cell with mapArray2D value 1 blocks as well.
            if (map.mapArray2D != null && map.mapArray2D[gridX, gridY] != 0) return true;
        }

        if (map.mapArray2D != null && map.mapArray2D[gridX, gridY] == 1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 突进收尾时若有轻微穿模，尝试向墙壁外侧推开，代替传统的 Collider2D.enabled = false
    /// </summary>
    private void PushOutOfWallIfStuck(Transform targetTrans, CapsuleCollider2D col)
    {
        if (targetTrans == null) return;

        // The overlap circle is centred on the collider and uses half the larger capsule
        // dimension, so it covers the whole capsule; only wallMaskValue layers are tested.
        Vector2 checkPos = (Vector2)targetTrans.position + (col != null ? col.offset : Vector2.zero);
        float radius = col != null ? Mathf.Max(col.size.x, col.size.y) * 0.5f : 0.5f;

        int hitCount = Physics2D.OverlapCircleNonAlloc(checkPos, radius, _overlapBuffer, GlobalSettings.GamePlaySettings.wallMaskValue);
        for (int i = 0; i < hitCount; i++)
        {
            var c = _overlapBuffer[i];
            if (c == null) continue;

            // 获取墙体表面极近点作为推力修正指向
            Vector2 closestPoint = c.ClosestPoint(checkPos);
            Vector2 pushDir = checkPos - closestPoint;
            // ClosestPoint returns the query point itself when that point is inside the collider,
            // giving a zero vector, so the character is pushed back along its negative right axis
            // instead.
            if (pushDir.sqrMagnitude < 0.0001f)
            {
                pushDir = -targetTrans.right;
            }
            else
            {
                pushDir.Normalize();
            }

            // 向安全方向平滑校正 5cm
            targetTrans.position += (Vector3)(pushDir * 0.05f);
            // Only the first overlapping wall is used, and each dash end applies a single
            // 0.05-unit shift.
            break;
        }
        System.Array.Clear(_overlapBuffer, 0, _overlapBuffer.Length);
    }

    /// <summary>
    /// Called every frame of all three phases, so the weapon and facing keep tracking the target
    /// while the dash path stays fixed; it does nothing without a target.
    /// </summary>
    private void UpdateWeaponAim(Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon)
    {
        if (aiBasic.target != null)
        {
            Vector3 finalTarget = aiBasic.target.transform.position;
            basChr.weaponToPos = finalTarget;
            basChr.AtkTurningBySpeed(aimSpeed);
            basChr.ForceChangeXScale(finalTarget);
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        if (_activeCoroutines.TryGetValue(id, out var coroutine))
        {
            var basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null)
            {
                // StopCoroutine must be called on the controller that started it, since coroutines
                // belong to the MonoBehaviour that ran them.
                basChr.StopCoroutine(coroutine);
            }
            _activeCoroutines.Remove(id);
            // Disposing the iterator runs its finally block, which removes the same keys again;
            // Remove on a missing key has no effect.
            if (_activeRoutines.TryGetValue(id, out var routine))
            {
                _activeRoutines.Remove(id);
                (routine as System.IDisposable)?.Dispose();
            }
        }
    }

    public override void Initialize(GameObject caller) { }
    public override void Cleanup() => _activeCoroutines.Clear();
    public override void Reset() => _activeCoroutines.Clear();
}
