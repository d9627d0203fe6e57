/*
 * Runs a three-rocket attack for an AI-controlled character as a coroutine hosted on the caller's
 * Basic_CharactorController. DoSkill checks the caller, its components, weapon_Scr[0] and a live
 * target. It then starts SkillLifecycleCoroutine and records both the Coroutine handle and the
 * iterator under the caller's instance ID, so one skill asset serves many callers but only one
 * cast per caller at a time. The lifecycle locks the character, fires through WaitAndFire at the
 * three configured times, waits out the rest, and restores state in its finally block. CancelSkill
 * stops the coroutine and disposes the iterator so that finally still runs.
 */
using CharatorController2D;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;

// ---------------------------
// 3发火箭弹技能
// ---------------------------
[CreateAssetMenu(fileName = "NewTripleRocketSkill", menuName = "自定义技能/3发火箭弹")]
public class Skill_TripleRocketLauncher : SkillBase
{
    [Header("时间设置")]
    [Tooltip("技能全部时长")]
    public float wholeTime = 4f;
    /// <summary>
    /// Firing times are measured from the start of the skill, not from the previous rocket; the
    /// lifecycle turns them into gaps, so with 0.5, 1 and 1.5 each rocket waits 0.5 s.
    /// </summary>
    [Tooltip("第一发火箭发射时间（秒）")]
    public float firstRocketTime = 0.5f;
    [Tooltip("第二发火箭发射时间（秒）")]
    public float secondRocketTime = 1f;
    [Tooltip("第三发火箭发射时间（秒）")]
    public float thirdRocketTime = 1.5f;
    /// <summary>
    /// Subtracted from the tail wait after the third rocket: with defaults, 4 - 1.5 - 0.5 leaves 2
    /// s of extra waiting.
    /// </summary>
    [Tooltip("显示武器的后置时间（秒）")]
    public float lateShowWeaponTime = 0.5f;
    
    [Header("子弹设置")]
    public GameObject myBullet;
    [Header("动画设置")]
    public AnimationClip skillClip;
    public AudioClip say;
    public AudioClip say2;

    // 存储当前角色正在运行的协程，使用实例ID作为键值防止重复释放
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Keeps the iterator itself, not just the Coroutine handle, because CancelSkill needs the
    /// iterator to Dispose it.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();

