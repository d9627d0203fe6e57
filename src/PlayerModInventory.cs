/*
 * Keeps a list of the player's mods, which BuyMod appends to; the last instance to run Awake
 * becomes Instance.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayerModInventory : MonoBehaviour
{
    public static PlayerModInventory Instance;

    // 玩家背包（持有的拓印列表，允许重复拓印，因此用 List 而非 HashSet）
    public List<WeaponModSO> backpackMods = new List<WeaponModSO>();

    void Awake()
    {
        Instance = this;
    }

    // (购买逻辑的合集)
    public void BuyMod(WeaponModSO mod)
    {
        // Duplicates are kept, and the same mod can appear several times.
        backpackMods.Add(mod);
        Debug.Log("购买了 " + mod.modName + "，已存入背包");
    }
}
