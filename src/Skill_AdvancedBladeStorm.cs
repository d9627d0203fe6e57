/*
 * Drives a timed spinning attack for an AI character. DoSkill checks the caller and starts
 * BladeStormRoutine on the caller's own Basic_CharactorController. Each frame the routine chases
 * the AI target, spins the active weapon around the caller and fires bullets at a rate that ramps
 * up, holds, then ramps down. Runs are tracked per caller instance ID, so one shared skill asset
 * can serve several characters at once, and a second start for the same caller is ignored.
 * CancelSkill is also wired to the controller's stopRightNow event; it ends a run early and relies
 * on the routine's finally block to restore the character.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewAdvancedBladeStorm", menuName = "自定义技能/高级加减速剑刃风暴")]
public class Skill_AdvancedBladeStorm : SkillBase
{
    [Header("战斗参数")]
    [Tooltip("子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("每次射击的音效")]
    public AudioClip[] fireAudios;

    [Header("时间与节奏")]
    [Tooltip("技能总持续时间")]
    public float duration = 4.0f;            
    [Tooltip("加速到最高速所需时间")]
    public float accelTime = 1.0f;           
    [Tooltip("从最高速减速到停止所需时间")]
    public float decelTime = 1.0f;           

    [Header("移动参数")]
    [Tooltip("最高追击速度")]
    public float maxMoveSpeed = 8f;          
    [Tooltip("停止追击的距离")]
    public float stopDistance = 1.5f;        

    [Header("旋转参数")]
    [Tooltip("最高旋转速度 (度/秒)")]
    public float maxRotationSpeed = 1080f;          
    [Tooltip("最高发弹频率 (每秒多少发)")]
    public float maxFireRate = 10f;                 

    [Header("表现配置")]
    [Tooltip("角色施法动画")]
    public AnimationClip characterClip;
    [Tooltip("武器动作动画")]
    public AnimationClip weaponClip;

    /// <summary>
    /// Both maps are keyed by the caller's GetInstanceID. The Coroutine handle is needed to stop
    /// the routine, and the IEnumerator is needed to dispose it so its finally block runs.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    /// <summary>
    /// One shared instance is yielded by every running routine on each loop pass.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int instanceId = caller.GetInstanceID();
        // A caller that already has a run in progress is ignored rather than restarted.
        if (_activeCoroutines.ContainsKey(instanceId)) return;

        if (!caller.TryGetComponent<Basic_CharactorController>(out var basChr)) return;
        if (!caller.TryGetComponent<AIUnit_Basic>(out var aiBasic)) return;
        if (!caller.TryGetComponent<Rigidbody2D>(out var rb)) return;
        
        // Uses the weapon at index weapon_Active. With a null or empty weapon_Scr there is no
        // weapon, and the skill does not start; it also does not start without a current AI
        // target.
        Basic_Weapon weapon = (basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[basChr.weapon_Active] : null;
        if (weapon == null || aiBasic.target == null) return;

        IEnumerator enumerator = BladeStormRoutine(caller, basChr, aiBasic, rb, weapon);
        // Started on the caller's controller, so the coroutine's lifetime follows that component
        // rather than this asset.
        Coroutine routine = basChr.StartCoroutine(enumerator);
        _activeCoroutines[instanceId] = routine;
        _activeRoutines[instanceId] = enumerator;
    }

    private IEnumerator BladeStormRoutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb, Basic_Weapon weapon)
    {
        int id = caller.GetInstanceID();
        // Kept in a local so the same delegate instance can be unsubscribed from stopRightNow in
        // finally.
        System.Action stopCallback = () => CancelSkill(caller);
        
        try
        {
            aiBasic.isAttack = true;         
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);         
            basChr.canMove = false;         
            // Locks the character for the full duration plus a 0.5 second margin.
            basChr.UnoperableAdd(duration + 0.5f);
            
            weapon.isAim = true;

            if (characterClip != null) 
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, characterClip, basChr._animator);
            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position, 1f);
            }
            float timer = 0f;
            float fireTimer = 0f;
            float currentAngle = 0f;         

            while (timer < duration)
            {
                // 核心：游戏暂停时挂起
                yield return _waitForUnpause;

                // Losing the caller or the target, or the character dying, ends the run; yield
                // break still goes through finally.
                if (caller == null || aiBasic.target == null || !basChr.isAlive) yield break;

                // 计算当前速度/频率比例
                float intensity = 1.0f;
                // Intensity scales speed, spin and fire rate. With accelTime 1 and timer 0.5 it is
                // Lerp(0.05, 1, 0.5) = 0.525. With duration 4, decelTime 1 and timer 3.5 it is
                // Lerp(1, 0, 0.5) = 0.5. If accelTime plus decelTime exceeds duration, the
                // acceleration branch wins while timer < accelTime.
                if (timer < accelTime)
                {
                    // 加速阶段：从 5% 加到 100%
                    intensity = Mathf.Lerp(0.05f, 1.0f, timer / accelTime);
                }
                else if (timer > (duration - decelTime))
                {
                    // 减速阶段：从 100% 减到 0%
                    intensity = Mathf.Lerp(1.0f, 0.0f, (timer - (duration - decelTime)) / decelTime);
                }

                // --- 1. 移动逻辑 ---
                Vector2 dirToTarget = (Vector2)(aiBasic.target.transform.position - caller.transform.position);
                // Inside stopDistance the character halts instead of pushing into the target.
                // Outside it, the character moves straight toward the target at the scaled speed.
                if (dirToTarget.magnitude > stopDistance)
                {
                    rb.velocity = dirToTarget.normalized * (maxMoveSpeed * intensity);
                }
                else
                {
                    rb.velocity = Vector2.zero;
                }

                // --- 2. 旋转逻辑 ---
                currentAngle += maxRotationSpeed * intensity * Time.deltaTime;
                // A single subtraction is enough as long as one frame adds less than 360 degrees;
                // at 1080 deg/s and intensity 1, that means frames shorter than a third of a
                // second.
                if (currentAngle >= 360f) currentAngle -= 360f;

                float rad = currentAngle * Mathf.Deg2Rad;
                Vector2 virtualDir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                // The weapon is aimed at a point 5 units out along the spin angle, so turning
                // toward it makes the weapon circle the caller.
                Vector3 spinTarget = (Vector2)caller.transform.position + virtualDir * 5f;

                basChr.weaponToPos = spinTarget;
                weapon.Turning(spinTarget, true, true, true);

                // --- 3. 开火频率逻辑 ---
                if (intensity > 0.01f) // 只有在强度大于阈值时才开始发弹
                {
                    // At intensity 0.525 and maxFireRate 10 the interval is 1 / 5.25 ≈ 0.19 s. The
                    // 0.01 threshold above keeps the divisor away from zero near the end of
                    // deceleration.
                    float currentInterval = 1.0f / (maxFireRate * intensity);
                    fireTimer += Time.deltaTime;

                    if (fireTimer >= currentInterval)
                    {
                        FireEffect(basChr, weapon);
                        // Resetting to zero rather than subtracting the interval drops leftover
                        // time, so at most one shot fires per frame.
                        fireTimer = 0f;
                    }
                }

                timer += Time.deltaTime;
            }
        }
        finally
        {
            // Runs on normal end, on yield break, and when CancelSkill disposes the iterator. It
            // returns the character to movement and the idle animation, and points the weapon
            // along the caller's right.
            if (caller != null)
            {
                if (rb != null) rb.velocity = Vector2.zero;
                if (weapon != null)
                {
                    weapon.isAim = false;
                    weapon.transform.localScale = Vector3.one;
                    weapon.transform.localRotation = Quaternion.identity;
                    Vector3 resetPos = caller.transform.position + caller.transform.right * 5f;
                    weapon.Turning(resetPos, true, true, true);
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
                aiBasic.isAttack = false;
            // Removing the entries frees the caller for a new DoSkill; Remove on a key that
            // CancelSkill already removed does nothing.
            _activeCoroutines.Remove(id);
            _activeRoutines.Remove(id);
        }
    }

    /// <summary>
    /// Plays the weapon clip from its start and spawns one bullet from the weapon, then plays one
    /// random clip from fireAudios. Each part is skipped when its asset is missing.
    /// </summary>
    private void FireEffect(Basic_CharactorController basChr, Basic_Weapon weapon)
    {
        if (bulletPrefab != null)
        {
            if (weaponClip != null && weapon.weaponAnimator != null)
                weapon.weaponAnimator.Play(weaponClip.name, 0, 0f);
            
            // The fourth argument is true only when no weapon clip is set.
            weapon.Dofire.CreateTheBullet(weapon.gameObject, 0f, bulletPrefab, weaponClip == null, true, true, false);
        }
        if (fireAudios != null && fireAudios.Length > 0)
            AudioManager.Instance.PlaySFXAtPosition(fireAudios[Random.Range(0, fireAudios.Length)], basChr.transform.position, 0.7f);
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int instanceId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(instanceId, out var routine))
        {
            // Stops the coroutine on the controller that started it, then disposes the iterator so
            // its finally block restores the caller.
            if (caller.TryGetComponent<Basic_CharactorController>(out var mb))
                mb.StopCoroutine(routine);
            if (_activeRoutines.TryGetValue(instanceId, out var enumerator))
                (enumerator as System.IDisposable)?.Dispose();
            _activeCoroutines.Remove(instanceId);
            _activeRoutines.Remove(instanceId);
        }
    }

    /// <summary>
    /// Nothing is prepared ahead; each DoSkill call gathers its own components.
    /// </summary>
    public override void Initialize(GameObject caller) { }
    
    public override void Cleanup() => _activeCoroutines.Clear();
    
    public override void Reset() => _activeCoroutines.Clear();
}
