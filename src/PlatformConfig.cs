/*
 * Serializable platform generation settings that Unity can show in the Inspector: the platform
 * count, placement attempts per platform, width and height ranges in grid cells, and the minimum
 * spacing between platforms.
 */
using UnityEngine;

/// <summary>
/// 平台生成配置数据类。
/// </summary>
[System.Serializable]
public class PlatformConfig
{
    [Header("平台数量与尝试")]
    [Tooltip("期望生成的平台总数")]
    public int platformCount = 25;
    [Tooltip("为每个平台寻找位置的最大尝试次数")]
    public int placementAttempts = 20;

    [Header("平台尺寸（单位：格子）")]
    [Tooltip("平台最小宽度")]
    public int minPlatformWidth = 4;
    [Tooltip("平台最大宽度")]
    public int maxPlatformWidth = 12;
    [Tooltip("平台最小高度")]
    public int minPlatformHeight = 4;
    [Tooltip("平台最大高度")]
    public int maxPlatformHeight = 12;

    [Header("平台间距")]
    [Tooltip("平台之间的最小间距（单位：格子）")]
    public int minSeparation = 2;
}
