/*
 * Ties a pooled instance to the prefab it was spawned from, and uses that prefab as the key for
 * handing the object back to ObjectPoolManager or removing it when destroyed. Recycle and
 * OnDestroy act only once SetOriginalPrefab has set a non-null prefab and the manager exists.
 */
using UnityEngine;

/// <summary>
/// 对象池中的可回收对象
/// 功能：
/// 1. 标记对象来自对象池
/// 2. 提供回收方法供外部调用
/// 3. 监听对象销毁事件防止池中引用失效
/// 4. 管理其原预制体引用以正确回收
/// </summary>
public class RecyclableObject : MonoBehaviour
{
    [Tooltip("对象回收时是否重置变换")]
    public bool resetTransformOnRecycle = true;

    /// <summary>
    /// 存储对象的原始预制体引用
    /// 对象从池中取出并使用时，被分配给特定预制体
    /// </summary>
    private GameObject originalPrefab;

    /// <summary>
    /// 判断对象是否来自对象池
    /// </summary>
    public bool IsPooled => originalPrefab != null;

    /// <summary>
    /// 设置此对象的原始预制体
    /// 此方法应在从池中取出对象时调用
    /// </summary>
    /// <param name="prefab">原始预制体引用</param>
    public void SetOriginalPrefab(GameObject prefab)
    {
        originalPrefab = prefab;
    }

    /// <summary>
    /// 安全地将对象回收到对象池
    /// 在回收前进行多项检查以防错误
    /// </summary>
    public void Recycle()
    {
        // Without a prefab or a pool manager this call does nothing and the object stays where it
        // is.
        if (originalPrefab != null && ObjectPoolManager.Instance != null)
        {
            // 有父对象时，将其移到池管理器之下
            if (transform.parent != null)
            {
                // 使用 SetParent 方法移动之，确保正确引用
                try
                {
                    transform.SetParent(ObjectPoolManager.Instance.transform);
                }
                catch (System.Exception)
                {
                    // 发生错误时确保对象仍能正确处理
                    transform.SetParent(null);
                }
            }
            
            // 如果需要重置变换则重置
            if (resetTransformOnRecycle)
            {
                // The reset comes after reparenting, so zero and one are relative to the pool
                // manager when a parent was set. Rotation is left unchanged.
                transform.localPosition = Vector3.zero;
                transform.localScale = Vector3.one;
            }
            
            ObjectPoolManager.Instance.ReturnObject(gameObject, originalPrefab);
        }
    }

    /// <summary>
    /// Unity生命周期方法：当对象被销毁时清理引用
    /// 防止池中保留来自已销毁游戏对象的引用
    /// </summary>
    private void OnDestroy()
    {
        // 如果对象仍在池而被意外销毁，确保池中移除它
        // 使用原始预制体引用
        if (ObjectPoolManager.Instance != null && originalPrefab != null)
        {
            ObjectPoolManager.Instance.RemoveObjectFromPool(gameObject, originalPrefab);
        }
    }
}
