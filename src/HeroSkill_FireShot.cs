/*
 * Fires a burst of bullets from a character. DoSkill starts one coroutine per caller, tracks it by
 * instance ID and turns away a second cast while one runs. The coroutine may lock action and
 * movement, calls ExecuteFire burstCount times, fireInterval apart, then waits until
 * actionDuration has passed since the burst began. Each ExecuteFire call gives every configured
 * buff again, plays the clip and sound, and spawns a pooled bullet and muzzle effect toward the
 * aim point. The finally block and CancelSkill undo the lock and the weapon-root hiding.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;

/// <summary>
/// 英雄通用技能_爆发射击_强力版 (支持多Buff配置)
/// </summary>
[CreateAssetMenu(fileName = "NewFireShotSkill", menuName = "自定义技能/英雄-爆发射击-强力版")]
public class HeroSkill_FireShot : SkillBase
{
    [Header("表现配置")]
    [Tooltip("射击动画")]
    public AnimationClip fireClip;
    [Tooltip("射击音效")]
    public AudioClip fireSFX;
    [Tooltip("是否隐藏武器节点")]
    public bool hideWeaponRoot = false;
    /// <summary>
    /// When true, bullets and muzzle effects spawn at the character's own position and spawnOffset
    /// is ignored.
    /// </summary>
    public bool creatBulletInHeroPos = false;

    [Header("Buff 列表配置")]
    public List<BuffEntry> fireBuffs = new List<BuffEntry>();

    [Header("射击配置")]
    [Tooltip("子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("枪口火光特效")]
    public GameObject muzzleVFX;
    [Tooltip("是否在射击时允许移动")]
    public bool canMoveDuringFire = false;

    [Header("位置配置")]
    public float spawnOffset = 1.2f; // 出口位置在英雄外多远，避免子弹生成在英雄身体内部

    [Header("数值配置")]
    public int burstCount = 3;
    public float fireInterval = 0.1f;
    [Tooltip("动作总持续时间(在此期间角色被视为Action状态)")]
    public float actionDuration = 0.4f;

    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID())) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || !chrScr.isAlive || chrScr.isPause || GlobalSettings.GamePlaySettings.isPause) return;

        Coroutine routine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr));
        _activeCoroutines[caller.GetInstanceID()] = routine;
    }

    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        int callerId = chrScr.gameObject.GetInstanceID();

        Animator animator = chrScr._animator;
        Rigidbody2D rb = chrScr.GetComponent<Rigidbody2D>();

        try
        {
            // --- 1. 进入动作锁定状态 ---
            if (actionDuration > 0)
            {
                chrScr.SetAction(true);
                // Movement follows canMoveDuringFire rather than always being blocked.
                chrScr.canMove = canMoveDuringFire;
            }

            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position);
            if (hideWeaponRoot && chrScr.aniManager != null) chrScr.aniManager.isWeaponRootOpen = false;

            // Elapsed time counts from before the first shot; with 3 shots 0.1 s apart and an
            // actionDuration of 0.4, about 0.1 s more is waited.
            float startTime = Time.time;

            // --- 2. 执行整个射击循环 ---
            for (int i = 0; i < burstCount; i++)
            {
                // 如果角色死亡或被强制停止(如进入受击状态)，则中断射击
                if ((chrScr == null || !chrScr.isAlive || chrScr.teetered)) break;

                ExecuteFire(chrScr, rb, animator);

                yield return PausableCoroutine.WaitForSeconds(fireInterval);
            }
            // --- 3. 如果射击结束后，总时间还没到达actionDuration，则等待 ---
            float timeElapsed = Time.time - startTime;
            if (timeElapsed < actionDuration)
            {
                yield return PausableCoroutine.WaitForSeconds(actionDuration - timeElapsed);
            }
        }
        finally
        {
            // --- 4. 无论技能如何结束（正常/中断/死亡），都恢复角色状态 ---
            if (chrScr != null)
            {
                if (actionDuration > 0)
                {
                    chrScr.SetAction(false);
                    chrScr.canMove = true;
                }
                if (hideWeaponRoot && chrScr.aniManager != null) chrScr.aniManager.isWeaponRootOpen = true;
            }
            if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines.Remove(callerId);
        }
    }

    private void ExecuteFire(Basic_CharactorController chrScr, Rigidbody2D rb, Animator animator)
    {
        // Aim is read again on every shot, so the burst follows the aim point.
        Vector2 fireDir = (chrScr.weaponToPos - (Vector2)chrScr.transform.position).normalized;
        // 修正生成位置：加上一个向外的偏移量
        Vector3 spawnPos = chrScr.transform.position + (Vector3)(fireDir * spawnOffset);
        if (creatBulletInHeroPos)
        {
            spawnPos = chrScr.transform.position;
        }
        // 生成所有已配置的Buff
        foreach (var entry in fireBuffs)
        {
            if (entry.buffPrefab != null)
            {
                var appliedBuff = Battle.GiveBuff(entry.buffPrefab, chrScr, chrScr);
                // The entry's duration replaces the buff's own whenever GiveBuff returns an
                // instance.
                if (appliedBuff != null) appliedBuff.duration = entry.duration;
            }
        }

        if (fireClip != null && animator != null)
            Controller2D.QuickChangeAnimation(chrScr, fireClip, animator, layer: 2);

        if (fireSFX != null)
            AudioManager.Instance.PlaySFXAtPosition(fireSFX, chrScr.transform.position);

        if (bulletPrefab != null)
        {
            // Rotation about z in degrees; an aim of (0,-1) gives -90.
            float angle = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
            GameObject bulletGO = ObjectPoolManager.Instance.GetObject(bulletPrefab, spawnPos, Quaternion.Euler(0, 0, angle));
            // Only team and owner are set on this bullet; no weapon reference is attached.
            if (bulletGO.TryGetComponent<BulletsCreate>(out var bullet))
            {
                bullet.team = chrScr.team;
                bullet.ownerBasicChr = chrScr;
            }
        }

        if (muzzleVFX != null)
        {
            GameObject vfx = ObjectPoolManager.Instance.GetObject(muzzleVFX, spawnPos, Quaternion.identity);
            var map = GlobalSettings.GamePlaySettings.mapScr;
            if (map?.VFX != null) vfx.transform.SetParent(map.VFX.transform);
        }
    }

    /// <summary>
    /// Restores movement, action state and the weapon root whenever the character still exists,
    /// whatever actionDuration and hideWeaponRoot are. It then drops the ID so the caller can cast
    /// again.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine routine))
        {
            Basic_CharactorController chrScr = caller.GetComponent<Basic_CharactorController>();
            if (chrScr != null && chrScr.isActiveAndEnabled)
            {
                chrScr.StopCoroutine(routine);
            }

            if (chrScr != null)
            {
                chrScr.SetAction(false);
                chrScr.canMove = true;
                if (chrScr.aniManager != null) chrScr.aniManager.isWeaponRootOpen = true;
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    public override void Reset() => Cleanup();
    public override void Cleanup() => _activeCoroutines.Clear();
    public override bool IsActive(GameObject caller) => caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());

    /// <summary>
    /// Pairs a buff prefab with the duration written onto each instance it produces.
    /// </summary>
    [System.Serializable]
    public struct BuffEntry
    {
        [Tooltip("Buff 预制体")] public GameObject buffPrefab;
        [Tooltip("该 Buff 的持续时间")] public float duration;
    }
}
