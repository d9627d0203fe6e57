/*
 * Serializable settings for one mod action: its type, the stat changes, prefabs to spawn, a
 * numeric value with an optional cap, and where effects spawn.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ModActionConfig
{
    public ModActionType type;

    public List<ModAttrData> statChanges;//存储具体属性的修改数据

    public GameObject effectPrefab;

    public GameObject buffPrefab;

    // --- 数值参数 ---
    public float value; // 数值

    [Tooltip("如果是累加模式，该值限制最终加成的绝对值上限。填0则不限制。")]
    public float maxValue; // 只对 ShotAccumulation 有效

    // 生成特效位置设置
    [Header("生成位置设置")]
    public ActionSpawnPosition spawnPosition;
}
