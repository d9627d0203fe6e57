/*
 * Runs a timed spinning attack for an AI-controlled character. DoSkill checks the caller's
 * components and state, then starts BladeStormCoroutine on the character controller and records it
 * under the caller's instance ID. On each frame the coroutine chases the AI target through the
 * rigidbody velocity, sweeps an aim point in a circle around the caller and fires on a fixed
 * interval. Its finally block restores movement, weapon pose and animation, and frees the caller's
 * entries. It runs whether the loop ends, breaks out, or is disposed by CancelSkill, which the
 * controller's stopRightNow event also calls.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewBladeStorm", menuName = "自定义技能/剑刃风暴_强制还原瞄准版")]
public class Skill_BladeStorm : SkillBase
{
    // ------------------ 可配置参数 ------------------
    [Header("战斗参数")]
    public GameObject myBullet;                 // 子弹类型引用

    [Tooltip("挥砍/射击的时间间隔")]
    public float fireInterval = 0.15f;          // 攻击间隔

    [Header("移动参数")]
    [Tooltip("追击速度")]
    public float moveSpeed = 6f;                // 移动速度（直接赋给刚体）

    [Tooltip("停止追击的距离")]
    public float stopDistance = 1.5f;           // 与目标停止移动的距离

    [Header("旋转参数")]
    [Tooltip("每秒旋转的度数")]
    public float rotationSpeed = 720f;          // 瞄准点自动旋转的速度（度数/秒）

    [Tooltip("技能持续总时间")]
    public float duration = 3f;                 // 技能总持续时间

    [Header("表现配置")]
    public AnimationClip skillClip;             // 技能动画
    public AudioClip[] fireAudios;              // 射击音效

    // ------------------ 内部管理 ------------------
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Keeps the iterator so CancelSkill can Dispose it: Unity's StopCoroutine alone does not run a
    /// coroutine's finally block, while disposing a suspended C# iterator does.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        int id = caller.GetInstanceID();

        // 如果已在运行，就无视本次请求
        if (_activeCoroutines.ContainsKey(id))
        {
            return;
        }

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        Rigidbody2D rb = caller.GetComponent<Rigidbody2D>();
        // Takes the currently active weapon slot; a null or empty weapon array leaves weapon null,
        // and the check below then aborts the cast.
        Basic_Weapon weapon = (basChr != null && basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0)
            ? basChr.weapon_Scr[basChr.weapon_Active]
            : null;

        if (basChr == null || aiBasic == null || rb == null || weapon == null)
        {
            return;
        }

        // 技能释放条件判断
        if (basChr.isAction || basChr.unoperable > 0f || aiBasic.target == null)
        {
            return;
        }

        // StartCoroutine runs the routine up to its first yield before returning, so by the time
        // the entries are stored it is already suspended inside the try.
        IEnumerator routine = BladeStormCoroutine(caller, basChr, aiBasic, rb, weapon);
        Coroutine co = basChr.StartCoroutine(routine);
        _activeCoroutines[id] = co;
        _activeRoutines[id] = routine;
    }

    private IEnumerator BladeStormCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb, Basic_Weapon weapon)
    {
        int id = caller.GetInstanceID();
        // Kept in a local so the finally block can unsubscribe the same delegate instance; a new
        // lambda there would not match the subscribed one.
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            // 初始化
            aiBasic.isAttack = true;
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);
            basChr.canMove = false;
            // Locks the character slightly past the skill itself: with the default duration of 3
            // this adds 3.5 seconds.
            basChr.UnoperableAdd(duration + 0.5f);
            weapon.isAim = true;

            if (skillClip != null)
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, skillClip, basChr._animator);

            float timer = 0f;
            float fireTimer = 0f;
            float currentAngle = 0f;

            while (timer < duration)
            {
                // Waiting first means movement and aim start one frame after the cast; the null
                // check after it ends the skill through the finally block if the caller or its
                // target has gone.
                yield return _waitForUnpause;
                if (caller == null || aiBasic.target == null) yield break;

                // --- 移动逻辑 (直接设置velocity) ---
                Vector2 toTarget = (Vector2)aiBasic.target.transform.position - (Vector2)caller.transform.position;
                if (toTarget.magnitude > stopDistance)
                {
                    rb.velocity = toTarget.normalized * moveSpeed;
                }
                else
                {
                    rb.velocity = Vector2.zero; // 到达后停止移动
                }

                // --- 自动旋转逻辑 ---
                currentAngle += rotationSpeed * Time.deltaTime;
                // Keeps the angle within one turn; at 720 degrees per second and 60 frames per
                // second each frame adds 12 degrees, one full circle every half second and six
                // over a 3 second cast.
                if (currentAngle >= 360f) currentAngle -= 360f;

                // 根据角度计算下一帧的目标瞄准点
                float angleRad = currentAngle * Mathf.Deg2Rad;
                Vector2 offsetDir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
                Vector2 nextAimPoint = (Vector2)caller.transform.position + offsetDir * 5f; // 5f为瞄准点距离

                // --- 核心控制与射击 ---
                // 1. 在最后执行武器转向，以确保它覆盖所有其他可能的转向
                basChr.weaponToPos = nextAimPoint;
                weapon.Turning(nextAimPoint);

                // --- 射击 ---
                fireTimer += Time.deltaTime;
                // The timer resets to zero instead of keeping the remainder, so any time past the
                // interval is lost on each shot.
                if (fireTimer >= fireInterval)
                {
                    // A missing bullet prefab skips only the shot; the sound below still plays and
                    // the fire timer still resets.
                    if (myBullet != null)
                    {
                        weapon.Dofire.CreateTheBullet(weapon.gameObject, 0f, myBullet, false, true, true, false);
                    }
                    if (fireAudios != null && fireAudios.Length > 0)
                    {
                        AudioManager.Instance.PlaySFXAtPosition(fireAudios[UnityEngine.Random.Range(0, fireAudios.Length)],
                            basChr.transform.position, 0.7f);
                    }
                    fireTimer = 0f;
                }

                timer += Time.deltaTime;
                // 循环会自动在下一帧确保武器锁定在下一个瞄准点
            }
        }
        finally
        {
            // Each step checks for null because this block can also run after the character was
            // destroyed, via the yield break or disposal from CancelSkill.
            if (caller != null)
            {
                if (rb != null)
                {
                    rb.velocity = Vector2.zero; // 确保停止
                }

                // --- 清理动画和武器状态 ---
                if (weapon != null)
                {
                    weapon.isAim = false;
                    weapon.transform.localScale = Vector3.one;
                    weapon.transform.localRotation = Quaternion.identity;

                    // 重置瞄准点到角色正前方
                    Vector3 neutralPos = caller.transform.position + caller.transform.right * 5f;
                    weapon.Turning(neutralPos);
                }

                if (basChr != null)
                {
                    basChr.SetAction(false);
                    basChr.canMove = true;
                    basChr.stopRightNow -= stopCallback;
                    basChr.SetUpZero();

                    if (basChr.isAlive && basChr.aniManager != null)
                        CharatorController2D.Controller2D.QuickChangeAnimation(basChr, basChr.aniManager.idleClip, basChr._animator);
                }
            }

            if (aiBasic != null)
            {
                aiBasic.isAttack = false;
            }

            // Outside the caller check, so the key is freed on every path that reaches this block,
            // even for a destroyed caller.
            _activeCoroutines.Remove(id);
            _activeRoutines.Remove(id);
        }
    }

    /// <summary>
    /// StopCoroutine halts Unity's scheduling, then disposing the stored iterator runs its finally
    /// block, which restores the character and removes both dictionary entries.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out Coroutine co))
        {
            Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null)
            {
                basChr.StopCoroutine(co);
            }
            if (_activeRoutines.TryGetValue(id, out IEnumerator routine))
            {
                (routine as System.IDisposable)?.Dispose();
            }
            _activeCoroutines.Remove(id);
        }
    }

    public override void Initialize(GameObject caller) { }
    public override void Cleanup() { _activeCoroutines.Clear(); }
    public override void Reset() { _activeCoroutines.Clear(); }
}
