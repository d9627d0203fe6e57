/*
 * Forces release-to-fire mode 6 and a charge time of at least 1.5 s, and while the trigger is held
 * in that mode Update records the time charged so far. On fire, every timePerBullet seconds of
 * that charge buys one extra bullet, up to maxExtraBullets, fired 0.15 s apart from the magazine.
 * The charge record is cleared after each fire, on uninstall and on disable.
 */
using UnityEngine;

// 功能：强制转为 模式6。根据实际蓄力耗时，松手瞬间额外爆发 0~6 颗子弹。
public class Mod_ElectromagneticCoil : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;
    private int _originalMode;
    private float _originalChargeTime;

    [Header("电磁线圈参数")]
    [Tooltip("每蓄力多少秒增加1颗子弹")]
    public float timePerBullet = 0.25f; 
    
    [Tooltip("最多额外积蓄多少颗子弹")]
    public int maxExtraBullets = 6;

    private float _currentChargeDuration = 0f;

    public void OnInstall(Basic_Weapon weapon) {
        _w = weapon;
        _originalMode = _w.Dofire.FireMode;
        _originalChargeTime = _w.Dofire.ChargeTime;

        // 强制转为模式 6(松手发射)
        _w.Dofire.FireMode = 6;
        
        // 保底保障：蓄力时间不足 1.5 秒时提升到 1.5 秒，否则无法累积多子弹
        if (_w.Dofire.ChargeTime < 1.5f) {
            _w.Dofire.ChargeTime = 1.5f;
            _w.Dofire.minChargeTime = 0.2f;
        }
        _w.Dofire.ChargeTimeNow = _w.Dofire.ChargeTime;

        _w.onFire -= HandleMultipleFire;
        _w.onFire += HandleMultipleFire;
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) {
            weapon.Dofire.FireMode = _originalMode;
            weapon.Dofire.ChargeTime = _originalChargeTime;
            weapon.onFire -= HandleMultipleFire;
        }
        _currentChargeDuration = 0f;
    }

    private void Update() {
        if (_w == null || !gameObject.activeInHierarchy) return;

        // 处于按住蓄力阶段时，实时计算并捕获蓄满的时长
        if (_w.Dofire.getkey && _w.Dofire.FireMode == 6) {
            // ChargeTimeNow counts down from ChargeTime, so the difference is the time charged:
            // 1.5 s minus 0.4 s left gives 1.1 s.
            _currentChargeDuration = _w.Dofire.ChargeTime - _w.Dofire.ChargeTimeNow;
        }
    }

    private void HandleMultipleFire() {
        if (_w == null) return;
        int extraCount = Mathf.FloorToInt(_currentChargeDuration / timePerBullet);
        // A 1.1 s charge at 0.25 s per bullet floors to 4 extra shots; a full 1.5 s charge gives
        // 6, and a longer ChargeTime is still capped at maxExtraBullets.
        extraCount = Mathf.Min(extraCount, maxExtraBullets);

        if (extraCount > 0) {
            StartCoroutine(EruptingFireRoutine(extraCount));
        }
        // 松手后清空时长
        _currentChargeDuration = 0f;
    }

    private System.Collections.IEnumerator EruptingFireRoutine(int count) {
        for (int i = 0; i < count; i++) {
            yield return PausableCoroutine.WaitForSeconds(0.15f); 

            // Checked before each shot, so a death or an empty magazine partway through ends the
            // eruption.
            if (_w == null || !_w.controllerScript.isAlive || !_w.Dofire.AmmoCheck()) break;

            _w.Dofire.CreateTheBullet(_w.gameObject, _w.Dofire.FireRandomRange, _w.Dofire.Bullet, false, true, true, true);
            _w.Dofire.ammoRoomNow -= _w.Dofire.AmmoCost;
            _w.Dofire.AmmoOutCheckAndSay();
            
            if (_w.Dofire.ammoRoomNow < _w.Dofire.AmmoCost) break;
        }
    }

    private void OnDisable() {
        _currentChargeDuration = 0f;
        StopAllCoroutines();
    }
}
