/*
 * Drives a shine effect on one or more Images by giving each its own copy of its material and
 * animating shader values on those copies. Awake gathers the images, clones the materials,
 * resolves the optional condition field by reflection and applies the starting state. Update then
 * re-evaluates the state every frame. It toggles the SHINE_ON keyword and _ShineOn only when the
 * state changes, and moves _ShineLocation while the shine is active. OnDestroy destroys exactly
 * the clones recorded in _instancedMaterials.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class UIShine : MonoBehaviour
{
    [Header("表现管理")]
    [Tooltip("UI Image对象")]
    public Image[] images;

    [Tooltip("手动控制开关 (也可由代码动态修改)")]
    public bool isShineActive = true;

    [Header("动画设置")]
    [SerializeField, Range(-5.0f, 5.0f)] private float shineSpeed = 1;
    [SerializeField] private AnimationCurve shineCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    // --- 自动触发功能 (If) ---
    [Header("自动触发条件 (可选)")]
    [Tooltip("条件代码脚本")]
    public MonoBehaviour ifScr;
    [Tooltip("条件参数 (字段名)")]
    public string ifValue;

    private FieldInfo _cachedFieldInfo;
    private Type _cachedType;

    private static readonly int ShineLocationID = Shader.PropertyToID("_ShineLocation");
    private static readonly int ShineOnID = Shader.PropertyToID("_ShineOn");

    // 优化：使用 List 跟踪实例化的材质球，OnDestroy 时只清理它们
    private List<Material> _instancedMaterials = new List<Material>();

    private bool _lastState; // 用于检测状态变化，状态没变时跳过 SetKeyword

    private void Awake()
    {
        if (images == null || images.Length == 0)
        {
            // This includes this object's own Image, which RequireComponent guarantees.
            images = GetComponentsInChildren<Image>();
        }

        if (images == null || images.Length == 0)
        {
            Debug.LogError("未找到Image组件！");
            // Disabling the component stops Update, and no materials get cloned.
            enabled = false;
            return;
        }

        InitializeMaterials();
        CacheReflectionInfo();

        // 初始状态检查
        // 使用缓存反射（GetConditionResult 内部已优化）
        ApplyState((isShineActive && (ifScr == null || !GetConditionResult())));
    }

    private void Update()
    {
        // 1. 确定当前是否应该激活动画
        // 逻辑：(手动开关 && 条件不满足)
        // 使用缓存反射
        bool conditionMet = (ifScr == null || !GetConditionResult());
        // Shine is on when the manual switch is set and the condition field reads false. With no
        // ifScr, or a field that couldn't be found, only the switch matters.
        bool desiredState = isShineActive && conditionMet;

        // 优化：仅在状态改变时修改材质 KeyWords (CPU开销较大)
        if (desiredState != _lastState)
        {
            ApplyState(desiredState);
            _lastState = desiredState;
        }

        // 3. 如果激活，更新光效位置
        if (_lastState && !Mathf.Approximately(shineSpeed, 0f))
        {
            UpdateShineEffect();
        }
    }

    private void InitializeMaterials()
    {
        foreach (var image in images)
        {
            if (image == null || image.material == null) continue;

            // 只有这里才会产生实例，消耗内存
            Material uniqueMat = Instantiate(image.material);
            image.material = uniqueMat;
            _instancedMaterials.Add(uniqueMat); // 记录以便销毁
        }
    }

    private void ApplyState(bool isActive)
    {
        foreach (var mat in _instancedMaterials)
        {
            if (mat == null) continue;
            if (isActive)
            {
                mat.EnableKeyword("SHINE_ON");
                mat.SetFloat(ShineOnID, 1);
            }
            else
            {
                mat.DisableKeyword("SHINE_ON");
                mat.SetFloat(ShineOnID, 0);
            }
        }
    }

    private void UpdateShineEffect()
    {
        // Uses scaled Time.time, so the sweep freezes when timeScale is 0. Example: speed 1 at 2.3
        // s gives 0.3, which shineCurve then maps. A negative speed still yields values in 0..1
        // and runs the sweep backward.
        float time = Mathf.Repeat(Time.time * shineSpeed, 1f);
        float location = shineCurve.Evaluate(time);

        foreach (var mat in _instancedMaterials)
        {
            if (mat != null)
            {
                mat.SetFloat(ShineLocationID, location);
            }
        }
    }

    private void CacheReflectionInfo()
    {
        if (ifScr == null || string.IsNullOrEmpty(ifValue)) return;
        _cachedType = ifScr.GetType();
        // The field is looked up once, in Awake, among public and private instance fields only.
        // Later changes to ifScr or ifValue are not re-resolved.
        _cachedFieldInfo = _cachedType.GetField(ifValue, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    public bool GetConditionResult()
    {
        if (ifScr == null || _cachedFieldInfo == null) return false;
        try
        {
            // If ifScr has been replaced by an object of another type, GetValue throws and the
            // catch reads it as false.
            object val = _cachedFieldInfo.GetValue(ifScr);
            // A bool is used as is, an int is true when nonzero, and any other type is true when
            // non-null.
            if (val is bool) return (bool)val;
            if (val is int) return ((int)val) != 0;
            return val != null;
        }
        catch
        {
            return false;
        }
    }

    private void OnDestroy()
    {
        // 仅清理我们自己创建出来的材质
        foreach (var mat in _instancedMaterials)
        {
            if (mat != null)
            {
                if (Application.isPlaying)
                    Destroy(mat);
                else
                    DestroyImmediate(mat); // 编辑器下销毁
            }
        }
        _instancedMaterials.Clear();
    }
}
