/*
 * Drives a character sprite's shader look each frame from the linked controller: hit highlight,
 * weakness flash, greyscale and fade on death, a teeter overlay, and overall alpha. Awake records
 * the sprite's starting look and finds the controller. OnEnable subscribes to the controller's
 * reset, teeter and death events, then either resets or applies the death state at once. Start
 * derives the highlight fade speed and resets. Each Update, CalculateVisualLogic advances the
 * state fields, and ApplyRendering writes them into one shared MaterialPropertyBlock and the
 * sprite color. Reset restores the transform and sprite and clears the change caches, so the next
 * Update writes everything again.
 */
using UnityEngine;

/// <summary>
/// 本体渲染与高光管理器 (V2.0)
/// 功能: 负责处理角色死亡淡出、Greyscale变灰、虚弱闪烁以及被击中高光效果
/// </summary>
public class Basic_BodyManager : MonoBehaviour
{
    [Header("关联管理")]
    [Tooltip("关联主物体")]
    public GameObject charactor_Obj;
    [Tooltip("关联主物体代码")]
    public Basic_CharactorController basicCtrlr;
    [Tooltip("贴图渲染器")]
    public SpriteRenderer spriteRenderer;

    [Header("传递参数")]
    [Tooltip("正背面反转 (1为前, -1为后)")]
    public int back = 1;

    [Header("虚弱效果配置")]
    [Tooltip("虚弱状态下闪烁的颜色")]
    public Color weaknessColor = Color.red;

    [Header("平滑过渡配置")]
    [Tooltip("高光效果淡出时间（秒）")]
    public float highlightFadeOutTime = 0.05f;

    [Header("状态监控")]
    public bool isDead = false;

    // 动画状态
    private bool teeteredOpen = false;           // 虚弱开启状态
    /// <summary>
    /// While alive this stays at -0.5, which Clamp01 turns into zero fade. On normal death it rises
    /// by 0.5 per second, so visible fading starts after 1 second and is complete at 3 seconds.
    /// </summary>
    private float fadeValue = -0.5f;             // 淡出进程 [0, 1]
    private Color currentHitEffectColor = Color.white;  // 当前高光颜色
    private float currentHitEffectBlend = 0f;   // 高光混合度 [0, 1]

    private float highlightFadeSpeed;            // 高光淡出速度
    private Sprite originalSprite;               // 原始贴图（重置用）
    private Color originalColor;                 // 原始颜色（重置用）
    private Vector3 originalScale;               // 原始缩放
    private Quaternion originalRotation;         // 原始旋转
    private Vector3 originalLocalPos;            // 原始本地位置

    // 状态缓存（防止无效赋值）
    private float _lastHitBlend = -1f;
    private Color _lastHitColor = Color.clear;
    private float _lastFadeAmount = -1f;
    private int _lastBackValue = 0;

    // MaterialPropertyBlock 属性ID缓存
    private static readonly int GreyscaleBlendID = Shader.PropertyToID("_GreyscaleBlend");
    private static readonly int GreyscaleOnID = Shader.PropertyToID("_GreyscaleOn");
    private static readonly int FadeAmountID = Shader.PropertyToID("_FadeAmount");
    private static readonly int FadeOnID = Shader.PropertyToID("_FadeOn");
    private static readonly int OverlayBlendID = Shader.PropertyToID("_OverlayBlend");
    private static readonly int HitEffectOnID = Shader.PropertyToID("_HitEffectOn");
    private static readonly int HitEffectBlendID = Shader.PropertyToID("_HitEffectBlend");
    private static readonly int HitEffectColorID = Shader.PropertyToID("_HitEffectColor");
    private static readonly int OverlayTexID = Shader.PropertyToID("_OverlayTex");

    /// <summary>
    /// One block is reused for every write, so no block is allocated per frame; it is created in
    /// Awake because OnEnable may call Reset before Start runs.
    /// </summary>
    private MaterialPropertyBlock propBlock;

