/*
 * Sweeps a growing circle over the map's bullet container and ends each bullet it reaches. A
 * coroutine started once in Start grows the radius linearly from 0 to maxRadius over
 * fieldDuration, checking every checkInterval. It sets flyTime to 0 on each Bullet_Basic found
 * inside. A HashSet makes each bullet object be handled at most once per instance.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class BulletClearerExplode : Basic_OwnerCreate
{
    [Tooltip("爆炸的最大作用半径")]
    public float maxRadius = 8f;
    [Tooltip("爆炸从生成到完全扩张并消失的总持续时间")]
    public float fieldDuration = 1f;
    [Tooltip("每隔多少秒检测一次范围内的目标")]
    public float checkInterval = 0.05f;
    [Header("爆炸核心参数")]
    [Header("扩展后是否保持")]
    public bool isKeepEffect;

    [Header("效果与目标")]
    public AudioClip startAudioClip;

    private HashSet<GameObject> clearedObjects; // 用于优化，防止每帧重复处理同一个子弹
    private float currentRadius;

    /// <summary>
    /// Start runs once per instance, so re-enabling the object does not restart the sweep.
    /// </summary>
    void Start()
    {
        // 初始化已清除对象列表
        clearedObjects = new HashSet<GameObject>();
        // 播放开始音效
        if (startAudioClip)
        {
            AudioManager.Instance.PlaySFXAtPosition(startAudioClip, transform.position);
        }
        // 启动关键的爆炸协程
        StartCoroutine(ExpandAndClear());
    }

    /// <summary>
    /// 这是脚本的核心，一个负责扩张和清除的协程
    /// </summary>
    private IEnumerator ExpandAndClear()
    {
        float elapsedTime = 0f;
        Transform bulletContainer = GlobalSettings.GamePlaySettings.mapScr.bullets.transform;
        
        // 安全检查，确保已经设置了子弹容器
        if (bulletContainer == null)
        {
            Debug.LogError("Bullet container (GamePlaySettings.mapScr.bullets) is not set!");
            Destroy(gameObject);
            yield break;
        }

        // 当总持续时间未到时，循环执行
        while (elapsedTime < fieldDuration)
        {
            // 1. 计算当前应该多大 (线性插值：从0扩张到maxRadius)
            currentRadius = Mathf.Lerp(0, maxRadius, elapsedTime / fieldDuration);
            // The radius grows by maxRadius times checkInterval over fieldDuration per check: 8
            // times 0.05 over 1 is 0.4, and the first check uses radius 0, which only reaches
            // bullets at the exact center.
            float currentRadiusSqr = currentRadius * currentRadius;
            // 2. 检测范围内的所有目标 (子弹)
            // 为了避免在遍历时修改列表，先创建一个子项的快照
            List<Transform> bulletsToCheck = new List<Transform>();
            foreach (Transform bullet in bulletContainer)
            {
                bulletsToCheck.Add(bullet);
            }

            // 3. 遍历子弹并根据条件处理
            foreach (var bulletTransform in bulletsToCheck)
            {
                if (bulletTransform == null) continue;

                GameObject bulletObject = bulletTransform.gameObject;
                // 检查它是否已经被处理过
                if (clearedObjects.Contains(bulletObject))
                {
                    continue;
                }
                // 精确的范围检查
                if ((bulletTransform.position - transform.position).sqrMagnitude <= currentRadiusSqr)
                {
                    // The object is marked before the Bullet_Basic check, so an object without one
                    // is also skipped on later passes.
                    clearedObjects.Add(bulletObject); // 标记为已处理
                    // 获取子弹对象
                    Bullet_Basic bullet = bulletObject.GetComponent<Bullet_Basic>();
                    if (bullet)
                    {
                        // 设置子弹飞行时间为0，使其消失
                        bullet.flyTime = 0;
                    }
                }
            }

            // 6. 计时并等待下一次检查
            elapsedTime += checkInterval;
            // Elapsed time advances by checkInterval per pass rather than by measured time, and
            // the wait is pausable, so the number of sweep steps depends only on fieldDuration and
            // checkInterval, not on frame timing or pauses.
            yield return PausableCoroutine.WaitForSeconds(checkInterval);
        }

        // 爆炸生命周期结束
        if (!isKeepEffect)
        {
            // After the sweep only the gizmo reads currentRadius, so isKeepEffect just decides
            // whether the drawn circle stays at its last size.
            currentRadius = 0;
        }
    }

    /// <summary>
    /// 用于在编辑器中可视化爆炸范围
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        if (Application.isPlaying)
        {
            Gizmos.DrawWireSphere(transform.position, currentRadius);
        }
        else
        {
            // 在编辑模式下，显示最大半径
            Gizmos.DrawWireSphere(transform.position, maxRadius);
        }
    }
}
