/*
 * Fires one extra bullet on each fire event while the weapon reports enough ammo. The extra
 * bullet's spread is widened by 5, a second ammo cost is deducted, and then the ammo check and UI
 * update run.
 */
using UnityEngine;

public class Mod_TwinBarrel : MonoBehaviour, IWeaponModLogic
{
    private Basic_Weapon _w;

    public void OnInstall(Basic_Weapon weapon)
    {
        _w = weapon;
        // 订阅射击事件
        _w.onFire += HandleExtraShot;
    }

    public void OnUninstall(Basic_Weapon weapon)
    {
        if (weapon != null)
        {
            weapon.onFire -= HandleExtraShot;
        }
    }

    private void HandleExtraShot()
    {
        if (_w == null) return;

        // 直接检查当前弹匣是否足够
        if (_w.ammoEnough)
        {
            // 随机偏移
            float extraRandomRange = _w.Dofire.FireRandomRange + 5f;
            // Uses the same bullet prefab as the main shot, spawned from the weapon's own object.
            _w.Dofire.CreateTheBullet(_w.gameObject, extraRandomRange, _w.Dofire.Bullet, false, true, true, false);

            // 手动扣除弹药
            _w.Dofire.ammoRoomNow -= _w.Dofire.AmmoCost;

            // 同步 UI
            _w.Dofire.AmmoOutCheckAndSay();
        }
    }
}
