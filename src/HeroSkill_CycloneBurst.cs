/*
 * Spins a character's slot-0 weapon through a timed clockwise sweep, firing jittered bullets as it
 * turns. DoSkill checks that slot 0 holds a weapon, then starts SkillLifecycleCoroutine on the
 * character and stores both the Coroutine handle and its enumerator under the caller's instance
 * ID. The coroutine gives a speed buff, shows floating text and switches to weapon 0. Each frame
 * it then rotates weaponToPos and fires through ExecuteFire whenever fireInterval has accumulated.
 * Its finally block switches back to the previously active weapon, and CancelSkill, wired to
 * stopRightNow, stops the sweep and restores movement and action.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;

[CreateAssetMenuAttribute(fileName = "NewCycloneBurstSkill", menuName = "自定义技能/AAA英雄-旋风手枪扫射(抖动散布版)")]
public class HeroSkill_CycloneBurst : SkillBase
{
    [Header("Buff 配置")]
    [Tooltip("开启技能时获得的移速 Buff")]
    public GameObject speedBuff;
    [Tooltip("Buff 持续时间")]
    public float buffDuration = 3f;

    [Header("扫射配置")]
    [Tooltip("旋转圈数")]
    public float rounds = 2f;
    /// <summary>
    /// The rounds full turns are spread evenly over this time, so the defaults of 2 turns in 2
    /// seconds sweep 360 degrees per second.
    /// </summary>
    [Tooltip("旋转总耗时")]
    public float totalDuration = 2f;
    /// <summary>
    /// Checked once per frame with the timer reset to zero, so at most one shot fires per frame and
    /// spacing rounds up to whole frames; at 60 fps, 0.08 fires every 5th frame, about 0.083 s.
    /// </summary>
    [Tooltip("射击间隔 (秒/发)")]
    public float fireInterval = 0.08f;
    /// <summary>
    /// Each shot is offset by a uniform value in [-spreadRange, spreadRange], so 15 gives a
    /// 30-degree cone.
    /// </summary>
    [Tooltip("每一发子弹的角度随机抖动范围 (度)")]
    public float spreadRange = 15f;

    [Header("射击表现")]
    [Tooltip("子弹预制体 (为空则用手枪默认)")]
    public GameObject bulletPrefab;
    [Tooltip("枪口火光 (为空则用手枪默认)")]
    public GameObject muzzleVFX;
    [Tooltip("射击音效")]
    public AudioClip fireSFX;

    [Header("移动设置")]
    [Tooltip("是否在扫射时允许玩家控制移动")]
    public bool canMoveDuringSkill = true;

    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Kept alongside the handles so CancelSkill can dispose the exact iterator that was started.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeEnumerators = new Dictionary<int, IEnumerator>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID())) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || !chrScr.isAlive || chrScr.isPause || GlobalSettings.GamePlaySettings.isPause) return;
        // Slot 0 is the weapon the sweep fires; without it the cast does nothing.
        if (chrScr.weapon_Scr.Length == 0 || chrScr.weapon_Scr[0] == null) return;

        IEnumerator enumerator = SkillLifecycleCoroutine(chrScr);
        Coroutine routine = chrScr.StartCoroutine(enumerator);
        _activeCoroutines[caller.GetInstanceID()] = routine;
        _activeEnumerators[caller.GetInstanceID()] = enumerator;
    }

    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr)
    {
        int callerId = chrScr.gameObject.GetInstanceID();
        // Remembered before switching to slot 0 so the finally block can switch back.
        int originalWeaponIndex = chrScr.weapon_Active;
        Basic_Weapon pistol = chrScr.weapon_Scr.Length > 0 ? chrScr.weapon_Scr[0] : null;
        if (pistol == null)
        {
            yield break;
        }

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
            chrScr.canMove = canMoveDuringSkill;
            // Turning movement off also adds totalDuration seconds through UnoperableAdd, set once
            // up front.
            if (!canMoveDuringSkill) chrScr.UnoperableAdd(totalDuration);

            // 1. 施加移速 Buff
            if (speedBuff != null)
            {
                Basic_Buff buffScr = CharatorController2D.Battle.GiveBuff(speedBuff, chrScr, chrScr);
                if (buffScr != null)
                {
                    buffScr.duration = buffDuration;
                }
            }
            // Floats the string looked up by nameID over the caster in red, using the slowText
            // setting.
            var textSetting = GlobalSettings.GamePlaySettings.inGameEvents.inGameUI;
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(textSetting.slowText, chrScr.gameObject,Color.red,GlobalSettings.GamePlaySettings.GetGameString(nameID), 35);

            // The sweep always fires from slot 0; WeaponIdle resets the pistol before the first
            // shot.
            if (chrScr.weapon_Active != 0) chrScr.ChangeWeaponTo(0);
            pistol.Dofire.WeaponIdle();

            // 2. 核心扫射逻辑
            float elapsedTime = 0f;
            float fireTimer = 0f;
            
            // 记录起始角度
            Vector2 initialDir = (chrScr.weaponToPos - (Vector2)chrScr.transform.position).normalized;
            // When the aim point sits on the character, the start faces along negated
            // localScale.x, so a positive x scale starts the sweep pointing left.
            if (initialDir == Vector2.zero) initialDir = Vector2.right * -chrScr.transform.localScale.x;
            float startAngle = Mathf.Atan2(initialDir.y, initialDir.x) * Mathf.Rad2Deg;

            while (elapsedTime < totalDuration)
            {
                if (chrScr == null || chrScr.healthReal <= 0) break;

                // 旋转角度逻辑：顺时针
                float currentSweepRad = (startAngle - (elapsedTime / totalDuration) * 360f * rounds) * Mathf.Deg2Rad;
                Vector2 sweepDir = new Vector2(Mathf.Cos(currentSweepRad), Mathf.Sin(currentSweepRad));

                // 更新瞄准点（视觉表现转向）
                chrScr.weaponToPos = (Vector2)chrScr.transform.position + (sweepDir * 5f);
                chrScr.AllTurn();

                // 射击逻辑
                fireTimer += Time.deltaTime;
                if (fireTimer >= fireInterval)
                {
                    ExecuteFire(chrScr, pistol, sweepDir);
                    fireTimer = 0f;
                }

                // The loop runs on frame time; with totalDuration 2 at 60 fps it lasts about 120
                // frames.
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // 3. 收尾 (停止射击动画)
            if (pistol.weaponAnimator != null && pistol.Dofire.IdleClip != null)
                pistol.weaponAnimator.Play(pistol.Dofire.IdleClip.name, 0, 0f);

            yield return PausableCoroutine.WaitForSeconds(0.05f);
        }
        finally
        {
            if (chrScr != null)
            {
                chrScr.SetAction(false);
                chrScr.canMove = true;
                // The weapon is switched back only for a living character; a dead one keeps slot 0
                // active.
                if (chrScr.healthReal > 0)
                {
                    chrScr.ChangeWeaponTo(originalWeaponIndex);
                    // The new index is checked against the array before WeaponIdle is called on
                    // that weapon.
                    if (chrScr.weapon_Active < chrScr.weapon_Scr.Length && chrScr.weapon_Scr[chrScr.weapon_Active] != null)
                        chrScr.weapon_Scr[chrScr.weapon_Active].Dofire.WeaponIdle();
                }
                chrScr.stopRightNow -= stopCallback;
            }
            if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines.Remove(callerId);
            _activeEnumerators.Remove(callerId);
        }
    }

    private void ExecuteFire(Basic_CharactorController chrScr, Basic_Weapon pistol, Vector2 fireDir)
    {
        if (pistol != null) pistol.Dofire.PlayFireAnima();

        // 散布效果：对基础方向角度进行随机偏移
        float baseAngle = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
        float randomOffset = Random.Range(-spreadRange, spreadRange);
        float finalAngle = baseAngle + randomOffset;

        // Bullets leave from the pistol's firePos when it has one, otherwise 0.8 units out along
        // the unjittered sweep direction.
        Vector3 spawnPos = pistol.firePos != null ? pistol.firePos.transform.position : (chrScr.transform.position + (Vector3)(fireDir * 0.8f));
        
        // A skill prefab overrides the pistol's own bullet, but damage always comes from the
        // pistol.
        GameObject finalBullet = bulletPrefab != null ? bulletPrefab : pistol.Dofire.Bullet;
        if (finalBullet != null)
        {
            // 使用带抖动的角度生成子弹
            GameObject bulletObj = ObjectPoolManager.Instance.GetObject(finalBullet, spawnPos, Quaternion.Euler(0, 0, finalAngle));
            if (bulletObj.TryGetComponent<BulletsCreate>(out var bc))
            {
                bc.team = chrScr.team;
                bc.ownerBasicChr = chrScr;
                bc.Damage = pistol.Dofire.Damage;
                // Integer Random.Range excludes the upper bound, so 50 of the 100 values, 0 to 49,
                // set sureStrike: a 50% chance.
                if(Random.Range(0, 100) < 50)
                {
                    bc.sureStrike = true;
                }
            }
        }

        // 枪口火光也应偏移后的角度生成，匹配子弹方向
        GameObject finalMuzzle = muzzleVFX != null ? muzzleVFX : pistol.Dofire.GunFire;
        if (finalMuzzle != null)
        {
            // The flash uses the jittered angle, the same as its bullet.
            GameObject vfx = ObjectPoolManager.Instance.GetObject(finalMuzzle, spawnPos, Quaternion.Euler(0, 0, finalAngle));
            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null) vfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        if (fireSFX != null) AudioManager.Instance.PlaySFXAtPosition(fireSFX, chrScr.transform.position, 0.7f);
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        // Acts only for callers with a listed sweep; other callers are left untouched.
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine routine))
        {
            Basic_CharactorController chrScr = caller.GetComponent<Basic_CharactorController>();
            if (chrScr != null)
            {
                // Stops only the main sweep; disposing the stopped routine runs its finally block,
                // which restores the weapon and unsubscribes.
                chrScr.StopCoroutine(routine);
                if (_activeEnumerators.TryGetValue(callerId, out IEnumerator enumerator))
                    (enumerator as System.IDisposable)?.Dispose();
                chrScr.canMove = true;
                chrScr.SetAction(false);
            }
            // Removed here as well so DoSkill accepts a new cast right away.
            _activeCoroutines.Remove(callerId);
        }
    }

    /// <summary>
    /// Clears only the handle table; running sweeps are not stopped and characters keep their
    /// current state.
    /// </summary>
    public override void Reset() { _activeCoroutines.Clear(); }
}
