/*
 * Each frame, this stretches a thin sprite along the object's right axis to the nearest accepted
 * 2D raycast hit, or to maxDistance when nothing is accepted. It also records the hit object and
 * moves an optional hit spot onto the hit point. Hits are rejected if they are nearly at the
 * origin, belong to the owning character, or are dead or same-team units on the Alive layer. Width
 * can pulse with a sine wave, and gizmos show the full range and the current end point.
 */
using UnityEngine;

/// <summary>
/// 红外线脚本 (LaserSightEffect.cs)
/// 挂载在一个带有细长 SpriteRenderer 的 Prefab 上，用于射击时命中目标前锋显示指光红线。
/// </summary>
public class LaserSightEffect : MonoBehaviour
{
    [Tooltip("碰撞检测层级 (包含墙、敌人等)")]
    public LayerMask hitLayerMask;

    [Header("红外线设置")]
    [Tooltip("红外线最大延伸长度")]
    public float maxDistance = 100f;
    
    [Tooltip("红外线本体渲染器")]
    public SpriteRenderer laserRenderer;
    
    [Tooltip("红外线末端的光点 (可选)")]
    public GameObject hitSpot;

    [Header("动态效果")]
    public bool usePulse = true;
    public float pulseSpeed = 10f;
    public float minWidth = 0.2f;
    public float maxWidth = 0.25f;

    [Header("状态信息")]
    [Tooltip("持有该武器的角色控制器 (自动获取，也可以手动拖拽)")]
    public Basic_CharactorController ownerController;
    [Tooltip("当前击中的物体 (调试用)")]
    public GameObject hitObj;


    // 缓存 Transform
    private Transform _transform;

    // 防卡顿内存池数组与配置
    private RaycastHit2D[] _raycastResults = new RaycastHit2D[10]; // 存储最多 10 个可能路径上的目标

    void Awake()
    {
        _transform = transform;
        if (laserRenderer == null)
        {
            laserRenderer = GetComponent<SpriteRenderer>();
        }
        // 隔离防护：避免遗漏配置下拉框
        if (hitLayerMask == 0) 
        {
            hitLayerMask = LayerMask.GetMask("Wall");
        }

        if (ownerController == null)
        {
            ownerController = GetComponentInParent<Basic_CharactorController>();
        }
    }

    void Start()
    {
        // This repeats the Awake lookup to catch a parent that was assigned between Awake and
        // Start.
        if (ownerController == null)
        {
            ownerController = GetComponentInParent<Basic_CharactorController>();
        }
    }

    void Update()
    {
        UpdateLaserLogic();
    }

    void UpdateLaserLogic()
    {
        // 统一从枪口或身体位置发射（这里使用自身+偏移以兼顾竖朝向、转向逻辑）
        Vector2 origin = _transform.position + _transform.right * 0.5f; 
        Vector2 direction = _transform.right;

        // 非堆内存发包 (防止每针 GC)
        int hitCount = Physics2D.RaycastNonAlloc(origin, direction, _raycastResults, maxDistance, hitLayerMask);
        float actualDistance = maxDistance;
        
        RaycastHit2D? nearestValidHit = null;
        float minHitDistance = float.MaxValue;

        // 主循环查找最近的有效命中
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit2D hit = _raycastResults[i];

            // 应对 OverlapPoint 造成的瞬间开枪自杀/击中脚下的Bug
            if (hit.distance <= 0.01f) continue; 

            // 核心过滤：如果是自己人，然后过滤过
            if (ownerController != null && hit.collider.gameObject == ownerController.gameObject)
            {
                continue;
            }

            // 额外过滤逻辑：检查敌我及死亡判定
            if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Alive"))
            {
                Basic_CharactorController hitUnit;
                if (hit.collider.TryGetComponent<Basic_CharactorController>(out hitUnit))
                {
                    // 如果目标已经死亡，或根本不算活物，直接当做一堵死寂的"墙"穿透过去
                    if (hitUnit.healthReal <= 0 || !hitUnit.isAlive) continue;
                    
                    // 忽略同队存活单位
                    if (ownerController != null && hitUnit.team == ownerController.team) continue;
                }
                else
                {
                    LiveObject hitLive;
                    if (hit.collider.TryGetComponent<LiveObject>(out hitLive))
                    {
                        if (hitLive.healthReal <= 0) continue;
                    }
                }
            }

            // KISS 原则：发现更近的，替换之前的最近
            if (hit.distance < minHitDistance)
            {
                minHitDistance = hit.distance;
                nearestValidHit = hit;
            }
        }

