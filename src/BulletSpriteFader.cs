/*
 * Fades a sprite's alpha over a bullet's lifetime. Each frame it turns the bullet's remaining
 * flyTime into a 0–1 progress against the scaled initial fly time, samples fadeCurve at that
 * progress, and multiplies the result into the alpha captured in Awake. OnEnable restores the
 * captured colour so a reused bullet starts from its base alpha.
 */
using UnityEngine;

/// <summary>
/// 子弹寿命淡出控制器
/// 实时同步子弹的 flyTime 与 SpriteRenderer 的 Alpha 值
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class BulletSpriteFader : MonoBehaviour
{
    [Header("关联配置")]
    public Bullet_Basic bulletScript; // 关联的子弹脚本
    public SpriteRenderer spriteRenderer;

    [Header("淡出设置")]
    [Tooltip("淡出曲线：横轴0-1代表寿命进度，纵轴0-1代表透明度倍率")]
    public AnimationCurve fadeCurve = AnimationCurve.Linear(0, 1, 1, 0); 
    // 默认设定：刚出生时 Alpha = 1，快消失时 Alpha = 0

    private Color _initialColor;
    private bool _isInitialized = false;

    void Awake()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        if (bulletScript == null)
            bulletScript = GetComponent<Bullet_Basic>();

        // The base colour is captured only once, here, so the editor-set alpha stays the reference
        // across every reuse and is never compounded by earlier fades.
        _initialColor = spriteRenderer.color;
        _isInitialized = true;
    }

    void OnEnable()
    {
        // 子弹从对象池拿出来复用时，必须把颜色重置为满透明度
        if (_isInitialized && spriteRenderer != null)
        {
            spriteRenderer.color = _initialColor;
        }
    }

    void Update()
    {
        if (bulletScript == null || spriteRenderer == null) return;

        // 计算当前寿命进度 (0.0 = 刚出生, 1.0 = 即将消失)
        float totalDuration = bulletScript.initialFlyTime * bulletScript.flyTimeScale;
        float remainingTime = bulletScript.flyTime;
        
        // When the scaled duration is zero or negative, the frame is skipped and the alpha keeps
        // its last value.
        if (totalDuration <= 0) return; // 防止除零

        // Worked example: initialFlyTime 2, flyTimeScale 1 and flyTime 0.5 give 1 - 0.25 = 0.75
        // progress, and the default linear curve then yields a multiplier of 0.25.
        float lifeProgress = 1f - Mathf.Clamp01(remainingTime / totalDuration);

        // 评估动画曲线 (获取此时的 Alpha 乘数)
        float alphaMultiplier = fadeCurve.Evaluate(lifeProgress);

        // 更新 SpriteRenderer 颜色
        UpdateAlpha(alphaMultiplier);
    }

    private void UpdateAlpha(float multiplier)
    {
        Color newColor = spriteRenderer.color;
        // 基于原色的Alpha乘以计算值，保留你在编辑器里设置的基础透明度
        newColor.a = _initialColor.a * multiplier; 
        spriteRenderer.color = newColor;
    }
}
