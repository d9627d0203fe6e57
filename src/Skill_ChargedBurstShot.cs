/*
 * Runs a charge-then-burst attack for an AI-controlled character. DoSkill checks that the caller
 * has a controller, an AI unit with a target, and an active weapon, then starts SkillLifecycle as
 * a coroutine on the controller. The coroutine charges for chargeTime while turning toward the
 * target, fires up to fireCount shots spaced by fireInterval, then waits endLagTime, and its
 * finally block restores the character. Coroutine handles and charge effects are stored per caller
 * in dictionaries keyed by GameObject instance ID. CancelSkill stops a caller's coroutine from
 * outside and undoes the state changes itself, and Cleanup and Reset drop all bookkeeping.
 */
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewChargedBurstSkill", menuName = "自定义技能/蓄力持续爆发射击(锁定移动+动画)")]
public class Skill_ChargedBurstShot : SkillBase
{
    [Header("时间与频率")]
    [Tooltip("蓄力时间")]
    public float chargeTime = 1.2f;
    [Tooltip("发射子弹的总数")]
    public int fireCount = 8;
    [Tooltip("子弹之间的发射间隔")]
    public float fireInterval = 0.15f;
    [Tooltip("期间的瞄准速度")]
    public float aimSpeed = 50f;

    [Header("动画配置")]
    [Tooltip("技能动画")]
    public AnimationClip castClip;
    [Tooltip("武器动画")]
    public AnimationClip weaponClip;


    [Header("子弹与表现")]
    [Tooltip("发射的子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("蓄力期间显示的特效")]
    public GameObject chargeEffectPrefab;
    [Tooltip("每次开火时的枪口闪光(可选)")]
    public GameObject muzzleFlashPrefab;
    [Tooltip("是否隐藏武器节点")]
    public bool hideWeaponRoot = false;
    [Tooltip("发射结束后的硬直/后摇时间")]
    public float endLagTime = 0f;
    [Tooltip("可以移动中攻击")]
    public bool canMove = false;

    [Header("音效配置")]
    [Tooltip("蓄力开始音效")]
    public AudioClip chargeStartAudio;
    [Tooltip("单发开火音效")]
    public AudioClip fireAudio;

    // 独立管理每个角色的协程与特效 (支持多角色同时施法)
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Holds the charge effect only between its creation and the end of charging, so cancel or
    /// cleanup can destroy an effect the coroutine never got to remove.
    /// </summary>
    private readonly Dictionary<int, GameObject> _activeEffects = new Dictionary<int, GameObject>();

    /// <summary>
    /// One static instance is yielded by every wait loop of every caller, instead of allocating a
    /// new yield object on each pass.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    #region 接口
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        // A caller already present in the map is ignored, so repeated DoSkill calls during a cast
        // neither restart nor stack it.
        if (_activeCoroutines.ContainsKey(callerId)) return;

        if (!caller.TryGetComponent(out Basic_CharactorController basChr)) return;
        if (!caller.TryGetComponent(out AIUnit_Basic aiBasic)) return;

        // The active weapon is the array entry at weapon_Active. A null or empty weapon array
        // gives no weapon, and the cast is refused below.
        Basic_Weapon weapon = basChr.weapon_Scr != null && basChr.weapon_Scr.Length != 0
                                ? basChr.weapon_Scr[basChr.weapon_Active]
                                : null;
        if (aiBasic.target == null || weapon == null)
        {
            return;
        }

        // The placeholder is written before StartCoroutine because the coroutine body runs
        // synchronously up to its first yield. If the run ends in that stretch, its finally
        // removes the key, and the ContainsKey check on the next line keeps the finished run from
        // being registered again.
        _activeCoroutines[callerId] = null;
        // The coroutine is hosted on the character's controller, so its lifetime is tied to that
        // component and GameObject rather than to this asset.
        Coroutine co = basChr.StartCoroutine(SkillLifecycle(caller, basChr, aiBasic, weapon));
        if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines[callerId] = co;
    }

    private IEnumerator SkillLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon)
    {
        int id = caller.GetInstanceID();
        GameObject chargeEffect = null;

        // One delegate instance is kept so the same reference can be added to stopRightNow here
        // and removed in finally. A fresh lambda there would not match it.
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            basChr.stopRightNow += stopCallback;

            // When canMove is false, movement is locked and the action flag is set for the whole
            // cast. The finally block re-enables movement and clears the flag regardless of this
            // setting.
            if (!canMove)
            {
                basChr.canMove = false;
                basChr.SetAction(true);
            }

            if (hideWeaponRoot)
            {
                basChr.aniManager.isWeaponRootOpen = false;
            }


            // ============ 启动瞬发动画 ============
            if (castClip != null)
            {
                Controller2D.QuickChangeAnimation(basChr, castClip, basChr._animator,0, 0);
            }

            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
            }


