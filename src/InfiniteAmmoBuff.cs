/*
 * Keeps every weapon of the target loaded while active. Apply and reapply refill all weapons, and
 * each Tick tops magazines back up, marks ammo as enough and cancels any reload. Refills always
 * refresh the UI. Tick refreshes it only when some magazine was below capacity and a player UI
 * manager exists. Removal does one last refill.
 */
using UnityEngine;

public class InfiniteAmmoBuff : Basic_Buff
{
    protected override void OnApply()
    {
        base.OnApply();
        if (target == null) return;

        RefillAllWeapons();
        Debug.Log($"<color=yellow>火力无限 Buff 已生效于 {target.name}</color>");
    }

    protected override void OnReapplyEffect()
    {
        base.OnReapplyEffect();
        RefillAllWeapons();
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);

        if (target == null || target.weapon_Scr == null) return;

        bool hasChanged = false;

        for (int i = 0; i < target.weapon_Scr.Length; i++)
        {
            Basic_Weapon weapon = target.weapon_Scr[i];
            // Weapons without weaponData are skipped here and in RefillAllWeapons.
            if (weapon == null || weapon.Dofire.weaponData == null) continue;

            if (weapon.Dofire.ammoRoomNow < weapon.Dofire.ammoRoom)
            {
                weapon.Dofire.ammoRoomNow = weapon.Dofire.ammoRoom;
                hasChanged = true;
            }

            weapon.ammoEnough = true;

            // Reload state is reset every Tick even when no ammo was missing, so a reload never
            // gets going while the buff lasts.
            weapon.Dofire.isReloading = false;
            weapon.Dofire.reloadTimeNow = weapon.Dofire.reloadTime;
        }

        if (hasChanged && target.playerUIManager != null)
        {
            target.FreshUI();
        }
    }

    private void RefillAllWeapons()
    {
        if (target == null || target.weapon_Scr == null) return;

        for (int i = 0; i < target.weapon_Scr.Length; i++)
        {
            Basic_Weapon weapon = target.weapon_Scr[i];
            if (weapon != null && weapon.Dofire.weaponData != null)
            {
                weapon.Dofire.ammoRoomNow = weapon.Dofire.ammoRoom;
                weapon.ammoEnough = true;
                weapon.Dofire.isReloading = false;
                weapon.Dofire.reloadTimeNow = weapon.Dofire.reloadTime;
            }
        }

        target.FreshUI();
    }

    protected override void OnRemove()
    {
        RefillAllWeapons();

        base.OnRemove();
        Debug.Log($"<color=white>火力无限 Buff 已从 {target.name} 移除</color>");
    }
}
