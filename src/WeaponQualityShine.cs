/*
 * Drives a moving shine on the listed sprites by quality level. SetQualityLevel turns the shader's
 * SHINE_ON keyword on or off and writes the level's color and width through a shared
 * MaterialPropertyBlock. Update slides the shine location each frame while the level is in range.
 */
using UnityEngine;

public class WeaponQualityShine : MonoBehaviour
{
    [Header("目标组件")]
    [Tooltip("【必须手动拖拽】需要应用高光特效的SpriteRenderer。")]
    public SpriteRenderer[] targetSprites;

    /// <summary>
    /// Indexed by quality level; entry 0 never supplies a color, because level 0 turns the shine
    /// off.
    /// </summary>
    [Header("品质颜色设置")]
    public Color[] qualityColors = new Color[]
    {
        new Color(1, 1, 1, 0), // 品质0为默认白色无光
        new Color(0.2f, 1f, 0.2f, 1f), // 绿色
        new Color(0.2f, 0.5f, 1f, 1f), // 蓝色
        new Color(0.8f, 0.3f, 1f, 1f), // 紫色
        new Color(1f, 0.7f, 0f, 1f)  // 金色
    };

    // 性能优化：将Shader属性ID缓存为静态只读变量，避免在Update中重复查找
    private static readonly int ShineColorID = Shader.PropertyToID("_ShineColor");
    private static readonly int ShineLocationID = Shader.PropertyToID("_ShineLocation");
    private static readonly int ShineWidthID = Shader.PropertyToID("_ShineWidth");

    [Header("Shine动画参数")]
    [SerializeField, Range(0.1f, 5f)] private float shineSpeed = 0.8f;
    [SerializeField, Range(0.05f, 1f)] private float shineWidth = 0.15f;

    // 性能优化：缓存MaterialPropertyBlock
    private MaterialPropertyBlock _mpb;
    private int _currentQualityLevel = -1; // -1 确保第一次SetQualityLevel能执行
    private bool _isInitialized = false;

    private void Awake()
    {
        // 在Awake中检查必须手动配置的字段
        if (targetSprites == null || targetSprites.Length == 0)
        {
            Debug.LogWarning("WeaponQualityShine: 必须在Inspector中手动指定 targetSprites！脚本将被禁用。", this);
            this.enabled = false;
            return;
        }

        _mpb = new MaterialPropertyBlock();
    }

    /// <summary>
    /// 设置品质等级并更新显示
    /// </summary>
    public void SetQualityLevel(int qualityLevel)
    {
        // Materials are prepared lazily on the first call, not in Awake.
        if (!_isInitialized)
        {
            InitializeMaterials();
        }

        // Repeat calls with the same level do nothing, so color and keyword are written only on a
        // change.
        if (qualityLevel == _currentQualityLevel)
        {
            return;
        }

        _currentQualityLevel = qualityLevel;

        // With the five default colors, levels 1 to 4 shine; 0, negatives and 5 or more turn the
        // shine off.
        if (_currentQualityLevel <= 0 || _currentQualityLevel >= qualityColors.Length)
        {
            SetShineEffectEnabled(false);
            return;
        }

        SetShineEffectEnabled(true);
        Color shineColor = qualityColors[_currentQualityLevel];

        foreach (var sprite in targetSprites)
        {
            if (sprite != null)
            {
                // Reading the block first keeps values already set on it, such as the location
                // written by Update, when color and width are added.
                sprite.GetPropertyBlock(_mpb);
                _mpb.SetColor(ShineColorID, shineColor);
                _mpb.SetFloat(ShineWidthID, shineWidth);
                sprite.SetPropertyBlock(_mpb);
            }
        }
    }

    /// <summary>
    /// 1. 初始化材质：重置关键字状态。
    /// </summary>
    private void InitializeMaterials()
    {
        foreach (var sprite in targetSprites)
        {
            if (sprite != null)
            {
                // Renderer.material gives each sprite its own material instance, so keyword
                // changes affect only that sprite.
                sprite.material.EnableKeyword("SHINE_ON");
                sprite.material.DisableKeyword("SHINE_ON");
            }
        }
        _isInitialized = true;
    }

    /// <summary>
    /// 2. 设置光效开关。
    /// </summary>
    private void SetShineEffectEnabled(bool isEnabled)
    {
        foreach (var sprite in targetSprites)
        {
            if (sprite != null)
            {
                if (isEnabled)
                {
                    sprite.material.EnableKeyword("SHINE_ON");
                }
                else
                {
                    sprite.material.DisableKeyword("SHINE_ON");
                }
            }
        }
    }

    private void Update()
    {
        // Uses the same range test as SetQualityLevel, so no location updates run while the shine
        // is off.
        if (_currentQualityLevel <= 0 || _currentQualityLevel >= qualityColors.Length) return;

        // 使用 Mathf.Repeat 计算循环高光位置
        float shinePosition = Mathf.Repeat(Time.time * shineSpeed, 1.5f) - 0.25f;

        // The location runs from -0.25 up to 1.25 and wraps. At the default speed of 0.8, one
        // sweep takes 1.5 / 0.8 = 1.875 s, and at Time.time 1 the location is 0.55.
        foreach (var sprite in targetSprites)
        {
            if (sprite != null && sprite.gameObject.activeInHierarchy && sprite.enabled)
            {
                sprite.GetPropertyBlock(_mpb);
                _mpb.SetFloat(ShineLocationID, shinePosition);
                sprite.SetPropertyBlock(_mpb);
            }
        }
    }
}