    private void Awake()
    {
        propBlock = new MaterialPropertyBlock();

        // 记录原始属性
        if (spriteRenderer != null)
        {
            originalSprite = spriteRenderer.sprite;
            // SyncGlobalAlpha and Reset rebuild the color from this value, so a color change made
            // elsewhere at runtime is overwritten on the next render.
            originalColor = spriteRenderer.color;
        }
        originalScale = transform.localScale;
        originalRotation = transform.localRotation;
        originalLocalPos = transform.localPosition;

        // 初始化 Controller 引用
        if (basicCtrlr == null && charactor_Obj != null)
        {
            // Lookup order: the Inspector reference first, then charactor_Obj, then the nearest
            // parent.
            basicCtrlr = charactor_Obj.GetComponent<Basic_CharactorController>();
        }
        if (basicCtrlr == null)
        {
            basicCtrlr = GetComponentInParent<Basic_CharactorController>();
        }
    }

    private void Start()
    {
        // 如果 Inspector 没有配置 fadeOutTime，设置默认值
        if (highlightFadeOutTime <= 0f)
        {
            // A non-positive time becomes 0.01, giving a speed of 100 per second. The default 0.05
            // gives 20 per second, so a full blend of 1 fades out in 0.05 seconds.
            highlightFadeOutTime = 0.01f;
        }

        // 使用 fadeOutTime 控制淡出时间（秒）
        highlightFadeSpeed = 1f / highlightFadeOutTime;
        Reset();
    }

    private void OnEnable()
    {
        // 尝试获取引用
        if (basicCtrlr == null)
        {
            basicCtrlr = GetComponentInParent<Basic_CharactorController>();
        }

        if (basicCtrlr != null)
        {
            // 使用 -= 先解绑，默认 System.Delegate 机制，防止重复添加
            basicCtrlr.reset -= Reset;
            basicCtrlr.onTeeter -= OnTeeter;
            basicCtrlr.onDead -= OnDead;

            basicCtrlr.reset += Reset;
            basicCtrlr.onTeeter += OnTeeter;
            basicCtrlr.onDead += OnDead;

            // 检测死亡状态
            if (basicCtrlr.isAlive && basicCtrlr.healthReal > 0)
            {
                Reset();
            }
            else
            {
                // 死亡时立即应用死亡状态
                SyncStateImmediately();
            }
        }
    }

    private void OnDisable()
    {
        if (basicCtrlr != null)
        {
            basicCtrlr.reset -= Reset;
            basicCtrlr.onTeeter -= OnTeeter;
            basicCtrlr.onDead -= OnDead;
        }
    }

    /// <summary>
    /// 立即同步状态（OnEnable 时使用）
    /// </summary>
    private void SyncStateImmediately()
    {
        if (!basicCtrlr.isAlive || basicCtrlr.healthReal <= 0)
        {
            isDead = true;
            // Takes the controller's fade progress, floored at 0, so a body re-enabled while dead
            // resumes near its fade instead of restarting the one-second delay from -0.5.
            fadeValue = Mathf.Max(basicCtrlr.fadeValue, 0f);
        }
        else
        {
            isDead = false;
            fadeValue = -0.5f;
        }

        ApplyRendering();
    }

    private void Update()
    {
        if (basicCtrlr == null) return;

        CalculateVisualLogic();

        // 缓存检查：只有变化时才调用 GPU
        bool needsUpdate = false;
        if (Mathf.Abs(currentHitEffectBlend - _lastHitBlend) > 0.001f) needsUpdate = true;
        if (currentHitEffectColor != _lastHitColor) needsUpdate = true;
        if (Mathf.Abs(fadeValue - _lastFadeAmount) > 0.001f) needsUpdate = true;
        if (back != _lastBackValue) needsUpdate = true;

        // 特殊状态忽略缓存
        if (isDead && fadeValue < 1f) needsUpdate = true;
        if (teeteredOpen && basicCtrlr.healthReal > 0) needsUpdate = true;

        if (needsUpdate)
        {
            ApplyRendering();
        }
    }

