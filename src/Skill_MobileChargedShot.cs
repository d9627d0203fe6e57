/*
 * Runs a single charged shot for an AI-controlled character. DoSkill validates the controller, AI
 * unit, target and active weapon, then starts SkillLifecycle on the controller. The coroutine
 * shows a charge effect at the fire point and keeps turning toward the target with the weapon
 * cooldown held full for chargeTime. It then fires one bullet through the weapon's own bullet
 * creation and plays the fire sound. The iterator itself is stored per caller beside the coroutine
 * handle, so CancelSkill can dispose it and make its finally block apply IntoWeak and unsubscribe
 * from stopRightNow.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenuAttribute(fileName = "NewMobileChargedSkill", menuName = "自定义技能/移动蓄力重炮_Destroy版")]
public class Skill_MobileChargedShot : SkillBase
{
    [Header("参数设置")]
    [Tooltip("蓄力时间")]
    public float chargeTime = 1.5f;
    [Tooltip("蓄力期间的瞄准速度（100为瞬间锁定）")]
    public float aimSpeed = 100f;

    [Header("子弹与效果")]
    [Tooltip("发射的子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("蓄力期间显示的特效")]
    public GameObject chargeEffectPrefab;
    [Tooltip("开火瞬间的音效")]
    public AudioClip fireAudio;
    [Tooltip("蓄力开始时的音效")]
    public AudioClip chargeStartAudio;

    // 独立管理每个角色的协程与特效
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Keeps the iterator object behind each coroutine, since that object is what can be disposed
    /// to run the cleanup in SkillLifecycle's finally.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    private readonly Dictionary<int, GameObject> _activeEffects = new Dictionary<int, GameObject>();

    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(callerId)) return;

        if (!caller.TryGetComponent(out Basic_CharactorController basChr)) return;
        if (!caller.TryGetComponent(out AIUnit_Basic aiBasic)) return;

        Basic_Weapon weapon = basChr.weapon_Scr != null && basChr.weapon_Scr.Length != 0
                                ? basChr.weapon_Scr[basChr.weapon_Active]
                                : null;
        if (aiBasic.target == null || weapon == null)
        {
            return;
        }

        // The placeholder key exists before the coroutine's synchronous first step, and the
        // ContainsKey check below stops a run that already finished from being registered again.
        _activeCoroutines[callerId] = null;
        // The iterator is created and recorded before StartCoroutine, so a cancel triggered during
        // the first synchronous step can already find it.
        IEnumerator routine = SkillLifecycle(caller, basChr, aiBasic, weapon);
        _activeRoutines[callerId] = routine;
        Coroutine co = basChr.StartCoroutine(routine);
        if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines[callerId] = co;
    }

    private IEnumerator SkillLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon)
    {
        int id = caller.GetInstanceID();
        GameObject activeEffect = null;

        // 创建紧急停止回调
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            // 注册停止事件
            basChr.stopRightNow += stopCallback;

            // ============ 蓄力阶段 ============
            if (chargeEffectPrefab != null && weapon.firePos != null)
            {
                // 设置父节点并重置旋转
                activeEffect = Instantiate(chargeEffectPrefab, weapon.firePos.transform.position, weapon.firePos.transform.rotation);
                activeEffect.transform.SetParent(weapon.firePos.transform);
                activeEffect.transform.localRotation = Quaternion.Euler(0f, 0f, 180);
                _activeEffects[id] = activeEffect;
            }

            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
            }


            if (chargeStartAudio != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(chargeStartAudio, caller.transform.position);
            }

            // Charge length follows summed Time.deltaTime. For example, chargeTime 1.5 at about
            // 0.0167 s per resumption gives roughly 90 passes of re-aiming.
            float timer = 0f;
            while (timer < chargeTime)
            {
                // 蓄力期间保持瞄准目标
                if (aiBasic.target != null)
                {
                    basChr.weaponToPos = aiBasic.target.transform.position;
                    basChr.AtkTurningBySpeed(aimSpeed);
                }

                // Holding FireCD at its maximum keeps the weapon's own firing cooldown from
                // expiring during the charge.
                weapon.Dofire.FireCD = weapon.Dofire.FireCDMax;
                timer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // ============ 开火阶段 ============
            if (activeEffect != null) { Object.Destroy(activeEffect); activeEffect = null;  _activeEffects.Remove(id); }

            // 通过 Dofire.CreateTheBullet 发射重炮弹体
            if (bulletPrefab != null)
            {
                // Only one bullet is created, and the cooldown is refilled right after, so it
                // restarts from full after the shot.
                weapon.Dofire.CreateTheBullet(weapon.gameObject, 0f, bulletPrefab, true, true, true, false);
                // 重置射击冷却
                weapon.Dofire.FireCD = weapon.Dofire.FireCDMax;
            }

            // The fire sound plays even when bulletPrefab is null and no bullet was created.
            if (fireAudio != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(fireAudio, caller.transform.position);
            }
        }
        finally
        {
            if (basChr != null)
            {
                // IntoWeak(2.5f) is applied on each exit through finally, whether the shot
                // completed or the iterator was disposed by CancelSkill.
                basChr.IntoWeak(2.5f);
            }
            // 兜底销毁特效
            if (activeEffect != null) Object.Destroy(activeEffect);
            // activeEffect is nulled after charging, so the destroy above matters only when the
            // run ends mid-charge. The map entry is removed either way.
            if (_activeEffects.ContainsKey(id)) _activeEffects.Remove(id);

            // 取消注册事件
            if (basChr != null)
            {
                basChr.stopRightNow -= stopCallback;
            }

            // Removing both entries lets DoSkill accept the caller again. When reached from
            // CancelSkill they are already gone, and these removals do nothing.
            _activeCoroutines.Remove(id);
            _activeRoutines.Remove(id);
        }
    }

    /// <summary>
    /// The effect is destroyed before the coroutine is stopped; Dispose then runs the
    /// coroutine's finally.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        // 销毁特效并强行打断协程
        if (_activeEffects.TryGetValue(callerId, out GameObject effect))
        {
            if (effect != null) Object.Destroy(effect);
            _activeEffects.Remove(callerId);
        }
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine co))
        {
            // Only a non-null handle is stopped. A null placeholder from a DoSkill still in
            // progress is simply removed.
            if (co != null && caller.TryGetComponent<Basic_CharactorController>(out var mb)) mb.StopCoroutine(co);
            _activeCoroutines.Remove(callerId);
            // StopCoroutine skips the finally block; Dispose runs it.
            if (_activeRoutines.TryGetValue(callerId, out IEnumerator routine))
            {
                // The entry is removed before Dispose, so the removals inside the coroutine's
                // finally find nothing left.
                _activeRoutines.Remove(callerId);
                (routine as System.IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Destroys tracked effects and clears all three maps without stopping or disposing any running
    /// coroutine.
    /// </summary>
    public override void Cleanup()
    {
        foreach (var effect in _activeEffects.Values)
            if (effect != null) Object.Destroy(effect);
        _activeEffects.Clear();
        _activeCoroutines.Clear();
        _activeRoutines.Clear();
    }

    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// True while any caller of this shared asset has a shot in progress.
    /// </summary>
    public override bool IsActive()
    {
        return _activeCoroutines.Count > 0;
    }
}
