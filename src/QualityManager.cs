using UnityEngine;

/// <summary>
/// 武器品质（0白 1绿 2蓝 3紫 4红）：伤害倍率区间与品质颜色。
/// </summary>
public static class QualityManager
{
    // Damage multiplier range per quality, index = quality. Each tier starts where the one below
    // ends, so a higher quality never rolls lower than a lower one.
    private static readonly float[] minMultiplier = { 0.8f, 1.0f, 1.2f, 1.4f, 1.6f };
    private static readonly float[] maxMultiplier = { 1.0f, 1.2f, 1.4f, 1.6f, 2.0f };

    /// <summary>
    /// A random damage multiplier inside the range of the quality; out-of-range qualities are
    /// clamped to 0..4.
    /// </summary>
    public static float GetRandomMultiplier(int level)
    {
        int i = Mathf.Clamp(level, 0, minMultiplier.Length - 1);
        return Random.Range(minMultiplier[i], maxMultiplier[i]);
    }

    /// <summary>
    /// Same colours as WeaponUpgradeStation: 1 green, 2 blue, 3 purple, 4 red, otherwise white.
    /// </summary>
    public static Color GetQualityColor(int level)
    {
        switch (level)
        {
            case 1: return new Color(0.1f, 1f, 0.1f);      // 绿
            case 2: return new Color(0.33f, 0.91f, 1f);   // 蓝
            case 3: return new Color(0.75f, 0f, 1f);      // 紫
            case 4: return Color.red;                      // 红
            default: return Color.white;
        }
    }
}
