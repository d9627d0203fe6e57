/*
 * Builds an ID lookup of weapon assets at startup. Only the surviving instance has each asset in
 * allWeaponAssets refresh itself from its own sheet, then indexes it by id, keeping the first
 * asset for a repeated id. GetWeaponData returns the indexed asset, or null with an error log when
 * the id is unknown.
 */
using System.Collections.Generic;
using UnityEngine;
public class WeaponDataManager : MonoBehaviour
{
    // 公共静态实例，用于全局访问
    public static WeaponDataManager Instance { get; private set; }

    /// <summary>
    /// Null slots are skipped, and list order decides which asset wins when two share an id.
    /// </summary>
    [Header("所有武器数据资产 (由编辑器脚本自动填充)")]
    public List<WeaponScriptObject> allWeaponAssets = new List<WeaponScriptObject>();

    // 核心字典：用 int ID 作为 key，以便快速查找
    private Dictionary<int, WeaponScriptObject> _weaponDataDict = new Dictionary<int, WeaponScriptObject>();

    
    void Awake()
    {
        // 简单的单例模式实现
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject); // 切换场景不销毁
            // Runs only in the first instance, so duplicates created by later scene loads never
            // reread the sheets.
            LoadAllWeaponData();
        }
        else
        {
            Destroy(gameObject); // 确保场景中只有一个实例
        }
    }

    /// <summary>
    /// 读取所有武器数据资产，并用它们各自的JSON文件覆盖数据
    /// </summary>
    private void LoadAllWeaponData()
    {
        Debug.Log("--- WeaponDataManager: 开始加载所有武器数据 ---");
        foreach (var weaponAsset in allWeaponAssets)
        {
            if (weaponAsset != null)
            {
                // 调用武器资产自身的方法来读取其对应的JSON文件
                // 此调用会用JSON中的数据覆盖 .asset 文件中的数据
                weaponAsset.readWeaponSheet();

                // 将加载并合并好数据的资产存入字典（处理重复ID的情况）
                if (!_weaponDataDict.ContainsKey(weaponAsset.id))
                {
                    // Keyed by the id read after readWeaponSheet, so the sheet's value decides the
                    // key.
                    _weaponDataDict.Add(weaponAsset.id, weaponAsset);
                }
                else
                {
                    // 当检测到重复的ID时，给出一个警告，而不是覆盖
                    Debug.LogWarning($"发现重复的武器ID: {weaponAsset.id} (资产: '{weaponAsset.name}')。管理器将只保留第一个加载的该ID的资产作为主版本。");
                }
            }
        }
        Debug.Log($"从列表中成功加载并用JSON更新了 {_weaponDataDict.Count} 个主版本武器资产。");
    }


    /// <summary>
    /// 这是其他脚本调用的主要接口方法
    /// </summary>
    /// <param name="id">要查询的武器ID</param>
    /// <returns>对应的WeaponScriptObject，如果不存在则返回null</returns>
    public WeaponScriptObject GetWeaponData(int id)
    {
        _weaponDataDict.TryGetValue(id, out WeaponScriptObject data);
        if (data == null)
        {
            Debug.LogError($"请求了一个不存在的武器ID: {id}");
        }
        return data;
    }
}
