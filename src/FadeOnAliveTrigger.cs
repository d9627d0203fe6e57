/*
 * Fades the alpha of targetRenderers toward fadeAlpha while any collider on targetLayer overlaps
 * this object's capsule trigger. When none does, each renderer fades back to the alpha recorded
 * for it in Awake. activeColliders gains entries only in OnTriggerEnter2D and loses them on exit.
 * Each physics step drops entries that an OverlapCollider query no longer finds, and each frame
 * drops destroyed or inactive ones before Update moves alpha at fadeSpeed per second. Reset fills
 * the renderers from this hierarchy and targets the "Alive" layer when it exists.
 */
using UnityEngine;
using System.Collections.Generic;

/*
 * 组件使用说明：
 * 1. 将此脚本挂载到需要控制透明度的物体上（如前景树、建筑）
 * 2. 自动获取该物体及其子物体中的所有SpriteRenderer
 * 3. 对于角色动态生成的BodyObj，可在角色代码中手动添加SpriteRenderer引用到targetRenderers
 * 4. 通过CapsuleCollider2D检测Alive层的物体
 */

[RequireComponent(typeof(CapsuleCollider2D))]
public class FadeOnAliveTrigger : MonoBehaviour
{
    [Header("渲染器设置")]
    [Tooltip("需要控制透明度的精灵渲染器数组")]
    public SpriteRenderer[] targetRenderers;
    
    [Header("透明度参数")]
    [Tooltip("完全触发时的目标透明度")]
    [Range(0, 1)] public float fadeAlpha = 0.3f;
    [Tooltip("透明度变化速度")]
    [Range(0.1f, 10f)] public float fadeSpeed = 2f;
    
    [Header("碰撞检测设置")]
    [Tooltip("检测的目标层级（Alive对象所在层级）")]
    public LayerMask targetLayer;
    
    // 私有变量
    private float[] originalAlphas;      // 记录原始透明度
    /// <summary>
    /// A non-empty list means the fade is active; a single collider is enough.
    /// </summary>
    private List<Collider2D> activeColliders = new List<Collider2D>(); // 当前接触的碰撞体
    private CapsuleCollider2D _capsuleCollider; // 缓存碰撞体组件
    private ContactFilter2D _contactFilter; // 用于重叠检测的过滤器
    /// <summary>
    /// This list is reused by every FixedUpdate query so no new list is allocated each step.
    /// </summary>
    private List<Collider2D> _overlapCollidersCache = new List<Collider2D>(16); // 预分配的碰撞体缓存

    // 初始化
    private void Awake()
    {
        // 获取并设置碰撞体
        _capsuleCollider = GetComponent<CapsuleCollider2D>();
        // The collider is forced into a trigger so the enter and exit callbacks fire.
        _capsuleCollider.isTrigger = true;
        
        // 记录原始透明度
        originalAlphas = new float[targetRenderers.Length];
        // originalAlphas is parallel to targetRenderers and sized once here; null slots keep 0.
        for (int i = 0; i < targetRenderers.Length; i++)
        {
            if (targetRenderers[i] != null)
            {
                originalAlphas[i] = targetRenderers[i].color.a;
            }
        }
        
        // 初始化碰撞过滤器
        _contactFilter = new ContactFilter2D();
        _contactFilter.SetLayerMask(targetLayer);
        // Trigger colliders are included, so other trigger volumes on targetLayer also count as
        // overlaps.
        _contactFilter.useTriggers = true; // 包含触发器碰撞体
    }
    
    // 每帧更新
    private void Update()
    {
        // 清理无效碰撞体
        CleanInvalidColliders();
        
        // 更新透明度
        UpdateFadeEffect();
    }
    
    // 清理无效碰撞体（防止角色销毁后引用丢失）
    private void CleanInvalidColliders()
    {
        for (int i = activeColliders.Count - 1; i >= 0; i--)
        {
            // Destroyed colliders compare equal to null under Unity's object equality. Inactive
            // ones are dropped too, so neither keeps the fade on.
            if (activeColliders[i] == null || !activeColliders[i].gameObject.activeInHierarchy)
            {
                activeColliders.RemoveAt(i);
            }
        }
    }
    
    // 物理帧更新：检查区域内的碰撞体重叠情况
    private void FixedUpdate()
    {
        // 获取当前区域内所有与targetLayer匹配的碰撞体
        _capsuleCollider.OverlapCollider(_contactFilter, _overlapCollidersCache);
        
        // 1. 从activeColliders中移除不在_overlapCollidersCache中的角色
        for (int i = activeColliders.Count - 1; i >= 0; i--)
        {
            Collider2D col = activeColliders[i];
            // This pass only removes entries and never adds them, so it corrects exits that were
            // missed. Null entries are left for CleanInvalidColliders.
            if (col != null && !_overlapCollidersCache.Contains(col))
            {
                activeColliders.RemoveAt(i);
            }
        }
    }
    
    // 碰撞进入区域
    private void OnTriggerEnter2D(Collider2D other)
    {
        // 检查是否是目标层级
        if (targetLayer.Contains(other.gameObject.layer))
        {
            // 添加到激活列表（去重）
            if (!activeColliders.Contains(other))
            {
                // The Contains check keeps each collider listed once, so one exit removes it
                // fully.
                activeColliders.Add(other);
            }
        }
    }
    
    // 碰撞离开区域
    private void OnTriggerExit2D(Collider2D other)
    {
        // 检查是否是目标层级
        if (targetLayer.Contains(other.gameObject.layer))
        {
            // Removing a collider that is not listed does nothing.
            activeColliders.Remove(other);
        }
    }
    
    // 更新透明度效果
    private void UpdateFadeEffect()
    {
        bool isTriggered = activeColliders.Count > 0;
        
        // 遍历目标渲染器更新透明度
        for (int i = 0; i < targetRenderers.Length; i++)
        {
            if (targetRenderers[i] == null) continue;
            
            Color targetColor = targetRenderers[i].color;
            float currentAlpha = targetColor.a;
            
            // 计算目标透明度
            float desiredAlpha = isTriggered ? fadeAlpha : originalAlphas[i];
            
            // 平滑过渡透明度
            if (!Mathf.Approximately(currentAlpha, desiredAlpha))
            {
                // MoveTowards limits each step to fadeSpeed·deltaTime. At speed 2 and 60 fps a
                // step is about 0.033, so fading from 1.0 to 0.3 takes about 21 frames. The
                // Approximately check skips rewriting a colour that has already arrived.
                float newAlpha = Mathf.MoveTowards(currentAlpha, desiredAlpha, fadeSpeed * Time.deltaTime);
                targetColor.a = newAlpha;
                targetRenderers[i].color = targetColor;
            }
        }
    }
    
    // 组件重置时自动配置
    private void Reset()
    {
        // 自动获取当前物体及子物体的所有SpriteRenderer
        targetRenderers = GetComponentsInChildren<SpriteRenderer>();
        
        // 尝试找到Alive层
        int aliveLayer = LayerMask.NameToLayer("Alive");
        // NameToLayer returns -1 for a layer name that is not defined.
        if (aliveLayer != -1)
        {
            // The mask gets only the Alive layer's bit set.
            targetLayer = 1 << aliveLayer;
        }
        else
        {
            Debug.LogWarning("项目中未找到名为 'Alive' 的层。请在FadeOnAliveTrigger上手动设置目标层级。", this);
        }
    }
}
