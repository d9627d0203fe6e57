/*
 * Keeps an in-memory map of unlockable entries keyed by address. The map merges a template in
 * StreamingAssets, which defines the entries and their static fields, with the player's saved
 * progress, and is backed by price and required-level tables from a master database. Awake and
 * RefreshDataFromFile run the same sequence: InitializePaths, then LoadAndMergeData (which ends by
 * loading the master tables), then RefreshPointsFromSave; every lookup depends on that order
 * having run. Methods that change UnLock, isFound or reqLevelOverride mostly call SaveToDisk,
 * which writes the whole map back to the save file. Growth points live in currentGrowPoints,
 * mirrored into the "GrowPoint" setting, with OnPointsChanged raised after each change, and
 * unlocks feed threshold checks in AchievementManager.
 */
using UnityEngine;
using LitJson;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;

/// <summary>
/// 功能：局外道具解锁管理核心类
/// 特性：支持程序集模板增量更新、字符串数组需求匹配、动态货币实时刷新、增量内存读存、本地存档物理同步。
/// </summary>
public class UnlockDataManager : MonoBehaviour
{

    /// <summary>
    /// Set by the first instance to wake; later copies destroy themselves, so static callers reach
    /// the instance that loaded the data.
    /// </summary>
    public static UnlockDataManager Instance { get; private set; }
    /// <summary>
    /// Static event raised after every change to currentGrowPoints, including a reload from the
    /// setting; subscribers read the new value from Instance.
    /// </summary>
    public static event System.Action OnPointsChanged;
    /// <summary>
    /// In-memory copy of the "GrowPoint" setting: AddPoints, AddPointsAtPos and ConsumePoints write
    /// it back at once, and RefreshPointsFromSave overwrites it from the setting.
    /// </summary>
    [Header("局外成长点数 (ReadOnly)")]
    public int currentGrowPoints = 0;

    /// <summary>
    /// Per-player save file, rebuilt from the save folder each time InitializePaths runs.
    /// </summary>
    private string _savePath;
    /// <summary>
    /// Defines which entries exist; it is read on each load but never written.
    /// </summary>
    private string _templatePath;
    /// <summary>
    /// Keys come only from the template, so saved entries whose address is no longer in the
    /// template are dropped the next time SaveToDisk runs.
    /// </summary>
    private Dictionary<string, UnlockEntry> _unlockMap = new Dictionary<string, UnlockEntry>();
    // 👇 独立于 Unlock 的价格字典
    private Dictionary<string, int> _priceMap = new Dictionary<string, int>();
    // 👇 独立于 Unlock 的所需等级字典
    private Dictionary<string, int> _unlockPointMap = new Dictionary<string, int>();

    /// <summary>
    /// One unlockable item. UnLock is 1 once unlocked; isFound is 0 (not yet discovered), 1 (new,
    /// unseen) or 2 (seen); reqLevelOverride of -1 means the master table's UnlockPoint applies.
    /// </summary>
    [System.Serializable]
    public class UnlockEntry
    {
        public string SOAddress;
        public string Type;
        public string noteName;
        /// <summary>
        /// Pipe-separated text; GetLevelString shows it with ", " between the parts.
        /// </summary>
        public string Level;
        public int UnLock;
        public int isHidden;
        public int isFound;
        public int reqLevelOverride = -1;
    }

