/*
 * Destroys every direct child of the environments object whose position falls inside an XY
 * rectangle. It runs one second after enable when clearOnEnable is set, or on demand from the
 * context menu. The rectangle is centred on this object plus centerOffset and grows by expansion
 * on each side. Children listed in protectedObjects and this object itself are skipped. Destroyed
 * children are also taken out of mapScr.environmentObjArray when that list holds them.
 * OnDrawGizmos draws the same rectangle in the Scene view.
 */
using UnityEngine;
using System.Collections.Generic;

public class EnvironmentClearer : MonoBehaviour
{
    [Header("必须手动拖入 Environments 节点")]
    public GameObject environments;

    [Header("范围配置（Scene窗口看红框）")]
    public Vector2 centerOffset = Vector2.zero;   // 中心偏移
    public Vector2 areaSize = new Vector2(10, 10); // 长宽
    public float expansion = 2f;                  // 单边放大 2 (总共大 4)

    [Header("设置")]
    public bool clearOnEnable = true;

    [Header("保护列表（在此列表中的物体不会被删除）")]
    public List<GameObject> protectedObjects = new List<GameObject>();

    private void OnEnable()
    {
        if (clearOnEnable)
        {
            // Clearing waits one second after enable and then runs once.
            StartCoroutine(WaitAndClear(1));
        }
    }

    System.Collections.IEnumerator WaitAndClear(float delay)
    {
        yield return new WaitForSeconds(delay);
        ExecuteClear();
    }

    // --- 核心逻辑 ---
    [ContextMenu("立即执行清除")]
    public void ExecuteClear()
    {
        // 1. 自动引用 GlobalSettings.GamePlaySettings.mapScr
        if (environments == null)
        {
            // When no node was assigned it falls back to mapScr's environments. If that is also
            // missing it logs an error and returns before anything is destroyed.
            if (GlobalSettings.GamePlaySettings.mapScr != null)
            {
                environments = GlobalSettings.GamePlaySettings.mapScr.environments;
            }
            if (environments == null)
            {
                Debug.LogError("请拖入 Environments 节点！");
                return;
            }
        }

        // 2. 计算判定坐标系 (只看 X 和 Y)
        // 中心点 = 当前物体坐标 + 偏移
        Vector2 center = (Vector2)transform.position + centerOffset;

        // 判定框的一半 = (物体长宽的一半) + (扩大量)
        // 例子: 长宽10, 扩大2。 一半是 (5+2)=7。 判定范围就是 [中心-7, 中心+7] (总长14)
        float halfW = (areaSize.x / 2f) + expansion;
        // Z is ignored, so depth never excludes a child.
        float halfH = (areaSize.y / 2f) + expansion;

        // 计算最终的上下左右边界
        float minX = center.x - halfW;
        // Bounds are inclusive. For example, a center x of 3 with areaSize.x 10 and expansion 2
        // gives halfW 7, so x must lie in [-4, 10].
        float maxX = center.x + halfW;
        float minY = center.y - halfH;
        float maxY = center.y + halfH;

        int deleteCount = 0;
        int protectedCount = 0;
        Transform parent = environments.transform;

        Debug.Log($"<color=yellow>[开始清理]</color> 正在检查 {parent.childCount} 个环境物...");

        // 3. 倒序遍历
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            // The loop walks from the last child index down to zero. childCount is read once when
            // the loop starts.
            Transform child = parent.GetChild(i);
            GameObject childObj = child.gameObject;

            // 4. 白名单检查
            if (protectedObjects != null && protectedObjects.Contains(childObj))
            {
                // Protected children are only counted, never tested against the box.
                protectedCount++;
                continue;
            }

            // 5. 自身保护
            if (childObj == this.gameObject) continue;

            // 6. 获取位置
            Vector3 objPos = child.position;
            // A child sitting exactly at the world origin that has children is judged by its first
            // child's position instead. An example is an empty container at (0,0,0) whose sprite
            // lies elsewhere.
            if (objPos == Vector3.zero && child.childCount > 0)
            {
                objPos = child.GetChild(0).position;
            }

            // 7. 判定
            if (objPos.x >= minX && objPos.x <= maxX && objPos.y >= minY && objPos.y <= maxY)
            {
                // 从动态列表移除
                if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.environmentObjArray.Contains(childObj))
                {
                    // Removal keeps mapScr's list from holding an object that is about to be
                    // destroyed.
                    GlobalSettings.GamePlaySettings.mapScr.environmentObjArray.Remove(childObj);
                }

                Destroy(childObj);
                deleteCount++;
            }
        }

        // The skipped self object appears in neither count.
        Debug.Log($"<color=#00FFCC>[清理完毕]</color> 删除了 {deleteCount} 个物体，保护了 {protectedCount} 个物体。");
    }

    // --- 辅助显示 ---
    private void OnDrawGizmos()
    {
        // The colour is red at 40% alpha.
        Gizmos.color = new Color(1, 0, 0, 0.4f); // 红色 = 准备删

        // 中心点
        Vector3 center = transform.position + (Vector3)centerOffset;

        // 显示的方框大小 = ((长 + 扩大*2), (宽 + 扩大*2))
        Vector3 size = new Vector3(areaSize.x + (expansion * 2), areaSize.y + (expansion * 2), 1);

        // The outline and the translucent fill share a size of 2·halfW by 2·halfH, matching the
        // box ExecuteClear tests, with a depth of 1.
        Gizmos.DrawWireCube(center, size);
        Gizmos.DrawCube(center, size);
    }
}
