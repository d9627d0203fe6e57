/*
 * Shows a full-charge glow on a set of sprites. When the charge state changes, UpdateChargeState
 * turns the SHINE_ON keyword on or off in each sprite's material and sets the shine colour through
 * a property block. While the effect is active, Update moves the glow strength up and down between
 * minGlow and maxGlow on a sine wave. If no targets are assigned, Initialize disables the
 * component, which stops Update.
 */
using UnityEngine;

/// <summary>
/// 斩击充能叠加特效。
/// 管理材质上的 Shine 闪光效果。
/// </summary>
public class SlashChargeEffect : MonoBehaviour
{
    [Header("目标组件")]
    [Tooltip("【必须手动拖拽】需要应用呼吸特效的 SpriteRenderer 组件。")]
    public SpriteRenderer[] targetSprites;

    [Header("满刃特效参数")]
    [Tooltip("满刃时Shine特效的颜色。")]
    public Color fullChargeColor = new Color(1f, 0.1f, 0.1f, 1f);
    [Tooltip("呼吸效果的速度。")]
    [SerializeField, Range(0.1f, 5f)] private float breathSpeed = 1.5f;
    [Tooltip("呼吸效果的最小亮度（Glow值）。")]
    [SerializeField, Range(0f, 10f)] private float minGlow = 1.5f;
    [Tooltip("呼吸效果的最大亮度（Glow值）。")]
    [SerializeField, Range(1f, 50f)] private float maxGlow = 10.0f;

    private static readonly int ShineColorID = Shader.PropertyToID("_ShineColor");
    private static readonly int ShineGlowID = Shader.PropertyToID("_ShineGlow");

    private bool isEffectActive = false;
    /// <summary>
    /// Holds one block per target index and stays null where the target sprite is null; Update
    /// skips those entries.
    /// </summary>
    private MaterialPropertyBlock[] _mpbArray;

    private void Awake()
    {
        Initialize();
    }

    /// <summary>
    /// 初始化，检查引用。
    /// </summary>
    private void Initialize()
    {
        if (targetSprites == null || targetSprites.Length == 0)
        {
            Debug.LogWarning("SlashChargeEffect: 必须在Inspector中手动指定 targetSprites！", this);
            enabled = false;
            return;
        }

        // 初始化每个SpriteRenderer的MaterialPropertyBlock
        _mpbArray = new MaterialPropertyBlock[targetSprites.Length];
        for (int i = 0; i < targetSprites.Length; i++)
        {
            if (targetSprites[i] != null)
            {
                _mpbArray[i] = new MaterialPropertyBlock();
            }
        }
    }

    /// <summary>
    /// 更新满刃特效状态。
    /// </summary>
    /// <param name="isFullyCharged">是否满能量。</param>
    public void UpdateChargeState(bool isFullyCharged)
    {
        // Repeated calls with the same state return at once; because the flag starts false, a
        // first call with false also does nothing.
        if (isFullyCharged == isEffectActive) return; // 仅在状态变化时更新

        isEffectActive = isFullyCharged;

        for (int i = 0; i < targetSprites.Length; i++)
        {
            var sr = targetSprites[i];
            if (sr != null)
            {
                if (isEffectActive)
                {
                    // 开启特效
                    sr.material.EnableKeyword("SHINE_ON");
                    var mpb = _mpbArray[i];
                    // The block is read back first so that the glow value written by Update is
                    // kept when the colour is set.
                    sr.GetPropertyBlock(mpb);
                    mpb.SetColor(ShineColorID, fullChargeColor);
                    sr.SetPropertyBlock(mpb);
                }
                else
                {
                    // 关闭特效
                    sr.material.DisableKeyword("SHINE_ON");
                }
            }
        }
    }

    /// <summary>
    /// 在满刃特效激活期间，持续更新呼吸动画的亮度。
    /// </summary>
    private void Update()
    {
        if (!isEffectActive) return;

        // The sine is mapped onto 0 to 1. With the defaults, a value of 0.5 gives a glow of 1.5 +
        // 0.5 × 8.5 = 5.75, and one full cycle lasts 2π / 1.5 ≈ 4.19 seconds.
        float cosWave = (Mathf.Sin(Time.time * breathSpeed) + 1f) / 2f;
        float currentGlow = Mathf.Lerp(minGlow, maxGlow, cosWave);

        for (int i = 0; i < targetSprites.Length; i++)
        {
            var sr = targetSprites[i];
            var mpb = _mpbArray[i];
            
            if (sr != null && mpb != null)
            {
                // Reading the block, changing it and writing it back keeps the shine colour set in
                // UpdateChargeState.
                sr.GetPropertyBlock(mpb);
                mpb.SetFloat(ShineGlowID, currentGlow);
                sr.SetPropertyBlock(mpb);
            }
        }
    }
}
