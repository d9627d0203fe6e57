/*
 * Fires a short burst of shield bullets from a character, paying armor per cast, or a weaker
 * fire-bullet burst when armor is short. DoSkill checks the caller, spends armor and starts
 * SkillLifecycleCoroutine on the character. It records the coroutine in _activeCoroutines under
 * the caller's instance ID, so one asset can serve several characters but each only once at a
 * time. The coroutine locks the action state, calls ExecuteFire once per shot and waits out the
 * rest of the action time; its finally block restores movement, action and weapon visibility.
 * CancelSkill, hooked to the character's stopRightNow event, does the same restoring from outside
 * and drops the entry.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewArmorBurstSkill", menuName = "自定义技能/英雄-护盾爆发_进化版")]
public class HeroSkill_ArmorBurst : SkillBase
{
    /// <summary>
    /// Pairs a buff prefab with the duration written onto the buff instance after GiveBuff creates
    /// it; entries with a null prefab are skipped.
    /// </summary>
    [System.Serializable]
    public struct BuffEntry
    {
        [Tooltip("Buff 预制体")]
        public GameObject buffPrefab;
        [Tooltip("该 Buff 的持续时间")]
        public float duration;
    }

    [Header("消耗设置")]
    [Tooltip("每次使用技能扣除的护盾值")]
    public int armorCost = 2;
    [Tooltip("护盾不足时的提示音效（可选）")]
    public AudioClip lowArmorSFX;

    [Tooltip("是否隐藏武器节点")]
    public bool hideWeaponRoot = true;

    [Header("移动设置")]
    [Tooltip("勾选后，释放技能射击期间角色依然可以移动走位")]
    public bool canMoveDuringFire = true;
    
    [Tooltip("发射子弹时施加的 Buff")]
    public List<BuffEntry> fireBuffs = new List<BuffEntry>();

    [Header("表现配置")]
    [Tooltip("射击动画")]
    public AnimationClip fireClip;
    [Tooltip("射击音效")]
    public AudioClip fireSFX;

    [Header("正常射击配置 (护盾充足)")]
    [Tooltip("护盾子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("枪口火光特效")]
    public GameObject muzzleVFX;

    [Header("低能量模式 (护盾不足)")]
    [Tooltip("低能量小火焰弹")]
    public GameObject smallFireBulletPrefab;
    [Tooltip("低能量射击音效")]
    public AudioClip smallFireSFX;

    [Header("位置与数值")]
    [Tooltip("发射点偏移")]
    public float spawnOffset = 1.2f;
    [Tooltip("连射子弹数量")]
    public int burstCount = 3;
    [Tooltip("子弹间隔时间")]
    public float fireInterval = 0.1f;
    /// <summary>
    /// Minimum total lock time: with the defaults, 0.4 - 0.3 leaves a 0.1 second tail wait, and if
    /// the burst alone already takes longer no tail is added.
    /// </summary>
    [Tooltip("动作锁定时间")]
    public float actionDuration = 0.4f;

    /// <summary>
    /// Running bursts keyed by the caller's instance ID; the asset is shared, so a key being
    /// present is what blocks a second cast and what IsActive reports.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // Casting again while this caller still has a listed burst is ignored, not queued.
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID())) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause || GlobalSettings.GamePlaySettings.isPause) return;

        // 护盾管理
        bool isLowArmorMode = false;
        // Low-armor mode costs nothing, since armor is only deducted on the normal path; the flag
        // is passed by value, so it stays fixed for the whole burst even if armor changes
        // mid-burst.
        if (chrScr.armorReal < armorCost)
        {
            isLowArmorMode = true;
            if (lowArmorSFX != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(lowArmorSFX, chrScr.transform.position, 0.7f);
            }
        }
        else
        {
            chrScr.armorReal -= armorCost;
        }

        // The coroutine runs on the character, not on this asset, so it stops if the character is
        // disabled; HeroSkillManager's OnDisable then cancels it, which restores state and clears
        // the dictionary entry.
        Coroutine routine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr, isLowArmorMode));
        _activeCoroutines[caller.GetInstanceID()] = routine;
    }

    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr, bool isLowArmorMode)
    {
        // Captured before any yield so the finally block can remove the entry by ID even after
        // chrScr is destroyed.
        int callerId = chrScr.gameObject.GetInstanceID();

        System.Action stopCallback = null;
        // The handler unsubscribes itself before cancelling, so a second stopRightNow raise does
        // not call CancelSkill again; declaring the variable first lets the lambda refer to
        // itself.
        stopCallback = () =>
        {
            if (chrScr != null) chrScr.stopRightNow -= stopCallback;
            CancelSkill(chrScr.gameObject);
        };

        try
        {
            chrScr.stopRightNow += stopCallback;
            chrScr.canMove = canMoveDuringFire; // 进攻结合走位
            chrScr.SetAction(true);
            
            if (hideWeaponRoot && chrScr.aniManager != null)
            {
                chrScr.aniManager.isWeaponRootOpen = false;
            }

            for (int i = 0; i < burstCount; i++)
            {
                // A dead or destroyed character ends the shots early, but the tail wait below
                // still runs.
                if (chrScr == null || chrScr.healthReal <= 0) break;

                ExecuteFire(chrScr, isLowArmorMode);
                yield return PausableCoroutine.WaitForSeconds(fireInterval);
            }

            // Uses the configured burstCount, not the number of shots actually fired.
            float remainingTime = actionDuration - (burstCount * fireInterval);
            if (remainingTime > 0) yield return PausableCoroutine.WaitForSeconds(remainingTime);
        }
        finally
        {
            if (chrScr != null)
            {
                chrScr.canMove = true;
                chrScr.SetAction(false);
                chrScr.stopRightNow -= stopCallback;
                if (hideWeaponRoot && chrScr.aniManager != null)
                {
                    chrScr.aniManager.isWeaponRootOpen = true;
                }
            }

            // The entry may already be gone if CancelSkill removed it first; on normal completion
            // this frees the caller for the next cast.
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
        }
    }

    private void ExecuteFire(Basic_CharactorController chrScr, bool isLowArmorMode)
    {
        // If the aim point coincides with the character, this is the zero vector, so the bullet
        // spawns on the character with angle 0.
        Vector2 shootDir = (chrScr.weaponToPos - (Vector2)chrScr.transform.position).normalized;
        Vector3 spawnPos = chrScr.transform.position + (Vector3)(shootDir * spawnOffset);

        // 1. 子弹与 Buff
        GameObject finalBulletPrefab = isLowArmorMode ? smallFireBulletPrefab : bulletPrefab;
        // In low mode the sound falls back to fireSFX when smallFireSFX is unset, but the bullet
        // does not fall back, so a null smallFireBulletPrefab fires nothing.
        AudioClip finalSFX = isLowArmorMode ? (smallFireSFX != null ? smallFireSFX : fireSFX) : fireSFX;

        if (!isLowArmorMode)
        {
            // Buffs are given on every shot, so a 3-shot burst calls GiveBuff three times per
            // entry; low-armor shots give none.
            foreach (var entry in fireBuffs)
            {
                if (entry.buffPrefab != null)
                {
                    Basic_Buff buffScr = CharatorController2D.Battle.GiveBuff(entry.buffPrefab, chrScr, chrScr);
                    if (buffScr != null)
                    {
                        buffScr.duration = entry.duration;
                    }
                }
            }
        }

        // 2. 动画与音效
        if (fireClip != null && chrScr._animator != null)
            CharatorController2D.Controller2D.QuickChangeAnimation(chrScr, fireClip, chrScr._animator, 2f, 1);
        
        if (finalSFX != null) AudioManager.Instance.PlaySFXAtPosition(finalSFX, chrScr.transform.position, 1f);

        // 3. 创建子弹
        if (finalBulletPrefab != null)
        {
            float angle = Mathf.Atan2(shootDir.y, shootDir.x) * Mathf.Rad2Deg;
            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(finalBulletPrefab, spawnPos, Quaternion.Euler(0, 0, angle));
            
            // Team and owner are set only when the pooled bullet carries BulletsCreate; other
            // prefabs are spawned as they are.
            if (bulletObj.TryGetComponent<BulletsCreate>(out var bc))
            {
                bc.team = chrScr.team;
                bc.ownerBasicChr = chrScr;
            }
        }

        // 4. 枪口火光 (火焰版不生成标准火光)
        if (muzzleVFX != null && !isLowArmorMode)
        {
            GameObject vfx = ObjectPoolManager.Instance.GetObject(muzzleVFX, spawnPos, Quaternion.identity);
            // Reparenting under the map's VFX node is skipped when there is no map or node,
            // leaving the effect where the pool placed it.
            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
            {
                vfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
        }
    }

    /// <summary>
    /// Restores the same state as the coroutine's finally block, but only for callers with a listed
    /// burst; StopCoroutine is skipped when the character is not active and enabled.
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
                if (chrScr.isActiveAndEnabled) chrScr.StopCoroutine(routine);
                chrScr.canMove = true;
                chrScr.SetAction(false);
                if (hideWeaponRoot && chrScr.aniManager != null)
                {
                    chrScr.aniManager.isWeaponRootOpen = true;
                }
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    /// <summary>
    /// Forgets every tracked burst without stopping coroutines or restoring any character.
    /// </summary>
    public override void Reset() { Cleanup(); }
    public override void Cleanup() { _activeCoroutines.Clear(); }
    /// <summary>
    /// True from DoSkill until the entry is removed by the coroutine's end or by CancelSkill.
    /// </summary>
    public override bool IsActive(GameObject caller) { return caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID()); }
}