    private void CalculateVisualLogic()
    {
        // All four conditions must hold. In this mode the body flashes red and is kept out of the
        // greyscale and fade path.
        bool specialDead = !basicCtrlr.isAlive && basicCtrlr.deadCreateDelay > 0
                          && basicCtrlr.deadThings != null
                          && basicCtrlr.deadThings.Length > 0
                          && basicCtrlr.noFade;

        float targetHitBlend = 0f;

        if (specialDead)
        {
            // 特殊死亡：闪烁效果
            targetHitBlend = 0.1f + (Mathf.Sin(Time.time * 25f) + 1f) * 0.25f;
            currentHitEffectColor = Color.red;
            isDead = false;
        }
        else
        {
            // 普通受击
            targetHitBlend = basicCtrlr.hightLight > 0f ? basicCtrlr.hightLight : 0f;

            if (!isDead)
            {
                if (!basicCtrlr.isAlive || basicCtrlr.healthReal <= 0)
                {
                    // 检测到死亡时立即应用死亡状态
                    isDead = true;
                }
            }

            // 虚弱闪烁
            if (basicCtrlr.isWeak && !basicCtrlr.teetered && basicCtrlr.canBeHit && targetHitBlend <= 0f)
            {
                // The blend oscillates between 0 and 0.06. It runs only when no hit highlight is
                // pending, so a real hit always takes over.
                targetHitBlend = (Mathf.Sin(Time.time * 50f) + 1f) * 0.03f;
                currentHitEffectColor = weaknessColor;
            }
            else if (basicCtrlr.hightLight > 0f)
            {
                currentHitEffectColor = Color.white;
            }
        }

        // 平滑渐变
        currentHitEffectBlend = Mathf.MoveTowards(currentHitEffectBlend, targetHitBlend, highlightFadeSpeed * Time.deltaTime);

        // 进度处理
        if (basicCtrlr.healthReal > 0)
        {
            isDead = false;
            fadeValue = -0.5f;
        }
        else if (isDead && !basicCtrlr.noFade && !specialDead)
        {
            if (basicCtrlr.fadeValue > 0.9f)
            {
                // A controller fade above 0.9 snaps the local fade to complete.
                fadeValue = 1f;
            }
            else if (fadeValue < 1f)
            {
                fadeValue += 0.5f * Time.deltaTime;
            }
        }
    }

    private void ApplyRendering()
    {
        if (spriteRenderer == null) return;

        // The block is read first so shader properties not set here keep their current values.
        spriteRenderer.GetPropertyBlock(propBlock);

        // 高光
        bool hitOn = currentHitEffectBlend > 0.001f;
        propBlock.SetFloat(HitEffectOnID, hitOn ? 1f : 0f);
        propBlock.SetColor(HitEffectColorID, currentHitEffectColor);
        propBlock.SetFloat(HitEffectBlendID, currentHitEffectBlend);

        // 死亡处理
        if (isDead)
        {
            propBlock.SetFloat(GreyscaleOnID, 1f);
            propBlock.SetFloat(GreyscaleBlendID, .6f);

            // Bosses are greyed but never faded; SyncGlobalAlpha also skips their alpha reduction,
            // so they stay visible.
            if (basicCtrlr.myUnitType != Basic_CharactorController.unitType.Boss)
            {
                propBlock.SetFloat(FadeOnID, 1f);
                propBlock.SetFloat(FadeAmountID, Mathf.Clamp01(fadeValue));
            }
        }
        else
        {
            propBlock.SetFloat(GreyscaleOnID, 0f);
            propBlock.SetFloat(GreyscaleBlendID, 0f);
            propBlock.SetFloat(FadeAmountID, 0f);

            if (basicCtrlr.healthReal > 0)
            {
                // When not dead but with non-positive health, as in the flashing death mode,
                // FadeOn keeps whatever value it last had.
                propBlock.SetFloat(FadeOnID, 0f);
            }
        }

        // 虚弱覆盖
        if (teeteredOpen && basicCtrlr.healthReal > 0 && basicCtrlr.teetered)
        {
            float baseWeakTime = 3f;
            // Progress runs from 0 at 3 seconds remaining to 1 at 0. Example: teeteredTimeNow
            // 2.90625 gives progress 0.03125, sin(π/2) is 1, and the blend is 0.08. Over the full
            // range this makes eight pulses between 0 and 0.08.
            float weakProgress = 1f - basicCtrlr.teeteredTimeNow / baseWeakTime;
            float weakBlend = 0.04f * Mathf.Sin(16f * Mathf.PI * weakProgress) + 0.04f;

            // isSlashLocked picks the red overlay texture; otherwise the blue one is used.
            propBlock.SetTexture(OverlayTexID, basicCtrlr.isSlashLocked ? basicCtrlr.weakRedSpr.texture : basicCtrlr.weakBlueSpr.texture);
            propBlock.SetFloat(OverlayBlendID, weakBlend);
        }
        else
        {
            propBlock.SetFloat(OverlayBlendID, 0f);
        }

        // 透明度
        SyncGlobalAlpha();
        spriteRenderer.SetPropertyBlock(propBlock);

        // 更新缓存
        _lastHitBlend = currentHitEffectBlend;
        _lastFadeAmount = fadeValue;
        _lastHitColor = currentHitEffectColor;
    }

