/*
 * Serializable record pairing a buff name and weapon stat with a value, percent and fixed flags,
 * and an override rule.
 */
using UnityEngine;

[System.Serializable]
public class ModAttrData
{
    public string buffName;
    public WeaponStatType statType;
    public float value;
    public bool isPercent; 

    [Header("固定值设置")]
    [Tooltip("勾选后，该属性将直接设为上面的 Value，不再进行加法计算")]
    public bool isFixed = false;
    [Tooltip("如果有多个插件都想固定该属性，按什么规则处理？")]
    public FixedOverrideRule overrideRule;
}