            // ============ 蓄力阶段 ============
            if (chargeEffectPrefab != null && weapon.firePos != null)
            {
                // Without weapon hiding, the effect is parented to the fire point and follows the
                // muzzle. With the weapon hidden, it sits on the character's animated body
                // instead, while still taking its spawn rotation from the fire point.
                if (!hideWeaponRoot)
                {
                    chargeEffect = Instantiate(chargeEffectPrefab, weapon.firePos.transform.position, weapon.firePos.transform.rotation);
                    chargeEffect.transform.SetParent(weapon.firePos.transform);
                }
                else
                {
                    chargeEffect = Instantiate(chargeEffectPrefab, basChr.aniCharactor.transform.position, weapon.firePos.transform.rotation);
                    chargeEffect.transform.SetParent(basChr.aniCharactor.transform);
                }
                // Applied after parenting, this replaces the spawn rotation with a fixed half turn
                // about Z relative to the new parent.
                chargeEffect.transform.localRotation = Quaternion.Euler(0f, 0f, 180);
                _activeEffects[id] = chargeEffect;
            }

            if (chargeStartAudio != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(chargeStartAudio, caller.transform.position);
            }

            // Elapsed time is summed from Time.deltaTime at each resumption. For example,
            // chargeTime 1.2 with frames of about 0.0167 s gives roughly 72 passes, and a
            // chargeTime of zero or less skips charging entirely.
            float timer = 0f;
            while (timer < chargeTime)
            {
                // 蓄力途中会阻塞攻击但保持瞄准目标
                UpdateAiming(basChr, aiBasic);

                // Refilling the cooldown to its maximum on every pass keeps the weapon's own fire
                // timer from running out while charging.
                weapon.Dofire.FireCD = weapon.Dofire.FireCDMax;
                timer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // The effect leaves the map as soon as charging ends, so a later cancel finds nothing
            // to destroy.
            if (chargeEffect != null)
            {
                Object.Destroy(chargeEffect);
                _activeEffects.Remove(id);
            }

            // ============ 发射阶段 ============
            for (int i = 0; i < fireCount; i++)
            {
                // ====== 发射开始前安全拦截 ======
                if (!basChr.isAlive || aiBasic.target == null)
                {
                    break; // 死亡或目标丢失，直接跳出剩余子弹发射循环
                }

                // Re-aiming right before each shot makes every bullet use the target's current
                // position, even if the target moved during the interval.
                UpdateAiming(basChr, aiBasic);

                if (bulletPrefab != null)
                {
                    // ---------------- 机枪模式：持续固定开火 ----------------
                    if (weapon.isAim && !hideWeaponRoot)
                    {
                        // When weaponClip is set, the clip is played here and false is passed to
                        // CreateTheBullet; otherwise true is passed. That flag is the only
                        // difference between the two paths.
                        bool getWeaponAniBool = true;
                        if (weaponClip != null)
                        {
                            getWeaponAniBool = false;
                            weapon.weaponAnimator.Play(weaponClip.name.ToString(), 0, 0f);
                        }
                        weapon.Dofire.CreateTheBullet(weapon.gameObject, 0f, bulletPrefab, getWeaponAniBool, true, true, false);
                    }
                    else // ---------------- 重炮/瞄准模式：朝着目标开火 ----------------
                    {
                        // In this branch bullets spawn at the character's position rather than at
                        // the fire point, aimed straight at the target in 2D.
                        Vector3 firePosVec = basChr.transform.position;
                        Vector2 dirV2 = (Vector2)aiBasic.target.transform.position - (Vector2)firePosVec;
                        // For example, a target 3 units right and 3 up gives Atan2(3, 3) = 45
                        // degrees, and a target 2 units straight left gives 180.
                        float angle = Mathf.Atan2(dirV2.y, dirV2.x) * Mathf.Rad2Deg;

                        // 从池中生成子弹
                        GameObject bulletObj = ObjectPoolManager.Instance.GetObject(bulletPrefab, firePosVec, Quaternion.identity);
                        // The pooled object is requested with identity rotation and turned
                        // afterwards, so a reused bullet gets a fresh heading on each shot.
                        bulletObj.transform.rotation = Quaternion.Euler(0f, 0f, angle); // 设置初始朝向

                        // 赋值子弹属性
                        BulletsCreate bulletScript = bulletObj.GetComponent<BulletsCreate>();
                        // Team, damage, owner, weapon and scale are copied onto the bullet. A
                        // prefab without BulletsCreate is still fired but receives none of them.
                        if (bulletScript != null)
                        {
                            bulletScript.team = basChr.team;
                            bulletScript.Damage = weapon.Dofire.Damage;
                            bulletScript.SpecialDamage = weapon.Dofire.specialDamage;
                            bulletScript.weaponScr = weapon;
                            bulletScript.ownerBasicChr = basChr;
                            bulletScript.scale = weapon.Dofire.bulletScale;
                        }

                        if (weaponClip == null)
                        {
                            weapon.Dofire.PlayFireAnima();
                        }
                        else
                        {
                            weapon.weaponAnimator.Play(weaponClip.name.ToString(), 0, 0f);
                        }
                        // The shake direction is the unnormalized vector to the target, with
                        // duration and distance taken from the weapon's fire settings.
                        weapon.Dofire.CameraShake(dirV2, weapon.Dofire.ShockDr, weapon.Dofire.ShockDis);
                    }
                }


                // The muzzle flash and fire sound run on every iteration that reaches here,
                // including when bulletPrefab is null.
                if (muzzleFlashPrefab != null && weapon.firePos != null)
                {
                    ObjectPoolManager.Instance.GetObject(muzzleFlashPrefab, weapon.firePos.transform.position, weapon.firePos.transform.rotation);
                }
                if (fireAudio != null)
                {
                    AudioManager.Instance.PlaySFXAtPosition(fireAudio, caller.transform.position);
                }

                // The wait also follows the last shot. With fireCount 8 and fireInterval 0.15, the
                // burst lasts about 8 × 0.15 = 1.2 s before end lag begins.
                float intervalTimer = 0f;
                while (intervalTimer < fireInterval)
                {
                    // 开火间隔阶段会阻塞攻击但保持瞄准目标
                    UpdateAiming(basChr, aiBasic);

                    intervalTimer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
            }

            // 发射结束硬直
            if (endLagTime > 0f)
            {
                float lagTimer = 0f;
                while (lagTimer < endLagTime)
                {
                    // 硬直阶段会阻塞攻击但保持瞄准目标
                    UpdateAiming(basChr, aiBasic);

                    lagTimer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
            }
        }
        finally
        {
            // This runs when the phases finish, when the burst breaks out early, or when the
            // iterator is disposed. Unity's null check skips the controller restore if the
            // character is already destroyed.
            if (basChr != null)
            {
                basChr.stopRightNow -= stopCallback;
                basChr.canMove = true;
                basChr.SetAction(false);
                if (hideWeaponRoot)
                {
                    basChr.aniManager.isWeaponRootOpen = true;
                }
                // SetUpZero and IntoWeak(2) are applied only on this path, after movement and the
                // weapon root are restored.
                basChr.SetUpZero();
                basChr.IntoWeak(2);
            }

            if (_activeEffects.TryGetValue(id, out GameObject effect))
            {
                if (effect != null) Object.Destroy(effect);
                _activeEffects.Remove(id);
            }

            // Removing the caller last reopens DoSkill for it and lets IsActive fall to false once
            // no caller remains.
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// Does nothing without an AI unit or target. Otherwise it sets the aim point to the target and
    /// turns toward it at aimSpeed.
    /// </summary>
    private void UpdateAiming(Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        if (aiBasic != null && aiBasic.target != null)
        {
            basChr.weaponToPos = aiBasic.target.transform.position;
            basChr.AtkTurningBySpeed(aimSpeed); // 中途瞄准
        }
    }

    /// <summary>
    /// Stopping a coroutine from outside does not run its finally block, so this method restores
    /// movement, the action flag and the weapon root, and destroys any charge effect itself.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        // 强行打断协程，并恢复角色状态
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine co))
        {
            // StopCoroutine is attempted only when a handle exists; a null placeholder left by a
            // DoSkill still in progress is just removed.
            if (co != null && caller.TryGetComponent<Basic_CharactorController>(out var owner)) owner.StopCoroutine(co);
            _activeCoroutines.Remove(callerId);
        }
        if (caller.TryGetComponent<Basic_CharactorController>(out var basChr))
        {
            basChr.canMove = true;
            basChr.SetAction(false);
            if (hideWeaponRoot)
            {
                basChr.aniManager.isWeaponRootOpen = true;
            }
            if (_activeEffects.TryGetValue(callerId, out GameObject effect))
            {
                if (effect != null) Object.Destroy(effect);
                _activeEffects.Remove(callerId);
            }
        }
    }

    /// <summary>
    /// Destroys every tracked charge effect and forgets all callers without stopping their
    /// coroutines, so IsActive reports false and DoSkill accepts those callers again.
    /// </summary>
    public override void Cleanup()
    {
        foreach (var effect in _activeEffects.Values)
            if (effect != null) Object.Destroy(effect);
        _activeEffects.Clear();
        _activeCoroutines.Clear();
    }

    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// True while any caller has a cast in progress, since the maps are shared by every caster
    /// using this asset.
    /// </summary>
    public override bool IsActive()
    {
        return _activeCoroutines.Count > 0;
    }
    #endregion
}
