/*
 * Registers itself as the static Instance and indexes allMods by modID in Awake. GetModByID
 * returns null for unknown IDs, and when two mods share an ID the earlier one in the list is kept.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponModDatabase : MonoBehaviour
{
    public static WeaponModDatabase Instance;

    [Tooltip("全游戏所有的插件 SO 都丢进这里")]
    public List<WeaponModSO> allMods = new List<WeaponModSO>();

    private Dictionary<int, WeaponModSO> modDict = new Dictionary<int, WeaponModSO>();

    private void Awake() {
        Instance = this;
        foreach (var mod in allMods) {
            if (!modDict.ContainsKey(mod.modID)) modDict.Add(mod.modID, mod);
        }
    }
    public WeaponModSO GetModByID(int id) {
        return modDict.TryGetValue(id, out var mod) ? mod : null;
    }
}
