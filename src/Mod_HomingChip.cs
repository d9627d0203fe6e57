/*
 * Turns on automatic tracking for shots: on every fire event it looks up the weapon's current
 * bullet launcher and sets the autoTrack flag on its BulletsCreate component.
 */
using UnityEngine;

public class Mod_HomingChip : MonoBehaviour, IWeaponModLogic
{
    private Basic_Weapon _w;

    public void OnInstall(Basic_Weapon weapon)
    {
        _w = weapon;
        // 订阅射击事件
        _w.onFire -= HandleHoming;
        _w.onFire += HandleHoming;
    }

    public void OnUninstall(Basic_Weapon weapon)
    {
        if (weapon != null)
        {
            weapon.onFire -= HandleHoming;
        }
    }

    private void HandleHoming()
    {
        if (_w == null) return;

        // 获取 Dofire 生成的子弹发射口
        GameObject bulletLauncher = _w.Dofire.nowBulletLuncher;

        if (bulletLauncher != null)
        {
            // 获取气泡子弹的生成脚本
            BulletsCreate bc = bulletLauncher.GetComponent<BulletsCreate>();
            if (bc != null)
            {
                // 开启子弹的自动追踪开关
                bc.autoTrack = true;
            }
        }
    }
}
