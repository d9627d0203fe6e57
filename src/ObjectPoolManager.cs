using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 【ObjectPoolManager - 遊戲物件池管理器】
/// 
/// 這個類別負責管理遊戲中的物件池對象，主要是為了提高遊戲中的性能，減少記憶體分配和垃圾回收。
/// 透過物件池，當遊戲中需要生成或銷毀物件時，可以從池中取出或放回物件，而不是實例化或銷毀 GameObject。
/// 
/// 使用方式:
/// 1. 獲取物件: GetObject(原始prefab, 位置, 旋轉) - 從池中獲取可用物件或創建新物件
/// 2. 通知銷毀: ReturnObject(物件, 原始prefab) - 將物件放回池中以便重用
/// 3. 預加載物件: PreloadObjects(原始prefab, 數量) - 在實際需要前先創建一定數量的物件
/// 
/// 系統特點:
/// - 每種 prefab 會有一個對應的物件池
/// - 當池中沒有足夠物件時，會自動創建新物件
/// - 物件回收時會先將其設為未激活狀態並移動到非活躍父物件下
/// </summary>
public class ObjectPoolManager : MonoBehaviour
{
    // 單例模式實例
    public static ObjectPoolManager Instance { get; private set; }

    // 物件池字典，每個原始 prefab 都對應一個物件池
    private Dictionary<GameObject, List<GameObject>> objectPools = new Dictionary<GameObject, List<GameObject>>();

    // 用於存放非活躍物件的父物件，保持場景層級整潔
    private Transform inactiveParent;

    void Awake()
    {
        // 實現單例模式，確保只有一個實例
        if (Instance == null)
        {
            Instance = this;
            // 創建非活躍物件的容器
            inactiveParent = new GameObject("InactiveObjects").transform;
            inactiveParent.SetParent(transform);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// 獲取一個 UI 物件並設置為指定 Parent（Canvas）。
    /// 該方法會從物件池中獲取物件，並設置為 UI 層級關係。
    /// </summary>
    /// <param name="prefab">原始 UI 對象的 prefab</param>
    /// <param name="parent">要設置的 UI 父物件，通常是 Canvas</param>
    /// <returns>一個設置好 Parent 的 UI 物件實例</returns>
    public GameObject GetUIObject(GameObject prefab, Transform parent)
    {
        // Reuses GetObject, so UI objects share the same pool keyed by their prefab.
        GameObject uiObj = GetObject(prefab, Vector3.zero, Quaternion.identity); // 先從物件池獲取
        // 設置為 UI 層級
        if (uiObj != null)
        {
            // worldPositionStays false keeps the prefab's local layout under the canvas.
            uiObj.transform.SetParent(parent, false);
            uiObj.transform.localScale = Vector3.one;
            RectTransform rect = uiObj.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchoredPosition = Vector2.zero;
            }
        }

        return uiObj;
    }

    /// <summary>
    /// 獲取一個 UI 物件，設置為指定 Parent 並從預設位置開始。
    /// 這個方法允許你在創建 UI 物件時指定其初始位置。
    /// </summary>
    /// <param name="prefab">UI 物件的 prefab</param>
    /// <param name="parent">UI 父物件，通常是 Canvas</param>
    /// <param name="anchoredPos">UI 物件的初始位置</param>
    /// <returns>返回初始化的 UI 物件</returns>
    public GameObject GetUIObject(GameObject prefab, Transform parent, Vector2 anchoredPos)
    {
        GameObject uiObj = GetUIObject(prefab, parent); // 調用已有的 GetUIObject 方法
        if (uiObj == null) return null;

        // 設置 UI 物件的初始位置
        RectTransform rect = uiObj.GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.anchoredPosition = anchoredPos;
        }

        return uiObj;
    }

    /// <summary>
    /// 從物件池獲取一個物件。如果池中沒有可用物件，則創建新物件。
    /// </summary>
    /// <param name="prefab">原始 prefab，作為物件池的鍵</param>
    /// <param name="position">物件的初始位置</param>
    /// <param name="rotation">物件的初始旋轉</param>
    /// <returns>從池中獲取或新創建的物件</returns>
    public GameObject GetObject(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (prefab == null) return null;

        GameObject obj;

        // 檢查是否已為此 prefab 創建物件池
        if (!objectPools.ContainsKey(prefab))
        {
            // 如果池不存在，先建立池再創建物件
            objectPools[prefab] = new List<GameObject>();
            // A new pool starts empty, so the first request always instantiates.
            obj = CreateNewObject(prefab, position, rotation);
        }
        else
        {
            List<GameObject> pool = objectPools[prefab];

            // 尋找池中未激活的物件
            obj = GetInactiveObject(pool);

            // 如果沒有找到，創建新的物件
            if (obj == null)
            {
                obj = CreateNewObject(prefab, position, rotation);
            }
        }
        // 設置物件位置和旋轉
        obj.transform.position = position;
        obj.transform.rotation = rotation;
        // Activation comes last so OnEnable handlers see the final position.
        obj.SetActive(true);

        return obj;
    }



