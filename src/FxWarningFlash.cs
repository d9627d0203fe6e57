/*
 * Drives a warning flash on a sprite from the remaining time that a FxLifeTime component counts
 * down. Each frame Update reads fxLifeTime.lifeTime and picks one of four bands: slow pulse, fast
 * pulse, solid warning colour, or untouched. The pulses tint the colour written into the
 * renderer's "_Color" property block and scale the sprite's transform together. The base scale and
 * colour are captured on enable and restored on disable, so a pooled effect starts each use
 * unflashed.
 */
using UnityEngine;

/// <summary>
/// 按生命周期阶段触发不同闪烁的警告效果组件。
/// 通常作为 预警特效（futureFx）的一部分，添加到特效的根对象上。
/// </summary>
public class FxWarningFlash : MonoBehaviour
{
    [Header("引用设置")]
    [Tooltip("【核心】请拖拽赋值 FxLifeTime 脚本。如果留空，会自动尝试获取当前物体上的组件。")]
    public FxLifeTime fxLifeTime;

    [Header("组件设置")]
    [Tooltip("需要控制闪烁效果的SpriteRenderer。如果留空，脚本会自动查找子节点中的第一个SpriteRenderer。")]
    public SpriteRenderer targetSpriteRenderer;

    [Header("闪烁设置")]
    [Tooltip("慢速闪烁阈值（秒）- 剩余时间小于此值时开始慢速闪烁")]
    public float slowFlashThreshold = 1.5f;
    [Tooltip("快速闪烁阈值（秒）- 剩余时间小于此值时开始快速闪烁")]
    public float fastFlashThreshold = 0.9f;
    [Tooltip("停止闪烁阈值（秒）- 剩余时间小于此值时停止闪烁，常亮")]
    public float stopFlashThreshold = 0.3f;

    [Header("慢速闪烁参数")]
    [Tooltip("慢速闪烁的频率（每秒闪烁次数）")]
    public float slowFlashFrequency = 4f;

    [Header("快速闪烁参数")]
    [Tooltip("快速闪烁的频率（每秒闪烁次数）")]
    public float fastFlashFrequency = 12f;

    [Header("效果参数")]
    [Tooltip("闪烁时放大的最大倍数")]
    [Range(1f, 1.5f)]
    public float maxScaleMultiplier = 1.1f;
    [Tooltip("闪烁时覆盖的警告颜色")]
    public Color warningColor = Color.red;
    [Tooltip("控制闪烁效果变化的曲线，X轴是时间进度(0-1)，Y轴是效果强度(0-1)")]
    public AnimationCurve flashCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    private Color originalColor;
    private Vector3 originalScale;
    private MaterialPropertyBlock propBlock;
    private Transform spriteTransform;
    private bool isInitialized = false;

