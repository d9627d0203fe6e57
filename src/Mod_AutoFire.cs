using UnityEngine;

// 核心规则：
// fireMode 约定 0~4 为非连发(如单发、点射、扫射等), 5 为大于等于5发的连发。
// 优先级仲裁：如果装配了覆盖射击模式的插件(如 2 连发插件)，则压过本插件的行为，阻止强行覆盖。
public class Mod_AutoFire : MonoBehaviour, IWeaponModLogic 
{
    /// <summary>
    /// Recorded in OnInstall, so OnUninstall writes back the weapon's values at install time.
    /// </summary>
    private int _originalMode;
    private float _originalChargeTime;

    /// <summary>
    /// Fire mode itself comes from priority arbitration in WeaponModManager, not from this
    /// component.
    /// </summary>
    public void OnInstall(Basic_Weapon weapon) {
        // 射击模式由优先级仲裁决定，本插件只负责记录
        _originalMode = weapon.Dofire.FireMode;
        _originalChargeTime = weapon.Dofire.ChargeTime;
        Debug.Log($"[插件] {weapon.weaponName} 已由优先级系统强制转为全自动");
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) {
            weapon.Dofire.FireMode = _originalMode;
            weapon.Dofire.ChargeTime = _originalChargeTime;
        }
    }
}