    private void Awake()
    {

        // A second manager destroys itself and returns before touching any file, so it cannot
        // reload or overwrite the state held by the first.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        // Paths must be set before the merge, and the merge must finish before anything reads
        // _unlockMap or the price tables.
        InitializePaths();
        LoadAndMergeData(); // 核心逻辑：合并模板与存档
        RefreshPointsFromSave();
    }
    /// <summary>
    /// Re-resolves both paths; RefreshDataFromFile calls it again so a changed save folder is
    /// picked up before reloading.
    /// </summary>
    private void InitializePaths()
    {
        // 👇 核心改进：直接从 GameSettings 获取动态路径。
        // 无论是“下载”模式还是“DLC”模式，同步更新 UnlockData 时
        // 调用这个方法都会指向存档文件夹中实际存在的那个文件。
        string saveFolder = GlobalSettings.GamePlaySettings.GetSaveFolderPath();
        _savePath = Path.Combine(saveFolder, "UnlockData.json");

        // 保持模板路径在 StreamingAssets 中作为备份 
        _templatePath = Path.Combine(Application.streamingAssetsPath, "Table/UnlockData.json");

        Debug.Log("[UnlockData] 存档路径已同步为: " + _savePath);
    }

    /// <summary>
    /// Adds to the persistent "TotalKills" setting and grants ACH_33 once the total reaches 1000; a
    /// stored value of "null" counts as 0, so "null" plus 5 stores 5.
    /// </summary>
    public void AddTotalKills(int amount)
    {
        string val = GlobalSettings.GamePlaySettings.GetSettingValue("TotalKills");
        int current = (val == "null") ? 0 : int.Parse(val);
        current += amount;
        GlobalSettings.GamePlaySettings.WriteSetting("TotalKills", current);

        if (current >= 1000)
        {
            AchievementManager.Instance?.Unlock(AchievementID.ACH_33);
        }
    }

    /// <summary>
    /// Keeps "HeroesWon" as a comma-separated list of distinct hero IDs, e.g. "0,3" plus hero 5
    /// becomes "0,3,5"; a repeated win leaves the setting unchanged.
    /// </summary>
    public void RecordHeroWin(int heroID)
    {
        string val = GlobalSettings.GamePlaySettings.GetSettingValue("HeroesWon");
        if (val == "null") val = "";

        // RemoveEmptyEntries turns an empty string into an empty list rather than a list with one
        // blank item.
        var winList = val.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
        string hIDStr = heroID.ToString();

        if (!winList.Contains(hIDStr))
        {
            winList.Add(hIDStr);
            string newVal = string.Join(",", winList);
            GlobalSettings.GamePlaySettings.WriteSetting("HeroesWon", newVal);
            Debug.Log($"[成就] 记录英雄通关: {hIDStr}, 当前已通关列表: {newVal}");
        }

        // 只有当通关记录中包含了所有进度英雄 (徘徊者到更晚的那个) 时触发
        // 假设有 8 个英雄 (0-7)
        if (winList.Count >= 8)
        {
            // The count check runs on every call, even when this hero was already recorded.
            AchievementManager.Instance?.Unlock(AchievementID.ACH_34);
        }
    }