    /// <summary>
    /// Resolves both references, falling back to the first SpriteRenderer in this object or its
    /// children and to a FxLifeTime on this object. If either is still missing, it logs and
    /// disables the component.
    /// </summary>
    private void Awake()
    {
        propBlock = new MaterialPropertyBlock();

        if (targetSpriteRenderer == null)
        {
            targetSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        if (targetSpriteRenderer == null)
        {
            Debug.LogError(gameObject.name + " : FxWarningFlash 未能找到任何 SpriteRenderer 组件！", gameObject);
            this.enabled = false;
            return;
        }
        spriteTransform = targetSpriteRenderer.transform;

        if (fxLifeTime == null)
        {
            fxLifeTime = GetComponent<FxLifeTime>();
        }
        if (fxLifeTime == null)
        {
            Debug.LogError(gameObject.name + " : FxWarningFlash 需要一个 FxLifeTime 脚本才能工作，请在 Inspector 中赋值！", gameObject);
            this.enabled = false;
            return;
        }
    }

    private void OnEnable()
    {
        if (targetSpriteRenderer == null || fxLifeTime == null) return;

        // InitializeValues must come before ResetToOriginalState, which writes back the values
        // just captured. Because OnDisable restores them first, a re-enabled object captures its
        // base look rather than a mid-flash one.
        InitializeValues();
        ResetToOriginalState();
    }

    /// <summary>
    /// 记录初始值。
    /// </summary>
    private void InitializeValues()
    {
        originalScale = spriteTransform.localScale;
        originalColor = targetSpriteRenderer.color;
        isInitialized = true;
    }

    /// <summary>
    /// 将所有效果重置为初始状态。
    /// </summary>
    private void ResetToOriginalState()
    {
        if (targetSpriteRenderer == null) return;

        spriteTransform.localScale = originalScale;

        targetSpriteRenderer.GetPropertyBlock(propBlock);
        propBlock.SetColor("_Color", originalColor);
        targetSpriteRenderer.SetPropertyBlock(propBlock);
    }

    private void Update()
    {
        if (fxLifeTime == null || targetSpriteRenderer == null) return;

        // With slowFlashThreshold > fastFlashThreshold > stopFlashThreshold (1.5, 0.9, 0.3 by
        // default), the bands are: (0.9, 1.5] slow, (0.3, 0.9] fast, at or below 0.3 solid, and
        // above 1.5 reset. If the thresholds are out of order, a band is empty.
        float lifeTime = fxLifeTime.lifeTime;

        // 检查各个阶段
        if (lifeTime <= slowFlashThreshold && lifeTime > fastFlashThreshold)
        {
            // 慢速闪烁阶段
            HandleSmoothFlashing(lifeTime, slowFlashFrequency);
        }
        else if (lifeTime <= fastFlashThreshold && lifeTime > stopFlashThreshold)
        {
            // 快速闪烁阶段
            HandleSmoothFlashing(lifeTime, fastFlashFrequency);
        }
        else if (lifeTime <= stopFlashThreshold)
        {
            // 停止闪烁阶段，常亮
            targetSpriteRenderer.GetPropertyBlock(propBlock);
            propBlock.SetColor("_Color", warningColor);
            targetSpriteRenderer.SetPropertyBlock(propBlock);
            spriteTransform.localScale = originalScale;
        }
        else
        {
            // 不在闪烁时间范围内，重置为原始状态
            ResetToOriginalState();
        }
    }

    /// <summary>
    /// 基于时间和频率的平滑闪烁处理，使用正弦波和动画曲线
    /// </summary>
    private void HandleSmoothFlashing(float time, float frequency)
    {
        // 使用正弦波创建平滑的0-1循环 (frequency控制闪烁频率)
        float normalizedSine = (Mathf.Sin(time * Mathf.PI * frequency) + 1f) * 0.5f;

        // 使用动画曲线进一步调整闪烁模式，使其更加自然
        float flashIntensity = flashCurve.Evaluate(normalizedSine);

        // 颜色插值
        Color flashColor = Color.Lerp(originalColor, warningColor, flashIntensity);
        // The phase comes from the remaining time, sin(time·π·frequency), so one cycle spans
        // 2/frequency seconds, or 0.5 s at frequency 4. For time 1.2 this gives sin(4.8π) ≈ 0.59,
        // normalised to 0.79, which the default ease curve turns into about 0.89.
        targetSpriteRenderer.GetPropertyBlock(propBlock);
        propBlock.SetColor("_Color", flashColor);
        targetSpriteRenderer.SetPropertyBlock(propBlock);

        // 缩放效果 - 基于闪烁强度
        float scaleMultiplier = Mathf.Lerp(1f, maxScaleMultiplier, flashIntensity);
        // The scale is always taken from originalScale, so frames do not compound: intensity 0.89
        // gives Lerp(1, 1.1, 0.89) ≈ 1.09 times the base.
        spriteTransform.localScale = originalScale * scaleMultiplier;
    }

    private void OnDisable()
    {
        // isInitialized stays false until values are captured, so the reset never writes the
        // default zero scale.
        if (isInitialized)
        {
            ResetToOriginalState();
        }
    }
}
