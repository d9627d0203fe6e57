/*
 * Builds a pier column downward at load. Awake finds the map creator and measures the sample
 * segment's rendered height. GenerateAdaptivePiers then counts the copies needed to reach the
 * bottom edge of the map's lowest brick and stacks that many, plus a fixed extra count, below the
 * sample. Each copy sits one effective height lower, slightly further along Z and slightly darker
 * than the one above it. A missing reference logs an error, disables the component and skips
 * generation.
 */
using UnityEngine;
using System.Collections.Generic; // 添加此行，以便正常使用列表功能

/// <summary>
/// 自动向下生成并拉伸桥墩段，直到接触到地面。
/// 这个脚本应该挂载在桥墩的父物体上，包含顶部和底部段。
/// </summary>
public class BridgePierAdapter : MonoBehaviour
{
    [Header("桥墩部件引用")]
    [Tooltip("桥墩的顶部装饰部分，其位置将保持固定。")]
    public GameObject topPart;

    [Tooltip("桥墩的核心段落，将向下复制生成。必须包含SpriteRenderer。")]
    public GameObject bottomPartSegment;

    [Header("生成设置")]
    [Tooltip("每个向下生成的桥墩段落增加的黑灰色量，模拟深度。")]
    [Range(0.01f, 0.2f)]
    public float depthColorIncrement = 0.05f;

    [Header("位置与数量调整")]
    [Tooltip("计算出触底数量后，额外生成的墩子数量（需求1）。")]
    public int extraSegmentsCount = 10;

    [Tooltip("每个新生成的墩子Z轴增加的量（需求2）。通常用于微调渲染排序。")]
    public float zIncrement = 0.01f;

    [Tooltip("每个墩子之间的垂直间距偏移（需求3）。\n0 = 紧贴；\n负数 = 重叠（推荐用于消除缝隙）；\n正数 = 间隙。")]
    public float segmentYOffset = -0.01f;

    private MapCreator mapCreator;
    private SpriteRenderer originalBottomSegmentSpriteRenderer;
    private float pierSegmentHeight; // 单个桥墩段的高度

    void Awake()
    {
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            mapCreator = GlobalSettings.GamePlaySettings.mapScr;
        }
        else
        {
            Debug.LogError("BridgePierAdapter: MapCreator 未找到！无法生成。");
            enabled = false;
            return;
        }

        if (bottomPartSegment != null)
        {
            originalBottomSegmentSpriteRenderer = bottomPartSegment.GetComponent<SpriteRenderer>();
            if (originalBottomSegmentSpriteRenderer == null)
            {
                Debug.LogError("BridgePierAdapter: bottomPartSegment 缺少 SpriteRenderer！");
                enabled = false;
                return;
            }
            // 获取桥墩段的实际高度（经过缩放后）
            pierSegmentHeight = originalBottomSegmentSpriteRenderer.bounds.size.y;
        }
        else
        {
            Debug.LogError("BridgePierAdapter: 未赋值 bottomPartSegment！");
            enabled = false;
            return;
        }

        // 执行生成逻辑
        GenerateAdaptivePiers();
    }

    /// <summary>
    /// Ground Y is the bottom edge of the lowest brick cell, with cells centred on multiples of
    /// cellWidth; for example, row 2 with cellWidth 1 gives 1.5.
    /// </summary>
    void GenerateAdaptivePiers()
    {
        // 1. 计算地图中最低有效的瓷砖Y坐标
        float groundY = mapCreator.LowestBrickCheck(0) * mapCreator.cellWidth - mapCreator.cellWidth / 2;

        // 2. 确定桥墩起始段的底部Y坐标（假设 pivot 在其自身中心，所以底部 = 中心 - 高度/2）
        float segmentBottomY = bottomPartSegment.transform.position.y - pierSegmentHeight / 2;

        // --- 实现需求 3：计算 Y 偏移间距 ---
        // 每个墩子间隔 = 高度 + 自定义偏移
        float effectivePierHeight = pierSegmentHeight + segmentYOffset;

        // 3. 计算距离和所需数量
        float distanceToGround = segmentBottomY - groundY;
        int basePiers = 0;

        // 防止浮点误差和竖直过短的情况
        if (distanceToGround > 0)
        {
            // Example: segment bottom 5, ground 1.5, height 1 and offset -0.01 give 3.5 / 0.99 =
            // 3.54, which rounds up to 4; a distance of zero or less leaves this at 0, so only the
            // extra segments are made.
            basePiers = Mathf.CeilToInt(distanceToGround / effectivePierHeight);
        }

        // --- 实现需求 1：数量 + 额外数量 ---
        int totalPiersNeeded = basePiers + extraSegmentsCount;

        Debug.Log($"BridgePierAdapter: 距离底边 {distanceToGround:F2}，基础需 {basePiers} 个，额外 {extraSegmentsCount} 个，共生成 {totalPiersNeeded} 个。");


        // 4. 循环生成
        Color currentColor = originalBottomSegmentSpriteRenderer.color;
        // Every copy is placed from this fixed original position rather than from the previous
        // copy, so the spacing stays exactly effectivePierHeight.
        var clone = bottomPartSegment.transform.position;

        for (int i = 0; i < totalPiersNeeded; i++)
        {
            // 计算生成位置
            float newYPos = clone.y - (effectivePierHeight * (i + 1));

            // --- 实现需求 2：渐增 Z 轴 ---
            float newZPos = clone.z + zIncrement * (i + 1);
            Vector3 spawnPosition = new Vector3(clone.x, newYPos, newZPos);

            // 实例化
            GameObject newSegment = Instantiate(bottomPartSegment, spawnPosition, bottomPartSegment.transform.rotation, transform);
            // Copies become children of this object and are numbered from 1, top to bottom.
            newSegment.name = $"{bottomPartSegment.name}_Gen_{i + 1}";

            // --- 修改颜色 (特效) ---
            SpriteRenderer sr = newSegment.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                // Darkening grows linearly and each channel is floored at 0; with the default
                // 0.05, the tenth copy is 0.5 darker than the sample while its alpha is kept.
                float currentAdjustment = depthColorIncrement * (i + 1);
                Color newColor = new Color(
                    Mathf.Max(0f, currentColor.r - currentAdjustment),
                    Mathf.Max(0f, currentColor.g - currentAdjustment),
                    Mathf.Max(0f, currentColor.b - currentAdjustment),
                    currentColor.a
                );
                sr.color = newColor;
            }
        }
    }
}
