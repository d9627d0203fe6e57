/*
 * Adds a seven-shot burst after every weapon fire. Each onFire starts a coroutine that spawns one
 * bullet every 0.05 s and spends AmmoCost each time, until seven are out or the weapon, its holder
 * or its ammo gives out. Install saves FireMode and ChargeTime for uninstall and, in charge modes
 * with no charge time, sets a 1 s charge.
 */
using System.Collections;
using UnityEngine;

// 功能：适配 6 及以上的多种蓄力模式。松手即开启一轮 7 连发弹雨。
public class Mod_ChargeBurstSeven : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;
    /// <summary>
    /// Saved at install, so uninstall restores FireMode and ChargeTime to their values at install time.
    /// </summary>
    private int _originalMode;
    private float _originalChargeTime;
    
    public void OnInstall(Basic_Weapon weapon) {
        _w = weapon;
        _originalMode = _w.Dofire.FireMode;
        _originalChargeTime = _w.Dofire.ChargeTime;

        // 保底逻辑：蓄力模式下若武器原本没有蓄力时间，给它 1 秒蓄力时间
        if (_w.Dofire.FireMode >= 6 && _w.Dofire.ChargeTime <= 0f) {
            _w.Dofire.ChargeTime = 1f;
            _w.Dofire.minChargeTime = 0.3f;
        }

        // 绑定武器开火事件，当玩家松手开火时，额外释放 7 发
        _w.onFire -= HandleBurstFire;
        // The burst hooks onFire whatever the fire mode; the FireMode test above only sets the
        // charge floor.
        _w.onFire += HandleBurstFire;
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) {
            weapon.Dofire.FireMode = _originalMode;
            weapon.Dofire.ChargeTime = _originalChargeTime;
            weapon.onFire -= HandleBurstFire;
        }
        StopAllCoroutines();
    }

    private void HandleBurstFire() {
        // 武器开火触发，基础安检
        if (!gameObject.activeInHierarchy || _w.controllerScript == null || _w.controllerScript.isPause) 
            return;

        // Each fire starts its own coroutine, so fires less than about 0.35 s apart (7 × 0.05 s)
        // run overlapping bursts.
        StartCoroutine(BurstSequence());
    }

    /// <summary>
    /// 核心 7 连发序列：每 0.05 秒射出一发，无视射速属性
    /// </summary>
    private IEnumerator BurstSequence() {
        // With 10 rounds and AmmoCost 3, the shots leave 7, 4 and 1, and the check after the third
        // ends the loop at three shots.
        for (int i = 0; i < 7; i++) {
            yield return PausableCoroutine.WaitForSeconds(0.05f);

            // 安检：如果连射到一半玩家死了或者切枪/弹药不够了，直接掐断协程
            if (_w == null || !_w.gameObject.activeInHierarchy || !_w.controllerScript.isAlive || !_w.Dofire.AmmoCheck())
                break;

            // 复刻武器单发逻辑
            _w.Dofire.CreateTheBullet(_w.gameObject, 40f, _w.Dofire.Bullet, false, true, true, true);
            
            // 扣除实弹并检查弹药
            _w.Dofire.ammoRoomNow -= _w.Dofire.AmmoCost;
            _w.Dofire.AmmoOutCheckAndSay();

            // 兜底：如果彻底打空弹药，结束循环
            if (_w.Dofire.ammoRoomNow < _w.Dofire.AmmoCost) 
                break;
        }
    }

    private void OnDisable() {
        StopAllCoroutines();
    }
}