    /// <summary>
    /// 同步透明度到颜色
    /// </summary>
    private void SyncGlobalAlpha()
    {
        float alpha = basicCtrlr.visualAlpha;

        if (isDead && basicCtrlr.myUnitType != Basic_CharactorController.unitType.Boss)
        {
            // Example: original alpha 1 and fadeValue 0.5 give 0.5, and the lower of this and
            // visualAlpha is used.
            float fadeAlpha = Mathf.Lerp(originalColor.a, 0f, Mathf.Clamp01(fadeValue));
            alpha = Mathf.Min(alpha, fadeAlpha);
        }

        Color finalColor = originalColor;
        finalColor.a = alpha;
        spriteRenderer.color = finalColor;
    }

    // ===================== 事件回调 =====================

    private void OnDead()
    {
        // This only sets the flag; if healthReal is still positive, the next CalculateVisualLogic
        // clears it again.
        isDead = true;
    }

    private void OnTeeter()
    {
        // This stays true until Reset. The overlay also requires the controller's teetered flag
        // and positive health.
        teeteredOpen = true;
    }

    /// <summary>
    /// 重置状态
    /// </summary>
    private void Reset()
    {
        isDead = false;
        fadeValue = -0.5f;

        currentHitEffectBlend = 0f;
        currentHitEffectColor = Color.white;

        teeteredOpen = false;
        back = 1;

        // 重置缓存
        _lastHitBlend = -1f;
        _lastFadeAmount = -1f;
        _lastHitColor = Color.clear;
        _lastBackValue = 0;

        // 恢复 Transform
        transform.localScale = originalScale;
        transform.localRotation = originalRotation;
        transform.localPosition = originalLocalPos;

        if (spriteRenderer != null)
        {
            spriteRenderer.enabled = true;
            spriteRenderer.sprite = originalSprite;

            // 重置所有属性
            spriteRenderer.GetPropertyBlock(propBlock);
            propBlock.SetFloat(GreyscaleOnID, 0f);
            propBlock.SetFloat(GreyscaleBlendID, 0f);
            // Fade is left enabled at amount 0, so the sprite shows fully.
            propBlock.SetFloat(FadeOnID, 1f);
            propBlock.SetFloat(FadeAmountID, 0f);
            propBlock.SetFloat(HitEffectOnID, 0f);
            propBlock.SetFloat(HitEffectBlendID, 0f);
            propBlock.SetFloat(OverlayBlendID, 0f);

            Color resetCol = originalColor;
            // Alpha is forced to 1 whatever the original alpha was.
            resetCol.a = 1f;
            spriteRenderer.color = resetCol;

            spriteRenderer.SetPropertyBlock(propBlock);
        }
    }
}
