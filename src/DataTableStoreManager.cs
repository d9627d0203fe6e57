/*
 * Runs a one-shot reward shop: a JSON master table, loaded once into a static list, is filtered by
 * unlock state, stage and allowed types, and weighted draws fill the UI slots. The drawn entries'
 * Addressable assets are preloaded into a cache, each slot plays a slot-machine roll, and then the
 * player either takes one item, which is spawned near the hero, or recycles all of them for coins.
 * Draw weights combine the LootManager dynamic weight with a decay based on how many of a relic
 * the hero already holds. The isRolling flag blocks both exits until the roll sequence finishes.
 * Either exit ends in ResumeGameEnvironment, which unpauses the game and destroys this object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.IO;
using System.Linq;
using System;

public class DataTableStoreManager : MonoBehaviour
{
    /// <summary>
    /// These toggles are checked only by the stage-filtered pass in ProcessStoreSequence; the
    /// fallback pass ignores them.
    /// </summary>
    [Header("产出类型设定")]
    public bool allowWeapon = true;
    public bool allowRelic = true;
    public bool allowMod = true;
    public bool allowUsableItem = true;

    /// <summary>
    /// The array index is the held count. GetStackDecayMultiplier returns 1.0 for count 0 without
    /// reading element 0, and any count past the end uses the last element.
    /// </summary>
    [Header("雨中冒险式遗物堆叠衰减")]
    [Tooltip("玩家当前持有数量对应的权重乘数 (支持无限重叠，但逐级压低概率)：\n" +
             "0个: 1.0(100% 原始权重)\n" +
             "1个: 0.7(70% 降一点点，仍容易拿第2个)\n" +
             "2个: 0.4(40% 明显降低)\n" +
             "3个: 0.1(10% 大幅度暴跌)\n" +
             "4个及以上: 0.03(3% 极低梦想概率)")]
    public float[] relicStackMultipliers = new float[] { 1.0f, 0.7f, 0.4f, 0.1f, 0.03f };
    /// <summary>
    /// When set, this object replaces mapScr.heroP1 as the hero for relic counting, the spawn
    /// position, the equipped weapon lookup and the coin payout.
    /// </summary>
    public GameObject openner;
    /// <summary>
    /// Unlike the other type toggles, this defaults to false.
    /// </summary>
    public bool allowMutation = false;

    [Header("UI 引用")]
    public Text titleText;
    /// <summary>
    /// The array length, not a fixed three, sets how many entries are drawn, rolled and awaited.
    /// </summary>
    public RewardUISlot[] uiSlots;             // 3 个物品展示位
    public Button recycleButton;               // 回收按钮
    public Text recycleButtonText;             // 回收按钮文本

    [Header("回收设置")]
    public int baseRecycleValue = 24;

    [Header("老虎机素材库")]
    public Sprite[] rollingSpriteLibrary;      // 老虎机过程随机变换的图片库

    [Header("老虎机设置")]
    public float totalRollDuration = 2.5f;     // 最终停下的总时长
    /// <summary>
    /// Progress 0..1 is mapped through this curve to a tick interval between 0.02 s and 0.5 s, so
    /// the default ease-in-out gives fast ticks early and slow ticks near the stop.
    /// </summary>
    public AnimationCurve speedCurve = AnimationCurve.EaseInOut(0, 0, 1, 1); // 变速曲线

    [Header("音频")]
    public AudioClip openUISound;
    public AudioClip rollTickSound;
    public AudioClip stopSound;
    public AudioClip selectSound;

    /// <summary>
    /// While true, ConfirmAndGain and RecycleRewards return immediately.
    /// </summary>
    private bool isRolling = false;
    /// <summary>
    /// Set before rolling starts, shown by UpdateRecycleButtonUI and paid out by RecycleRewards.
    /// </summary>
    private int _calculatedRecycleValue = 0; // 储存动态计算后的回收金额

    [System.Serializable]
    public class MasterDatabaseEntry
    {
        public int Global_ID;
        public string Type;
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public string noteName;
        /// <summary>
        /// Entries that share an SOID are removed together in PickDiverseEntries, so two slots
        /// never show the same SOID unless the pool runs short.
        /// </summary>
        public int SOID;
        public int Rare;            // 稀有度
        /// <summary>
        /// Each token is compared as a string with currentStage + 1; for example, stage index 2
        /// matches "1|2" but not "1|3".
        /// </summary>
        public string Level;        // 存在范围如 "1|2"
        /// <summary>
        /// A value of zero or below is treated as 100 in GetWeightedItemFromPool.
        /// </summary>
        public int Weight;
        /// <summary>
        /// Also the key for _loadedAssets and for the unlock and price lookups.
        /// </summary>
        public string SOAddress;    // 重点：获取可加载的生成 Addressable Key
    }

    /// <summary>
    /// Static, so it is shared by every instance and parsed only on the first successful load.
    /// </summary>
    private static List<MasterDatabaseEntry> _masterTable;
    private List<MasterDatabaseEntry> _filteredPool = new List<MasterDatabaseEntry>(); // 当前关卡过滤后的全局抽奖池
    /// <summary>
    /// Cleared on every OnEnable, so assets are cached per shop opening only.
    /// </summary>
    private Dictionary<string, object> _loadedAssets = new Dictionary<string, object>(); // 缓存加载好的资产：Key -> SO或Prefab

    /// <summary>
    /// JsonUtility cannot parse a top-level array, so LoadTableData wraps the file text as
    /// {"items": ...} to deserialize it through this type.
    /// </summary>
    [System.Serializable]
    private class Wrapper { public List<MasterDatabaseEntry> items; }

    private void Awake()
    {
        // Awake runs before OnEnable, so the table is in place before ProcessStoreSequence starts
        // filtering it.
        LoadTableData();
    }

    private void OnEnable()
    {
        ButtonManager.ClearActiveButton();
        // Hides and disables the recycle button before the sequence starts, so it cannot be
        // pressed during the roll.
        InitializeStaticTexts();
        _loadedAssets.Clear();
        // The whole shop flow runs in this coroutine; a new run starts each time the object is
        // enabled.
        StartCoroutine(ProcessStoreSequence());
    }

    private void LoadTableData()
    {
        // Keeps the first loaded table. If the file is missing, _masterTable stays null and the
        // next Awake tries again.
        if (_masterTable != null) return;
        string path = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (File.Exists(path))
        {
            string json = "{\"items\":" + File.ReadAllText(path) + "}";
            _masterTable = JsonUtility.FromJson<Wrapper>(json).items;
        }
    }

    private void InitializeStaticTexts()
    {
        if (titleText != null)
            titleText.text = GlobalSettings.GamePlaySettings.GetGameString(202); // 「云游商店」

        if (recycleButton != null)
        {
            recycleButton.gameObject.SetActive(false); // 最开始隐藏回收按钮
            recycleButton.interactable = false;        // 滚动期间不可点击
            // Clearing listeners first keeps repeated enables from stacking several RecycleRewards
            // handlers on one click.
            recycleButton.onClick.RemoveAllListeners();
            recycleButton.onClick.AddListener(RecycleRewards);
        }
    }

    // 辅助方法：统计玩家当前背包中指定遗物的数量
    private int GetPlayerRelicStackCount(int globalID, string soAddress)
    {
        GameObject heroObj = openner != null ? openner : GlobalSettings.GamePlaySettings.mapScr.heroP1;
        if (heroObj == null) return 0;

        Basic_HeroBackPack backPack = null;
        // Prefers the controller's backPackScr and falls back to a Basic_HeroBackPack on the same
        // object.
        if (heroObj.TryGetComponent<Basic_CharactorController>(out var controller))
        {
            backPack = controller.backPackScr;
        }
        if (backPack == null)
        {
            backPack = heroObj.GetComponent<Basic_HeroBackPack>();
        }

        if (backPack != null && backPack.ownedRelics != null)
        {
            // A relic counts when its nameID equals Global_ID or its name equals SOAddress. With
            // the default multipliers, holding two copies gives a count of 2 and a multiplier of
            // 0.4.
            return backPack.ownedRelics.Count(r => r != null && (r.nameID == globalID || r.name == soAddress));
        }
        return 0;
    }

    // 辅助方法：根据持有数量获取权重衰减乘数
    private float GetStackDecayMultiplier(int count)
    {
        if (count <= 0) return 1.0f;
        // For example, with the five-entry default array a count of 7 falls through to index 4,
        // giving 0.03.
        if (count < relicStackMultipliers.Length)
        {
            return relicStackMultipliers[count];
        }
        return relicStackMultipliers[relicStackMultipliers.Length - 1];
    }

    private IEnumerator ProcessStoreSequence()
    {
        // Set first, so a click arriving during the opening waits is ignored.
        isRolling = true;

        yield return new WaitForSeconds(0.06f);

        // 1. 播放开启音效 + 让 3 个格子进入滚动状态
        if (openUISound != null) AudioManager.Instance.PlaySFX(openUISound.name, 1.0f);
        foreach (var s in uiSlots)
        {
            s.SetToRollingState();
        }

        // 2. 获取当前所在关卡数字
        int stage = 0;
        if (GlobalSettings.GamePlaySettings.mapScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager != null)
        {
            stage = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager.currentStage;
        }

        // currentStage is zero-based, so stage 0 becomes "1" when matched against the Level
        // tokens.
        int currentStageIndex = stage + 1;
        string stageStr = currentStageIndex.ToString();

        // 3. 过滤当前关卡出货池（并过滤掉尚未解锁的）
        _filteredPool = _masterTable.Where(x =>
        {
            if (x == null || string.IsNullOrEmpty(x.Type)) return false;

            // 解锁校验 (只保留已解锁的)
            if (UnlockDataManager.Instance != null && !UnlockDataManager.Instance.IsUnlockedByAddress(x.SOAddress))
                return false;

            // 关卡校验
            string[] levels = x.Level.Split('|');
            if (!levels.Contains(stageStr)) return false;

            // 排除英雄选项
            string itemType = x.Type.Trim();
            // Hero entries are excluded in both this pass and the fallback pass.
            if (itemType.Equals("Hero", StringComparison.OrdinalIgnoreCase)) return false;

            // 类型开放校验
            if (itemType.Equals("Weapon", StringComparison.OrdinalIgnoreCase) && !allowWeapon) return false;
            if (itemType.Equals("Relic", StringComparison.OrdinalIgnoreCase) && !allowRelic) return false;
            if (itemType.Equals("WeaponMod", StringComparison.OrdinalIgnoreCase) && !allowMod) return false;
            if (itemType.Equals("UsableItem", StringComparison.OrdinalIgnoreCase) && !allowUsableItem) return false;
            // Mutation（无解行情）的出货控制
            if (itemType.Equals("Mutation", StringComparison.OrdinalIgnoreCase) && !allowMutation) return false;

            return true;
        }).ToList();

        // 兜底：如果过滤后的数量没有凑够 3 个，则忽略关卡与类型限制，只保留已解锁的非英雄物品
        if (_filteredPool.Count < uiSlots.Length)
        {
            var filteredPoolNoLevel = _masterTable.Where(x =>
            {
                if (x == null || string.IsNullOrEmpty(x.Type)) return false;
                if (UnlockDataManager.Instance != null && !UnlockDataManager.Instance.IsUnlockedByAddress(x.SOAddress))
                    return false;
                string itemType = x.Type.Trim();
                if (itemType.Equals("Hero", StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }).ToList();
            _filteredPool = filteredPoolNoLevel;
        }

        // 一个可抽的物品都没有时，恢复游戏并结束；不够填满格子时由下方重复抽取补足
        if (_filteredPool.Count == 0)
        {
            ResumeGameEnvironment();
            yield break;
        }

        // 5. 按权重抽样：每抽出一个物品就移除同 SOID 的条目，尽量保证 3 个物品互不相同
        List<MasterDatabaseEntry> finalEntries = PickDiverseEntries(_filteredPool, uiSlots.Length);
        while (finalEntries.Count < uiSlots.Length) finalEntries.Add(GetWeightedItemFromPool(_filteredPool));

        // 根据最终选出的 3 个物品计算动态回收金额
        CalculateDynamicRecycleValue(finalEntries);

        // 将目标物品异步加载进内存
        foreach (var entry in finalEntries)
        {
            // Loads run one after another. A failed load leaves the address uncached, and
            // ConvertToRewardItem then returns an empty RewardItem for that slot.
            yield return StartCoroutine(PreloadAsset(entry));
        }

        // 备好物品数据后，等待 0.5s 再开始滚动
        yield return new WaitForSeconds(0.5f);

        // 6. 启动三格依次排队滚动：格1滚完 → 格2 → 格3 依次隔开 0.5s
        for (int i = 0; i < uiSlots.Length; i++)
        {
            // All rolls start together but last longer for later slots. With three slots and 2.5
            // s, they stop at 2.5, 3.0 and 3.5 s.
            float aspectDelay = i * 0.5f;
            StartCoroutine(RollSlotRoutine(uiSlots[i], finalEntries[i], totalRollDuration + aspectDelay));
        }

        float lastSlotDelay = (uiSlots.Length - 1) * 0.5f;
        // Waits for the last slot's stop time, 3.5 s in that example, and the extra 0.4 s below
        // covers its Setup.
        yield return new WaitForSeconds(totalRollDuration + lastSlotDelay);

        // 确保最后一格滚动落定、Setup 完成后再启用回收按钮
        yield return new WaitForSeconds(0.4f);

        isRolling = false;

        // 刷新回收按钮上显示的金额
        UpdateRecycleButtonUI();

        // Slots become selectable only after every roll has landed.
        foreach (var s in uiSlots) s.SetInteractable(true);

        // 7. 滚动结束后，显示回收按钮（支持鼠标点选和手柄循环切换）
        if (recycleButton != null)
        {
            recycleButton.gameObject.SetActive(true);
            recycleButton.interactable = true;
        }
    }

    // 计算 3 个最终物品解锁价格的平均值，并乘以 1.25；没有物品时使用基础回收金额
    private void CalculateDynamicRecycleValue(List<MasterDatabaseEntry> entries)
    {
        // Example: unlock prices 80, 100 and 120 average to 100, and 100 × 1.25 rounds to 125
        // coins.
        if (entries == null || entries.Count == 0)
        {
            _calculatedRecycleValue = baseRecycleValue;
            return;
        }

        float totalUnlockPrice = 0f;
        foreach (var entry in entries)
        {
            if (UnlockDataManager.Instance != null)
            {
                totalUnlockPrice += UnlockDataManager.Instance.GetPriceByAddress(entry.SOAddress);
            }
            else
            {
                // Each entry counts as a price of 100 when no UnlockDataManager exists, which
                // gives 125 after the multiplier.
                totalUnlockPrice += 100f; // 兜底默认值
            }
        }

        float averagePrice = totalUnlockPrice / entries.Count;
        _calculatedRecycleValue = Mathf.RoundToInt(averagePrice * 1.25f);
    }

    // 重新更新回收按钮的 UI 文字
    private void UpdateRecycleButtonUI()
    {
        if (recycleButtonText != null)
        {
            string recycleStr = GlobalSettings.GamePlaySettings.GetGameString(203); // 「回收」
            string coinStr = GlobalSettings.GamePlaySettings.GetGameString(28);     // 「金币」
            recycleButtonText.text = string.Format("{0}  ({1} {2})", recycleStr, _calculatedRecycleValue, coinStr);
        }
    }

    /// <summary>
    /// Works on a copy so _filteredPool stays intact for the refill draws. Example: SOIDs {5, 5, 7}
    /// with count 3 picks one 5, removes both 5s, picks 7, then stops with two entries.
    /// </summary>
    private List<MasterDatabaseEntry> PickDiverseEntries(List<MasterDatabaseEntry> fullPool, int count)
    {
        List<MasterDatabaseEntry> picked = new List<MasterDatabaseEntry>();
        List<MasterDatabaseEntry> tempPool = new List<MasterDatabaseEntry>(fullPool);

        for (int i = 0; i < count; i++)
        {
            if (tempPool.Count == 0) break;
            MasterDatabaseEntry item = GetWeightedItemFromPool(tempPool);
            if (item != null)
            {
                picked.Add(item);
                tempPool.RemoveAll(x => x.SOID == item.SOID);
            }
        }
        return picked;
    }

    private IEnumerator PreloadAsset(MasterDatabaseEntry entry)
    {
        // Entries repeated in finalEntries share one cache slot and are loaded once.
        if (_loadedAssets.ContainsKey(entry.SOAddress)) yield break;

        string type = entry.Type.Trim();
        AsyncOperationHandle handle;

        // The asset type is chosen by trimmed, case-insensitive Type. Mutation loads as a plain
        // ScriptableObject, and any unlisted type, such as UsableItem, loads as a GameObject.
        if (type.Equals("Weapon", StringComparison.OrdinalIgnoreCase))
            handle = Addressables.LoadAssetAsync<WeaponScriptObject>(entry.SOAddress);
        else if (type.Equals("Relic", StringComparison.OrdinalIgnoreCase))
            handle = Addressables.LoadAssetAsync<RelicData>(entry.SOAddress);
        else if (type.Equals("WeaponMod", StringComparison.OrdinalIgnoreCase))
            handle = Addressables.LoadAssetAsync<WeaponModSO>(entry.SOAddress);
        else if (type.Equals("Mutation", StringComparison.OrdinalIgnoreCase))
            handle = Addressables.LoadAssetAsync<ScriptableObject>(entry.SOAddress);
        else if (type.Equals("Hero", StringComparison.OrdinalIgnoreCase))
            handle = Addressables.LoadAssetAsync<HeroChooseUIData>(entry.SOAddress);
        else
            handle = Addressables.LoadAssetAsync<GameObject>(entry.SOAddress);

        // Yielding on the handle suspends until the Addressables operation completes.
        yield return handle;
        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            _loadedAssets[entry.SOAddress] = handle.Result;
        }
        else
        {
            Debug.LogError($"无法加载资源: {entry.SOAddress}, 类型: {type}");
        }
    }

    private IEnumerator RollSlotRoutine(RewardUISlot slot, MasterDatabaseEntry finalEntry, float duration)
    {
        float elapsed = 0f;
        float tickTimer = 0f;

        while (elapsed < duration)
        {
            float progress = elapsed / duration;
            float curveValue = speedCurve.Evaluate(progress);
            // For example, curveValue 0 gives a tick every 0.02 s, and curveValue 1 gives one
            // every 0.5 s.
            float tickInterval = Mathf.Lerp(0.02f, 0.5f, curveValue);

            if (tickTimer >= tickInterval)
            {
                if (rollingSpriteLibrary != null && rollingSpriteLibrary.Length > 0)
                {
                    var sprite = rollingSpriteLibrary[UnityEngine.Random.Range(0, rollingSpriteLibrary.Length)];
                    slot.UpdateRollingVisuals(sprite);
                }

                // Only the first slot plays the tick, so three concurrent rolls produce a single
                // tick stream.
                if (slot == uiSlots[0] && rollTickSound != null)
                {
                    AudioManager.Instance.PlaySFX(rollTickSound.name, 1.5f);
                }
                tickTimer = 0f;
            }

            // Both timers advance by the frame's delta time, so the loop may run slightly past
            // duration before exiting.
            tickTimer += Time.deltaTime;
            elapsed += Time.deltaTime;
            yield return null;
        }

        // 转换为 RewardItem 并 Setup
        slot.Setup(ConvertToRewardItem(finalEntry), this);

        if (stopSound != null) AudioManager.Instance.PlaySFX(stopSound.name, 1.5f);
    }

    private RewardItem ConvertToRewardItem(MasterDatabaseEntry entry)
    {
        RewardItem item = new RewardItem();
        // A missing entry or uncached asset yields a default RewardItem with no data assigned.
        if (entry == null || !_loadedAssets.ContainsKey(entry.SOAddress)) return item;

        // ConfirmAndGain later records this ID with LootManager when it is non-zero.
        item.globalID = entry.Global_ID; // 保留全局 ID 用于雷达追踪记录

        object asset = _loadedAssets[entry.SOAddress];
        string type = entry.Type.Trim();

        // Only these four types are mapped; any other Type, such as Mutation, leaves item.type at
        // its default value and sets no data field.
        if (type.Equals("Weapon", StringComparison.OrdinalIgnoreCase))
        {
            item.type = RewardItem.RewardType.Weapon;
            item.weaponData = (WeaponScriptObject)asset;
        }
        else if (type.Equals("Relic", StringComparison.OrdinalIgnoreCase))
        {
            item.type = RewardItem.RewardType.Relic;
            item.relicData = (RelicData)asset;
        }
        else if (type.Equals("WeaponMod", StringComparison.OrdinalIgnoreCase))
        {
            item.type = RewardItem.RewardType.WeaponMod;
            item.modData = (WeaponModSO)asset;
        }
        else if (type.Equals("UsableItem", StringComparison.OrdinalIgnoreCase))
        {
            item.type = RewardItem.RewardType.UsableItem;
            item.itemPrefab = (GameObject)asset;
        }

        return item;
    }

    /// <summary>
    /// 计算当前关卡进度下，武器保底品质概率
    /// 0:绿(普通), 1:蓝(稀有), 2:紫(史诗), 3:橙(传说), 4:红(神话)
    /// </summary>
    private int GetGuaranteedWeaponQuality(int stage)
    {
        // The thresholds below are cumulative over r in [0, 1]. For example, stage 4 with r = 0.9
        // passes 0.30 and 0.85 and returns 3.
        float r = UnityEngine.Random.value;

        // The caller passes currentStage + 1, so the first stage arrives here as 1.
        if (stage <= 1)
        {
            // 第 1 关：25% 绿, 72% 蓝, 3% 紫，绝无橙红
            if (r < 0.25f) return 0;
            if (r < 0.97f) return 1;
            return 2;
        }
        else if (stage <= 3)
        {
            // 第 2-3 关：82% 蓝, 18% 紫
            if (r < 0.82f) return 1;
            return 2;
        }
        else if (stage <= 5)
        {
            // 第 4-5 关：30% 蓝, 55% 紫, 15% 橙
            if (r < 0.30f) return 1;
            if (r < 0.85f) return 2;
            return 3;
        }
        else
        {
            // 6+ 关：35% 紫, 53% 橙, 12% 红
            if (r < 0.35f) return 2;
            if (r < 0.88f) return 3;
            return 4;
        }
    }

    // 查询英雄身上已装备的同种武器的最高等级
    private int GetHeroEquippedWeaponQuality(Basic_CharactorController heroController, WeaponScriptObject targetWeaponData)
    {
        // -1 means no matching weapon, which sends ConfirmAndGain to the stage-based table.
        if (heroController == null || targetWeaponData == null || heroController.weapon_Scr == null)
            return -1;

        int maxLevel = -1;

        // 遍历英雄身上的武器槽位
        for (int i = 0; i < heroController.weapon_Scr.Length; i++)
        {
            var weapScript = heroController.weapon_Scr[i];
            // A weapon ID of zero or below is treated as an empty slot.
            if (weapScript == null || weapScript.weaponID <= 0) continue;

            // 判定武器是否一致：武器数据相同，或 ID 相等
            bool isSameWeapon = (weapScript.Dofire.weaponData != null && weapScript.Dofire.weaponData == targetWeaponData)
                                || weapScript.weaponID == targetWeaponData.id;

            if (isSameWeapon)
            {
                // Keeps the highest Dofire.level over all matching slots.
                if (weapScript.Dofire.level > maxLevel)
                {
                    maxLevel = weapScript.Dofire.level;
                }
            }
        }

        return maxLevel;
    }

    public void ConfirmAndGain(RewardItem reward)
    {
        // Guards against picks made before the roll sequence has cleared isRolling.
        if (isRolling) return;
        if (selectSound) AudioManager.Instance.PlaySFX(selectSound.name, 1.0f);

        // ★ 记录全局掉落历史，让道具持久化计数并降低未来降权概率
        if (LootManager.Instance != null && reward.globalID != 0)
        {
            LootManager.Instance.RecordDrop(reward.globalID, reward.type.ToString());
        }

        GameObject heroObj = openner != null ? openner : GlobalSettings.GamePlaySettings.mapScr.heroP1;
        // Falls back to the world origin when there is no hero object.
        Vector3 spawnPos = heroObj ? heroObj.transform.position : Vector3.zero;
        GameObject targetObj = null;

        switch (reward.type)
        {
            case RewardItem.RewardType.Relic:
                targetObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, spawnPos, Quaternion.identity);
                targetObj.GetComponent<RelicContainer>().Initialize(reward.relicData);
                break;
            case RewardItem.RewardType.Weapon:
                targetObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, spawnPos, Quaternion.identity);
                var weapContainer = targetObj.GetComponent<Item_Weapon>();

                // 1. 锁死初始化
                weapContainer._isInitialized = true;

                // 2. 赋予已抽中的武器数据
                weapContainer.weaponData = reward.weaponData;
                weapContainer.itemName = reward.weaponData.id;

                // 3. 获取当前关卡号
                int stage = 0;
                if (GlobalSettings.GamePlaySettings.mapScr != null &&
                    GlobalSettings.GamePlaySettings.mapScr.gameProgressScr != null &&
                    GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager != null)
                {
                    stage = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager.currentStage;
                }
                int currentStageIndex = stage + 1;

                // 4. 获取 Basic_CharactorController 并查询英雄身上的武器品质
                Basic_CharactorController heroController = heroObj != null ? heroObj.GetComponent<Basic_CharactorController>() : null;
                int equippedHeroLevel = GetHeroEquippedWeaponQuality(heroController, weapContainer.weaponData);

                // Example: an equipped copy at level 2 gives quality 3, and an equipped level 4
                // stays at the cap of 4.
                if (equippedHeroLevel >= 0)
                {
                    // 命中：只要身上装备的武器种类是同一类型，就获得比英雄身上高一级品质的武器（最高为 4）
                    int newQuality = Mathf.Clamp(equippedHeroLevel + 1, 0, 4);
                    weapContainer.InitializeWeaponQuality(newQuality);
                }
                else
                {
                    // 没有相同种类的武器，根据关卡保底概率表赋予品质
                    int guaranteedQuality = GetGuaranteedWeaponQuality(currentStageIndex);
                    weapContainer.InitializeWeaponQuality(guaranteedQuality);
                }

                break;
            case RewardItem.RewardType.WeaponMod:
                targetObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, spawnPos, Quaternion.identity);
                targetObj.GetComponent<WeaponModContainer>().Initialize(reward.modData);
                break;
            case RewardItem.RewardType.UsableItem:
                targetObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.itemContainerPrefab, spawnPos, Quaternion.identity);
                ItemContainer itemContainer = targetObj.GetComponent<ItemContainer>();

                // 使用加载进来的道具预制体
                itemContainer.itemPrefab = reward.itemPrefab;
                itemContainer.Initialize();
                break;
        }

        // Launches the spawned pickup sideways at 10 to 20 × vectorX1 in a random direction with
        // an upward velocity of 40, under the map's dropThings parent.
        if (targetObj && targetObj.TryGetComponent<Item_ChestOutPut>(out var chestOP))
        {
            chestOP.active = true;
            float randomX = UnityEngine.Random.Range(10f, 20f);
            chestOP.XVelocity = UnityEngine.Random.value > 0.5f ? randomX * GlobalSettings.GamePlaySettings.vectorX1 : -randomX * GlobalSettings.GamePlaySettings.vectorX1;
            chestOP.heightVelocity = 40f;
            chestOP.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }

        ResumeGameEnvironment();
    }

    public void RecycleRewards()
    {
        if (isRolling) return;
        if (selectSound) AudioManager.Instance.PlaySFX(selectSound.name, 1.0f);

        GameObject heroObj = openner != null ? openner : GlobalSettings.GamePlaySettings.mapScr.heroP1;
        if (heroObj != null)
        {
            var heroController = heroObj.GetComponent<Basic_CharactorController>();
            // The payout is the value fixed before the roll, matching the amount shown on the
            // button.
            heroController.backPackScr.coin += _calculatedRecycleValue;
            heroController.playerUIManager.FreshCoinUI();
            // Shows a floating "+amount coin" text in yellow above the hero.
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.normalText, heroObj,
                Color.yellow, $"+{_calculatedRecycleValue}{GlobalSettings.GamePlaySettings.GetGameString(28)}", 30);
        }

        ResumeGameEnvironment();
    }

    private void ResumeGameEnvironment()
    {
        // Undoes the pause state, restoring the cursor, fight UI, BGM volume and player input,
        // before removing the shop.
        GlobalSettings.GamePlaySettings.isPause = false;
        Cursor.visible = false;

        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(true);
        if (AudioManager.Instance != null) AudioManager.Instance.FreshBGMVolume();
        GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, true);

        GameObject toDestroy = this.gameObject;
        // Deactivating hides the shop at once, since Destroy only removes the object at the end of
        // the frame.
        toDestroy.SetActive(false);
        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.inGameUI.rewardUIRoot.gameObject.SetActive(false);
        Destroy(toDestroy);
    }

    private MasterDatabaseEntry GetWeightedItemFromPool(List<MasterDatabaseEntry> pool)
    {
        if (pool == null || pool.Count == 0) return null;

        float totalWeight = 0f;
        List<float> dynamicWeights = new List<float>(pool.Count);

        for (int i = 0; i < pool.Count; i++)
        {
            var entry = pool[i];
            // Example: a relic with Weight 0, no LootManager and one copy held gets 100 × 0.7 =
            // 70.
            int baseWeight = entry.Weight > 0 ? entry.Weight : 100;
            float effectiveWeight = baseWeight;

            // 1. 雷达动态修饰权重
            if (LootManager.Instance != null)
            {
                // When present, LootManager's value replaces the base weight instead of scaling
                // it.
                effectiveWeight = LootManager.Instance.GetDynamicWeight(entry.Global_ID, entry.Type.Trim(), baseWeight);
            }

            // 2. 遗物堆叠衰减率过滤
            if (string.Equals(entry.Type.Trim(), "Relic", StringComparison.OrdinalIgnoreCase))
            {
                int currentCount = GetPlayerRelicStackCount(entry.Global_ID, entry.SOAddress);
                float decayMultiplier = GetStackDecayMultiplier(currentCount);
                effectiveWeight *= decayMultiplier;
            }

            dynamicWeights.Add(effectiveWeight);
            totalWeight += effectiveWeight;
        }

        // If every weight is zero or negative, the draw falls back to a uniform random pick.
        if (totalWeight <= 0f)
        {
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        // Example: weights [0, 50] with randomValue 0 make the first sum 0 ≤ 0, but the zero
        // weight is skipped, so index 1 is returned.
        float randomValue = UnityEngine.Random.Range(0f, totalWeight);
        float currentSum = 0f;

        for (int i = 0; i < pool.Count; i++)
        {
            currentSum += dynamicWeights[i];
            if (randomValue <= currentSum)
            {
                if (dynamicWeights[i] > 0f)
                {
                    return pool[i];
                }
            }
        }

        // Reached only when the scan finds no positive-weight entry whose running sum reaches
        // randomValue; a uniform pick is used instead.
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }
}