    /// <summary>
    /// 核心逻辑：遍历模板，检查缺失项，仅更新模板字段，保留存档进度
    /// </summary>
    private void LoadAndMergeData()
    {
        // Clearing first lets a reload rebuild from scratch; if the template is missing the map
        // stays empty, and SaveToDisk then refuses to write, leaving the save file untouched.
        _unlockMap.Clear();
        bool requiresSaveUpdate = false;

        // 1. 读取模板
        if (!File.Exists(_templatePath))
        {
            Debug.LogError("<color=red>[致命错误] 找不到模板文件！</color>");
            return;
        }

        try
        {
            // Progress fields read from the template act as defaults for entries that have no
            // saved state.
            JsonData templateData = JsonMapper.ToObject(File.ReadAllText(_templatePath));
            if (templateData != null && templateData.IsArray)
            {
                for (int i = 0; i < templateData.Count; i++)
                {
                    JsonData element = templateData[i];
                    var dict = element as System.Collections.IDictionary;

                    // Elements without SOAddress are skipped; addresses are trimmed, and for a
                    // repeated address the first element wins.
                    if (dict != null && dict.Contains("SOAddress"))
                    {
                        string address = element["SOAddress"].ToString().Trim();
                        // 模板条目中不再包含价格
                        UnlockEntry entry = new UnlockEntry
                        {
                            SOAddress = address,
                            Type = dict.Contains("Type") ? element["Type"].ToString() : "",
                            noteName = dict.Contains("noteName") ? element["noteName"].ToString() : "",
                            Level = dict.Contains("Level") ? element["Level"].ToString() : "",
                            UnLock = dict.Contains("UnLock") ? int.Parse(element["UnLock"].ToString()) : 0,
                            isHidden = dict.Contains("isHidden") ? int.Parse(element["isHidden"].ToString()) : 0,
                            isFound = dict.Contains("isFound") ? int.Parse(element["isFound"].ToString()) : 0,
                            reqLevelOverride = -1 // 🚩 默认值保持 -1
                        };

                        if (!_unlockMap.ContainsKey(address))
                        {
                            _unlockMap.Add(address, entry);
                        }
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            // Entries added before the failing element stay in the map, and the rest of the merge
            // still runs.
            Debug.LogError("[解析错误] 读取模板失败: " + e.Message);
        }

        // 2. 检查存档
        if (File.Exists(_savePath))
        {
            try
            {
                JsonData saveData = JsonMapper.ToObject(File.ReadAllText(_savePath));
                HashSet<string> savedAddresses = new HashSet<string>();

                // Only progress is copied from the save: UnLock (read from every saved entry that
                // has an address), plus isFound and reqLevelOverride when present; Type, Level,
                // noteName and isHidden always come from the template.
                foreach (JsonData element in saveData)
                {
                    var dict = element as System.Collections.IDictionary;
                    // 🚩 存档条目依然包含解锁状态
                    if (dict.Contains("SOAddress"))
                    {
                        string address = element["SOAddress"].ToString();
                        savedAddresses.Add(address);

                        if (_unlockMap.ContainsKey(address))
                        {
                            // 恢复存档中的进度状态
                            _unlockMap[address].UnLock = int.Parse(element["UnLock"].ToString());

                            if (dict.Contains("isFound"))
                                _unlockMap[address].isFound = int.Parse(element["isFound"].ToString());
                            if (dict.Contains("reqLevelOverride"))
                                _unlockMap[address].reqLevelOverride = int.Parse(element["reqLevelOverride"].ToString());
                        }
                    }
                }

                // 🚩 核心同步：如果模板里有存档里没有的 Key，则标记需要保存
                foreach (var key in _unlockMap.Keys)
                {
                    // Any template key absent from the save sets the flag, so new template content
                    // is written once, with its default progress.
                    if (!savedAddresses.Contains(key))
                    {
                        Debug.Log($"发现新内容: {key}，准备同步到存档...");
                        requiresSaveUpdate = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception here skips the new-key check, so the save file is not rewritten by
                // this step, and entries not yet restored keep their template defaults.
                Debug.LogError("[存档读取错误] " + e.Message);
            }
        }
        else
        {
            // 🚩 第一次运行游戏，或者是没有任何存档，则直接标记需要保存
            requiresSaveUpdate = true;
        }

        // 3. 如果有新内容，重新写回文件（冷启动同步）
        if (requiresSaveUpdate)
        {
            // Writes the merged map, so the save now lists every template entry.
            SaveToDisk();
            Debug.Log("<color=green>Unlock数据迁移完成，新增条目已写入本地文档存档。</color>");
        }

        // 🚩 核心：最后加载大师价格表
        LoadMasterPriceTable();
    }

    /// <summary>
    /// Returns Hero entries whose isFound is exactly 1; seen entries (2) are excluded. The list is
    /// new, but it holds the manager's own entry objects, so edits to them change its state.
    /// </summary>
    public List<UnlockEntry> GetHeroDiscoveries()
    {
        List<UnlockEntry> discoveries = new List<UnlockEntry>();
        foreach (var entry in _unlockMap.Values)
        {
            if (entry.Type == "Hero" && entry.isFound == 1)
                discoveries.Add(entry);
        }
        return discoveries;
    }

    /// <summary>
    /// Reruns the whole Awake load sequence against the files currently on disk.
    /// </summary>
    public void RefreshDataFromFile()
    {
        // 1. 重新获取当前存档路径（万一 UserDataPath 在读档后发生了变化）
        InitializePaths();

        // 2. 调用基础的合并/加载逻辑，它会从磁盘读取最新的 UnlockData.json
        LoadAndMergeData();

        // 3. 同步刷新点数
        RefreshPointsFromSave();

        Debug.Log("UnlockDataManager: 已从磁盘重新加载最新存档数据。");
    }

    // =================== 函数区 ===================

    public void AddPoints(int amount)
    {
        // Zero and negative amounts are ignored; spending goes through ConsumePoints instead.
        if (amount <= 0) return;
        currentGrowPoints += amount;
        // 局外统计点数：根据需求修改为 Point
        GlobalSettings.GamePlaySettings.WriteSetting("GrowPoint", currentGrowPoints);
        OnPointsChanged?.Invoke();
    }

    /// <summary>
    /// 增加点数并带有飘字表现
    /// </summary>
    public void AddPointsAtPos(int amount, Vector3 worldPos)
    {
        // Same bookkeeping as AddPoints, then a floating "+amount" label at worldPos, but only
        // when the in-game UI exists; without it, only the points change.
        if (amount <= 0) return;
        currentGrowPoints += amount;
        GlobalSettings.GamePlaySettings.WriteSetting("GrowPoint", currentGrowPoints);
        OnPointsChanged?.Invoke();

        // 飘字表现
        if (GlobalSettings.GamePlaySettings.inGameEvents?.inGameUI != null)
        {
            string label = GlobalSettings.GamePlaySettings.GetGameString(345);
            string labelTxt = $"{label} +{amount}";
            var ui = GlobalSettings.GamePlaySettings.inGameEvents.inGameUI;
            ui.FlowTextAtPos(ui.slowText, worldPos, new Color(0f, 0.8f, 1f), labelTxt, 25);
        }
    }
    /// <summary>
    /// Reveals every entry that is locked, not hidden, not yet found, not a Mutation, and whose
    /// required level is at most the "farLevel" setting, sets isFound to 1, and returns how many
    /// were revealed. With farLevel 3, an entry needing 3 is counted and one needing 4 is not. A
    /// second call returns 0 for the same entries, and a missing or unparsable farLevel counts as
    /// 0.
    /// </summary>
    public int PopNewDiscoveriesCount()
    {
        int count = 0;
        int farLevel = 0;
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out farLevel);
        bool changed = false;

        foreach (var entry in _unlockMap.Values)
        {
            int reqLevel = GetUnlockPointByAddress(entry.SOAddress);

            // 只统计尚未发现的 (isFound==0)，并标记为新发现
            if (entry.UnLock == 0 && entry.isHidden == 0 && entry.isFound == 0 && entry.Type!="Mutation"&&farLevel>=reqLevel)
            {
                count++;
                entry.isFound = 1;
                changed = true;
            }
        }

        // The file is written only when at least one entry changed.
        if (changed)
            SaveToDisk();

        return count;
    }
    /// <summary>
    /// 核心修改：从大师价格表 Table/Master Database.json 读取价格
    /// </summary>
    private void LoadMasterPriceTable()
    {
        // Both tables are rebuilt on each load; if the master file is missing they stay empty, so
        // prices fall back to 100 and required levels to 0 unless an entry is overridden.
        _priceMap.Clear();
        _unlockPointMap.Clear(); // 🚩 清空集合

        string path = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (!File.Exists(path)) return;

        try
        {
            JsonData data = JsonMapper.ToObject(File.ReadAllText(path));
            if (data.IsArray)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    var dict = data[i] as System.Collections.IDictionary;
                    string key = (dict != null && dict.Contains("SOAddress")) ? data[i]["SOAddress"]?.ToString() : null;

                    if (!string.IsNullOrEmpty(key))
                    {
                        // A later row with the same address overwrites the value from an earlier
                        // one.
                        if (dict.Contains("Price"))
                            _priceMap[key] = int.Parse(data[i]["Price"].ToString());
                        if (dict.Contains("UnlockPoint"))
                            _unlockPointMap[key] = int.Parse(data[i]["UnlockPoint"].ToString());
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            // Rows read before the failing row stay in the tables.
            Debug.LogError("[Master解析错误] " + e.Message);
        }
    }

    /// <summary>通过基准路径查价格</summary>
    public int GetPriceByAddress(string address)
    {
        // Any address without a Price row costs 100.
        return _priceMap.TryGetValue(address, out int price) ? price : 100;
    }

    /// <summary>
    /// An override other than -1 wins, then the master table, then 0. For example, override 2 with
    /// table value 5 gives 2; override -1 with no table row gives 0.
    /// </summary>
    public int GetUnlockPointByAddress(string address)
    {
        // 优先使用UnlockData里的覆盖值(-1表示未覆盖)
        if (_unlockMap.TryGetValue(address, out var entry))
        {
            if (entry.reqLevelOverride != -1) return entry.reqLevelOverride;
        }
        return _unlockPointMap.TryGetValue(address, out int point) ? point : 0;
    }

    public string GetLevelString(string address)
    {
        // Unknown addresses give ""; for example, Level "1|2" becomes "1, 2".
        if (_unlockMap.TryGetValue(address, out var entry))
        {
            return entry.Level.Replace("|", ", ");
        }
        return "";
    }
    // =================== 存档逻辑 ===================

    /// <summary>
    /// 物理存档：先写临时文件，再覆盖原始文件，降低闪退导致存档损坏的风险。
    /// </summary>
    public void SaveToDisk()
    {
        // An empty map, such as after a missing template, never replaces an existing save.
        if (_unlockMap.Count == 0) return;

        try
        {
            // 1. 使用 StringBuilder 增强序列化效率
            StringBuilder sb = new StringBuilder();
            JsonWriter writer = new JsonWriter(sb) { PrettyPrint = true };
            // Every public field of every entry is written, template data included, so the file
            // mirrors the whole merged map.
            JsonMapper.ToJson(_unlockMap.Values.ToList(), writer);
            string finalJson = sb.ToString();

            // 2. 定义临时文件和最终文件路径
            string tempPath = _savePath + ".tmp";

            // 3. 先写入临时文件
            File.WriteAllText(tempPath, finalJson, Encoding.UTF8);

            // 4. 如果原始文件存在则先删除，再将临时文件移动到位
            if (File.Exists(_savePath))
            {
                // File.Move fails if the target exists, hence the delete first; a crash between
                // the two steps leaves the data only in the .tmp file.
                File.Delete(_savePath);
            }
            File.Move(tempPath, _savePath);

            Debug.Log($"[Save] 存档已物理同步至本地: {_savePath}");
        }
        catch (System.Exception e)
        {
            // Errors are logged and swallowed; callers get no signal, and memory keeps the unsaved
            // changes.
            Debug.LogError($"[存盘失败] {e.Message}");
        }
    }
    //....记录数などの合計値を更新して最新化
    public void RefreshPointsFromSave()
    {
        // Reloads points from the "GrowPoint" setting; if the value does not parse as an int, the
        // current value stays and no event is raised.
        if (int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("GrowPoint"), out int pts))
        {
            currentGrowPoints = pts;
            OnPointsChanged?.Invoke();
        }
    }
    // --- 全局统计方法：获取特定类型的解锁进度 ---
    public (int current, int total) GetTypeUnlockProgress(string typeName)
    {
        if (_unlockMap == null || _unlockMap.Count == 0)
            return (0, 0);

        // 筛选特定类型的条目
        List<UnlockEntry> allTypeEntries = _unlockMap.Values.Where(x => x.Type == typeName).ToList();

        // 统计已解锁数量 (UnLock == 1)
        int unlockedCount = allTypeEntries.Count(x => x.UnLock == 1);

        // 统计该类型总数量
        int totalCount = allTypeEntries.Count;

        // For example, 5 Weapon entries with 2 unlocked give (2, 5); a type with no entries gives
        // (0, 0).
        return (unlockedCount, totalCount);
    }


    // =================== 通用接口方法 ===================

    /// <summary>
    /// 核心货币逻辑：从数据管理器扣除点数并同步写入磁盘。
    /// </summary>
    public bool ConsumePoints(int amount)
    {
        // When points are short it returns false and changes nothing; spending exactly the balance
        // succeeds and leaves 0.
        if (currentGrowPoints >= amount)
        {
            currentGrowPoints -= amount;
            GlobalSettings.GamePlaySettings.WriteSetting("GrowPoint", currentGrowPoints);
            OnPointsChanged?.Invoke();
            return true;
        }
        return false;
    }

    public bool IsUnlockedByAddress(string address)
    {
        if (string.IsNullOrEmpty(address)) return false;
        // Addresses are trimmed before lookup, and unknown addresses count as locked.
        return _unlockMap.TryGetValue(address.Trim(), out var entry) && entry.UnLock == 1;
    }

    /// <summary>
    /// Same filter as PopNewDiscoveriesCount, except that already-found entries are also counted
    /// and nothing is changed or saved.
    /// </summary>
    public int GetAvailableToUnlockCount()
    {
        int count = 0;
        int farLevel = 0;
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out farLevel);

        foreach (var entry in _unlockMap.Values)
        {
            int reqLevel = GetUnlockPointByAddress(entry.SOAddress);
            // 未解锁 && 非隐藏 && 非变异 && 关卡满足
            if (entry.UnLock != 1 && entry.isHidden != 1 && entry.Type != "Mutation" && farLevel >= reqLevel)
            {
                count++;
            }
        }
        return count;
    }
    /// <summary>
    /// Only a locked entry changes, so repeated calls do nothing after the first; the unlock is
    /// saved before ACH_2 and the per-type count achievements are granted.
    /// </summary>
    public void ExecUnlockByAddress(string address)
    {
        if (string.IsNullOrEmpty(address)) return;
        string key = address.Trim();
        if (_unlockMap.TryGetValue(key, out var entry) && entry.UnLock == 0)
        {
            entry.UnLock = 1;
            entry.isFound = 1;
            SaveToDisk();

            AchievementManager.Instance?.Unlock(AchievementID.ACH_2);
            CheckAccumulatedAchievements(entry);
        }
    }

    /// <summary>
    /// Recounts unlocked entries of the just-unlocked type and grants every threshold reached, e.g.
    /// the tenth Weapon grants ACH_14; whether an achievement already held is granted again is left
    /// to AchievementManager.
    /// </summary>
    private void CheckAccumulatedAchievements(UnlockEntry lastUnlocked)
    {
        if (AchievementManager.Instance == null) return;

        // 武器检查
        if (lastUnlocked.Type == "Weapon")
        {
            int count = GetTypeUnlockProgress("Weapon").current;
            if (count >= 10) AchievementManager.Instance.Unlock(AchievementID.ACH_14);
            if (count >= 33) AchievementManager.Instance.Unlock(AchievementID.ACH_15);
        }

        // 遗物检查
        if (lastUnlocked.Type == "Relic")
        {
            int count = GetTypeUnlockProgress("Relic").current;
            if (count >= 32) AchievementManager.Instance.Unlock(AchievementID.ACH_17);
        }

        // 英雄检查
        if (lastUnlocked.Type == "Hero")
        {
            int count = GetTypeUnlockProgress("Hero").current;
            if (count >= 1) AchievementManager.Instance.Unlock(AchievementID.ACH_25);
            if (count >= 8) AchievementManager.Instance.Unlock(AchievementID.ACH_26);
        }

        // 变异检查
        if (lastUnlocked.Type == "Mutation")
        {
            int count = GetTypeUnlockProgress("Mutation").current;
            if (count >= 20) AchievementManager.Instance.Unlock(AchievementID.ACH_18);
            if (count >= 77) AchievementManager.Instance.Unlock(AchievementID.ACH_19);
        }
    }

    /// <summary>
    /// Returns true at the first entry of a listed type that is new (isFound 1) and still locked;
    /// unlocked entries never count.
    /// </summary>
    public bool HasNewItemsInCategories(List<string> types)
    {
        foreach (var entry in _unlockMap.Values)
        {
            // 只有 isFound == 1 (新发现) 且尚未解锁的才显示红点
            if (types.Contains(entry.Type) && entry.isFound == 1 && entry.UnLock == 0)
                return true;
        }
        return false;
    }


    /// <summary>
    /// 将指定分类下的所有 "新发现(isFound=1)" 状态改为 "已查看(isFound=2)"
    /// </summary>
    public void MarkCategoriesAsSeen(List<string> types)
    {
        if (_unlockMap == null) return;

        bool changed = false;
        foreach (var entry in _unlockMap.Values)
        {
            // 只有存放在需要清除的分类中，并且当前状态是 1 (新发现) 时
            if (types.Contains(entry.Type) && entry.isFound == 1)
            {
                // Only entries still at 1 move to 2, so entries at 0 stay undiscovered.
                entry.isFound = 2; // 标记为已查看
                changed = true;
            }
        }

        // 如果有状态改变，立即保存到存档
        if (changed) SaveToDisk();
    }
    /// <summary>
    /// 将指定地址的条目标记为已查看状态，用于退出详情页时清除红点
    /// </summary>
    public void MarkAsSeenByAddress(string address)
    {
        // Changes memory only and does not call SaveToDisk; the seen state reaches the file with
        // the next save made by any other method.
        if (string.IsNullOrEmpty(address)) return;

        string key = address.Trim();

        // 在成长点内存字典中查找对应的条目
        if (_unlockMap.TryGetValue(key, out var entry))
        {
            // 成长点逻辑：只有状态为待展示(1)的才需要转为已展示(2)。
            // 如果是待解锁(0)的条目主要靠休息站 RefreshGrid 触发刷新。
            if (entry.isFound == 1)
            {
                entry.isFound = 2;
            }
        }
    }

    /// <summary>
    /// 检查指定地址的物品是否处于“新发现”状态
    /// </summary>
    public bool IsNewDiscovery(string address)
    {
        // Addresses are trimmed as in the other lookups; unknown addresses are never new.
        if (string.IsNullOrEmpty(address)) return false;

        string key = address.Trim();

        // 如果字典里存在这个条目，且它的发现状态是 1 (新发现/未查看)
        // 状态 0 是旧物品，状态 2 是已查看的新物品
        if (_unlockMap.TryGetValue(key, out var entry))
        {
            return entry.isFound == 1;
        }

        return false;
    }

    /// <summary>
    /// Mutations are left out of PopNewDiscoveriesCount; here, locked and unfound Mutation entries
    /// whose required level is at most farLevel get isFound 1, with a save if any changed.
    /// </summary>
    public void UpdateMutationDiscoveryStatus()
    {
        int currentLevel = 0;
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out currentLevel);
        bool changed = false;

        foreach (var entry in _unlockMap.Values)
        {
            if (entry.Type == "Mutation" && entry.isFound == 0 && entry.UnLock == 0)
            {
                int reqLevel = GetUnlockPointByAddress(entry.SOAddress);
                if (currentLevel >= reqLevel)
                {
                    entry.isFound = 1;
                    changed = true;
                }
            }
        }
        if (changed) SaveToDisk();
    }


    /// <summary>
    /// 保底解锁内部实现：将下一关卡的道具要求改为当前关卡，并随机返回指定数量的条目。
    /// </summary>
    public int ExecutePityUnlock(int maxCount)
    {
        int farLevel = 0;
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out farLevel);
        // Candidates are locked, unfound Weapon, Relic or WeaponMod entries needing exactly
        // farLevel + 1; for example, farLevel 4 picks entries needing 5.
        int targetPoint = farLevel + 1;

        // 1. 核心修正：仅查找 Level 恰好是 farLevel + 1 的道具
        var candidates = _unlockMap.Values.Where(entry =>
        {
            if (entry.UnLock == 0 && entry.isFound == 0)
            {
                if (entry.Type == "Weapon" || entry.Type == "Relic" || entry.Type == "WeaponMod")
                {
                    int reqLevel = GetUnlockPointByAddress(entry.SOAddress);
                    return reqLevel == targetPoint;
                }
            }
            return false;
        }).ToList();

        if (candidates.Count == 0) return 0;

        // 2. 随机打乱后取指定数量 (保底通常是 3 个)
        int actualCount = Mathf.Min(maxCount, candidates.Count);
        // Ordering by Random.value shuffles the candidates, since OrderBy computes each key once
        // per element.
        var results = candidates.OrderBy(x => Random.value).Take(actualCount).ToList();

        // 3. 遍历这些道具，将其 Level 要求改为当前关卡
        foreach (var item in results)
        {
            item.isFound = 1;
            // With the override equal to farLevel, GetUnlockPointByAddress returns farLevel for
            // these items, so every farLevel >= reqLevel check passes. The merge restores
            // reqLevelOverride, so the change survives reloads.
            item.reqLevelOverride = farLevel; // 💡 这样 Level == farLevel 就能通过当前所有的筛选逻辑
        }

        // 物理存档：确保修改后的解锁要求立即生效并写入磁盘
        if (actualCount > 0) SaveToDisk();
        // The count is never more than maxCount or the number of candidates.
        return actualCount;
    }
    public List<UnlockEntry> GetAllEntries()
    {
        // A new list, but it holds the same entry objects the manager uses.
        return _unlockMap.Values.ToList();
    }

    /// <summary>
    /// 核心逻辑：在休息站开启时触发，检查等级门槛并自动标记新英雄解锁
    /// </summary>
    public void CheckAndMarkNewHeroUnlocks()
    {
        int farLevel = 0;
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out farLevel);

        bool changed = false;

        foreach (var entry in _unlockMap.Values)
        {
            // 只针对 Hero 类型且尚未解锁的条目
            if (entry.Type == "Hero" && entry.UnLock == 0)
            {
                // 获取该英雄的解锁等级要求（优先使用 reqLevelOverride，否则使用模板中的值）
                int reqLevel = GetUnlockPointByAddress(entry.SOAddress);

                // 如果当前关卡达到了要求
                if (farLevel >= reqLevel)
                {
                    // 【核心动作】：同时标记为已解锁(1)和新发现(1)
                    entry.UnLock = 1;
                    // Heroes unlock here by level alone, with no point cost, and are flagged as
                    // new at the same time.
                    entry.isFound = 1;
                    changed = true;

                    Debug.Log($"[UnlockSystem] 英雄 {entry.SOAddress} 满足关卡 {farLevel} 要求，已标记为待播报。");
                }
            }
        }

        // 如果有新英雄被标记，立即保存到本地并触发成就检查
        if (changed)
        {
            SaveToDisk();

            // 触发一次英雄成就检查，确保点开图鉴时已经有状态了
            int hCount = GetTypeUnlockProgress("Hero").current;
            // Repeats the Hero thresholds from CheckAccumulatedAchievements, because these unlocks
            // do not go through ExecUnlockByAddress.
            if (hCount >= 1) AchievementManager.Instance?.Unlock(AchievementID.ACH_25);
            if (hCount >= 8) AchievementManager.Instance?.Unlock(AchievementID.ACH_26);
        }
    }






}
