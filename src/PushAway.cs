/*
 * While enabled, repeatedly finds colliders on AliveLayer around an offset center and gives each
 * non-kinematic attached Rigidbody2D an outward impulse that fades linearly to zero at Radius. The
 * coroutine starts in OnEnable and stops in OnDisable.
 */
using System.Collections;
using UnityEngine;

public class PushAway : MonoBehaviour
{
    [Header("检测设置")]
    public Vector2 Offset = Vector2.zero;
    public LayerMask AliveLayer;
    public float Radius = 3f;
    public float CheckInterval = 0.3f;
    public float force = 3f;

    private Collider2D[] detectionResults;
    private WaitForSeconds waitInterval;
    private Coroutine detectionCoroutine;

    void Awake()
    {
        // At most 20 colliders are handled per check; any extras are ignored.
        detectionResults = new Collider2D[20];
        // Built once, so changing CheckInterval after Awake has no effect.
        waitInterval = new WaitForSeconds(CheckInterval);
    }

    void OnEnable()
    {
        detectionCoroutine = StartCoroutine(DetectionRoutine());
    }

    void OnDisable()
    {
        if (detectionCoroutine != null)
        {
            StopCoroutine(detectionCoroutine);
        }
    }

    IEnumerator DetectionRoutine()
    {
        while (true)
        {
            // 检测周围碰撞体
            int collidersHit = Physics2D.OverlapCircleNonAlloc(
                (Vector2)transform.position + Offset,
                Radius,
                detectionResults,
                AliveLayer
            );

            // 处理每个结果
            for (int i = 0; i < collidersHit; i++)
            {
                Collider2D col = detectionResults[i];
                if (col == null) continue;

                Rigidbody2D rb = col.attachedRigidbody;
                if (rb == null) continue;

                if (rb.isKinematic) continue;

                // 计算方向
                Vector2 dir = (Vector2)(rb.transform.position - (transform.position + (Vector3)Offset));
                float dis = dir.magnitude;
                dir.Normalize();

                // 应用推力
                if (Radius - dis > 0)
                {
                    // Example: force 3, Radius 3 and distance 1 give 300 times 2/3, an impulse of
                    // 200. A body at the exact center has a zero direction and gets no push, and a
                    // body with several colliders in range is pushed once per collider.
                    Vector2 backForce = dir * force*100 * (Radius - dis) / Radius;
                    rb.AddForce(backForce, ForceMode2D.Impulse);
                }
            }

            // 清空结果数组
            System.Array.Clear(detectionResults, 0, detectionResults.Length);

            yield return waitInterval;
        }
    }
}
