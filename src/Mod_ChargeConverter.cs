/*
 * Records FireMode and ChargeTime on install so uninstall can write them back, and in charge modes
 * tops up a missing charge time.
 */
using UnityEngine;

// 功能：蓄力模式(6 及以上)下，若武器没有蓄力时间则赋予 0.75 秒的蓄力时间。
public class Mod_ChargeConverter : MonoBehaviour, IWeaponModLogic 
{
    private int _originalMode;
    private float _originalChargeTime;

    public void OnInstall(Basic_Weapon weapon) {
        _originalMode = weapon.Dofire.FireMode;
        _originalChargeTime = weapon.Dofire.ChargeTime;
        if (weapon.Dofire.FireMode >= 6) {
            if (weapon.Dofire.ChargeTime <= 0f) {
                weapon.Dofire.ChargeTime = 0.75f;
                weapon.Dofire.minChargeTime = 0.2f;
            }
            // Runs even when an existing charge time was kept, so the countdown restarts from the
            // full ChargeTime.
            weapon.Dofire.ChargeTimeNow = weapon.Dofire.ChargeTime;
        }
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) {
            weapon.Dofire.FireMode = _originalMode;
            weapon.Dofire.ChargeTime = _originalChargeTime;
        }
    }
}
