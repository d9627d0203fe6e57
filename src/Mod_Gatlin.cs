/*
 * For FireMode 5, ensures a charge time, defaulting to 0.5 s with a 0.2 s minimum when none is
 * set, and refills ChargeTimeNow; for other modes the values are only recorded for uninstall.
 */
using UnityEngine;

// 核心规则：
// fireMode 约定 0~4 为非连发(如单发、点射、扫射等), 5 为大于等于5的分发数为循环的模式
public class Mod_Gatlin : MonoBehaviour, IWeaponModLogic 
{
    private int _originalMode;
    private float _originalChargeTime;

    public void OnInstall(Basic_Weapon weapon) {
        _originalMode = weapon.Dofire.FireMode;
        _originalChargeTime = weapon.Dofire.ChargeTime;
        // 假如属于 5(加特林持续扫射)，则保证有蓄力时间并同步到 ChargeTimeNow
        if (weapon.Dofire.FireMode == 5) {
            if (weapon.Dofire.ChargeTime <= 0f) {
                weapon.Dofire.ChargeTime = 0.5f;
                weapon.Dofire.minChargeTime = 0.2f;
            }
            // Set even when the existing charge time was kept, so the countdown restarts from the
            // full ChargeTime.
            weapon.Dofire.ChargeTimeNow = weapon.Dofire.ChargeTime;
        }
        Debug.Log($"[插件] {weapon.weaponName} 加特林组件逻辑已就绪");
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) {
            // Restores _originalMode and _originalChargeTime recorded at install.
            weapon.Dofire.FireMode = _originalMode;
            weapon.Dofire.ChargeTime = _originalChargeTime;
        }
    }
}
