/*
 * Holds, as static state, the weapon mod the cursor is carrying plus the slot and backpack it came
 * from. IsHolding is true while a mod is set. Clear resets all three fields, optionally tells
 * every weapon slot that nothing is held, and resets the source backpack's local rotation.
 */
using UnityEngine;

public static class ModTransferSystem
{
    // 当前正在鼠标上拿着的模组
    public static WeaponModSO currentHeldMod;
    
    // 这个模组原本是放在哪个插槽的（用于判断是【替换】还是【纯新装】）
    public static UI_WeaponModSlot sourceSlot;
    
    // 这个模组的初始来源背包（用于 ESC 取消时返回原处）
    public static PauseWeaponModOne sourceBackpack;

    public static bool IsHolding => currentHeldMod != null;

    public static void Clear(bool includeUI = true)
    {
        // 记录要清除的目标背包，用于重置视觉朝向
        PauseWeaponModOne backpackToReset = sourceBackpack;

        currentHeldMod = null;
        sourceSlot = null;
        sourceBackpack = null;

        if (includeUI)
        {
            // 通知背包面板：鼠标上没拿东西了，恢复高亮
            UI_WeaponModSlot.NotifyAllWeapons(null);
        }

        // 【补丁1】：强行把背包恢复原样，抹除武器驱动产生的永久角度偏移
        if (backpackToReset != null)
        {
            backpackToReset.transform.localRotation = Quaternion.identity;
        }
    }
}
