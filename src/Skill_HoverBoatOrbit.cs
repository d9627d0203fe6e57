/*
 * Makes an AI character circle its target for a fixed time while swinging its weapon back and
 * forth and firing on a timer, then coast to a stop. DoSkill checks for the controller, AI and
 * Rigidbody2D components, a target and no running action. It then starts BoatLifecycleCoroutine on
 * the controller and records both the iterator and the coroutine handle under the caller's
 * instance ID. Each frame, the coroutine advances an angle around the target, steers velocity
 * toward the matching point on the circle, and swings the aim around the target direction. Its
 * finally block restores the caster and clears both entries, and CancelSkill ends the coroutine by
 * stopping and disposing it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections; // 使用原生协程空间
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewBoaterOrbit", menuName = "自定义技能/飞艇环绕扫射")]
public class Skill_HoverBoatOrbit : SkillBase
{
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    [Header("环绕参数")]
    public float skillDuration = 4.0f;
    public float orbitRadius = 15f;
    /// <summary>
    /// Degrees per second around the target: 120 gives one lap every 3 s, or about 1.33 laps in the
    /// default 4 s.
    /// </summary>
    public float orbitSpeed = 120f;
    public float moveAcceleration = 10f;
    public float maxMoveSpeed = 35f;
    /// <summary>
    /// Multiplied into the velocity once per frame during the 0.5 s brake, so the slowdown depends
    /// on frame rate. At 60 fps, 30 frames of 0.98 leave about 55% of the speed before the final
    /// zeroing.
    /// </summary>
    [Range(0.9f, 1.0f)] public float inertiaDamping = 0.98f;

    [Header("扫射/钟摆参数")]
    public float sweepAngleRange = 60f;
    /// <summary>
    /// Full sweep cycles per second. The aim swings half of sweepAngleRange to either side of the
    /// target, which is ±30 degrees with the defaults.
    /// </summary>
    public float sweepFrequency = 2.5f;
    public float fireInterval = 0.12f;
    public float fireRandom = 5f;

    [Header("动画设置")]
    public AnimationClip boatMoveClip;
    public int animationLayer = 0;

    // 使用字典进行实例隔离
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Holds the raw iterator alongside the coroutine handle, because only the iterator can be
    /// disposed.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();

        // 防止同一单位重复释放
        if (_activeCoroutines.ContainsKey(callerId)) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        Rigidbody2D rb = caller.GetComponent<Rigidbody2D>();

        // The cast is refused without all three components, while another action is running, or
        // with no target, since the orbit is built around the target's position.
        if (basChr == null || aiBasic == null || rb == null) return;

        // 若已有动作在执行或没有目标则返回
        if (basChr.isAction || aiBasic.target == null) return;

        // The iterator is created and stored first, so the object Unity runs is the same one
        // CancelSkill later disposes.
        IEnumerator routine = BoatLifecycleCoroutine(caller, basChr, aiBasic, rb);
        _activeRoutines[callerId] = routine;
        Coroutine newCoroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[callerId] = newCoroutine;
    }

    private IEnumerator BoatLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        int callerId = caller.GetInstanceID();
        // Kept in a local so the finally block removes the same delegate instance that was added.
        System.Action stopCallback = () => CancelSkill(caller);

        // 随机环绕方向
        float orbitDirection = (Random.value > 0.5f) ? 1f : -1f;

        try
        {
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);
            // Covers the orbit plus the 0.5 s brake: 4.5 s with the defaults.
            basChr.unoperable = skillDuration + 0.5f;

            Basic_Weapon currentWeapon = null;
            // The weapon is chosen once; if there is no valid active weapon, the orbit still runs
            // but nothing fires.
            if (basChr.weapon_Scr != null && basChr.weapon_Active < basChr.weapon_Scr.Length)
            {
                currentWeapon = basChr.weapon_Scr[basChr.weapon_Active];
            }

            // The starting angle is measured from the target to the caster, so the orbit begins
            // where the caster already is instead of jumping to a fixed point.
            Vector2 directionToBoat = (Vector2)(caller.transform.position - aiBasic.target.transform.position);
            float currentAngle = Mathf.Atan2(directionToBoat.y, directionToBoat.x) * Mathf.Rad2Deg;

            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, boatMoveClip, basChr._animator, speed: 0f, layer: animationLayer);

            float timer = 0f;
            float fireTimer = 0f;
            // Starting from the current velocity lets the Lerp below blend into the orbit instead
            // of snapping.
            Vector2 currentVelocity = rb.velocity;

            while (timer < skillDuration && aiBasic.target != null)
            {
                // The wait comes first, so the check below catches a target that was lost while
                // the coroutine was suspended.
                yield return _waitForUnpause; // 挂起点，适配 Pause 与游戏时间流逝
                if (aiBasic.target == null) break;

                float deltaTime = Time.deltaTime;
                timer += deltaTime;
                fireTimer += deltaTime;

                // 1. 平滑移动与转向逻辑
                currentAngle += orbitDirection * orbitSpeed * deltaTime;
                float angleInRad = currentAngle * Mathf.Deg2Rad;

                // The goal point is placed relative to the target's current position, so the
                // circle follows a moving target.
                Vector2 orbitTarget = (Vector2)aiBasic.target.transform.position + new Vector2(Mathf.Cos(angleInRad), Mathf.Sin(angleInRad)) * orbitRadius;
                Vector2 moveDirection = ((Vector2)orbitTarget - (Vector2)caller.transform.position).normalized;

                // The Lerp factor is moveAcceleration × deltaTime, about 0.17 per frame at 60 fps.
                // Vector2.Lerp clamps it to 1, so at 10 fps or slower the velocity jumps straight
                // to full speed toward the goal.
                currentVelocity = Vector2.Lerp(currentVelocity, moveDirection * maxMoveSpeed, moveAcceleration * deltaTime);
                rb.velocity = currentVelocity;

                // 2. 扇形扫射朝向逻辑
                Vector2 baseToAimDir = (Vector2)(aiBasic.target.transform.position - caller.transform.position).normalized;
                float baseToAimAngle = Mathf.Atan2(baseToAimDir.y, baseToAimDir.x) * Mathf.Rad2Deg;

                // A sine of time gives a pendulum offset. At a timer of 0.1 s and 2.5 Hz the phase
                // is 0.5π, so the offset is the full +30 degrees.
                float sweepOffset = Mathf.Sin(timer * sweepFrequency * Mathf.PI * 2f) * (sweepAngleRange * 0.5f);
                float currentWeaponAngle = baseToAimAngle + sweepOffset;

                // The aim point sits 10 units from the caster along the swung angle, and AllTurn
                // then turns toward it.
                basChr.weaponToPos = (Vector2)caller.transform.position + new Vector2(Mathf.Cos(currentWeaponAngle * Mathf.Deg2Rad), Mathf.Sin(currentWeaponAngle * Mathf.Deg2Rad)) * 10f;
                basChr.AllTurn();

                // 3. 周期扫射射击
                if (currentWeapon != null && fireTimer >= fireInterval)
                {
                    // Resetting to zero drops leftover time, so shots come at fireInterval or a
                    // little later: up to about 33 shots over 4 s at 0.12 s.
                    fireTimer = 0f;
                    ExecuteWeaponAttackDirectly(basChr, currentWeapon);
                }
            }

            // 惯性减缓过渡
            float brakeTimer = 0f;
            // Runs after the orbit time is used up or the target is lost.
            while (brakeTimer < 0.5f)
            {
                rb.velocity *= inertiaDamping;
                brakeTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }
        }
        finally
        {
            // Unity's overloaded null check also fails once the GameObject is destroyed; in that
            // case the caster is not touched.
            if (caller != null)
            {
                rb.velocity = Vector2.zero;
                basChr.SetAction(false);
                basChr.SetUpZero();
                basChr.stopRightNow -= stopCallback;
            }
            // Clearing both entries here lets a caller cast again once its coroutine has finished
            // or been disposed.
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
            _activeRoutines.Remove(callerId);
        }
    }

    /// <summary>
    /// Fires one shot directly through the weapon, passing fireRandom to CreateBullet; the shot
    /// rate is set by fireInterval in the loop. Nothing fires while the weapon object is inactive
    /// in the hierarchy.
    /// </summary>
    private void ExecuteWeaponAttackDirectly(Basic_CharactorController basChr, Basic_Weapon wp)
    {
        if (wp != null && wp.gameObject.activeInHierarchy)
        {
            wp.Turning(basChr.weaponToPos, true, true, true);
            wp.Dofire.FireCD = 0f;
            wp.Dofire.CreateBullet(wp.gameObject, fireRandom);
            wp.DeliverOnFireTrigger();
        }
    }

    // 辅助向量旋转方法
    private Vector2 RotateVector(Vector2 v, float degrees)
    {
        // A counterclockwise 2D rotation that is then normalized: (1, 0) rotated by 90 degrees
        // gives (0, 1).
        float radians = degrees * Mathf.Deg2Rad;
        return new Vector2(
            v.x * Mathf.Cos(radians) - v.y * Mathf.Sin(radians),
            v.x * Mathf.Sin(radians) + v.y * Mathf.Cos(radians)
        ).normalized;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        // The stopped coroutine is disposed so its finally block resets the caster.
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine coroutine))
        {
            // StopCoroutine is skipped on an inactive or disabled controller; the Dispose below
            // still ends the routine in that case.
            MonoBehaviour mb = caller.GetComponent<Basic_CharactorController>();
            if (mb != null && mb.isActiveAndEnabled)
            {
                mb.StopCoroutine(coroutine);
            }
            if (_activeRoutines.TryGetValue(callerId, out IEnumerator routine))
            {
                // The routine entry is removed before Dispose. The finally block that Dispose
                // triggers removes the coroutine entry, so the Remove after it finds nothing.
                _activeRoutines.Remove(callerId);
                (routine as System.IDisposable)?.Dispose();
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    public override void Initialize(GameObject caller) { }
    /// <summary>
    /// Cleanup and Reset forget tracked callers without stopping running coroutines, so IsActive
    /// turns false and those callers may cast again.
    /// </summary>
    public override void Cleanup() { _activeCoroutines.Clear(); }
    public override bool IsActive() { return _activeCoroutines.Count > 0; }
    public override void Reset() { _activeCoroutines.Clear(); }
}
