/*
 * Fades a bullet's sprite out over the last part of its life. It does this by driving the
 * _FadeAmount shader property on this object's own material instance and by lowering the alpha of
 * the bullet's shadow renderer. OnEnable resets both to their normal values. Update then waits
 * until the bullet's flyTime turns positive and stores it as the full lifetime. From the next
 * frame on, it maps the remaining flyTime to a 0–1 progress value, and that one value drives both
 * the material and the shadow, so they reach their end values together once flyTime reaches zero.
 */
using UnityEngine;
using System;

[RequireComponent(typeof(SpriteRenderer))] // 确保挂载了SpriteRenderer
public class BladeFadeController : MonoBehaviour
{
    // ================= 内部静态属性缓存 =================
    // 静态属性，所有实例共享，避免每次Update都做字符串查找
    private static readonly int FadeAmountPropertyID = Shader.PropertyToID("_FadeAmount");

    /// <summary>
    /// Filled from a parent in Awake when left empty; while it is null, Update and
    /// UpdateShadowAlpha do nothing.
    /// </summary>
    [Header("绑定引用")] public Bullet_Basic bulletScr;

    /// <summary>
    /// Worked example: with a captured life of 2 s and ratio 0.15, fading starts when 0.3 s remain,
    /// and at 0.15 s remaining the progress is 0.5. A ratio of 0 makes timeToStartFade zero, so
    /// progress stays 0 and nothing fades.
    /// </summary>
    [Header("时间触发设置")] [Tooltip("子弹淡化的寿命比例 (0-1)。1=创建即淡化，0.1=最后10%寿命才淡化")] [Range(0f, 1f)]
    public float fadeRatio = 0.15f;

    [Header("本体 Shader 消融控制")] [Tooltip("正常显示时的值")] public float fadeValueNormal = -0.1f;
    [Tooltip("消失时的值")] public float fadeValueEnd = 0.3f;

    [Header("投影透明度控制")] [Tooltip("投影正常的透明度")] [Range(0f, 1f)]
    public float shadowAlphaStart = 0.1f;

    // 实际上强制为0才具有真正的Blade淡化效果
    [Tooltip("投影消失时的透明度")] [Range(0f, 1f)]
    public float shadowAlphaMin;

    // 组件引用
    private SpriteRenderer mainRenderer;
    private Material mainMaterial;

    // 记录出生瞬间的寿命，作为本类独立的计算基准
    private float _actualLifeAtBirth;
    /// <summary>
    /// Cleared in OnEnable, so a re-enabled bullet captures its new lifetime instead of keeping the
    /// old one.
    /// </summary>
    private bool _hasCapturedLife = false;

    void Awake()
    {
        mainRenderer = GetComponent<SpriteRenderer>();
        // 访问 material 会自动创建该物体的材质实例
        if (mainRenderer != null)
        {
            // 仅在 Awake 访问一次 material，后续直接使用缓存的材质实例
            mainMaterial = mainRenderer.material;
        }

        // 自动获取引用
        if (bulletScr == null) bulletScr = GetComponentInParent<Bullet_Basic>();
    }

    void OnEnable()
    {
        _hasCapturedLife = false;

        // 1. 强制重置材质到初始状态
        if (mainMaterial != null)
        {
            // 使用静态 PropertyToID 缓存，运行时仅执行属性设置
            mainMaterial.SetFloat(FadeAmountPropertyID, fadeValueNormal);
        }

        // 2. 强制重置投影透明度
        UpdateShadowAlpha(0f);
    }

    void Update()
    {
        if (bulletScr == null || mainMaterial == null) return;

        // ===========================================================
        // 步骤一：确保捕获子弹初始化后的真实寿命
        // ===========================================================
        if (!_hasCapturedLife)
        {
            // 尝试获取子弹赋值后的寿命 (此时flyTime由Bullet_Basic赋值)
            // 如果 >0 说明子弹已经初始化完毕
            if (bulletScr.flyTime > 0)
            {
                _actualLifeAtBirth = bulletScr.flyTime;
                _hasCapturedLife = true; // 标记完成，不再每帧尝试获取
            }

            // The capture frame, and every frame before flyTime becomes positive, returns without
            // touching the material, so the reset values from OnEnable stay in place until fading
            // is computed.
            return;
        }

        // ===========================================================
        // 步骤二：根据实际寿命和淡化比例计算进度
        // ===========================================================
        float fadeProgress = 0f; // 0=正常，1=完全消失

        // 计算真正要开始加速淡化的剩余时间
        float timeToStartFade = _actualLifeAtBirth * fadeRatio;

        // 比如：大刀寿命1s, Ratio0.15 -> 淡化起始点是剩余0.15s

        // 只有当淡化起始点大于0且剩余时间小于淡化起始点时才计算进度
        if (timeToStartFade > 0 && bulletScr.flyTime <= timeToStartFade)
        {
            // 把剩余时间映射为0-1的进度 (1 - 剩余/起始 = 已流逝比例)
            fadeProgress = 1.0f - Mathf.Clamp01(bulletScr.flyTime / timeToStartFade);
        }
        else
        {
            // 未达到淡化时间点，保持静止
            fadeProgress = 0f;
        }
        
        // ===========================================================
        // 步骤三：通过材质实例应用 Shader 与属性变化
        // ===========================================================
        float currentFadeAmount = Mathf.Lerp(fadeValueNormal, fadeValueEnd, fadeProgress);
        // With the defaults, progress 0.5 gives -0.1 + 0.5 × 0.4 = 0.1, halfway between the normal
        // and end values.
        mainMaterial.SetFloat(FadeAmountPropertyID, currentFadeAmount);

        UpdateShadowAlpha(fadeProgress);
    }

    private void UpdateShadowAlpha(float progress)
    {
        if (bulletScr == null) return;

        // 使用Bullet_Basic导出的ShadowRenderer引用，避免重复查询
        var shadowRenderer = bulletScr.ShadowRenderer;

        // The shadow is optional; without one, only the material fades.
        if (shadowRenderer != null)
        {
            // 线性插值透明度
            float currentShadowAlpha = Mathf.Lerp(shadowAlphaStart, shadowAlphaMin, progress);

            Color col = shadowRenderer.color;
            col.a = currentShadowAlpha;
            shadowRenderer.color = col;
        }
    }

    private void OnDestroy()
    {
        if (mainMaterial != null)
        {
            // The material was created by the renderer.material access in Awake and belongs to
            // this component alone, so it is destroyed together with it.
            Destroy(mainMaterial);
        }
    }
}
