/*
 * A web that, from Start until it is destroyed after duration seconds, collects living enemy
 * characters inside trapRadius at each checkInterval. Every frame it moves each captured target
 * toward its centre by pullStrength units per second, and drops any target farther than
 * escapeDistance. Capture and pull share the capturedTargets list.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// 这是一个附加脚本，放在蛛网预制体的根节点上
/// </summary>
public class SpiderWebTrap_Soft : MonoBehaviour
{
    [Header("蛛网设置")]
    [Tooltip("捕获半径 (检测范围)")]
    public float trapRadius = 2.5f;
    
    [Tooltip("拖拽力度 (每秒向中心拉扯的距离)")]
    public float pullStrength = 1.5f; 
    
    [Tooltip("挣脱距离 (超过这个距离视为扯断蛛网)")]
    public float escapeDistance = 4.0f;
    
    [Tooltip("捕获层级")]
    public LayerMask targetLayerMask;

    [Tooltip("束缚持续时间")]
    public float duration = 5f;
    
    [Tooltip("检测频率 (秒/次)，越小越灵敏但消耗稍大")]
    public float checkInterval = 0.2f;

    public Basic_CharactorController ownerController; // 自己的引用
    
    /// <summary>
    /// The fixed buffer of 30 caps how many overlaps a single check can report.
    /// </summary>
    private Collider2D[] _overlapResults = new Collider2D[30];
    
    private List<Transform> capturedTargets = new List<Transform>();

    private Transform _transform;
    private float _timer = 0f;

    void Awake()
    {
        _transform = transform;
        
        // A mask left at zero falls back to the "Alive" layer.
        if (targetLayerMask == 0) targetLayerMask = LayerMask.GetMask("Alive");
        // Example: radius 2.5 with escape 2 becomes 3.75, so a target cannot escape while still
        // inside the capture circle.
        if (escapeDistance < trapRadius) escapeDistance = trapRadius * 1.5f;
    }

    void Start()
    {
        CaptureEnemies();
        // A duration of zero or less leaves the web in place indefinitely.
        if (duration > 0) Destroy(gameObject, duration);
    }

    void Update()
    {
        // 1. 核心物理拉扯：每帧在中心和敌人之间施加“绳索张力”
        ApplySoftBind();

        // 2. 定时循环：每隔一段时间去检测有没有新进入蛛网的敌人
        _timer += Time.deltaTime;
        if (_timer >= checkInterval)
        {
            CaptureEnemies();
            _timer = 0;
        }
    }

    void CaptureEnemies()
    {
        int count = Physics2D.OverlapCircleNonAlloc(_transform.position, trapRadius, _overlapResults, targetLayerMask);

        for (int i = 0; i < count; i++)
        {
            var col = _overlapResults[i];
            
            // Duplicates are skipped, but a target that escaped is no longer listed and can be
            // captured again at the next check if it is back within trapRadius.
            if (IsAlreadyCaptured(col.transform)) continue;

            if (col.TryGetComponent<Basic_CharactorController>(out var target))
            {
                // Dead characters, teammates and the owner itself are never captured.
                if (target.healthReal <= 0 || !target.isAlive) continue;
                if (ownerController != null && target.team == ownerController.team) continue;
                if (ownerController != null && target.gameObject == ownerController.gameObject) continue;

                capturedTargets.Add(target.transform);
            }
        }
    }

    bool IsAlreadyCaptured(Transform t)
    {
        return capturedTargets.Contains(t);
    }

    /// <summary>
    /// 核心逻辑：软绑定 (Soft Bind)
    /// 思想：不限制速度，只限制距离
    /// 效果：敌人还能动，但只要想走出警戒圈，蛛网就会用力把他“提”回来
    /// </summary>
    void ApplySoftBind()
    {
        Vector3 center = _transform.position;
        float dt = Time.deltaTime;
        
        // 倒序遍历，防止删除时索引出错
        for (int i = capturedTargets.Count - 1; i >= 0; i--)
        {
            Transform targetT = capturedTargets[i];

            // 1. 安全检查
            if (targetT == null)
            {
                capturedTargets.RemoveAt(i);
                continue;
            }

            // 2. 计算当前距离
            Vector3 dir = targetT.position - center;
            // Squared distances avoid a square root; escapeDistance 4 means a threshold of 16.
            float currentDist = dir.sqrMagnitude; // 先算平方距离，比较快，不开根号

            // 3. 检查是否挣脱 (利用平方距离比较，节省性能)
            // escapeDistance * escapeDistance 是阈值
            if (currentDist > escapeDistance * escapeDistance)
            {
                // 从名单移除
                capturedTargets.RemoveAt(i);
                continue;
            }

            // 4. 核心物理拉力
            // 因为 dir 没 Normalize，currentDist = length * length
            if (currentDist > 0.01f)
            {
                // 核心 位移计算 (1D -> 2D)
                Vector3 force = (-dir).normalized * pullStrength * dt;
                // 只有当距离大于一定值才拉扯
                targetT.position += new Vector3(force.x, force.y, 0);
            }
        }
    }
    
    // 可视化调试
    void OnDrawGizmosSelected()
    {
        // 绿色：捕获圈
        Gizmos.color = new Color(0, 1, 0, 0.5f);
        Gizmos.DrawWireSphere(transform.position, trapRadius);

        // 黄色：挣脱圈
        Gizmos.color = new Color(1f, 0.92f, 0.016f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, escapeDistance);

        // 在运行时显示连线
        if (capturedTargets != null)
        {
            Gizmos.color = Color.red;
            foreach (var t in capturedTargets)
            {
                if (t != null) Gizmos.DrawLine(transform.position, t.position);
            }
        }
    }
}