    // 复用WaitForUnpause对象，避免GC
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null)
        {
            Debug.LogError($"DoSkill 被一个空的 GameObject 调用！");
            return;
        }

        int callerId = caller.GetInstanceID();

        // 使用ID检查可以更快地判断协程是否存在
        if (_activeCoroutines.ContainsKey(callerId))
        {
            return; // 技能正在运行，忽略新的调用
        }

        // 假设这些组件在这一帧是稳定的，可以在这里一次性获取
        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        
        // 预先检查关键组件
        Basic_Weapon weaponToUse = (basChr != null && basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) 
            ? basChr.weapon_Scr[0] 
            : null;

        if (basChr == null || aiBasic == null)
        {
            Debug.LogError($"{caller.name} 缺少 Basic_CharactorController 或 AIUnit_Basic 组件！");
            return;
        }
        
        if (weaponToUse == null)
        {
            Debug.LogError($"{caller.name} 缺少有效的武器组件 (weapon_Scr[0])！");
            return;
        }

        // 检查角色是否可以释放技能
        if (basChr.isAction || basChr.unoperable > 0 || aiBasic.target == null)
        {
            return;
        }

        // 启动新的协程
        IEnumerator routine = SkillLifecycleCoroutine(caller, basChr, aiBasic, weaponToUse);
        // The iterator is stored before StartCoroutine because Unity runs the body up to its first
        // yield inside that call. The Coroutine handle can only be stored once StartCoroutine
        // returns.
        _activeRoutines[callerId] = routine;
        Coroutine coroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[callerId] = coroutine;
    }

    /// <summary>
    /// <para>技能生命周期协程，管理从开始到结束的整个技能流程，包括开火时机和清理。</para>
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon)
    {
        int callerId = caller.GetInstanceID();
        // Held in a local so the exact same delegate instance is added to stopRightNow and later
        // removed in finally; a fresh lambda there would not match and would stay subscribed.
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            // --- 技能开始 ---
            basChr.stopRightNow += stopCallback;
            // With the default wholeTime of 4 this is 4.2, a little longer than the skill itself;
            // DoSkill refuses to start while unoperable is above zero.
            basChr.unoperable = wholeTime + 0.2f;
            basChr.SetAction(true);
            basChr.aniManager.isWeaponRootOpen = false;

            if (skillClip != null && basChr._animator != null)
            {
                Controller2D.QuickChangeAnimation(basChr, skillClip, basChr._animator, 0, 0);
            }

            AudioManager.Instance.PlaySFXAtPosition(say, basChr.transform.position);

            // --- 按顺序等待并开火 ---
            yield return WaitAndFire(firstRocketTime, basChr, weapon);
            Debug.Log($"[{caller.name}] 执行第一发火箭。");

            // Gaps are differences of absolute times, here 1 - 0.5 = 0.5. If a later time is not
            // greater than the earlier one, the gap is zero or negative and WaitAndFire fires in
            // the same frame.
            yield return WaitAndFire(secondRocketTime - firstRocketTime, basChr, weapon);
            Debug.Log($"[{caller.name}] 执行第二发火箭。");

            yield return WaitAndFire(thirdRocketTime - secondRocketTime, basChr, weapon);
            Debug.Log($"[{caller.name}] 执行第三发火箭。");

            // --- 技能收尾 ---
            float remainingTime = wholeTime - thirdRocketTime - lateShowWeaponTime;
            if (remainingTime > 0)
            {
                yield return PausableCoroutine.WaitForSeconds(remainingTime);
            }

            


        }
        finally
        {
            // --- 技能结束/清理 ---
            // 确保在任何情况下，包括协程被外部中断，都执行清理

            // 检查组件是否仍然存在，防止角色已被销毁
            if (caller != null && basChr != null)
            {
                basChr.SetAction(false);
                basChr.stopRightNow -= stopCallback;
                // Reached on normal completion and, through Dispose in CancelSkill, on
                // cancellation too, so each ending with a still-existing caller calls
                // IntoWeak(5f).
                basChr.IntoWeak(5f);
                basChr.aniManager.isWeaponRootOpen = true; // 恢复武器显示
            }
            
            // 从字典中移除此协程
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
            _activeRoutines.Remove(callerId);
        }
    }
    
    /// <summary>
    /// <para>辅助协程：等待指定时间，在等待期间持续瞄准，最后开火。</para>
    /// </summary>
    private IEnumerator WaitAndFire(float waitTime, Basic_CharactorController basChr, Basic_Weapon weapon)
    {
        // 如果等待时间无效，直接开火
        if (waitTime <= 0)
        {
            // A zero or negative gap aims once at the current target and fires at once, without
            // the per-frame AllTurn facing update.
            if (basChr.aIBasic.target != null)
                basChr.weaponToPos = basChr.aIBasic.target.transform.position;
            FireBullet(weapon);
            AudioManager.Instance.PlaySFXAtPosition(say2, basChr.transform.position);
            yield break; // 结束子协程
        }

        float timer = 0f;
        // Time accumulates one frame's deltaTime per pass, so the shot happens on the first frame
        // where the total reaches waitTime. Until then the weapon stays hidden and weaponToPos
        // follows the target every frame.
        while (timer < waitTime)
        {
            // 检查角色是否在等待过程中被销毁
            if (basChr != null)
            {
                basChr.aniManager.isWeaponRootOpen = false; // 保持隐藏
                if (basChr.aIBasic.target != null)
                    basChr.weaponToPos = basChr.aIBasic.target.transform.position; // 持续瞄准
                basChr.AllTurn(); // 更新朝向
            }

            timer += Time.deltaTime; // 手动增加当前帧的经过时间
            yield return _waitForUnpause; // 使用复用的 WaitForUnpause
        }


        

        FireBullet(weapon);
        AudioManager.Instance.PlaySFXAtPosition(say2, basChr.transform.position);
    }

    /// <summary>
    /// <para>辅助函数：实际产生子弹。</para>
    /// </summary>
    private void FireBullet(Basic_Weapon weapon)
    {
        // A missing weapon or bullet prefab only logs a warning; WaitAndFire still plays say2 and
        // the sequence carries on.
        if (weapon != null && myBullet != null)
        {
            weapon.Dofire.CreateTheBullet(weapon.gameObject, 20f, myBullet, false);
            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, weapon.transform.position);
            }
        }
        else
        {
            Debug.LogWarning("无法开火：武器、开火组件或子弹预制件为空。");
        }
    }
    
    /// <summary>
    /// <para>强制停止指定角色的火箭弹技能。</para>
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return; // 对象已被销毁，无需处理
        
        int callerId = caller.GetInstanceID();
        // The weapon root is restored before the coroutine is stopped. Disposing the routine
        // afterwards triggers the finally block, which sets it again.
        caller.GetComponent<Basic_CharactorController>().aniManager.isWeaponRootOpen = true;
        // 尝试从字典中获取并停止协程
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine coroutine))
        {
            // StopCoroutine is only called while the component is active. The coroutine was
            // started on basChr, and it is stopped through the same controller.
            if (caller.TryGetComponent<Basic_CharactorController>(out var monoBehaviour) && monoBehaviour.isActiveAndEnabled)
            {
                monoBehaviour.StopCoroutine(coroutine);
            }
            _activeCoroutines.Remove(callerId);
        }
        if (_activeRoutines.TryGetValue(callerId, out IEnumerator routine))
        {
            // The finally block run by Dispose unhooks stopRightNow, calls SetAction(false) and
            // IntoWeak(5f), and repeats the map removals, which do nothing once the entries are
            // gone.
            _activeRoutines.Remove(callerId);
            (routine as System.IDisposable)?.Dispose();
        }
    }

    public override void Initialize(GameObject caller)
    {
    }
    public override void Cleanup()
    {
        _activeCoroutines.Clear();
    }

    public override bool IsActive()
    {
        // True while any caller of this asset has a cast in progress, not just one particular
        // caller.
        return _activeCoroutines.Count > 0;
    }
    
    public override void Reset()
    {
        _activeCoroutines.Clear();
    }
}