    /// <summary>
    /// 將物件回收到物件池；沒有對應的物件池則直接銷毀。
    /// </summary>
    /// <param name="obj">需要回收的物件</param>
    public void ReturnObject(GameObject obj, GameObject prefab)
    {
        if (obj == null) return;

        if (prefab == null)
        {
            Destroy(obj); // 沒有 prefab 記錄就直接銷毀
            return;
        }

        // 獲取原始佈製體作為鍵
        if (objectPools.ContainsKey(prefab))
        {
            // 重置物件狀態
            if (!obj.activeSelf) return; // 已經被還原過 不處理
            obj.SetActive(false);
            obj.transform.SetParent(inactiveParent); // 移動到非活躍父物件下
            // 同時加入池中以便重用
            if (!objectPools[prefab].Contains(obj))
            {
                objectPools[prefab].Add(obj);
            }
        }
        else
        {
            // 如果沒有對應的物件池，則直接銷毀
            Destroy(obj);
        }
    }

    /// <summary>
    /// 預加載指定數量的物件到池中
    /// </summary>
    /// <param name="prefab">要預加載的物件原型</param>
    /// <param name="count">預加載的數量</param>
    public void PreloadObjects(GameObject prefab, int count)
    {
        if (prefab == null) return;

        if (!objectPools.ContainsKey(prefab))
        {
            objectPools[prefab] = new List<GameObject>();
        }

        // Negative or zero counts create nothing.
        for (int i = 0; i < count; i++)
        {
            GameObject obj = CreateNewObject(prefab, Vector3.zero, Quaternion.identity);
            obj.SetActive(false);
        }
    }

    /// <summary>
    /// 清空指定物件池
    /// </summary>
    public void ClearPool(GameObject prefab)
    {
        if (prefab == null) return;

        if (objectPools.ContainsKey(prefab))
        {
            foreach (var item in objectPools[prefab])
            {
                if (item != null)
                {
                    Destroy(item);
                }
            }
            // The pool entry remains, now empty, so later returns for this prefab are still
            // pooled.
            objectPools[prefab].Clear();
        }
    }

    /// <summary>
    /// 清空所有物件池及所有註冊物件資料
    /// </summary>
    public void ClearAllPools()
    {

        foreach (var pools in objectPools.Values)
        {
            foreach (GameObject item in pools)
            {
                if (item != null)
                {
                    Destroy(item);
                }
            }
            pools.Clear();
        }
        // Removes the pool entries too, so later returns are destroyed until GetObject or
        // PreloadObjects creates a pool again.
        objectPools.Clear();
        objectPools.TrimExcess();
    }

    /// <summary>
    /// 創建新的遊戲物件
    /// </summary>
    private GameObject CreateNewObject(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (prefab == null) return null; // 確保有原始 prefab

        // Instantiated inactive under the container; callers must have created objectPools[prefab]
        // first or the Add below throws.
        GameObject obj = Instantiate(prefab, position, rotation, inactiveParent);

        obj.SetActive(false);

        // ✅ 掛上自動回收組件（避免遺漏）
        if (obj.GetComponent<RecyclableObject>() == null)
            obj.AddComponent<RecyclableObject>();

        // Tags the instance with its prefab so it can be returned to the right pool.
        RecyclableObject recyclable = obj.GetComponent<RecyclableObject>();
        if (recyclable != null)
        {
            recyclable.SetOriginalPrefab(prefab); // ✅ 註冊原始 prefab
        }

        // 將其添加到 prefab 對應的物件池
        objectPools[prefab].Add(obj);
        return obj;
    }

    /// <summary>
    /// 從物件池中找出未激活的物件
    /// </summary>
    private GameObject GetInactiveObject(List<GameObject> pool)
    {
        // Scans from the end, so the most recently added inactive object is reused first; null
        // entries are skipped.
        for (int i = pool.Count - 1; i >= 0; i--)
        {
            if (pool[i] != null && !pool[i].activeSelf)
                return pool[i];
        }

        return null;
    }

    // 從物件池中徹底清除物件
    internal void RemoveObjectFromPool(GameObject obj, GameObject prefab)
    {
        if (prefab == null || !objectPools.ContainsKey(prefab)) return;

        // Only drops the reference; the object itself is not destroyed.
        objectPools[prefab].Remove(obj);
    }
}
