// BulletPulseEffect.cs
// 挂载在任何含有SpriteRenderer的子弹物体上
// 实现子弹的周期性缩放和透明度变化效果

using UnityEngine;

public class BulletPulseEffect : MonoBehaviour
{
    [Header("缩放设置")]
    [Tooltip("最小缩放值")]
    [Range(0.1f, 1f)]
    public float minScale = 0.8f;

    [Tooltip("最大缩放值")]
    [Range(1f, 2f)]
    public float maxScale = 1.2f;

    /// 缩放速度
    [Tooltip("缩放速度")]
    [Range(0.1f, 10f)]
    public float scaleSpeed = 2.0f;

    /// 缩放曲线
    [Tooltip("缩放曲线")]
    public AnimationCurve scaleCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("透明度设置")]
    [Tooltip("最小透明度")]
    [Range(0f, 1f)]
    public float minAlpha = 0.5f;

    [Tooltip("最大透明度")]
    [Range(0f, 1f)]
    public float maxAlpha = 1.0f;

    //透明度变化速度
    [Tooltip("透明度变化速度")]
    [Range(0.1f, 10f)]
    public float alphaSpeed = 1.5f;

    
    [Tooltip("透明度曲线")]
    public AnimationCurve alphaCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [Header("高级设置")]
    [Tooltip("是否随机化起始相位")]
    public bool randomizePhase = true;

    [Tooltip("是否独立变化")]
    public bool independentChanges = false;

    // 私有变量
    private SpriteRenderer spriteRenderer;
    /// <summary>
    /// Phases are in radians and advance by the per-second speeds times Time.deltaTime, with no
    /// pause check and no owner time scale.
    /// </summary>
    private float scaleTimer;
    private float alphaTimer;
    /// <summary>
    /// Captured once in Start; each frame scales and recolours from these values, so the effect
    /// never compounds.
    /// </summary>
    private Vector3 originalScale;
    private Color originalColor;

    void Start()
    {
        // 获取SpriteRenderer组件
        spriteRenderer = GetComponent<SpriteRenderer>();
        if (spriteRenderer == null)
        {
            Debug.LogError("BulletPulseEffect requires a SpriteRenderer component!");
            enabled = false;
            return;
        }

        // 记录初始值
        originalScale = transform.localScale;
        originalColor = spriteRenderer.color;

        // 随机化起始相位
        if (randomizePhase)
        {
            // A start phase in 0..2π spreads bullets across the cycle; when changes are not
            // independent, alpha reuses the same phase.
            scaleTimer = Random.Range(0, Mathf.PI * 2f);
            alphaTimer = independentChanges ? Random.Range(0, Mathf.PI * 2f) : scaleTimer;
        }
    }

    /// <summary>
    /// The sine is mapped into 0..1 and then shaped by the curve: a sine of 0 gives 0.5, the
    /// default curve keeps it at 0.5, and the scale becomes Lerp(0.8, 1.2, 0.5) = 1.0.
    /// </summary>
    void Update()
    {
        // 更新计时器
        scaleTimer += scaleSpeed * Time.deltaTime;
        // Without independentChanges, alpha advances at scaleSpeed and alphaSpeed is ignored,
        // which keeps both in step.
        alphaTimer += independentChanges ? alphaSpeed * Time.deltaTime : scaleSpeed * Time.deltaTime;

        // 计算缩放值 (0到1范围内)
        float scaleNormalized = (Mathf.Sin(scaleTimer) + 1) * 0.5f;

        // 应用缩放曲线
        float curvedScale = scaleCurve.Evaluate(scaleNormalized);

        // 映射到实际缩放范围
        float scaleValue = Mathf.Lerp(minScale, maxScale, curvedScale);

        // 应用缩放
        transform.localScale = originalScale * scaleValue;

        // 计算透明度值 (0到1范围内)
        float alphaNormalized = (Mathf.Sin(alphaTimer) + 1) * 0.5f;

        // 应用透明度曲线
        float curvedAlpha = alphaCurve.Evaluate(alphaNormalized);

        // 映射到实际透明度范围
        float alphaValue = Mathf.Lerp(minAlpha, maxAlpha, curvedAlpha);

        // 应用透明度
        Color newColor = originalColor;
        // Only alpha varies; RGB stays at the Start colour, so any colour set elsewhere after
        // Start is overwritten each frame.
        newColor.a = alphaValue;
        spriteRenderer.color = newColor;
    }

    // 重置方法 - 在编辑器中重置组件时调用
    void Reset()
    {
        // Restores the numeric and toggle defaults only; the two curves keep their current shape.
        minScale = 0.8f;
        maxScale = 1.2f;
        scaleSpeed = 2.0f;
        minAlpha = 0.5f;
        maxAlpha = 1.0f;
        alphaSpeed = 1.5f;
        randomizePhase = true;
        independentChanges = false;
    }
}
