/*
 * Animates a warning circle's material alpha from the remaining time that a FxLifeTime component
 * reports, and sizes the circle from that component's area. Awake resolves the references, takes
 * the renderer's own material instance and records the base scale. FreshScale multiplies that base
 * by the area, first taking the area from an AreaDamage on the death-spawned object when there is
 * one. Update then chooses the alpha band each frame.
 */
using UnityEngine;

/// <summary>
/// 为预警圆圈提供“渐亮 -> 快速呼吸 -> 停顿 -> 消失”的三阶段动态效果。
/// 通过修改材质的Alpha值来精确控制所有动态效果。
/// </summary>
public class WarningCircleEffect : MonoBehaviour
{
    [Header("效果设置")]
    [Tooltip("呼吸效果最亮时的Alpha值（0到1）")]
    [Range(0f, 1f)]
    public float maxAlpha = 0.8f;
    [Tooltip("呼吸效果最暗时的Alpha值（0到1）")]
    [Range(0f, 1f)]
    public float minAlpha = 0.3f;
    [Tooltip("最终警告阶段（不呼吸时）的Alpha值。通常设为1（完全不透明）。")]
    [Range(0f, 1f)]
    public float finalWarningAlpha = 1.0f;

    [Header("阶段时间点设置")]
    [Tooltip("当剩余时间小于或等于此值时，开始急促呼吸。设置为0可禁用急促呼吸阶段。")]
    [Min(0)]
    public float fastBreathThreshold = 1.0f;
    [Tooltip("当剩余时间小于或等于此值时，进入最终警告阶段（停止呼吸）。")]
    [Min(0)]
    public float finalWarningTime = 0.2f;

    [Header("呼吸速度设置")]
    [Tooltip("平静呼吸的速度")]
    public float calmBreathFrequency = 2f;
    [Tooltip("急促呼吸的速度")]
    public float fastBreathFrequency = 8f;

    [Header("组件引用")]
    [Tooltip("包含生命周期信息的 FxLifeTime 组件。通常和此脚本在同一个对象上。")]
    public FxLifeTime fxLifeTime;

    [Tooltip("将您自己的渲染器组件（如SpriteRenderer, MeshRenderer等）拖到这里。")]
    public Renderer targetRenderer;

    private Material _materialInstance;
    private Vector3 _initialScale;
    private bool _hasCapturedScale = false;

    void Awake()
    {
        if (fxLifeTime == null)
        {
            fxLifeTime = GetComponent<FxLifeTime>();
        }
        if (targetRenderer == null)
        {
            targetRenderer = GetComponent<Renderer>();
        }

        if (!_hasCapturedScale && targetRenderer != null)
        {
            _initialScale = targetRenderer.transform.localScale;
            _hasCapturedScale = true;
        }

        if (targetRenderer != null)
        {
            // Renderer.material gives this renderer its own material copy, so alpha changes do not
            // reach other objects that share the asset.
            _materialInstance = targetRenderer.material;
        }

        FreshScale();
    }//Awake
    public void FreshScale()
    {
        if (targetRenderer == null) return;

        // The base scale is captured only once, so calling FreshScale again scales from the
        // original size instead of compounding: base 1 with explosionRadius 3 gives scale 3 every
        // time.
        if (!_hasCapturedScale)
        {
            _initialScale = targetRenderer.transform.localScale;
            _hasCapturedScale = true;
        }

        if (fxLifeTime && fxLifeTime.deadCreate != null && fxLifeTime.deadCreate.TryGetComponent<AreaDamage>(out AreaDamage areaDamage))
        {
            fxLifeTime.area = areaDamage.explosionRadius;
        }

        if (fxLifeTime == null) return;

        targetRenderer.transform.localScale = _initialScale * fxLifeTime.area;
    }

    void Update()
    {
        // 检查必要的组件是否存在
        if (fxLifeTime == null || _materialInstance == null)
        {
            if (this.enabled) // 避免重复打印日志
            {
                Debug.LogError("错误：WarningCircleEffect 缺少 FxLifeTime 或 Renderer 组件的引用！", this);
                this.enabled = false; // 禁用脚本以停止报错
            }
            return;
        }

        float currentAlpha = 0f;
        // The three checks are not exclusive, and later ones overwrite earlier ones. With defaults
        // 1.0 and 0.2, remaining 1.5 gives calm, 0.5 gives fast, 0.1 gives alpha 1.0, and 0 or
        // below leaves alpha 0. If fastBreathThreshold is at or below finalWarningTime, the fast
        // band is empty.
        float remainingTime = fxLifeTime.lifeTime;

        // --- 阶段1: 平静呼吸 (从 maxAlpha 开始) ---
        if (remainingTime > fastBreathThreshold)
        {
            // Breathing follows Time.time rather than the remaining time, so its phase is
            // independent of the countdown. The period is 2π/frequency: about 3.1 s at 2 and 0.79
            // s at 8.
            float calmBreathFactor = (Mathf.Sin(Time.time * calmBreathFrequency) + 1) / 2f; // 0 to 1
            currentAlpha = Mathf.Lerp(minAlpha, maxAlpha, calmBreathFactor);
        }

        // --- 阶段2: 急促呼吸 (从 maxAlpha 开始) ---
        if (fastBreathThreshold > 0 && remainingTime <= fastBreathThreshold && remainingTime > finalWarningTime)
        {
            float fastBreathFactor = (Mathf.Sin(Time.time * fastBreathFrequency) + 1) / 2f; // 0 to 1
            currentAlpha = Mathf.Lerp(minAlpha, maxAlpha, fastBreathFactor);
        }

        // --- 阶段3: 最终警告 (固定为 finalWarningAlpha) ---
        if (remainingTime <= finalWarningTime && remainingTime > 0)
        {
            currentAlpha = finalWarningAlpha;
        }

        // --- 最终输出: 设置Alpha ---
        SetRendererAlpha(currentAlpha);
    }

    /// <summary>
    /// 设置渲染器材质的Alpha值。
    /// </summary>
    /// <param name="alpha">要设置的目标Alpha值 (0-1)。</param>
    private void SetRendererAlpha(float alpha)
    {
        Color materialColor = _materialInstance.color;
        materialColor.a = alpha;
        _materialInstance.color = materialColor;
    }
}
