/*
 * Builds a merchant's shelf of items. Awake finds the merchant, the mat renderer and a separate
 * item container, then loads the item table, which is stored as a JSON array in StreamingAssets;
 * Start then calls InitStore. InitStore filters table entries by unlock state, chapter and type,
 * and tops the pool up from all unlocked entries when it is short. It then draws items by weight,
 * with an optional guaranteed weapon. Finally it resizes the mat for the grid, destroys earlier
 * items and instantiates one StoreItem per pick at computed positions. Price and weapon quality
 * depend on the current chapter read from the global chapter manager, which defaults to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

public class StoreManager : MonoBehaviour
{
    [Header("核心引用")]
    public GameObject storeItemPrefab;
    public MerchantController merchantScr;

    [Header("地毯与容器")]
    [Tooltip("地毯的 SpriteRenderer (会自动查找，无需手动指定)")]
    public SpriteRenderer matRenderer;
    [Tooltip("商品挂载的独立容器（会自动创建并隔离，绝不会误删地毯）")]
    public Transform itemsContainer;

    [Header("防重叠与商人避让")]
    [Tooltip("第一排商品与商人（或地毯上边缘）之间的绝对安全垂直距离")]
    public float merchantAvoidDistance = 1.0f;
    [Tooltip("商人的碰撞/脚底安全半径（防止判定框重合交互冲突）")]
    public float merchantColliderSafeRadius = 0.8f;

    [Header("阵列排布与地毯自适应")]
    [Tooltip("单行最多容纳的商品数量（超过将自动换行排布）")]
    public int maxItemsPerRow = 3;
    [Tooltip("3个商品时的地毯基准缩放 (X: 宽, Y: 高)")]
    public Vector2 baseMatScale = new Vector2(4.0f, 3.524685f);
    [Tooltip("每增加 1 列，地毯 X 轴增加的缩放量")]
    public float scaleXPerExtraCol = 1.35f;
    [Tooltip("换行产生第 2 行时，地毯 Y 轴增加的缩放量")]
    public float scaleYPerExtraRow = 2.4f;
    [Tooltip("地毯边缘安全边距 (X: 左右边距, Y: 底部边距)")]
    public Vector2 matPadding = new Vector2(0.8f, 0.6f);

    [Header("商品动态数量规则")]
    [Tooltip("起始商品数量 (第1章/Chapter 0)")]
    public int baseItemCount = 3;
    [Tooltip("每增加一章节额外增加的商品数")]
    public int extraItemsPerChapter = 1;
    [Tooltip("单次商店生成的商品最大上限")]
    public int maxItemCount = 8;

    [Header("权重与保底机制")]
    [Tooltip("是否开启【货架至少保底1把武器】（防止脸黑整家店全是配件或遗物）")]
    public bool guaranteeAtLeastOneWeapon = false;

    [Header("关卡价格曲线配置")]
    [Tooltip("第 1 到 7 关及后续关卡的价格倍率系数")]
    public float[] stagePriceMultipliers = new float[] { 0.3f, 0.4f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f, 1.1f };

    /// <summary>
    /// Stays null when the JSON file is missing, and InitStore then builds nothing.
    /// </summary>
    private List<GachaTableMachine.MasterDatabaseEntry> _masterTable;
    /// <summary>
    /// Recorded only once, so repeated resizes always offset from the original mat position instead
    /// of adding up.
    /// </summary>
    private Vector3 _baseMatLocalPos;
    private bool _hasRecordedBasePos = false;

    /// <summary>
    /// References are resolved and the table loaded before Start builds the shelf.
    /// </summary>
    private void Awake()
    {
        EnsureReferences();
        LoadTableData();
    }

    private void Start()
    {
        InitStore();
    }

    /// <summary>
    /// Can run more than once: each step acts only when its reference is missing or unsuitable, and
    /// InitStore calls it again before building.
    /// </summary>
    private void EnsureReferences()
    {
        // 1. 自动查找商人
        if (merchantScr == null)
        {
            // Searches this object's children first, then its siblings through the parent.
            merchantScr = GetComponentInChildren<MerchantController>();
            if (merchantScr == null && transform.parent != null)
            {
                merchantScr = transform.parent.GetComponentInChildren<MerchantController>();
            }
        }

        // 2. 自动查找 matRenderer (地毯)
        if (matRenderer == null)
        {
            // Tries three paths in order, then falls back to the first child renderer, inactive
            // ones included, that is named Mats or has StoreMat in its name.
            Transform matTrans = transform.Find("FloorStore/Trans/Mats") ??
                                 transform.Find("Trans/Mats") ??
                                 transform.Find("Mats");
            if (matTrans != null)
            {
                matRenderer = matTrans.GetComponent<SpriteRenderer>();
            }
            else
            {
                var allRenderers = GetComponentsInChildren<SpriteRenderer>(true);
                foreach (var r in allRenderers)
                {
                    if (r.gameObject.name.Equals("Mats") || r.gameObject.name.Contains("StoreMat"))
                    {
                        matRenderer = r;
                        break;
                    }
                }
            }
        }

        // 3. 记录地毯基准参数
        if (matRenderer != null)
        {
            // 记录未经修改的初始 localScale 作为动态缩放基准 (解耦 Prefab 初始尺寸)
            if (baseMatScale.x <= 0f || baseMatScale.y <= 0f)
            {
                // Uses the mat's current local scale as the base only when the inspector value is
                // not positive.
                baseMatScale = new Vector2(matRenderer.transform.localScale.x, matRenderer.transform.localScale.y);
            }

            // 记录未经修改的初始 localPosition 作为动态位移基准
            if (!_hasRecordedBasePos)
            {
                _baseMatLocalPos = matRenderer.transform.localPosition;
                _hasRecordedBasePos = true;
            }
        }

        // 4. 【核心防破坏修复】强制确保 itemsContainer 安全隔离
        if (itemsContainer == null || itemsContainer == transform.Find("Trans") ||
            (matRenderer != null && itemsContainer == matRenderer.transform.parent))
        {
            // Items must not hang under Trans or under the mat's parent. An existing
            // StoreItemHolder child is reused, or a new one is created with an identity local
            // transform.
            Transform safeContainer = transform.Find("StoreItemHolder");
            if (safeContainer == null)
            {
                GameObject holderObj = new GameObject("StoreItemHolder");
                holderObj.transform.SetParent(transform, false);
                holderObj.transform.localPosition = Vector3.zero;
                holderObj.transform.localRotation = Quaternion.identity;
                holderObj.transform.localScale = Vector3.one;
                itemsContainer = holderObj.transform;
            }
            else
            {
                itemsContainer = safeContainer;
            }
        }
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level JSON array, so the file's array text is wrapped as the
    /// items field of this class.
    /// </summary>
    [Serializable]
    private class Wrapper
    {
        public List<GachaTableMachine.MasterDatabaseEntry> items;
    }

    private void LoadTableData()
    {
        // 从 StreamingAssets/Table 目录读取商店数据 (Master Database.json)
        string fullPath = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (File.Exists(fullPath))
        {
            // Wraps the raw array text as {"items": ...} before parsing.
            string jsonFix = "{\"items\":" + File.ReadAllText(fullPath) + "}";
            _masterTable = JsonUtility.FromJson<Wrapper>(jsonFix).items;
        }
        else
        {
            Debug.LogError("无法找到商店表数据: " + fullPath);
        }
    }

    public void InitStore()
    {
        // References are re-checked because InitStore is public and can be called again to rebuild
        // the shelf.
        EnsureReferences();

        if (_masterTable == null)
        {
            return;
        }

        int currentChapter = 0;
        if (GlobalSettings.GamePlaySettings.mapScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager != null)
        {
            var cm = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager;
            currentChapter = cm.currentChapter;
        }

        // chapterNum is one-based and used for Level matching and weapon quality; stageIndex is
        // zero-based and used for the price lookup.
        int chapterNum = currentChapter + 1;      // 1~5
        int stageIndex = currentChapter;         // 0~4

        float multiplier = GetPriceMultiplier(stageIndex);
        // Example: chapter index 7 with the defaults gives 3 + 7 = 10, clamped to 8.
        int finalItemCount = Mathf.Clamp(baseItemCount + (currentChapter * extraItemsPerChapter), baseItemCount, maxItemCount);

        // --- 1. 章节、解锁权限与商品类型(只取 武器/遗物/改装/道具，动态 Level 范围匹配) ---
        string chapterKey = chapterNum.ToString();
        // An entry qualifies only if it has an address, an unlock manager exists and reports it
        // unlocked, its trimmed Type is one of four values, and its Level, split on '|', contains
        // the chapter number as exact text. So "1|2" matches chapters 1 and 2 but not 12.
        var availablePool = _masterTable.Where(entry => {
            if (entry == null || string.IsNullOrEmpty(entry.SOAddress)) return false;

            bool isUnlocked = UnlockDataManager.Instance != null && UnlockDataManager.Instance.IsUnlockedByAddress(entry.SOAddress);

            string[] levels = entry.Level.Split('|');
            bool isChapterMatch = System.Linq.Enumerable.Contains(levels, chapterKey);

            // 仅允许 武器(Weapon)/遗物(Relic)/改装(WeaponMod)/道具(UsableItem)
            string typeCheck = entry.Type != null ? entry.Type.Trim() : "";
            bool isValidType = typeCheck == "Weapon" || typeCheck == "Relic" || typeCheck == "WeaponMod" || typeCheck == "UsableItem";

            return isUnlocked && isChapterMatch && isValidType;
        }).ToList();

        // 仓库保底：若章节解锁物品不足，从整个解锁数据库补充
        if (availablePool.Count < finalItemCount)
        {
            // Adds every other unlocked entry of a valid type regardless of chapter. The pool can
            // then exceed the target, but the draw below still stops at pickCount.
            var globalUnlockedPool = _masterTable.Where(entry => {
                if (entry == null || string.IsNullOrEmpty(entry.SOAddress)) return false;
                bool isUnlocked = UnlockDataManager.Instance != null && UnlockDataManager.Instance.IsUnlockedByAddress(entry.SOAddress);
                string typeCheck = entry.Type != null ? entry.Type.Trim() : "";
                bool isValidType = typeCheck == "Weapon" || typeCheck == "Relic" || typeCheck == "WeaponMod" || typeCheck == "UsableItem";
                return isUnlocked && isValidType && !availablePool.Contains(entry);
            }).ToList();
            availablePool.AddRange(globalUnlockedPool);
        }

        if (availablePool.Count == 0)
        {
            return;
        }

        // --- 4. 抽滤与保底机制执行 ---
        int pickCount = Mathf.Min(finalItemCount, availablePool.Count);
        List<GachaTableMachine.MasterDatabaseEntry> selectedItems = new List<GachaTableMachine.MasterDatabaseEntry>();

        // 保底机制：若候选池中有武器，必须强行塞入一件武器
        if (guaranteeAtLeastOneWeapon)
        {
            var weaponPool = availablePool.Where(e => e.Type != null && e.Type.Trim() == "Weapon").ToList();
            if (weaponPool.Count > 0)
            {
                // The guaranteed weapon leaves the pool so it cannot be drawn twice, and it counts
                // toward pickCount.
                var guaranteedWeapon = PickOneWeighted(weaponPool);
                if (guaranteedWeapon != null)
                {
                    selectedItems.Add(guaranteedWeapon);
                    availablePool.Remove(guaranteedWeapon);
                }
            }
        }

        // 剩余份额随机抽取组装
        while (selectedItems.Count < pickCount && availablePool.Count > 0)
        {
            var candidate = PickOneWeighted(availablePool);
            if (candidate != null)
            {
                selectedItems.Add(candidate);
                availablePool.Remove(candidate);
            }
            else break;
        }

        // The mat is resized before positions are computed, because the positions are derived from
        // the mat's bounds.
        ResizeMatByGrid(selectedItems.Count);
        ClearExistingItems();

        var points = CalculateSafeGridPositions(selectedItems.Count);
        for (int i = 0; i < selectedItems.Count; i++)
        {
            var itemData = selectedItems[i];
            Vector3 targetPos = points[i];

            // Spawned at a world position, parented to the item container, and tracked so the next
            // build can remove it.
            GameObject go = Instantiate(storeItemPrefab, targetPos, Quaternion.identity, itemsContainer);
            _spawnedItemObjects.Add(go);
            StoreItem storeComp = go.GetComponent<StoreItem>();

            if (storeComp != null)
            {
                storeComp.merchantScr = merchantScr;
                int forcedQuality = -1;
                string itemTypeCheck = itemData.Type != null ? itemData.Type.Trim() : "";
                // Non-weapons pass -1; weapons get a quality rolled for the chapter.
                if (string.Equals(itemTypeCheck, "Weapon", StringComparison.OrdinalIgnoreCase))
                {
                    forcedQuality = GetGuaranteedWeaponQuality(chapterNum);
                }

                storeComp.InitializeFromTable(itemData, multiplier, forcedQuality);
            }

            if (LootManager.Instance != null)
            {
                // Every placed item is reported to LootManager by ID and type.
                LootManager.Instance.RecordDrop(itemData.Global_ID, itemData.Type);
            }
        }
    }

    /// <summary>
    /// 针对章节的保底武器品质生成（根据章节越往后品质越高）
    /// </summary>
    private int GetGuaranteedWeaponQuality(int stage)
    {
        // stage receives chapterNum, so chapter 1 falls in the first band. Example: a roll of 0.9
        // returns 1 in chapter 1, 2 in chapter 2, 3 in chapter 4 and 4 in chapter 6.
        float roll = Random.value;
        if (stage <= 1)
        {
            // 第 1 章：25% 最低(0)，72% 一般(1)，3% 优秀(2)
            if (roll < 0.25f) return 0;
            if (roll < 0.97f) return 1;
            return 2;
        }
        else if (stage <= 3)
        {
            // 第 2-3 章：82% 一般(1)，18% 优秀(2)
            if (roll < 0.82f) return 1;
            return 2;
        }
        else if (stage <= 5)
        {
            // 第 4-5 章：30% 一般(1)，55% 优秀(2)，15% 珍稀(3)
            if (roll < 0.3f) return 1;
            if (roll < 0.85f) return 2;
            return 3;
        }
        else
        {
            // 第 6 章及以后：35% 优秀(2)，53% 珍稀(3)，12% 传说(4)
            if (roll < 0.35f) return 2;
            if (roll < 0.88f) return 3;
            return 4;
        }
    }

    /// <summary>
    /// Example: index 2 gives 0.6, index 20 gives the last value 1.1, and a negative index gives
    /// the first value 0.3.
    /// </summary>
    private float GetPriceMultiplier(int stageIndex)
    {
        if (stagePriceMultipliers == null || stagePriceMultipliers.Length == 0) return 1f;
        if (stageIndex < 0) stageIndex = 0;
        if (stageIndex >= stagePriceMultipliers.Length)
            return stagePriceMultipliers[stagePriceMultipliers.Length - 1];
        return stagePriceMultipliers[stageIndex];
    }

    /// <summary>
    /// Finds a public field named price, cost or itemPrice by reflection and reads it as an int. It
    /// scales the value with rounding and a floor of 1, then calls the first refresh method it
    /// finds by name with no arguments. Example: 50 at 0.3 becomes 15, and 1 at 0.3 rounds to 0 and
    /// is raised to 1.
    /// </summary>
    private void ApplyPriceMultiplier(StoreItem item, float multiplier)
    {
        if (item == null || multiplier <= 0f)
            return;

        FieldInfo priceField = typeof(StoreItem).GetField("price") ??
                               typeof(StoreItem).GetField("cost") ??
                               typeof(StoreItem).GetField("itemPrice");
        if (priceField != null)
        {
            int basePrice = (int)priceField.GetValue(item);
            int newPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * multiplier));
            priceField.SetValue(item, newPrice);

            MethodInfo refreshMethod = typeof(StoreItem).GetMethod("UpdatePriceText") ??
                                      typeof(StoreItem).GetMethod("RefreshUI") ??
                                      typeof(StoreItem).GetMethod("UpdateDisplay");
            if (refreshMethod != null)
            {
                refreshMethod.Invoke(item, null);
            }
        }
    }

    // ==========================================
    // 动态地毯尺寸自适应
    // ==========================================
    private readonly List<GameObject> _spawnedItemObjects = new List<GameObject>();

    /// <summary>
    /// Example with maxItemsPerRow 3 and 5 items: rows = 2 and cols = 3, so width stays at base
    /// while height becomes 3.52 + 2.4 = 5.92, and the mat moves down 2.4 × 0.45 = 1.08. With 2
    /// items there is one row and the base size. Width grows only when maxItemsPerRow is above 3.
    /// </summary>
    private void ResizeMatByGrid(int itemCount)
    {
        if (matRenderer == null) return;

        int rows = Mathf.CeilToInt(itemCount / (float)maxItemsPerRow);
        int cols = (rows <= 1) ? itemCount : maxItemsPerRow;

        int extraCols = Mathf.Max(0, cols - 3);
        float sx = baseMatScale.x + (extraCols * scaleXPerExtraCol);

        int extraRows = Mathf.Max(0, rows - 1);
        float sy = baseMatScale.y + (extraRows * scaleYPerExtraRow);

        Transform matTrans = matRenderer.transform;
        matTrans.localScale = new Vector3(sx, sy, matTrans.localScale.z);

        float extraH = sy - baseMatScale.y;
        // The shift is always measured from the recorded base position, so it never adds up across
        // rebuilds.
        float offsetY = extraRows > 0 ? extraH * 0.45f : 0f;
        matTrans.localPosition = new Vector3(_baseMatLocalPos.x, _baseMatLocalPos.y - offsetY, _baseMatLocalPos.z);
    }

    /// <summary>
    /// Fills rows from the top of the usable area downward, centring each item in equal cells. With
    /// 5 items and 3 per row, the first row uses width/3 cells and the second uses width/2 cells,
    /// so a short last row spreads across the full width.
    /// </summary>
    private List<Vector3> CalculateSafeGridPositions(int totalCount)
    {
        List<Vector3> result = new List<Vector3>();
        if (totalCount <= 0 || matRenderer == null)
            return result;

        Bounds b = matRenderer.bounds;
        // The top limit is the lower of the mat's top minus merchantAvoidDistance and a point just
        // under the merchant.
        float clampTopY = b.max.y - merchantAvoidDistance;

        if (merchantScr != null)
        {
            Collider2D merchantCol = merchantScr.GetComponent<Collider2D>();
            if (merchantCol != null)
                clampTopY = Mathf.Min(clampTopY, merchantCol.bounds.min.y - merchantColliderSafeRadius);
            else
                clampTopY = Mathf.Min(clampTopY, merchantScr.transform.position.y - merchantColliderSafeRadius);
        }

        float innerMinX = b.min.x + matPadding.x;
        float innerMaxX = b.max.x - matPadding.x;
        float innerMinY = b.min.y + matPadding.y;
        float innerMaxY = Mathf.Min(b.max.y - matPadding.y, clampTopY);

        // When padding and the merchant leave no height, a band 0.8 tall above the bottom padding
        // is used instead.
        if (innerMaxY <= innerMinY) innerMaxY = innerMinY + 0.8f;

        // Both sizes have a floor of 0.5, so cells never collapse to zero.
        float usableWidth = Mathf.Max(0.5f, innerMaxX - innerMinX);
        float usableHeight = Mathf.Max(0.5f, innerMaxY - innerMinY);

        int rows = Mathf.CeilToInt(totalCount / (float)maxItemsPerRow);
        float cellH = usableHeight / rows;

        int globalIndex = 0;
        for (int r = 0; r < rows; r++)
        {
            int rowCount = Mathf.Min(maxItemsPerRow, totalCount - globalIndex);
            float cellW = usableWidth / rowCount;
            float posY = innerMaxY - ((r + 0.5f) * cellH);

            for (int c = 0; c < rowCount; c++)
            {
                float posX = innerMinX + ((c + 0.5f) * cellW);
                // Each item sits at a z 0.05 less than the mat's centre.
                float posZ = b.center.z - 0.05f;
                result.Add(new Vector3(posX, posY, posZ));
                globalIndex++;
            }
        }
        return result;
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, so old items still exist while new ones are
    /// being instantiated; entries already destroyed elsewhere read as null and are skipped.
    /// </summary>
    private void ClearExistingItems()
    {
        for (int i = _spawnedItemObjects.Count - 1; i >= 0; i--)
        {
            if (_spawnedItemObjects[i] != null)
            {
                Destroy(_spawnedItemObjects[i]);
            }
        }
        _spawnedItemObjects.Clear();
    }

    /// <summary>
    /// Fisher–Yates shuffle in place: each position from the end swaps with a random index at or
    /// below it. The integer Random.Range excludes its upper bound, so i + 1 includes i.
    /// </summary>
    private void ShuffleList<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int rnd = Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[rnd];
            list[rnd] = temp;
        }
    }

    /// <summary>
    /// 根据物品的动态权重执行权重随机抽取
    /// </summary>
    private GachaTableMachine.MasterDatabaseEntry PickOneWeighted(List<GachaTableMachine.MasterDatabaseEntry> pool)
    {
        // Roulette selection: it sums the weights, draws a value in [0, total], and returns the
        // first entry whose running sum reaches that value. With weights 100 and 300, a draw of
        // 250 returns the second entry. If every weight is zero or less it picks uniformly, and
        // the last entry is the fallback when no running sum reaches the draw.
        if (pool == null || pool.Count == 0) return null;

        float totalWeight = 0f;
        for (int i = 0; i < pool.Count; i++)
        {
            totalWeight += GetItemDynamicWeight(pool[i]);
        }

        if (totalWeight <= 0f) return pool[Random.Range(0, pool.Count)];

        float randomValue = Random.Range(0f, totalWeight);
        float currentWeightSum = 0f;

        for (int i = 0; i < pool.Count; i++)
        {
            currentWeightSum += GetItemDynamicWeight(pool[i]);
            if (randomValue <= currentWeightSum)
            {
                return pool[i];
            }
        }

        return pool[pool.Count - 1];
    }

    /// <summary>
    /// 以表格中的 Weight 为基准权重（未配置时为 100），存在 LootManager 时由其计算动态权重。
    /// </summary>
    private float GetItemDynamicWeight(GachaTableMachine.MasterDatabaseEntry entry)
    {
        // Table weights of zero or less become 100. When a LootManager exists, the result is
        // whatever it returns for the ID, the trimmed type and that base weight.
        if (entry == null) return 0f;

        int baseWeight = entry.Weight > 0 ? entry.Weight : 100;

        string typeCheck = entry.Type != null ? entry.Type.Trim() : "";
        if (LootManager.Instance != null)
        {
            // 交给 LootManager 处理，返回动态权重
            return LootManager.Instance.GetDynamicWeight(entry.Global_ID, typeCheck, baseWeight);
        }

        // 兜底：返回表格设定的基准权重
        return baseWeight;
    }
}
