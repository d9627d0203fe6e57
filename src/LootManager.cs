using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 掉落历史：本局每个物品（类型 + 全局ID）掉落过几次，次数越多，之后抽取它的动态权重越低。
/// 每局开始和结束时清空。
/// </summary>
public class LootManager : MonoBehaviour
{
    public static LootManager Instance { get; private set; }

    [Tooltip("按已掉落次数衰减的权重倍率（第0项为未掉落过，超出长度取最后一项）")]
    public float[] dropDecayMultipliers = new float[] { 1.0f, 0.5f, 0.25f, 0.1f };

    private readonly Dictionary<string, int> _dropHistory = new Dictionary<string, int>();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// baseWeight scaled by how often this item already dropped in the run. The value only
    /// changes through RecordDrop or ResetHistory, so two passes over a pool sum the same.
    /// </summary>
    public float GetDynamicWeight(int globalID, string type, int baseWeight)
    {
        _dropHistory.TryGetValue(Key(globalID, type), out int count);
        int i = Mathf.Min(count, dropDecayMultipliers.Length - 1);
        return baseWeight * dropDecayMultipliers[i];
    }

    public void RecordDrop(int globalID, string type)
    {
        string key = Key(globalID, type);
        _dropHistory.TryGetValue(key, out int count);
        _dropHistory[key] = count + 1;
    }

    public void ResetHistory()
    {
        _dropHistory.Clear();
    }

    // Callers pass the type with and without Trim, so the key trims it.
    private static string Key(int globalID, string type)
    {
        return (type ?? "").Trim() + "_" + globalID;
    }
}
