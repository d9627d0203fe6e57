/*
 * Each unpaused frame, this collects the colliders on targetMask within pullRadius. It pulls every
 * living character of another team toward the bullet's centre through GiveForce. The force is
 * multiplied by the owner's myTimeScale, and with useFalloff it fades linearly to zero at the edge
 * of the radius. The static results array is shared by all instances and holds 32 hits, so any
 * hits beyond that in one query are not processed.
 */
using UnityEngine;

[RequireComponent(typeof(Bullet_Basic))]
public class Bullet_MagneticAttraction : MonoBehaviour
{
    [Header("吸附设置")]
    [Tooltip("吸附半径")]
    public float pullRadius = 6f;
    [Tooltip("吸附力度")]
    public float pullStrength = 80f;
    [Tooltip("是否随距离衰减")]
    public bool useFalloff = true;

    [Header("层级过滤")]
    [Tooltip("目标层级(通常是Alive层)")]
    public LayerMask targetMask;

    // 静态复用数组，避免每帧消耗内存
    private static readonly Collider2D[] _overlapResults = new Collider2D[32];

    private Bullet_Basic _bulletBase;
    private Transform _transform;

    void Awake()
    {
        _bulletBase = GetComponent<Bullet_Basic>();
        _transform = transform;

        // A mask left at 0 in the inspector falls back to the global aliveMask.
        if (targetMask == 0)
        {
            targetMask = GlobalSettings.GamePlaySettings.aliveMask;
        }
    }

    void Update()
    {
        // 避免在游戏逻辑暂停或对象失效时继续计算
        if (GlobalSettings.GamePlaySettings.isPause || _bulletBase == null || !gameObject.activeSelf) return;

        ExecuteMagneticPull();
    }

    private void ExecuteMagneticPull()
    {
        Vector2 center = _transform.position;

        // 获取射击者的时间系数（处理子弹时滞）
        float timeScale = _bulletBase.ownerBasicChr != null ? _bulletBase.ownerBasicChr.myTimeScale : 1f;

        // 使用 NonAlloc 扫描敌人
        int count = Physics2D.OverlapCircleNonAlloc(center, pullRadius, _overlapResults, targetMask);

        for (int i = 0; i < count; i++)
        {
            Collider2D col = _overlapResults[i];
            if (col == null) continue;

            if (col.TryGetComponent<Basic_CharactorController>(out var targetController))
            {
                // 过滤：同队伍、死亡目标
                if (targetController.team == _bulletBase.team || !targetController.isAlive || targetController.healthReal <= 0)
                    continue;

                ApplyForce(targetController, center, timeScale);
            }

            // 及时清理引用
            _overlapResults[i] = null;
        }
    }

    private void ApplyForce(Basic_CharactorController target, Vector2 center, float timeScale)
    {
        Vector2 targetPos = target.transform.position;
        // The vector runs from the target to the bullet, so the force pulls the target inward.
        Vector2 dir = center - targetPos;
        float dist = dir.magnitude;

        // 阻止在中心点附近抖动或发生数值爆炸
        if (dist < 0.2f) return;

        Vector2 normalizedDir = dir / dist;
        float currentForce = pullStrength;

        if (useFalloff)
        {
            // 线性衰减
            currentForce *= Mathf.Clamp01(1f - (dist / pullRadius));
        }

        target.GiveForce(normalizedDir, currentForce * timeScale * 10f);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(transform.position, pullRadius);
    }
}
