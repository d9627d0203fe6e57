/*
 * An asset describing one relic: localization and pricing data, its icon, a value used in
 * description text, the buff prefab granted on pickup and the object spawned when it is dropped.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New Relic", menuName = "Game/RelicData")]
public class RelicData : ScriptableObject
{
    [Header("本地化ID")]
    public int nameID;

    [Header("基本信息")]
    public int relicID;
    public string relicName;
    [TextArea] public string description;
    public Sprite icon;
    public int price;

    [Header("显示与数值配置")]
    [Tooltip("用于描述文本填充的数值。如果是百分比（如0.1），UI会自动转为10")]
    public float effectValue;

    [Header("效果")]
    public GameObject buffPrefab; // 绑定效果 Prefab

    [Header("世界物体")]
    public GameObject worldRelicPrefab; // 丢弃时生成的物体
}
