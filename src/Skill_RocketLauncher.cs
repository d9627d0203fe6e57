/*
 * Fires a single projectile after an aimed wind-up. DoSkill validates the caster and its first
 * weapon, then starts a lifecycle coroutine on the character. The coroutine locks control for
 * wholeTime, swaps the weapon sprite, tracks the target during preparationTime, fires once and
 * waits out the rest. The coroutine handle and its IEnumerator are stored per caller instance ID,
 * so CancelSkill can both stop the coroutine and dispose the enumerator, running the finally block
 * that restores the character. That block also removes the caller's entries; an entry is what
 * blocks a second cast and what IsActive reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewSkill", menuName = "自定义技能/单发火箭弹")]
public class Skill_RocketLauncher : SkillBase
{
    [Header("时间设置")]
    [Tooltip("技能全部时长")]
    public float wholeTime = 2f; // 总技能时长
    [Tooltip("前摇时间（秒），也是开火时间点")]
    public float preparationTime = 1f; // 前摇/蓄力时间

    [Header("子弹设置")]
    public GameObject myBullet;

    [Header("武器设置")]
    public Sprite weaponSprite; // AI在技能期间使用的武器贴图

    [Header("动画")]
    [Tooltip("前摇动画")]
    public AnimationClip preClip;

    public AudioClip say;


    /// <summary>
    /// One static wait object is yielded on every wind-up frame instead of creating a new one per
    /// frame.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();
    /// <summary>
    /// Keyed by the caller's GetInstanceID, like the dictionary below; the IEnumerator is kept so
    /// CancelSkill can dispose it and run the coroutine's finally block.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null)
        {
            Debug.LogError("DoSkill 被一个空的 GameObject 调用！");
            return;
        }

        int callerId = caller.GetInstanceID();
        // An entry means a cast for this caller is still running, so a second call is ignored.
        if (_activeCoroutines.ContainsKey(callerId))
        {
            return;
        }

        // 从 caller 获取组件
        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        // Only the first entry of weapon_Scr is used; a null or empty array counts as having no
        // weapon.
        Basic_Weapon weapon = (basChr != null && basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[0] : null;

        // 严格检查所有必要组件和状态
        if (basChr == null || aiBasic == null)
        {
            Debug.LogError($"{caller.name} 缺少 Basic_CharactorController 或 AIUnit_Basic 组件！");
            return;
        }
        if (weapon == null)
        {
            Debug.LogError($"{caller.name} 缺少有效的武器组件 (weapon_Scr[0])！");
            return;
        }
        // A busy caster, a locked one (unoperable above zero) or one without a target is skipped
        // silently, unlike the missing-component cases, which log errors.
        if (basChr.isAction || basChr.unoperable > 0 || aiBasic.target == null)
        {
            return;
        }

        IEnumerator routine = this.SkillLifecycleCoroutine(caller, basChr, aiBasic, weapon);
        // The coroutine is hosted by the character component, and CancelSkill looks up the same
        // component to stop it.
        Coroutine skillCoroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[callerId] = skillCoroutine;
        _activeRoutines[callerId] = routine;
    }

    private IEnumerator SkillLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon)
    {
        int callerId = caller.GetInstanceID();
        Action stopCallback = () => CancelSkill(caller);
        // Captured before any swap so the finally block can restore it whether or not weaponSprite
        // was set.
        Sprite originalWeaponSprite = weapon.gunRdr.sprite;

        // The finally block runs on completion and, through Dispose, when the cast is cancelled, so
        // the sprite, action flag and subscription are restored on those exit paths.
        try
        {
            basChr.stopRightNow += stopCallback;
            basChr.unoperable = wholeTime; // 使用此技能的总时长锁定角色控制
            basChr.SetAction(true);

            // 更换武器贴图
            if (weaponSprite != null)
            {
                weapon.gunRdr.sprite = weaponSprite;
            }

            // 执行前摇动画
            if (preClip != null && basChr._animator != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, preClip, basChr._animator,2);
            }
            if (say)
            {
                AudioManager.Instance.PlaySFXAtPosition(say, basChr.transform.position, 1f);
            }
            // --- 前摇阶段：锁定目标 ---
            float timer = 0f;
            while (timer < preparationTime)
            {
                // The target is read through the character's own AI reference; a lost target
                // keeps the last aim.
                if (basChr.aIBasic.target != null)
                    basChr.weaponToPos = basChr.aIBasic.target.transform.position; // 持续面向目标
                basChr.AllTurn();
                timer += Time.deltaTime;
                yield return _waitForUnpause; // 等待时间/暂停解除
            }

            // --- 开火 ---
            if (basChr.aIBasic.target != null)
                basChr.weaponToPos = basChr.aIBasic.target.transform.position; // 最后一次锁定目标位置
            basChr.AllTurn();
            FireBullet(weapon);
            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position, 1f);
            }
            // 等待剩余的技能总时长
            float remainingTime = wholeTime - preparationTime;
            if (remainingTime > 0)
            {
                yield return PausableCoroutine.WaitForSeconds(remainingTime);
            }
        }
        finally
        {
            Debug.Log($"[{caller.name}] 执行单发火箭弹技能的 finally 清理块。");
            if (caller != null)
            {
                if (basChr != null)
                {
                    basChr.SetAction(false);
                    // The 5 s weak window follows every exit through this block, a cancel
                    // included.
                    basChr.IntoWeak(5f);
                    basChr.stopRightNow -= stopCallback;
                    basChr.aniManager.OpenWeaponRootObj();
                }

                if (weapon != null)
                {
                    weapon.gunRdr.sprite = originalWeaponSprite; // 恢复原始武器贴图
                }
            }
            // Removing both entries here lets the caller cast again and lets IsActive turn false
            // once no caller remains.
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
            _activeRoutines.Remove(callerId);
        }
    }
    
    private void FireBullet(Basic_Weapon weapon)
    {
        if (weapon != null && myBullet != null)
        {
            // 调用开火组件的创建子弹方法
            weapon.Dofire.CreateTheBullet(weapon.gameObject, 5f, myBullet);
        }
        else
        {
            Debug.LogWarning("无法开火：武器、开火组件或子弹预制件为空。");
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        if (_activeCoroutines.TryGetValue(callerId, out Coroutine coroutine))
        {
            MonoBehaviour runner = caller.GetComponent<Basic_CharactorController>();
            // StopCoroutine is skipped when the runner is missing or inactive; the enumerator is
            // still disposed below, so the finally block runs either way.
            if (runner != null && runner.isActiveAndEnabled)
            {
                runner.StopCoroutine(coroutine);
            }
            if (_activeRoutines.TryGetValue(callerId, out IEnumerator routine))
            {
                // Removed before Dispose, and the finally block removes it again; Remove on a
                // missing key just returns false.
                _activeRoutines.Remove(callerId);
                (routine as IDisposable)?.Dispose();
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    public override void Initialize(GameObject caller)
    {
        // 此技能无需特殊初始化
    }
    
    public override void Cleanup()
    {
        // Drops every tracking entry, which lets any caller start a new cast.
        _activeCoroutines.Clear();
        _activeRoutines.Clear();
    }

    public override bool IsActive()
    {
        // True while at least one caller has a tracked cast.
        return _activeCoroutines.Count > 0;
    }

    public override void Reset()
    {
        // 防御性编程，确保所有残留的技能被清理
        _activeCoroutines.Clear();
        _activeRoutines.Clear();
    }
}
