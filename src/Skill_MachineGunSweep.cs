/*
 * Spins the character's first weapon through a set number of full turns and fires a chosen bullet
 * at fixed intervals. DoSkill validates the caller and logs errors for missing components. It then
 * locks the character, plays the animation and sound, and starts SkillLifecycleCoroutine. Both the
 * coroutine handle and the iterator are stored per caller instance ID, so CancelSkill can stop the
 * coroutine and Dispose it, which runs the finally block. The sweep ends when either the turn
 * total or wholeTime is reached. The finally block applies IntoWeak and frees the character.
 */
using CharatorController2D;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewSkill", menuName = "自定义技能/圆周扫射")]
public class Skill_MachineGunSweep : SkillBase
{
    [Header("子弹设置")]
    public GameObject myBullet;
    
    [Header("时间与旋转设置")]
    [Tooltip("技能全部时长")]
    public float wholeTime = 5f;
    [Tooltip("旋转圈数")]
    public float round = 2f;
    [Tooltip("机枪转向速度（度/秒）")]
    public float turnSpeed = 360f;
    [Tooltip("扫射时间间隔（秒）")]
    public float fireInterval = 0.2f;

    [Header("动画与音效")]
    public AnimationClip skillClip;
    [Tooltip("动画播放的层级")]
    public int animationLayer;
    public AudioClip[] fireAudio;
    
    /// <summary>
    /// Coroutine handle per caller, for StopCoroutine and to block a second run.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Iterator per caller, disposed by CancelSkill to force the finally block.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null)
        {
            Debug.LogError("DoSkill 被一个空的 GameObject 调用！");
            return;
        }

        int id = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(id)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        // Always uses weapon slot 0, not the active weapon index.
        var weapon = (basChr != null && basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[0] : null;

        if (basChr == null)
        {
            Debug.LogError($"{caller.name} 缺少 Basic_CharactorController 组件！");
            return;
        }

        if (weapon == null)
        {
            Debug.LogError($"{caller.name} 缺少有效的武器组件 (weapon_Scr[0])！");
            return;
        }
        
        // Any nonzero unoperable value blocks the skill, not only a positive one.
        if (!basChr.isAlive || basChr.isAction || basChr.unoperable != 0)
        {
            return;
        }

        // Locks the character for the full duration limit, even if the turns finish sooner.
        basChr.unoperable = wholeTime;
        basChr.SetAction(true);
        basChr.canMove = false;

        basChr.AtkTurning();

        if (skillClip != null && basChr._animator != null)
        {
            Controller2D.QuickChangeAnimation(basChr, skillClip, basChr._animator, 0, 0);
            Debug.Log("播放扫射动画");
        }
        else
        {
            if (skillClip == null) Debug.LogWarning($"[{caller.name}] 无法播放动画: skillClip 未在 {name} 中指定。");
            if (basChr._animator == null) Debug.LogWarning($"[{caller.name}] 无法播放动画: 角色缺少 Animator 组件。");
        }

        AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

        IEnumerator routine = SkillLifecycleCoroutine(caller, basChr, weapon);
        Coroutine c = basChr.StartCoroutine(routine);
        _activeCoroutines[id] = c;
        _activeRoutines[id] = routine;
    }

    private IEnumerator SkillLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, Basic_Weapon weapon)
    {
        int callerId = caller.GetInstanceID();
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            basChr.stopRightNow += stopCallback;

            float totalAngleRotated = 0f;
            // With round = 2, the sweep covers 720°; at 360°/s that takes 2 s, so the turn limit
            // ends it before the 5 s wholeTime.
            float totalAngleToRotate = 360f * round;
            float fireTimer = 0f;
            float totalDurationTimer = 0f;
            
            // actionAudio is played once in DoSkill and again here when the sweep begins.
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

            while (totalAngleRotated < totalAngleToRotate && totalDurationTimer < wholeTime)
            {
                float angleStep = turnSpeed * Time.deltaTime;
                totalAngleRotated += angleStep;

                // The aim angle is absolute, measured from +x counterclockwise, so the sweep
                // starts near the right side regardless of the prior facing.
                float angleRad = totalAngleRotated * Mathf.Deg2Rad;
                Vector2 direction = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
                Vector2 targetPos = (Vector2)caller.transform.position + direction * 10f;
                
                basChr.weaponToPos = targetPos;
                weapon.Turning(targetPos, true, true, true);

                fireTimer += Time.deltaTime;
                // Subtracting the interval keeps the leftover time, so firing stays on schedule,
                // but at most one bullet fires per frame; 0.2 s over 2 s gives about 10 shots.
                if (fireTimer >= fireInterval)
                {
                    FireBullet(weapon, caller.transform.position);
                    fireTimer -= fireInterval;
                }

                totalDurationTimer += Time.deltaTime;

                yield return _waitForUnpause;
            }
        }
        finally
        {
            // Runs on every exit path, including normal completion and disposal from CancelSkill.
            basChr.IntoWeak(2.5f);

            if (caller != null && basChr != null)
            {
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.IntoWeak(4);
                basChr.stopRightNow -= stopCallback;
            }

            // Clearing both entries lets DoSkill start this caller again.
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
            _activeRoutines.Remove(callerId);
        }
    }

    private void FireBullet(Basic_Weapon weapon, Vector3 firePosition)
    {
        if (fireAudio != null && fireAudio.Length > 0 && AudioManager.Instance != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(fireAudio[UnityEngine.Random.Range(0, fireAudio.Length)], firePosition);
        }
        
        if (weapon != null && myBullet != null)
        {
            // Fires myBullet, the skill's own bullet, from the weapon instead of the weapon's
            // default shot.
            weapon.Dofire.CreateTheBullet(weapon.gameObject, 20f, myBullet, false, true, true, false);
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        // Only a recorded run is stopped. The handle is removed before Dispose, so the finally
        // block finds no entry left to remove.
        if (_activeCoroutines.TryGetValue(id, out var c))
        {
            var mono = caller.GetComponent<Basic_CharactorController>();
            if (mono != null && mono.isActiveAndEnabled)
            {
                mono.StopCoroutine(c);
            }
            _activeCoroutines.Remove(id);
            if (_activeRoutines.TryGetValue(id, out var routine))
            {
                _activeRoutines.Remove(id);
                // Disposing the stopped iterator runs its finally block.
                ((System.IDisposable)routine).Dispose();
            }
        }
    }
    
    public override void Initialize(GameObject caller) {}
    public override void Cleanup() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
    /// <summary>
    /// True while any caller has a sweep recorded.
    /// </summary>
    public override bool IsActive() { return _activeCoroutines.Count > 0; }
    public override void Reset() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
}
