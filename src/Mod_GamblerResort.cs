/*
 * After each fire of the weapon, checks the BulletsCreate on the current launcher and, when it is
 * marked as the last bullet, flags it as a sure strike.
 */
using UnityEngine;

public class Mod_GamblerResort : MonoBehaviour, IWeaponModLogic 
{
    private Basic_Weapon _w;

    public void OnInstall(Basic_Weapon weapon) {
        _w = weapon;
        _w.onFire -= HandleLastBulletStrike;
        // Removing first keeps repeated installs to one subscription.
        _w.onFire += HandleLastBulletStrike; 
    }

    public void OnUninstall(Basic_Weapon weapon) {
        if (weapon != null) weapon.onFire -= HandleLastBulletStrike;
    }

    private void HandleLastBulletStrike()
    {
        if (_w == null || _w.Dofire.nowBulletLuncher == null) return;
        // 读取本次发射器上的子弹生成组件
        if (_w.Dofire.nowBulletLuncher.TryGetComponent<BulletsCreate>(out var bulletCreate))
        {
            if (bulletCreate.isLastBullet)
            {
                bulletCreate.sureStrike = true; // 标记为必中
            }
        }
    }
}
