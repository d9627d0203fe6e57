/*
 * Implements a dash-and-slash skill as a Unity asset. DoSkill checks the caller, locks onto the AI
 * target, sizes the dash from the distance and starts SkillSequence on one of the caller's
 * MonoBehaviours. SkillSequence runs three phases in order: a preparation wait, a steered dash
 * that sets the Rigidbody2D velocity every frame, and a slash that stops movement and spawns one
 * pooled bullet through CreateSlashBullet. Per-caller data lives in a DragSwordState kept in
 * stateMap, so one asset can drive several callers at once. The stopRightNow event and CancelSkill
 * both lead to CancelSwordSkill, which stops the coroutine and zeroes velocity.
 */
using CharatorController2D;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkill", menuName = "自定义技能/拖刀冲刺挥砍")]
public class Skill_DragSwordSlash : SkillBase
{
    [Header("动画设置")]
    [Tooltip("准备动画")] public AnimationClip PreparationAnim;
    [Tooltip("冲刺动画")] public AnimationClip SprintAnim;
    [Tooltip("挥刀动画")] public AnimationClip SlashAnim;
    [Tooltip("挥刀音效")] public AudioClip slashAudio;
    [Tooltip("冲刺音效")] public AudioClip[] dashAudio;

    [Header("时间参数")]
    [Tooltip("准备时间（秒）")] public float preparationTime = 0.5f;
    /// <summary>
    /// Multiplies the dash time without changing sprintSpeed, so the distance covered scales by
    /// roughly this factor. With 2, a 15-unit gap at speed 15 dashes for 2 s and covers about 30
    /// units.
    /// </summary>
    [Tooltip("冲刺时间系数")] public float sprintTimeFactor = 1f;
    [Tooltip("挥刀动画时间（秒）")] public float slashTime = 0.3f;
    /// <summary>
    /// Subtracted from the caller-to-target distance before timing the dash. A target closer than
    /// this gives a dash time of zero, and the skill goes straight from preparation to the slash.
    /// </summary>
    [Tooltip("冲刺结束距离目标距离")] public float targetStopDistance = 5f;

    [Header("限制参数")]
    [Tooltip("最大冲刺距离")] public float maxSprintDistance = 20f;

    [Header("速度参数")]
    [Tooltip("冲刺速度")] public float sprintSpeed = 15f;
    /// <summary>
    /// Limits how far the dash heading may rotate in one frame. At 270 and a 0.02 s frame, the
    /// heading turns at most 5.4 degrees toward the target.
    /// </summary>
    [Tooltip("转向速度（度/秒）")] public float turnSpeed = 270f;

    [Header("子弹设置")]
    [Tooltip("子弹Prefab")] public GameObject bulletPrefab;
    [Tooltip("子弹生成位置偏移")] public Vector2 bulletSpawnOffset = new Vector2(0f, 0.5f);
    [Tooltip("子弹在冲刺方向上的偏移距离（米）")] public float bulletForwardOffset = 1f;

    // 集中状态管理，使用 GameObject 作为键
    private Dictionary<GameObject, DragSwordState> stateMap = new Dictionary<GameObject, DragSwordState>();
    /// <summary>
    /// One static instance is yielded on every dash frame by every caller of this skill type.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    /// <summary>
    /// Holds everything one caller's run needs. skillCoroutine doubles as the busy flag that
    /// DoSkill checks and IsActive scans.
    /// </summary>
    private class DragSwordState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine skillCoroutine;

        public Vector2 currentDirection;
        public Rigidbody2D rb;
        public Basic_Weapon basicWp;
        /// <summary>
        /// Set when the slash phase starts and reset by DoSkill. While it is set, CancelSwordSkill
        /// does not clear the action flag.
        /// </summary>
        public bool isSlashing;

        // 锁定的目标位置
        public Vector2 targetPosition;
        // 子弹方向
        public Vector2 targetDirection;

        // 动态冲刺时间
        public float dynamicSprintTime;

