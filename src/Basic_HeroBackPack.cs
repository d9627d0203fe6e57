/*
 * Holds the hero's coin count and the lists of owned weapon mods and relics; Reset empties both
 * lists but leaves coin unchanged.
 */
using System.Collections.Generic;
using UnityEngine;


public class Basic_HeroBackPack : MonoBehaviour
{
    [Header("背包数据")]
    [Tooltip("金币")]
    public int coin;

    // 重置逻辑
    public void Reset()
    {
        // 重置列表
        if (ownedRelics != null) ownedRelics.Clear();
        if (ownedWeaponMods != null) ownedWeaponMods.Clear();
    }
    public List<WeaponModSO> ownedWeaponMods = new List<WeaponModSO>();

    [Header("遗物系统")]
    [Tooltip("玩家当前拥有的所有遗物数据")]
    public List<RelicData> ownedRelics = new List<RelicData>();
}