        // 切割结果
        if (nearestValidHit.HasValue)
        {
            actualDistance = nearestValidHit.Value.distance;
            hitObj = nearestValidHit.Value.collider.gameObject;

            if (hitSpot != null)
            {
                if (!hitSpot.activeSelf) hitSpot.SetActive(true);
                // 将小光斑悬在击点交融上，并向相反偏移穿过墙内界。如果以前有错乱，请用这里的位置进行处理RaycastHit2D类型返回回击点hit.point
                hitSpot.transform.position = nearestValidHit.Value.point - (Vector2)direction * 0.05f;
            }
        }
        else
        {
            // 彻底空气行走
            hitObj = null;
            if (hitSpot != null && hitSpot.activeSelf) hitSpot.SetActive(false);
        }

        // 执行 Scale X 绝对动态缩放
        Vector3 currentScale = _transform.localScale;

        // This needs laserRenderer.sprite to be assigned. The sprite's world length at scale 1 is
        // its pixel width divided by pixels per unit.
        float spriteWidth = laserRenderer.sprite.rect.width;
        float pixelsPerUnit = laserRenderer.sprite.pixelsPerUnit;
        // 方案：每一个可视化的红外图的实际长宽根据导入来之前必须是准确的并且一致的大小（原来是设计7.8）
        float baseLength = spriteWidth / pixelsPerUnit;

        if (baseLength > 0)
        {
            // For example, a 64-pixel sprite at 32 pixels per unit is 2 units long, so a hit 10
            // units away gives a scale.x of 5.
            currentScale.x = actualDistance / baseLength;
        }
        else 
        {
            currentScale.x = actualDistance; // Fallback 防救
        }

        // --- 更灵活的光线宽度控制 (Y轴缩放) ---
        // 方案：由于人物已经会上下抖动了，所以这样就显得红光看起来震荡更大。目前取消震荡和抖动最大最小的0.05，认为0.2-0.25已经足够，未来看情况可能需要添加其他视觉效果，比如描边，内部光停止时间颤动等
        if(usePulse)
        {
            // The sine output from -1 to 1 is mapped to 0 to 1, then to a width between minWidth
            // and maxWidth. A pulseSpeed of 10 gives a cycle of about 0.63 seconds. With usePulse
            // off, scale.y keeps its current value.
            float pulse = (Mathf.Sin(Time.time * pulseSpeed) + 1f) / 2f;
            currentScale.y = Mathf.Lerp(minWidth, maxWidth, pulse);
        }
        // 如果不用脉冲，您可以在别处通过 currentScale.y = 某个固定值; 来控制


        // 赋出终态
        _transform.localScale = currentScale;
    }

    private void OnDrawGizmos()
    {
        if (laserRenderer == null) return;

        Vector2 origin = (Vector2)transform.position;
        Vector2 dir = (Vector2)transform.right;

        // 若在编辑器与游戏中显示辅助测试
        Gizmos.color = new Color(1, 0, 0, 0.3f);
        // The faint line starts at the transform position without the half-unit offset and covers
        // the full maxDistance.
        Gizmos.DrawLine(origin, origin + dir * maxDistance);

        if (Application.isPlaying && hitObj != null)
        {
            Gizmos.color = Color.red;
            float spriteWidth = laserRenderer.sprite.rect.width;
            float ppu = laserRenderer.sprite.pixelsPerUnit;
            // This relies on _transform, which Awake sets. It converts scale.x back into world
            // length to mark the current end point.
            float currentActualLength = _transform.localScale.x * (spriteWidth / ppu);
            Gizmos.DrawWireSphere(origin + dir * currentActualLength, 0.2f);
        }
    }
}