        // 存储停止回调委托
        public Action stopDelegate;
    }

    /// <summary>
    /// Creates the caller's state only once; a repeat call for the same caller keeps the existing
    /// entry. rb comes from the controller's rig2D, and the weapon from the first slot of
    /// weapon_Scr when that array has one.
    /// </summary>
    public override void Initialize(GameObject caller)
    {
        if (!stateMap.ContainsKey(caller))
        {
            stateMap[caller] = new DragSwordState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>()
            };

            if (stateMap[caller].basChr != null)
            {
                stateMap[caller].rb = stateMap[caller].basChr.rig2D;
            }

            if (stateMap[caller].basChr != null && stateMap[caller].basChr.weapon_Scr != null &&
                stateMap[caller].basChr.weapon_Scr.Length > 0)
            {
                stateMap[caller].basicWp = stateMap[caller].basChr.weapon_Scr[0];
            }
        }
    }

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        // 确保状态存在
        if (!stateMap.TryGetValue(caller, out var state))
        {
            // Fallback when Initialize was not called first. It builds the same state except
            // basicWp, which stays null.
            state = new DragSwordState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                rb = caller.GetComponent<Basic_CharactorController>()?.rig2D
            };
            stateMap.Add(caller, state);
        }

        // Refuses to start if the caller lacks a controller, AI unit or body, is already in an
        // action, still has unoperable time left, or has this skill's coroutine running. Nothing
        // is registered or changed in that case.
        if (state.basChr == null || state.aiBasic == null ||
            state.basChr.isAction ||
            state.basChr.unoperable > 0f ||
            state.rb == null ||
            state.skillCoroutine != null)
        {
            return;
        }

        // 注册冲刺中断回调
        if (state.basChr != null)
        {
            // The lambda is stored in the state so that CancelSwordSkill can unsubscribe the same
            // delegate instance later.
            state.stopDelegate = () => CancelSkill(caller);
            state.basChr.stopRightNow += state.stopDelegate;
        }

        // The coroutine runs on the first MonoBehaviour that GetComponent returns.
        // CancelSwordSkill looks it up the same way, so StopCoroutine is called on the component
        // that started it.
        MonoBehaviour runner = caller.GetComponent<MonoBehaviour>();
        if (runner != null)
        {
            // 提前计算总无法操作时间，避免协程延迟导致的误差
            float totalUnoperableTime;

            // ---- 计算冲刺参数（目标决定方向和时间） ----
            if (state.aiBasic.target != null)
            {
                Vector3 targetPos = state.aiBasic.target.transform.position;
                state.targetPosition = new Vector2(targetPos.x, targetPos.y);

                Vector2 currentPos = new Vector2(caller.transform.position.x, caller.transform.position.y);
                float totalDistance = Vector2.Distance(currentPos, state.targetPosition);
                // Example: caller at (0,0), target at (30,0), stop distance 5, speed 15, factor 1.
                // The travel distance is 25, capped to 20, giving a dash time of 20 / 15 = 1.33 s.
                float distanceToTravel = Mathf.Max(0f, totalDistance - targetStopDistance);
                state.dynamicSprintTime = (distanceToTravel / sprintSpeed) * sprintTimeFactor;

                // 额外限制最大冲刺距离
                float cappedDistance = Mathf.Min(distanceToTravel, maxSprintDistance);
                state.dynamicSprintTime = (cappedDistance / sprintSpeed) * sprintTimeFactor;

                state.dynamicSprintTime = Mathf.Max(0f, state.dynamicSprintTime);
                state.currentDirection = (state.targetPosition - currentPos).normalized;
                state.basChr.ForceChangeXScale((Vector2)state.aiBasic.target.transform.position);
            }
            else
            {
                // 无目标时，按当前朝向直线冲刺，冲刺时间固定为1秒
                state.currentDirection = (Vector2)caller.transform.right;
                state.targetPosition = (Vector2)caller.transform.position + state.currentDirection * 10f;
                state.dynamicSprintTime = 1f;
            }
            // With that 1.33 s dash and the default times, this is 0.5 + 1.33 + 0.3 = 2.13 s. It
            // comes from this first estimate; SkillSequence measures again after preparation, so
            // the real dash can end earlier or later.
            totalUnoperableTime = preparationTime + state.dynamicSprintTime + slashTime;

            // 启动技能流程
            state.basChr.unoperable = totalUnoperableTime;
            state.basChr.SetAction(true);
            state.isSlashing = false;
            // Storing the handle marks this caller busy until SkillSequence clears it at the end,
            // or a cancel does.
            state.skillCoroutine = runner.StartCoroutine(SkillSequence(state));
        }
    }

    /// <summary>
    /// Each yield hands control back to Unity, so a cancel can stop the run between phases or
    /// between dash frames. Only an uninterrupted run reaches the final reset at the bottom.
    /// </summary>
    private IEnumerator SkillSequence(DragSwordState state)
    {
        // ---- 阶段1：准备（冲刺待机）----
        CharatorController2D.Controller2D.QuickChangeAnimation(
            state.basChr, PreparationAnim, state.basChr._animator, 0f
        );
        if (actionAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position, 1f);
        }
        yield return PausableCoroutine.WaitForSeconds(preparationTime); // 使用可暂停的延迟

        // 重新锁定目标，然后播放冲刺动画
        if (state.aiBasic.target != null)
        {
            // The target is read again because it may have moved during preparation. Direction and
            // dash time are recomputed with the same formula as DoSkill, but unoperable is not
            // updated.
            Vector3 targetPos = state.aiBasic.target.transform.position;
            state.targetPosition = new Vector2(targetPos.x, targetPos.y);

            Vector2 currentPos = new Vector2(state.caller.transform.position.x, state.caller.transform.position.y);
            float totalDistance = Vector2.Distance(currentPos, state.targetPosition);
            float distanceToTravel = Mathf.Max(0f, totalDistance - targetStopDistance);
            state.dynamicSprintTime = (Mathf.Min(distanceToTravel, maxSprintDistance) / sprintSpeed) * sprintTimeFactor;
            state.dynamicSprintTime = Mathf.Max(0f, state.dynamicSprintTime);
            state.currentDirection = (state.targetPosition - currentPos).normalized;
            state.basChr.ForceChangeXScale((Vector2)state.aiBasic.target.transform.position);
        }
        CharatorController2D.Controller2D.QuickChangeAnimation(
            state.basChr, SprintAnim, state.basChr._animator, 0f
        );

        // ---- 阶段2：冲刺 ----
        float sprintTimer = 0f;
        // A dash time of zero skips this loop entirely and goes straight to the slash.
        while (sprintTimer < state.dynamicSprintTime)
        {
            // 追踪柔和转向
            if (state.aiBasic != null && state.aiBasic.target != null)
            {
                Vector3 targetPos = state.aiBasic.target.transform.position;
                state.targetPosition = new Vector2(targetPos.x, targetPos.y);

                Vector2 currentPos = new Vector2(state.caller.transform.position.x, state.caller.transform.position.y);
                Vector2 desiredDirection = (state.targetPosition - currentPos).normalized;

                // 计算目标方向与当前冲刺方向的角度差（带符号）
                float angleToTarget = Vector2.SignedAngle(state.currentDirection, desiredDirection); // 范围 -180~180

                // 本帧最大允许转动角度
                float maxTurnThisFrame = turnSpeed * Time.deltaTime;
                // Example: the heading is 30 degrees off the target and 5.4 degrees are allowed
                // this frame, so it rotates 5.4 degrees toward the target. Once the gap is 5.4 or
                // less, it snaps to the exact target direction.
                if (Mathf.Abs(angleToTarget) > maxTurnThisFrame)
                {
                    // 需要转弯，按最大角速度旋转
                    float angleToRotate = Mathf.Sign(angleToTarget) * maxTurnThisFrame;
                    state.currentDirection = (Quaternion.Euler(0, 0, angleToRotate) * state.currentDirection);
                    // 注意：因为角度是在度，转换为方向不需要归一化，Quaternion.Euler已保持单位向量
                }
                else
                {
                    // 角度很小，强制对齐（避免过度震荡）
                    state.currentDirection = desiredDirection;
                }
            }

            // Velocity is rewritten every frame, replacing whatever velocity the body had. Without
            // a target the heading stays fixed for the whole dash.
            state.rb.velocity = state.currentDirection * sprintSpeed;

            // The timer advances by the elapsed frame time per loop, so the dash length does not
            // depend on how often _waitForUnpause resumes.
            sprintTimer += Time.deltaTime;
            yield return _waitForUnpause; // 每帧检查暂停
        }

        // ---- 阶段3：挥砍 + 子弹 ----
        state.isSlashing = true;
        // Zeroed before the slash so the body does not keep sliding at the last dash velocity.
        state.rb.velocity = Vector2.zero;

        CharatorController2D.Controller2D.QuickChangeAnimation(
            state.basChr, SlashAnim, state.basChr._animator, 0f
        );
        if (actionAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position, 1f);
        }
        // The bullet and its sounds come at the start of the slash animation, before the slash
        // wait.
        CreateSlashBullet(state);

        state.basChr.IntoWeak(5f);
        yield return PausableCoroutine.WaitForSeconds(slashTime); // 使用可暂停的延迟

        // Only reached when the run is not cancelled. Clearing the handle below lets DoSkill start
        // again and lets IsActive report false for this caller.
        state.basChr.SetAction(false);

        state.skillCoroutine = null;
    }

    /// <summary>
    /// Aims at the target's position at slash time rather than the position locked earlier. With no
    /// target, it falls back to the dash heading.
    /// </summary>
    private void CreateSlashBullet(DragSwordState state)
    {
        if (bulletPrefab == null) return;

        // 计算子弹方向：目标当前位置与自身位置的差值，无目标时沿冲刺方向
        Vector3 aimPos = state.aiBasic != null && state.aiBasic.target != null
            ? state.aiBasic.target.transform.position
            : state.caller.transform.position + (Vector3)state.currentDirection;
        state.targetDirection = (Vector2)(aimPos - state.caller.transform.position).normalized;

        // 计算子弹生成位置：当前位置 + 垂直偏移 + 沿目标方向偏移
        Vector2 spawnPos = (Vector2)state.caller.transform.position +
                         bulletSpawnOffset +
                         state.targetDirection * bulletForwardOffset;

        // Example: caller at (2,0), spawn offset (0,0.5), direction (1,0) and forward offset 1
        // give a spawn point of (3,0.5).
        GameObject bulletObj = ObjectPoolManager.Instance.GetObject(bulletPrefab, spawnPos, Quaternion.identity);

        // 设置子弹朝向
        Vector2 bulletDir = state.targetDirection;
        // Atan2 turns the direction into degrees around Z, so (0,1) gives 90 and (-1,0) gives 180.
        // The bullet's local right axis then points along its flight.
        float bulletAngle = Mathf.Atan2(bulletDir.y, bulletDir.x) * Mathf.Rad2Deg;
        bulletObj.transform.rotation = Quaternion.AngleAxis(bulletAngle, Vector3.forward);

        // 设置所属组
        BulletsCreate bulletComponent = bulletObj.GetComponent<BulletsCreate>();
        if (bulletComponent != null && state.basChr != null)
        {
            // Team and owner are copied from the caster only when both the bullet component and
            // the controller exist.
            bulletComponent.team = state.basChr.team;
            bulletComponent.ownerBasicChr = state.basChr;
        }

        // 设置速度
        var rb = bulletObj.GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            // The bullet speed is fixed at 10, independent of sprintSpeed.
            rb.velocity = bulletDir * 10f;
        }

        // 挥刀音效播放
        if (slashAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(slashAudio, state.caller.gameObject.transform.position, 3f);
        }

        // 冲刺音效播放
        if (dashAudio.Length > 0)
        {
            // Integer Random.Range excludes the upper bound, so the index always falls inside the
            // array.
            AudioManager.Instance.PlaySFXAtPosition(dashAudio[UnityEngine.Random.Range(0, dashAudio.Length)], state.caller.transform.position, 1f);
        }
    }

    /// <summary>
    /// Stops one caller's run. It can be entered from the stopRightNow event, CancelSkill or
    /// Cleanup, and works whether or not a coroutine is running.
    /// </summary>
    private void CancelSwordSkill(DragSwordState state)
    {
        if (state.skillCoroutine != null)
        {
            MonoBehaviour runner = state.caller.GetComponent<MonoBehaviour>();
            if (runner != null)
            {
                runner.StopCoroutine(state.skillCoroutine);
            }
        }

        if (state.rb != null)
        {
            state.rb.velocity = Vector2.zero;
        }

        // 移除冲刺中断回调
        if (state.basChr != null)
        {
            // Removing a delegate that is null or not subscribed leaves the event unchanged, so a
            // repeated cancel does no harm here.
            state.basChr.stopRightNow -= state.stopDelegate;
            state.stopDelegate = null;

            // During the slash phase, the action flag is not cleared here.
            if (!state.isSlashing)
            {
                state.basChr.SetAction(false);
            }
        }
        state.skillCoroutine = null;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out var state))
        {
            CancelSwordSkill(state);
        }
    }

    public override void Cleanup()
    {
        // Destroyed callers compare equal to null under Unity's overloaded operator and are
        // skipped. The whole map is then emptied.
        foreach (var state in stateMap.Values)
        {
            if (state.caller != null)
            {
                CancelSwordSkill(state);
            }
        }
        stateMap.Clear();
    }

    public override bool IsActive()
    {
        // Returns true while any caller has a run in progress, not just one particular caller.
        foreach (var state in stateMap.Values)
        {
            if (state.skillCoroutine != null)
                return true;
        }
        return false;
    }

    public override void Reset()
    {
        Cleanup();
    }
}
