/*
 * Drives a bullet's sprite frames, alpha and scale from its remaining flyTime. OnEnable records
 * flyTime as the lifetime and hides the sprite, and the first Update captures localScale as the
 * base. Each Update derives elapsed time, fades and grows in during fadeInTime, and fades and
 * shrinks toward endScaleMultiplier in the last fadeOutTime. It picks frame elapsed /
 * frameRateSeconds, wrapping or holding the last frame.
 */
using UnityEngine;

/// <summary>
/// 受动力曲线驱动的序列帧播放器
/// 播放速度、淡入淡出完全被子弹真实的飞行速度所接管
/// </summary>
public class SpriteSequenceAnimator : MonoBehaviour
{
    [Header("组件引用")]
    public SpriteRenderer targetRenderer;
    public Bullet_Basic bulletRef;

    [Header("序列帧设置")]
    [Tooltip("每帧精灵持续的真实时间（秒）")]
    public float frameRateSeconds = 0.05f; 
    public Sprite[] animationFrames;   
    public bool isLooping = false;

    [Header("动感时间设置 (秒)")]
    [Tooltip("子弹刚出生时的淡入时长")]
    public float fadeInTime = 0.1f;
    [Tooltip("子弹快销毁时的淡出时长")]
    public float fadeOutTime = 0.2f;

    [Header("动感缩放设置")]
    public bool useScaling = true;
    public Vector3 startScaleMultiplier = new Vector3(0.5f, 0.5f, 1f);
    public Vector3 baseScaleMultiplier = new Vector3(1f, 1f, 1f);
    public Vector3 endScaleMultiplier = new Vector3(0.8f, 0.8f, 1f); 

    private int currentIndex;
    private Color tempColor;
    private Vector3 _dynamicBaseScale; 
    
    // 记录子弹初始的飞行时间
    private float initialDuration = 0f;
    private bool _isInitialized = false;

    void Awake()
    {
        if (targetRenderer == null) targetRenderer = GetComponent<SpriteRenderer>();
        if (bulletRef == null) bulletRef = GetComponent<Bullet_Basic>();
    }

    void OnEnable()
    {
        currentIndex = 0;
        // Clearing the flag makes a reused bullet capture its base scale again.
        _isInitialized = false;
        
        // 记录初始寿命
        if (bulletRef != null)
        {
            // If flyTime changes before this runs, elapsed time is measured from that value.
            initialDuration = bulletRef.flyTime;
        }

        if (targetRenderer != null)
        {
            tempColor = targetRenderer.color;
            tempColor.a = 0f; // 出生时强制透明
            targetRenderer.color = tempColor;
        }
    }

    void Update()
    {
        if (bulletRef == null || animationFrames.Length == 0) return;

        // 延迟捕获大小，确保 Bullet_Basic 已经算好了 HeroAtkScale
        if (!_isInitialized)
        {
            // The base is captured once, and every ApplyScale multiplies this stored base, so
            // scaling never compounds frame to frame.
            _dynamicBaseScale = transform.localScale;
            _isInitialized = true;

            if (useScaling) ApplyScale(startScaleMultiplier);
        }

        // ==========================================
        // 核心逻辑：利用 Bullet_Basic.flyTime 驱动一切
        // ==========================================

        // 1. 计算生命周期参数
        // 已经过去的时间 = 初始时间 - 剩余时间
        float elapsedTime = initialDuration - bulletRef.flyTime;
        // 剩余时间
        float remainingTime = bulletRef.flyTime;

        // 2. 动态计算淡入淡出比例
        float targetAlpha = 1f;
        Vector3 targetMultiplier = baseScaleMultiplier;

        // Fade-in is checked first, so a bullet shorter than both windows stays in fade-in until
        // fadeInTime has passed.
        if (elapsedTime < fadeInTime)
        {
            // 淡入阶段 (刚出生)
            float ratio = elapsedTime / fadeInTime;
            targetAlpha = Mathf.Lerp(0f, 1f, ratio);
            if (useScaling) targetMultiplier = Vector3.Lerp(startScaleMultiplier, baseScaleMultiplier, ratio);
        }
        else if (remainingTime < fadeOutTime)
        {
            // 淡出阶段 (即将被对象池回收)
            float ratio = 1f - (remainingTime / fadeOutTime);
            targetAlpha = Mathf.Lerp(1f, 0f, ratio);
            if (useScaling) targetMultiplier = Vector3.Lerp(baseScaleMultiplier, endScaleMultiplier, ratio);
        }
        else
        {
            // 满流速状态 (保持正常亮度和大小)
            targetAlpha = 1f;
            targetMultiplier = baseScaleMultiplier;
        }

        // 3. 序列帧播放逻辑 (依赖 elapsedTime，自动适配子弹变速)
        int calculatedIndex = Mathf.FloorToInt(elapsedTime / frameRateSeconds);
        
        if (isLooping)
        {
            currentIndex = calculatedIndex % animationFrames.Length;
        }
        else
        {
            currentIndex = Mathf.Clamp(calculatedIndex, 0, animationFrames.Length - 1);
        }

        UpdateSprite(currentIndex);

        // 4. 应用透明度
        if (targetRenderer != null)
        {
            tempColor = targetRenderer.color;
            tempColor.a = Mathf.Clamp01(targetAlpha);
            targetRenderer.color = tempColor;
        }

        // 5. 应用动感大小
        if (useScaling) 
        {
            ApplyScale(targetMultiplier);
        }
    }

    private void ApplyScale(Vector3 multiplier)
    {
        // 基础大小(包含被英雄攻击力放大的尺寸) * 动态乘数
        transform.localScale = new Vector3(
            _dynamicBaseScale.x * multiplier.x, 
            _dynamicBaseScale.y * multiplier.y, 
            _dynamicBaseScale.z * multiplier.z
        );
    }

    private void UpdateSprite(int index)
    {
        // The length check keeps an out-of-range index from replacing the current sprite.
        if (targetRenderer != null && animationFrames.Length > index)
        {
            targetRenderer.sprite = animationFrames[index];
        }
    }
}
