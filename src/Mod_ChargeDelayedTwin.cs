/*
 * Hooks the weapon's onFire so that each fire, while the holder is alive, is followed 0.125 s
 * later by one more bullet with two extra units of spread, paid from the magazine like a normal
 * shot. Install gives charge modes that have no charge time 0.8 s, with a 0.2 s minimum.
 */
using System.Collections;
using UnityEngine;

// 功能：适配 6 及以上的多种蓄力模式。每次开火后额外追加一发延迟子弹。
public class Mod_ChargeDelayedTwin : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;
    
    public void OnInstall(Basic_Weapon weapon) {
        _w = weapon;
        
        if (_w.Dofire.FireMode >= 6 && _w.Dofire.ChargeTime <= 0f) {
            _w.Dofire.ChargeTime = 0.8f;
            _w.Dofire.minChargeTime = 0.2f;
            _w.Dofire.ChargeTimeNow = _w.Dofire.ChargeTime;
        }

        _w.onFire -= HandleFire;
        // Removing first keeps repeated installs to a single subscription.
        _w.onFire += HandleFire;
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) weapon.onFire -= HandleFire;
        StopAllCoroutines();
    }

    private void HandleFire() {
        // 不在死亡状态下
        if (!gameObject.activeInHierarchy || _w.controllerScript == null || !_w.controllerScript.isAlive) 
            return;

        StartCoroutine(DelayedShot());
    }

    /// <summary>
    /// 延迟协程：等待 0.125 秒后发射等量的孪生子弹
    /// </summary>
    private IEnumerator DelayedShot() {
        yield return PausableCoroutine.WaitForSeconds(0.125f);

        if (_w != null && _w.gameObject.activeInHierarchy) {
            // 安检弹药
            if (_w.Dofire.ammoRoomNow >= _w.Dofire.AmmoCost) {
                _w.Dofire.CreateTheBullet(_w.gameObject, _w.Dofire.FireRandomRange + 2f, _w.Dofire.Bullet, false, true, true, true);
                _w.Dofire.ammoRoomNow -= _w.Dofire.AmmoCost;
                _w.Dofire.AmmoOutCheckAndSay();
            }
        }
    }

    private void OnDisable() {
        StopAllCoroutines();
    }
}
