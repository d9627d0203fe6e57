/*
 * Scatters loot from a pooled package object. InitAndDrop rolls each dropSetting's chance, spawns
 * a random count of pooled objects around the package and launches those with Throw_Basic in
 * directions spread around a circle. It then recycles the package after a delay. Awake snapshots
 * every entry's min and max counts, and OnEnable restores them, so each reuse starts from the
 * configured ranges. OnDisable cancels any pending recycle.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
[RequireComponent(typeof(RecyclableObject))]
public class DropPackage : MonoBehaviour
{
    [Tooltip("延迟吸收")]
    public bool lateAbsorb;
    /// <summary>
    /// Each entry is a struct, so dropSet[i].minCount = ... writes straight into the array element.
    /// </summary>
    public dropSetting[] dropSet; 
    private RecyclableObject _recyclable;
    private ParticleSystem _particle;

    private void Awake()
    {

        _recyclable = GetComponent<RecyclableObject>();
        _particle = GetComponent<ParticleSystem>();
        // Runs before the first OnEnable, so ResetCounts already has a snapshot. A null or empty
        // dropSet leaves _initialCounts null, and ResetCounts then does nothing.
        RecordInitialCounts();
    }

    private void OnEnable()
    {
        // 防止复用时继承上一个实例中被修改的数量，导致出现范围外的数量
        ResetCounts();
    }
    private struct DefaultCount { public int min; public int max; }
    private DefaultCount[] _initialCounts;

    void RecordInitialCounts()
    {
        if (dropSet == null || dropSet.Length == 0) return;
        _initialCounts = new DefaultCount[dropSet.Length];
        for (int i = 0; i < dropSet.Length; i++)
        {
            _initialCounts[i] = new DefaultCount { min = dropSet[i].minCount, max = dropSet[i].maxCount };
        }
    }

    public void ResetCounts()
    {
        if (dropSet == null || _initialCounts == null) return;
        // Taking the minimum keeps the loop in range if dropSet's length changed since the
        // snapshot.
        int count = Mathf.Min(dropSet.Length, _initialCounts.Length);
        for (int i = 0; i < count; i++)
        {
            dropSet[i].minCount = _initialCounts[i].min;
            dropSet[i].maxCount = _initialCounts[i].max;
        }
    }
    //----------------------------初始化物品以及随机掉落------------------------------
    public void InitAndDrop()
    {
        DropThings();
    }

    //---------------------------自身物品被掉落------------------------------------
    void DropThings()
    {
        // 1. 起始角度：0-360度之间随机
        float currentAngle = Random.Range(0f, 360f);

        for (int i = 0; i < dropSet.Length; i++)
        {
            // 概率判定
            if (Random.Range(0, 100) < dropSet[i].createRate)
            {
                // 生成数量
                int count = Random.Range(dropSet[i].minCount, dropSet[i].maxCount + 1);

                for (int j = 0; j < count; j++)
                {
                    // 检查预制体是否为空
                    if (dropSet[i].objType == null) continue;

                    // 位置偏移（基于组件中设置的范围）
                    float xOffset = Random.Range(dropSet[i].xOffsetRange.x, dropSet[i].xOffsetRange.y);
                    float yOffset = Random.Range(dropSet[i].yOffsetRange.x, dropSet[i].yOffsetRange.y);

                    Vector3 spawnPos = transform.position + new Vector3(xOffset, yOffset, 0);

                    GameObject obj = ObjectPoolManager.Instance.GetObject(dropSet[i].objType, spawnPos, Quaternion.identity);

                    // 角度递增：确保下一个物品的角度与当前角度至少保持 40度的差距
                    currentAngle += Random.Range(40f, 120f);

                    // 计算对应的方向向量
                    float rad = currentAngle * Mathf.Deg2Rad;
                    Vector2 direction = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));

                    // 应用速度
                    if (obj.TryGetComponent<Throw_Basic>(out var throwComp))
                    {
                        // A pushForce of 1 gives a speed of 50–70; a pushForce of 0 gives no push.
                        float force = Random.Range(50f * dropSet[i].pushForce, 70f * dropSet[i].pushForce);
                        throwComp.XVelocity = force * direction;
                    }

                    // 设置父物体以保持场景整洁
                    obj.transform.SetParent(transform.parent);
                    if (lateAbsorb)
                    {
                        if (obj.TryGetComponent<DropItemController>(out var drop))
                        {
                            // Sets the delay and its running timer together so the full 1.2 s
                            // applies from spawn.
                            drop.disableAdhesionTime = 1.2f;
                            drop.disableAdhesionTimer = drop.disableAdhesionTime;
                        }
                    }
                }
            }
        }

        // Waits 2 s before recycling, or 2.5 s when a ParticleSystem is on the same object.
        float duration = 2.0f;
        if (_particle != null)
        {
            duration += 0.5f;
        }


        StartCoroutine(RecycleRoutine(duration));
    }


    IEnumerator RecycleRoutine(float delay)
    {
        // 等待掉落动画播放完毕
        yield return new WaitForSeconds(delay);

        if (_recyclable != null)
        {
            _recyclable.Recycle();
        }
        else
        {
            // 没挂载池组件就直接关掉，防止泄漏
            gameObject.SetActive(false);
        }
    }

    // 显式清理协程
    private void OnDisable()
    {
        // Stops a pending RecycleRoutine when the object is disabled early, so it cannot recycle a
        // later reuse of this object.
        StopAllCoroutines();
    }
    [System.Serializable]
    public struct dropSetting
    {
        [Tooltip("掉落物类型")]
        public GameObject objType;
        [Tooltip("最小数量")]
        public int minCount;
        [Tooltip("最大数量")]
        public int maxCount;
        [Tooltip("产生概率 (0-100)")]
        public int createRate;
        [Tooltip("推力倍率")]
        public float pushForce;

        [Header("位置随机偏移范围")]
        [Tooltip("X轴偏移：x为最小值，y为最大值")]
        public Vector2 xOffsetRange;
        [Tooltip("Y轴偏移：x为最小值，y为最大值")]
        public Vector2 yOffsetRange;
    }
}
