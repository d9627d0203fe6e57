/*
 * Drives a warning flash from the bullet's flyTime. Between fastFlashThreshold and
 * slowFlashThreshold it pulses at the slow frequency, and between stopFlashThreshold and
 * fastFlashThreshold at the fast one. At or below stopFlashThreshold it is held at its original
 * look, and above slowFlashThreshold nothing is changed. Colour goes through a
 * MaterialPropertyBlock on the found SpriteRenderer and size through that renderer's transform.
 * The original colour and scale are captured on the first enable and restored on every enable and
 * disable, so pooled bullets start from their original look.
 */
using UnityEngine;

/// <summary>
/// 子弹预警闪烁脚本
/// 挂载在子弹Prefab上，根据飞行时间实现变色与缩放的闪烁效果。
/// </summary>
[RequireComponent(typeof(Bullet_Basic))]
public class BulletWarningFlash : MonoBehaviour
{
    [Header("组件设置")]
    [Tooltip("需要控制闪烁效果的SpriteRenderer。如果留空，脚本会自动查找子节点中的第一个SpriteRenderer。")]
    public SpriteRenderer targetSpriteRenderer;

    [Header("闪烁设置")]
    [Tooltip("慢速闪烁阈值（秒）")]
    public float slowFlashThreshold = 1.5f;
    [Tooltip("快速闪烁阈值（秒）")]
    public float fastFlashThreshold = 0.9f;
    [Tooltip("停止闪烁阈值（秒）")]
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

    // --- 私有变量 ---
    private Bullet_Basic bulletBasic;
    private Color originalColor;
    private Vector3 originalScale;
    private MaterialPropertyBlock propBlock;
    private Transform spriteTransform;
    /// <summary>
    /// Prevents recapturing the originals on later enables, which would store a mid-flash colour or
    /// size as the baseline.
    /// </summary>
    private bool isInitialized = false;

    /// <summary>
    /// 初始化组件引用
    /// </summary>
    void Awake()
    {
        bulletBasic = GetComponent<Bullet_Basic>();
        propBlock = new MaterialPropertyBlock();

        // 如果没有手动指定，就在子节点找一个
        if (targetSpriteRenderer == null)
        {
            // GetComponentInChildren also checks this object itself, so the renderer may sit on
            // the root.
            targetSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        if (targetSpriteRenderer == null)
        {
            Debug.LogError("BulletWarningFlash: 未能找到任何SpriteRenderer组件！", gameObject);
            // Disabling here stops Update; OnEnable still returns early if the component is
            // enabled again without a renderer.
            enabled = false;
            return;
        }

        // 只获取Transform引用
        spriteTransform = targetSpriteRenderer.transform;
    }

    void OnEnable()
    {
        // 如果SpriteRenderer还未找到，则直接返回
        if (targetSpriteRenderer == null)
        {
            return;
        }

        // 如果是第一次启用（通常是Instantiate时），初始化原始值
        if (!isInitialized)
        {
            InitializeValues();
        }

        // 每次启用时，确保子弹处于正常状态
        ResetToOriginalState();
    }

    /// <summary>
    /// 初始化原始颜色和原始缩放值
    /// </summary>
    private void InitializeValues()
    {
        // 记录子节点的原始缩放值 和 原始颜色
        originalScale = spriteTransform.localScale;
        originalColor = targetSpriteRenderer.color;
        isInitialized = true;
    }

    /// <summary>
    /// 将子弹状态重置为原始状态
    /// </summary>
    private void ResetToOriginalState()
    {
        if (targetSpriteRenderer == null) return;

        // 恢复缩放和颜色
        // 恢复子节点的缩放
        spriteTransform.localScale = originalScale;

        // Reading the block first keeps any other properties already on it; only _Color is
        // replaced, and the shared material is not changed.
        targetSpriteRenderer.GetPropertyBlock(propBlock);
        propBlock.SetColor("_Color", originalColor);
        targetSpriteRenderer.SetPropertyBlock(propBlock);
    }

    void Update()
    {
        if (bulletBasic == null || targetSpriteRenderer == null)
        {
            return;
        }

        // 获取当前飞行时间
        float currentFlyTime = bulletBasic.flyTime;

        // 根据飞行时间选择不同的闪烁状态
        if (currentFlyTime <= slowFlashThreshold && currentFlyTime > fastFlashThreshold)
        {
            // With the defaults, a flyTime of 1.2 falls in the slow band because 0.9 < 1.2 ≤ 1.5.
            HandleSmoothFlashing(currentFlyTime, slowFlashFrequency);
        }
        else if (currentFlyTime <= fastFlashThreshold && currentFlyTime > stopFlashThreshold)
        {
            HandleSmoothFlashing(currentFlyTime, fastFlashFrequency);
        }
        else if (currentFlyTime <= stopFlashThreshold)
        {
            // Restored on every frame once flyTime reaches stopFlashThreshold, which is 0.3 s and
            // below with the defaults.
            ResetToOriginalState();
        }
    }

    /// <summary>
    /// 处理平滑闪烁的核心逻辑
    /// </summary>
    private void HandleSmoothFlashing(float time, float frequency)
    {
        // 计算一个0-1之间循环的强度值
        float sinValue = (Mathf.Sin(time * Mathf.PI * frequency) + 1) * 0.5f;

        // 使用动画曲线来改变闪烁的节奏
        float curveValue = flashCurve.Evaluate(sinValue);

        // 在原色与警告色之间插值
        Color currentFlashColor = Color.Lerp(originalColor, warningColor, curveValue);

        // 应用颜色
        targetSpriteRenderer.GetPropertyBlock(propBlock);
        // The sine repeats every 2/frequency seconds of flyTime, so a frequency of 4 completes one
        // pulse every 0.5 s; at a curve value of 1 the colour is fully warningColor.
        propBlock.SetColor("_Color", currentFlashColor);
        targetSpriteRenderer.SetPropertyBlock(propBlock);

        // 应用缩放到子节点的Transform上
        float currentScale = Mathf.Lerp(1.0f, maxScaleMultiplier, curveValue);
        // At full strength the sprite is maxScaleMultiplier times its original size, for example
        // 1.1.
        spriteTransform.localScale = originalScale * currentScale;
    }

    void OnDisable()
    {
        // 当子弹被禁用（回收入池）时，重置其状态，防止影响下一个使用者
        if (isInitialized)
        {
            ResetToOriginalState();
        }
    }
}
