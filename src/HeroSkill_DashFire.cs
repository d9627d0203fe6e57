/*
 * Fires three pistol shots in a row, each pushing the character backward with recoil and briefly
 * locking movement. DoSkill starts SkillLifecycleCoroutine on the character and records its handle
 * and iterator by instance ID, which blocks recasting until the burst ends. The coroutine switches
 * to weapon slot 0 and charges all three shots of ammo up front. For each shot it then applies
 * force, starts a separate MovementLockTask and calls ExecuteFire. Its finally block returns to
 * the original weapon, and CancelSkill, hooked to stopRightNow, stops the burst and restores
 * movement and action.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewPistolRecoilTriple_FinalFix", menuName = "自定义技能/AAA英雄-手枪后坐力三连发(动画彻底修复版)")]
public class HeroSkill_DashFire : SkillBase
{
    [Header("位移/后坐力配置")]
    [Tooltip("单次后坐力大小")]
    public float recoilForce = 3500f;
    [Tooltip("单次射击后的锁定时间")]
    public float lockDuration = 0.05f;

    [Header("射击配置")]
    [Tooltip("子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("枪口火光")]
    public GameObject muzzleVFX;
    [Tooltip("射击音效")]
    public AudioClip fireSFX;

    [Header("时间轴")]
    [Tooltip("连发间隔")]
    public float fireInterval = 0.12f;

    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    private readonly Dictionary<int, IEnumerator> _activeIterators = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID())) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause || GlobalSettings.GamePlaySettings.isPause) return;

        // Slot 0 may still be null; shots then use bulletPrefab alone, with no weapon damage or
        // animation.
        if (chrScr.weapon_Scr.Length == 0) return;

        IEnumerator iterator = SkillLifecycleCoroutine(chrScr);
        Coroutine routine = chrScr.StartCoroutine(iterator);
        _activeCoroutines[caller.GetInstanceID()] = routine;
        _activeIterators[caller.GetInstanceID()] = iterator;
    }

    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        int callerId = chrScr.gameObject.GetInstanceID();
        // Remembered before switching to slot 0 so the finally block can switch back.
        int originalWeaponIndex = chrScr.weapon_Active;

        if (chrScr.weapon_Scr.Length == 0) 
        {
            yield break;
        }

        Basic_Weapon pistol = chrScr.weapon_Scr[0];
        System.Action stopCallback = null;
        stopCallback = () =>
        {
            if (chrScr != null) chrScr.stopRightNow -= stopCallback;
            CancelSkill(chrScr.gameObject);
        };

        try
        {
            chrScr.stopRightNow += stopCallback;
            chrScr.SetAction(true);

            if (chrScr.weapon_Active != 0) chrScr.ChangeWeaponTo(0);

            if (pistol != null)
            {
                // All three shots are paid at once and clamped at zero, so the burst fires in full
                // even on an empty magazine; e.g. AmmoCost 1 with 2 rounds left leaves 0.
                int totalCost = pistol.Dofire.AmmoCost * 3;
                pistol.Dofire.ammoRoomNow = Mathf.Max(0, pistol.Dofire.ammoRoomNow - totalCost);
                pistol.Dofire.AmmoOutCheckAndSay();
            }

            for (int i = 0; i < 3; i++)
            {
                if (chrScr == null || chrScr.healthReal <= 0) break;

                Vector2 fireDir = (chrScr.weaponToPos - (Vector2)chrScr.transform.position).normalized;
                // The fallback faces along positive localScale.x, so the recoil then pushes the
                // other way.
                if (fireDir == Vector2.zero) fireDir = Vector2.right * chrScr.transform.localScale.x;

                // 施加后坐力
                chrScr.GiveForce(-fireDir, recoilForce);
                // 启动锁定任务
                chrScr.StartCoroutine(MovementLockTask(chrScr, lockDuration));

                bool isFirst = (i == 0);
                // The first shot is always a sure strike; the second and third each get one from a
                // 50% roll, as integer Random.Range(0, 100) yields 0 to 99.
                bool sureStrike = isFirst || (Random.Range(0, 100) < 50);

                ExecuteFire(chrScr, pistol, fireDir, sureStrike);
                yield return PausableCoroutine.WaitForSeconds(fireInterval);
            }

            // 枪械动画在技能结束时重置为 Idle，防止残留在 Reload 状态
            if (pistol != null && pistol.weaponAnimator != null && pistol.Dofire.IdleClip != null)
            {
                pistol.weaponAnimator.Play(pistol.Dofire.IdleClip.name, 0, 0f);
            }

            yield return PausableCoroutine.WaitForSeconds(0.05f);
        }
        finally
        {
            if (chrScr != null)
            {
                chrScr.SetAction(false);
                // The weapon is switched back only for a living character.
                if (chrScr.healthReal > 0)
                {
                    chrScr.ChangeWeaponTo(originalWeaponIndex);
                    // 技能结束，将手中当前武器归位到 Idle
                    if (chrScr.weapon_Scr[chrScr.weapon_Active] != null)
                        chrScr.weapon_Scr[chrScr.weapon_Active].Dofire.WeaponIdle();
                }
                chrScr.stopRightNow -= stopCallback;
            }
            if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines.Remove(callerId);
            _activeIterators.Remove(callerId);
        }
    }

    /// <summary>
    /// Turns movement off and adds unoperable time, then after the wait turns movement back on if
    /// the character still exists; overlapping locks each re-enable on their own schedule.
    /// </summary>
    private IEnumerator MovementLockTask(Basic_CharactorController chrScr, float duration)
    {
        if (chrScr == null) yield break;
        chrScr.canMove = false;
        chrScr.UnoperableAdd(duration);
        yield return PausableCoroutine.WaitForSeconds(duration);
        if (chrScr != null) chrScr.canMove = true;
    }

    private void ExecuteFire(Basic_CharactorController chrScr, Basic_Weapon pistol, Vector2 fireDir, bool sureStrike)
    {
        if (pistol != null)
        {
            pistol.Dofire.PlayFireAnima();
        }

        // Spawns 0.8 units along the aim direction, not at the pistol's firePos.
        Vector3 spawnPos = chrScr.transform.position + (Vector3)(fireDir * 0.8f);
        GameObject finalBullet = bulletPrefab;
        if (finalBullet == null && pistol != null) finalBullet = pistol.Dofire.Bullet;

        if (finalBullet != null)
        {
            float angle = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(finalBullet, spawnPos, Quaternion.Euler(0, 0, angle));
            if (bulletObj.TryGetComponent<BulletsCreate>(out var bc))
            {
                bc.team = chrScr.team;
                bc.ownerBasicChr = chrScr;
                // Damage is copied only when a pistol exists; otherwise the bullet keeps whatever
                // damage it already has.
                if(pistol != null) bc.Damage = pistol.Dofire.Damage;
                bc.sureStrike = sureStrike;
            }
        }

        if (muzzleVFX != null)
        {
            // The flash spawns unrotated and is not reparented.
            ObjectPoolManager.Instance.GetObject(muzzleVFX, spawnPos, Quaternion.identity);
        }
        if (fireSFX != null) AudioManager.Instance.PlaySFXAtPosition(fireSFX, chrScr.transform.position, 1f);
    }

    /// <summary>
    /// Stops the burst, disposes its iterator and restores movement and action; the per-shot lock
    /// coroutines are separate and are not stopped here.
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
                chrScr.StopCoroutine(routine);
                if (_activeIterators.TryGetValue(callerId, out IEnumerator iterator))
                    (iterator as System.IDisposable)?.Dispose();
                chrScr.canMove = true;
                chrScr.SetAction(false);
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    /// <summary>
    /// Clears both tables without stopping any coroutine or touching characters.
    /// </summary>
    public override void Reset() { _activeCoroutines.Clear(); _activeIterators.Clear(); }
}
