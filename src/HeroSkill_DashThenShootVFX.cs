/*
 * Runs a dash followed by a burst of shots on a character. DoSkill starts one coroutine per caller
 * on that character's own controller and records it by the caller's instance ID, so one skill
 * asset can serve several characters at once. The coroutine locks action and movement and pushes
 * the character toward its aim point. After dashDuration it damps the velocity, fires shootCount
 * shots through ExecuteFire, then waits out the rest of actionDuration. The finally block and
 * CancelSkill both restore the character, and while the skill runs, the character's stopRightNow
 * event leads into CancelSkill.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using CharatorController2D;
using System.Collections.Generic;

/// <summary>
/// 英雄通用技能_冲刺射击_优化版
/// 将冲刺交给角色主控（Rigidbody2D），通过协程在冲刺后修正速度并独立执行射击
/// </summary>
[CreateAssetMenu(fileName = "NewDashShootWithVFX", menuName = "自定义技能/英雄-冲刺射击_优化版")]
public class HeroSkill_DashThenShootVFX : SkillBase
{
    [Header("表现配置")]
    [Tooltip("射击/冲刺时播放的角色动画")]
    public AnimationClip fireClip;
    public GameObject dashVFX;

    [Header("射击配置")]
    [Tooltip("子弹预制体 (为空则使用武器默认子弹)")]
    public GameObject bulletPrefab;
    [Tooltip("射击时生成的额外特效/脉冲")]
    public GameObject shootEffectPrefab;
    public AudioClip fireSFX;
    public GameObject muzzleFlash;

    [Tooltip("是否在此期间隐藏武器节点")]
    public bool hideWeaponRoot = true;
    [Tooltip("动作锁定时间 (影响SetAction的时间)")]
    public float actionDuration = 0.5f;

    [Header("冲刺配置")]
    public float dashForce = 4500f;
    public float dashDuration = 0.2f;

    public int shootCount = 3;
    public float fireInterval = 0.08f;
    /// <summary>
    /// Distance along the aim direction at which bullets, shoot effects and muzzle flashes appear;
    /// with 1 and an aim of (1,0) they spawn one unit to the right of the character.
    /// </summary>
    public float spawnOffset = 1f;

    /// <summary>
    /// Maps caller instance ID to its running coroutine. An entry means the skill is active for
    /// that caller and blocks another DoSkill until the finally block or CancelSkill removes it.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID())) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        // Checks both the character's own pause flag and the global gameplay pause; a dead
        // character cannot start the skill.
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause || GlobalSettings.GamePlaySettings.isPause) return;

        // The coroutine runs on the character itself, and its handle is stored so CancelSkill can
        // stop it later.
        Coroutine routine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr));
        _activeCoroutines[caller.GetInstanceID()] = routine;
    }

    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        int callerId = chrScr.gameObject.GetInstanceID();
        // Read once, so every shot uses the weapon that was active at cast time, even if the
        // character switches weapons during the burst.
        Basic_Weapon currentWp = chrScr.weapon_Scr[chrScr.weapon_Active];
        // 1. 定义回调
        System.Action stopCallback = null;
        // The variable is declared as null first so the lambda can refer to itself and unsubscribe
        // before cancelling.
        stopCallback = () =>
        {
            if (chrScr != null)
            {
                chrScr.stopRightNow -= stopCallback;
            }
            CancelSkill(chrScr.gameObject);
        };

        try
        {
            // 2. 安全注册
            chrScr.stopRightNow += stopCallback;

            // --- 技能初始化 ---
            chrScr.SetAction(true);
            chrScr.canMove = false; // 冲刺期间锁定输入
            if (hideWeaponRoot && chrScr.aniManager != null) chrScr.aniManager.isWeaponRootOpen = false;

            if (fireClip != null && chrScr._animator != null)
                Controller2D.QuickChangeAnimation(chrScr, fireClip, chrScr._animator, layer: 2);

            if (actionAudio != null) AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position);

            // --- 冲刺阶段 ---
            Vector2 dashDir = (chrScr.weaponToPos - (Vector2)chrScr.transform.position).normalized;
            // When the aim point sits on the character, the normalized vector is zero, so the sign
            // of localScale.x picks the facing instead; a scale x of -1 dashes left.
            if (dashDir == Vector2.zero) dashDir = Vector2.right * chrScr.transform.localScale.x;

            chrScr.GiveForce(dashDir, dashForce);

            if (dashVFX != null)
            {
                ObjectPoolManager.Instance.GetObject(dashVFX, chrScr.transform.position, Quaternion.identity);
            }

            // 修正与过渡
            yield return PausableCoroutine.WaitForSeconds(dashDuration);
            // Keeps 30% of the dash velocity so the character slows before shooting; 10 units per
            // second becomes 3.
            if (chrScr.rig2D != null) chrScr.rig2D.velocity *= 0.3f;

            // --- 射击阶段 ---
            for (int i = 0; i < shootCount; i++)
            {
                // 如果角色在射击中死亡或被强制停止，跳出循环
                if (chrScr == null || chrScr.healthReal <= 0) break;

                // Aim is read again before every shot, so the burst follows a moving aim point.
                Vector2 fireDir = (chrScr.weaponToPos - (Vector2)chrScr.transform.position).normalized;
                ExecuteFire(chrScr, currentWp, fireDir);

                yield return PausableCoroutine.WaitForSeconds(fireInterval);
            }

            // --- 保持时间 ---
            float remaining = actionDuration - dashDuration - (shootCount * fireInterval);
            // With the defaults, 0.5 - 0.2 - 3 × 0.08 leaves 0.06 s to hold; a zero or negative
            // result skips the wait.
            if (remaining > 0) yield return PausableCoroutine.WaitForSeconds(remaining);
        }
        finally
        {
            if (chrScr != null)
            {
                // 恢复角色能力
                chrScr.canMove = true;
                chrScr.SetAction(false);

                // finally 块内的反注册
                chrScr.stopRightNow -= stopCallback;

                if (hideWeaponRoot && chrScr.aniManager != null) chrScr.aniManager.isWeaponRootOpen = true;

                // Puts the weapon that is active now back to idle, and only while the character is
                // still alive.
                if (chrScr.healthReal > 0 && chrScr.weapon_Scr[chrScr.weapon_Active] != null)
                    chrScr.weapon_Scr[chrScr.weapon_Active].Dofire.WeaponIdle();
            }
            if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines.Remove(callerId);
        }
    }

    private void ExecuteFire(Basic_CharactorController chrScr, Basic_Weapon weapon, Vector2 fireDir)
    {
        if (weapon != null)
            weapon.Dofire.PlayFireAnima();

        if (fireSFX != null) AudioManager.Instance.PlaySFXAtPosition(fireSFX, chrScr.transform.position);

        Vector3 spawnPos = chrScr.transform.position + (Vector3)(fireDir * spawnOffset);
        // Rotation about z in degrees; an aim of (0,1) gives 90.
        float angle = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;

        // 1. 生成子弹
        GameObject finalBp = bulletPrefab != null ? bulletPrefab : (weapon != null ? weapon.Dofire.Bullet : null);
        // The skill's own bulletPrefab wins, then the weapon's bullet; with neither, no bullet is
        // spawned.
        if (finalBp != null)
        {
            GameObject bgo = ObjectPoolManager.Instance.GetObject(finalBp, spawnPos, Quaternion.Euler(0, 0, angle));
            if (bgo.TryGetComponent<BulletsCreate>(out var bullet))
            {
                bullet.team = chrScr.team;
                bullet.ownerBasicChr = chrScr;
                if (weapon != null)
                {
                    bullet.weaponScr = weapon; // 必须挂载武器引用
                }
            }
        }

        // 2. 生成额外特效 (shootEffectPrefab)
        if (shootEffectPrefab != null)
        {
            GameObject sego = ObjectPoolManager.Instance.GetObject(shootEffectPrefab, spawnPos, Quaternion.identity);

            var map = GlobalSettings.GamePlaySettings.mapScr;
            // The effect goes under the map's VFX node when there is one, and any owner, war-cry
            // or bullet component on it is tied to the caster.
            if (map?.VFX != null) sego.transform.SetParent(map.VFX.transform);

            if (sego.TryGetComponent<Basic_OwnerCreate>(out var oc))
                oc.owner = chrScr;
            
            if (sego.TryGetComponent<WarCry_Effect>(out var oc2))
                oc2.ExecuteWarCry(chrScr, 24f);

            if (sego.TryGetComponent<BulletsCreate>(out var sbullet))
            {
                sbullet.team = chrScr.team;
                sbullet.ownerBasicChr = chrScr;
                if (weapon != null)
                {
                    sbullet.weaponScr = weapon; // 必须挂载武器引用
                }
            }
        }

        if (muzzleFlash != null) ObjectPoolManager.Instance.GetObject(muzzleFlash, spawnPos, Quaternion.identity);
    }

    /// <summary>
    /// Stops the stored coroutine only while the character is active and enabled. It then restores
    /// movement, action state and the weapon root directly and drops the ID, so the caller can cast
    /// again.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine routine))
        {
            Basic_CharactorController chrScr = caller.GetComponent<Basic_CharactorController>();
            if (chrScr != null)
            {
                // 如果对象正在被禁用或销毁，StopCoroutine 会报错
                // 添加安全检查
                if (chrScr.isActiveAndEnabled)
                {
                    chrScr.StopCoroutine(routine);
                }

                chrScr.canMove = true;
                chrScr.SetAction(false);
                if (hideWeaponRoot && chrScr.aniManager != null) chrScr.aniManager.isWeaponRootOpen = true;
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    public override void Reset() => Cleanup();
    /// <summary>
    /// Forgets every tracked caller without stopping their coroutines or restoring their
    /// characters.
    /// </summary>
    public override void Cleanup() => _activeCoroutines.Clear();
    public override bool IsActive(GameObject caller) => caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());
}
