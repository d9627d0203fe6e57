/*
 * On Start when applyOnStart is set, or whenever called, this component turns on the HSV_ON
 * keyword and writes a random hue from hueRange and the fixed saturation into the SpriteRenderer's
 * material. Awake must cache the renderer before this can take effect.
 */
using System;
using UnityEngine;

/// <summary>
/// 为当前对象的Sprite增加随机色相，在Shader中进行Hue Shifting处理。
/// 挂载于带有SpriteRenderer的对象上。
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class RandomSpriteHue : MonoBehaviour
{
    // Shader关键字，用于开启 HSV 调色
    private const string HsvKeyword = "HSV_ON";
    
    [Header("Settings")]
    [Tooltip("是否在Start时应用随机色相")]
    public bool applyOnStart = true;
    
    [Tooltip("随机色相范围 (0-360)")]
    public Vector2 hueRange = new Vector2(0, 360f);
    
    [Tooltip("固定的饱和度值 (0-2)，1为默认")]
    [Range(0f, 2f)]
    public float fixedSaturation = 1f;

    /// <summary>
    /// 缓存的属性 ID
    /// </summary>
    private static readonly int HsvShiftID = Shader.PropertyToID("_HsvShift");
    /// <summary>
    /// Both IDs are static, so they are looked up once for the class and shared by all instances.
    /// </summary>
    private static readonly int HsvSaturationID = Shader.PropertyToID("_HsvSaturation");

    private SpriteRenderer _spriteRenderer;

    /// <summary>
    /// Awake方法：获取SpriteRenderer组件
    /// </summary>
    private void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
    }

    /// <summary>
    /// Start方法：在场景加载时应用随机色相
    /// </summary>
    private void Start()
    {
        if (applyOnStart)
        {
            ApplyRandomHueAndSaturation();
        }
    }

    /// <summary>
    /// 主要功能：应用随机色相和固定饱和度到Sprite的Shader属性
    /// 使用实例化材质(instanced material)确保不影响原始预设材质
    /// </summary>
    public void ApplyRandomHueAndSaturation()
    {
        // Guards calls made before Awake has cached the renderer; such calls change nothing.
        if (_spriteRenderer == null)
        {
            return;
        }

        // 获取 Renderer 的材质（会自动创建材质副本以防止修改共享的 Material）
        Material mat = _spriteRenderer.material;

        // 开启关键字
        mat.EnableKeyword(HsvKeyword);

        // 随机色相，范围由 hueRange 指定
        float hue = UnityEngine.Random.Range(hueRange.x, hueRange.y);
        
        // The random value is passed on unchanged, so with the default range (0, 360) the shader
        // receives a number between 0 and 360.
        mat.SetFloat(HsvShiftID, hue);
        // Every call uses the same saturation, so only the hue differs between calls and between
        // objects.
        mat.SetFloat(HsvSaturationID, fixedSaturation);
    }
}
