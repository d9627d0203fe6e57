/*
 * Holds the game's global state as static members and loads settings in two JSON layers: read-only
 * defaults from streaming assets and a per-player save under My Documents, in a folder named by
 * Steam ID when Steam starts and LocalPlayer otherwise. Before the first scene loads,
 * InitializeGlobalData picks the save folder, reads the defaults and the localized string table,
 * then loads, version-checks and migrates the save (or copies the defaults into a new one), and
 * sets language from the result. Reads go through GetSettingValue, which prefers the save and
 * falls back to the defaults. Writes go through WriteSetting, which persists only changed values
 * by replacing the file through a temp copy. The JSON data and string table share one lock, and
 * language selects the text GetGameString returns and is announced through the languageChange
 * event.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using System.IO;

using System;
using GlobalSettings;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text; // 添加缺失的using语句
using System.Linq;
using UnityEngine.Audio;
using Steamworks;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using System.Diagnostics;
using TMPro;

/// <summary>
/// 怪物属性类型
/// </summary>
public enum StatType
{
    MoreHp,
    MoreArmor,

    ThiefHpRate,
    ThiefHpAmount,
    ThiefAmmoRate,

    ThiefAmmoAmount,
    BladeGetRate,
    BladeDownRate,

    ShockwaveCost,
    SlashKeepBlade,
    StrikeRate,

    StrikeAmountRate,
    AtkTotalRate,
    AmmoTotalRate,

    ExcuteDropAmmoRate,
    DodgeTotalRate,
    ChopBeatRate,

    BackFireRate,
    BackFireAmountRate,
    WeaponSpeedRate,

    ToEliteAtkTotalRate,
    ToSmallAtkTotalRate,
    MoreSpeed,

    SpeedRate,
    ReloadSpeed,
    Lucky,


    MeleeAtk,
    GunAtk,
    ElementAtk,

    ExplodeAtk,
    EnergyAtk,
    ExcuteHealRate,

    MoreExcuteRange,
    MoreExcuteSpeed,
    MoreAddExcuteRange,

    ExplodeDefence,
    MeleeDefence,
    GunDefence,


    ElementDefence,
    EnergyDefence,
    AtkBurnRate,

    AtkIceRate,
    AtkNucRate,
    AtkLightRate,


    Skill1CdSpeedRate,
    Skill2CdSpeedRate,
    PickupRadius,


    ShieldRegenSpeed
}

/// <summary>
/// 子弹种类
/// </summary>
public enum ElementType
{
    Burn,
    Ice,
    Lightning,
    Nuclear,
    Wind,
    Normal,
}

/// <summary>
/// 子弹打击类型
/// </summary>
public enum DamageType
{
    Melee,
    Explosive,
    Firearm,
    Elemental,
    Energy,
    True,
}

/// <summary>
/// 限制类型
/// </summary>
public enum ConditionType
{
    DistanceToTarget,    // 自己与目标的距离
    HealthRatio,         // 自己当前血量百分比
    IsIdle,              // 是否处于Idle状态 (静止)
    IsWalking            // 是否处于走路状态 (移动中)
}



/// <summary>
/// 技能选择条件参数包
/// </summary>
[Serializable]
public struct ConditionParams
{
    /// <summary>
    /// Distance bounds in metres, per the header; the fields are plain values, and nothing in this
    /// struct enforces minDistance &lt;= maxDistance.
    /// </summary>
    [UnityEngine.Header("距离条件参数 (米)")]
    public float minDistance;

    public float maxDistance;

    /// <summary>
    /// Health bounds as a fraction of maximum health, 0 to 1 per the header.
    /// </summary>
    [UnityEngine.Header("血量比例条件参数 (0-1)")]
    public float minHealthRatio;

    public float maxHealthRatio;
}


namespace GlobalSettings
{
    // 统一的数据管理类
    public class GamePlaySettings
    {
        [UnityEngine.Header("全局设定表")]
        public static float bulletTimeTargetScale = 1.0f; // 目标缩放
        /// <summary>
        /// Stays 2 only until InitializeGlobalData replaces it with the stored "language" setting;
        /// GetGameString understands indices 0 through 11 and falls back to English for anything
        /// else.
        /// </summary>
        [UnityEngine.Tooltip("语言：0-简体中文, 1-繁体中文, 2-英文, 3-日语, 4-德语, 5-俄语, 6-韩语, 7-葡萄牙语, 8-西班牙语, 9-意大利语")]
        public static int language = 2;
        /// <summary>
        /// Built once at type initialization from Application.streamingAssetsPath; this is the
        /// defaults table that the player save is seeded and migrated from.
        /// </summary>
        [UnityEngine.Tooltip("设定表")]
        public static string settingPath = Path.Combine(Application.streamingAssetsPath, "Table/GlobalSetting.json");
        [UnityEngine.Tooltip("武器表")]
        public static string weaponPath = Path.Combine(Application.streamingAssetsPath, "Table/WeaponSetting.json");
        /// <summary>
        /// Each entry in this table has a numeric "number" id plus one text field per language;
        /// LoadGameStrings reads it into _gameStringDict.
        /// </summary>
        [UnityEngine.Tooltip("字符串表")]
        public static string stringPath = Path.Combine(Application.streamingAssetsPath, "Table/GameStrings.json");
        [UnityEngine.Tooltip("是否暂停")]
        public static bool isPause = false;
        public static bool allowReplaceHandgun = false;
        public static bool needFullEnergyTeetered = false;
        /// <summary>
        /// The Vector3 literal converts implicitly to Vector2, so this holds (1, 0), the unit X
        /// direction.
        /// </summary>
        public static Vector2 vectorX1 = new Vector3(1, 0, 0);
        [UnityEngine.Tooltip("怪物可以攻击")]
        public static bool EnemyCanAttack = false;
        [UnityEngine.Header("全局状态")]
        [UnityEngine.Tooltip("主摄像机")] public static Camera camera;
        [UnityEngine.Header("音乐音效")]


        [UnityEngine.Header("游戏控制")]
        [UnityEngine.Tooltip("进度控制脚本")]
        public static GameProgressControll gameProgressScr;
        [UnityEngine.Tooltip("地图管理脚本")]
        public static MapCreator mapScr;
        [UnityEngine.Header("测试")]
        [UnityEngine.Tooltip("斩杀掉落弹药(Tru)e/击杀填装(False)")]
        public static bool exDropAmmo = true;
        /// <summary>
        /// LayerMask.GetMask turns layer names into a bit mask; a name with no matching layer adds
        /// no bit.
        /// </summary>
        public static LayerMask wallMask = LayerMask.GetMask("Wall");
        /// <summary>
        /// A sorting layer id, not a physics layer index, so it cannot be combined with the masks
        /// below.
        /// </summary>
        public static int _baseGroundLayerID = SortingLayer.NameToID("BaseGround");
        public static LayerMask environmentMask = LayerMask.GetMask("EnviromentObj");
        public static LayerMask canBeatMask = LayerMask.GetMask("CanBeatObj");
        public static LayerMask canBeatMask2 = LayerMask.GetMask("CanBeatObj(Collider)");
        public static LayerMask aliveMask = LayerMask.GetMask("Alive");
        public static LayerMask shieldMask = LayerMask.GetMask("Shield");
        /// <summary>
        /// Static initializers run in text order, so wallMask is already set when its int value is
        /// copied here for APIs that take a plain int mask.
        /// </summary>
        public static int wallMaskValue = wallMask.value;
        public static int aliveMaskValue = aliveMask.value;
        [UnityEngine.Tooltip("局内事件管理器")]
        public static InGameEvents inGameEvents;
        /// <summary>
        /// Default settings: a JSON array of objects, each with "setting" and "value". This class
        /// reads it but never writes it to disk.
        /// </summary>
        private static JsonData _cachedSettings;
        /// <summary>
        /// Maps string id to its translations; it is filled by LoadGameStrings and read under
        /// _dataLock by GetGameString.
        /// </summary>
        private static Dictionary<int, GameStringEntry> _gameStringDict;
        /// <summary>
        /// Full path of the player's save file, fixed once by InitializeGlobalData before anything
        /// is loaded.
        /// </summary>
        private static string _playerSavePath;
        /// <summary>
        /// The player's copy of the settings, shaped like _cachedSettings; every change to it is
        /// persisted through WriteSaveDataToFile.
        /// </summary>
        private static JsonData _playerSettingsData;
        /// <summary>
        /// These font getters read through the loader singleton and yield null while no
        /// GameSettingsLoader instance exists.
        /// </summary>
        public static Font legacyFontCNS_Title => GameSettingsLoader.Instance?.legacyFontCNS_Title;
        public static Font legacyFontCNT_Title => GameSettingsLoader.Instance?.legacyFontCNT_Title;
        public static Font legacyFontEN_Title => GameSettingsLoader.Instance?.legacyFontEN_Title;
        public static Font legacyFontJP_Title => GameSettingsLoader.Instance?.legacyFontJP_Title;
        public static Font legacyFontGE_Title => GameSettingsLoader.Instance?.legacyFontGE_Title;
        public static Font legacyFontRU_Title => GameSettingsLoader.Instance?.legacyFontRU_Title;
        public static Font legacyFontKR_Title => GameSettingsLoader.Instance?.legacyFontKR_Title;
        public static Font legacyFontPT_Title => GameSettingsLoader.Instance?.legacyFontPT_Title;
        public static Font legacyFontSP_Title => GameSettingsLoader.Instance?.legacyFontSP_Title;
        public static Font legacyFontIT_Title => GameSettingsLoader.Instance?.legacyFontIT_Title;
        public static Font legacyFontFR_Title => GameSettingsLoader.Instance?.legacyFontFR_Title;
        public static Font legacyFontCNS_Body => GameSettingsLoader.Instance?.legacyFontCNS_Body;
        public static Font legacyFontCNT_Body => GameSettingsLoader.Instance?.legacyFontCNT_Body;
        public static Font legacyFontEN_Body => GameSettingsLoader.Instance?.legacyFontEN_Body;
        public static Font legacyFontJP_Body => GameSettingsLoader.Instance?.legacyFontJP_Body;
        public static Font legacyFontGE_Body => GameSettingsLoader.Instance?.legacyFontGE_Body;
        public static Font legacyFontRU_Body => GameSettingsLoader.Instance?.legacyFontRU_Body;
        public static Font legacyFontKR_Body => GameSettingsLoader.Instance?.legacyFontKR_Body;
        public static Font legacyFontPT_Body => GameSettingsLoader.Instance?.legacyFontPT_Body;
        public static Font legacyFontSP_Body => GameSettingsLoader.Instance?.legacyFontSP_Body;
        public static Font legacyFontIT_Body => GameSettingsLoader.Instance?.legacyFontIT_Body;
        public static Font legacyFontFR_Body => GameSettingsLoader.Instance?.legacyFontFR_Body;
        /// <summary>
        /// Guards _cachedSettings, _playerSettingsData and _gameStringDict. C# lock is reentrant,
        /// so a call such as GetSettingValue made from inside DeletePlayerSave's lock does not
        /// block itself.
        /// </summary>
        private static readonly object _dataLock = new object();
        /// <summary>
        /// Set true once a save is parsed or created from the defaults. It stays false only when
        /// the defaults themselves failed to load, and in that case WriteSetting retries creation.
        /// </summary>
        private static bool _isPlayerSaveLoaded = false;
        /// <summary>
        /// These three events are raised synchronously by TriggerLanguageChange, SayPause and
        /// SayNoPause; with no subscribers, nothing happens.
        /// </summary>
        public static event Action languageChange;
        public static event Action pause;
        public static event Action noPause;
        /// <summary>
        /// Unity runs this once, before the first scene loads, so settings and language are ready
        /// before any scene script's Awake.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitializeGlobalData()
        {
            // --- 代码增强：确保 Loader 实例存在 ---
            // 如果开发者忘记或者不方便将 GameSettingsLoader 手动放入场景
            // 这里我们动态创建一个来确保资源能被加载
            if (GameSettingsLoader.Instance == null)
            {
                // Adds the loader component to a fresh GameObject so the font properties above
                // have an instance to read from.
                GameObject loaderObj = new GameObject("GameSettingsLoader_AutoCreated");
                loaderObj.AddComponent<GameSettingsLoader>();
            }
            try
            {
                // --- 动态获取当前 Steam ID ---
                // 如果 Steam 已经初始化，使用真实 ID 作为文件夹名
                string documentsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "GunBladeRanger");
                string tempPath = "LocalPlayer"; // 无 Steam 时的备用目录

                try
                {
                    // SteamAPI.Init returns false when the Steam client is not available, and any
                    // exception is caught and logged, so startup continues either way.
                    if (SteamAPI.Init())
                    {
                        
                        CSteamID steamID = SteamUser.GetSteamID();
                        tempPath = steamID.m_SteamID.ToString();
                        UnityEngine.Debug.Log($"Steam 已联网，使用账号路径: {tempPath}");
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("Steam 未启动，使用本地默认路径");
                    }
                }
                catch (System.Exception steamEx)
                {
                    UnityEngine.Debug.LogError($"SteamAPI 初始化失败: {steamEx.Message}");
                }

                // The folder actually used comes from GetSaveFolderPath, which does its own Steam
                // lookup and creates Documents/<game folder>/<SteamID or LocalPlayer>.
                documentsPath = GetSaveFolderPath();

                // --- 代码增强：追加 ID 到路径中 ---
                _playerSavePath = Path.Combine(documentsPath, "GlobalSetting.json");
                if (!Directory.Exists(documentsPath))
                {
                    Directory.CreateDirectory(documentsPath);
                }
                _playerSavePath = Path.Combine(documentsPath, "GlobalSetting.json");
            }
            catch (System.Exception e)
            {
                // Any failure while building the Documents path (permissions, missing folder)
                // falls back to Unity's persistentDataPath, so a save path is always set.
                UnityEngine.Debug.LogError($"无法设置文档存档路径，将使用备用路径。错误: {e.Message}");
                _playerSavePath = Path.Combine(Application.persistentDataPath, "GlobalSetting.json");
            }
            // Order matters: the defaults must be loaded first, because both creating a new save
            // and migrating an old one read _cachedSettings.
            LoadGameConfigurations();
            LoadPlayerSettingsAndMigrate();
            // The language comes from the player's save when it has the key, and otherwise from
            // the defaults.
            if (_cachedSettings != null || _playerSettingsData != null)
            {
                language = int.Parse(GetSettingValue("language"));
            }
            else
            {
                UnityEngine.Debug.LogError("无法加载任何配置，语言将默认为0。");
                language = 0;
            }
            UnityEngine.Debug.Log($"全局数据初始化完成。存档路径: {_playerSavePath}");
        }

        /// <summary>
        /// Builds a path relative to a resources root for a boss voice clip. For example, with
        /// baseFileName "Roar", language 2 gives ".../BossVoice/Roar_EN" and any other language
        /// gives ".../BossVoice/Roar". An empty name returns null.
        /// </summary>
        public static string GetAudioResourcePath(string baseFileName)
        {
            if (string.IsNullOrEmpty(baseFileName))
            {
                UnityEngine.Debug.LogWarning("请求的音频基础文件名为空。");
                return null;
            }
            // 假设 EN 是索引 2
            const int languageENIndex = 2; // 英文

            string languageSuffix = ""; // 默认中文 (CN)，无后缀

            if (language == languageENIndex)
            {
                languageSuffix = "_EN";
            }
            return $"Audio/SFX/Unit/Enemy/BossVoice/{baseFileName}{languageSuffix}";
        }
        // 新的方法，用于加载玩家存档并进行迁移
        private static void LoadPlayerSettingsAndMigrate()
        {
            // Runs under the lock so no reader sees a half-built save while it is parsed and
            // migrated.
            lock (_dataLock)
            {
                // 1. 尝试加载玩家存档
                if (File.Exists(_playerSavePath))
                {
                    try
                    {
                        // A parse error here, or any exception thrown by the version check or the
                        // migration below, lands in the catch, which replaces the file on disk
                        // with a fresh copy of the defaults.
                        _playerSettingsData = JsonMapper.ToObject(File.ReadAllText(_playerSavePath));
                        _isPlayerSaveLoaded = true;
                        // The version check runs before the migration. Both may rewrite the file.
                        CheckVersionAndResetUnlocks();
                        UnityEngine.Debug.Log("成功加载玩家存档。");
                        MigrateAndCleanUpSaveData(); // <-- 执行迁移和清理
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogError($"加载玩家存档时出错: {e.Message}。将尝试使用默认设置创建新存档。");
                        CreateNewSaveFromDefaults(); // 加载失败，创建新存档
                    }
                }
                else
                {
                    UnityEngine.Debug.Log("未找到玩家存档，将根据默认设置创建新存档。");
                    CreateNewSaveFromDefaults(); // 找不到存档，创建新存档
                }
            }
        }
        /// <summary>
        /// 获取玩家配置存档的完整文件夹路径，如果文件夹不存在则创建。
        /// 配置文件应存储在 GetSaveFolderPath() 指定的文件夹中。
        /// </summary>
        public static string GetSaveFolderPath()
        {
            // 2. 动态获取 Steam ID 逻辑
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GunBladeRanger");
            string playerID = "LocalPlayer"; // 默认备用

            try
            {
                if (SteamAPI.Init())
                {
                    CSteamID steamID = SteamUser.GetSteamID();
                    playerID = steamID.m_SteamID.ToString(); // 获取纯数字 SteamID
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning($"Steam 尚未就绪，使用 LocalPlayer 路径: {e.Message}");
            }

            // 最终生成的路径：Documents/GunBladeRanger/玩家SteamID/GlobalSetting.json
            string finalDir = Path.Combine(basePath, playerID);

            // 3. 确保目录存在
            if (!Directory.Exists(finalDir))
            {
                Directory.CreateDirectory(finalDir);
            }

            return finalDir;
        }
        private static void CheckVersionAndResetUnlocks()
        {
            // Parses to 22. The saved value is compared as an integer, so "022" and "22" are
            // equal.
            int targetVersion = int.Parse("022"); // 当前代码版本
            JsonData vNode = null;
            int savedVersion = 0;

            // 1. 在玩家存档数据中查找版本
            foreach (JsonData item in _playerSettingsData)
            {
                if (item["setting"].ToString() == "version")
                {
                    vNode = item;
                    int.TryParse(item["value"].ToString(), out savedVersion);
                    break;
                }
            }

            // 2. 判定升级
            if (vNode == null || savedVersion < targetVersion)
            {
                UnityEngine.Debug.LogWarning($"[版本迁移] 检测到旧版本 ({savedVersion})。执行重置逻辑...");

                // A. “重制英雄可选框”：删除旧的解锁文件
                // 因为你增加了新角色，旧存档里的解锁数组缺失位是 false，容易错乱
                try
                {
                    // The unlock file sits in the same per-player folder as the settings save.
                    // Deleting it re-locks heroes. A failure is only logged, and the version is
                    // still bumped below.
                    string heroPath = Path.Combine(GetSaveFolderPath(), "UnlockData.json");
                    if (File.Exists(heroPath))
                    {
                        File.Delete(heroPath);
                        UnityEngine.Debug.Log("<color=yellow>已清理旧版解锁存档，英雄已重新锁定。</color>");
                    }
                }
                catch (System.Exception ex)
                {
                    UnityEngine.Debug.LogError("重置存档文件失败: " + ex.Message);
                }

                // B. 更新存档中的版本号
                if (vNode != null)
                {
                    // Stored as the string "022", which TryParse reads back as 22 on the next
                    // launch, so the reset runs once per upgrade.
                    vNode["value"] = new JsonData("022");
                }
                else
                {
                    JsonData newV = new JsonData();
                    newV["setting"] = "version";
                    newV["value"] = "022";
                    _playerSettingsData.Add(newV);
                }

                // C. 保存修改
                WriteSaveDataToFile();
            }
            else
            {
                UnityEngine.Debug.Log($"存档版本校验通过: {savedVersion}");
            }
        }
        // 新的方法，用于在没有玩家存档时，根据默认配置创建新存档
        private static void CreateNewSaveFromDefaults()
        {
            // With no defaults, the save becomes an empty JsonData and the loaded flag stays
            // false, so the next WriteSetting tries to create the save again.
            if (_cachedSettings == null)
            {
                UnityEngine.Debug.LogError("无法创建新存档，因为默认配置(_cachedSettings)也未加载！");
                _playerSettingsData = new JsonData();
                _isPlayerSaveLoaded = false;
                return;
            }

            // 最简单的方式是深度复制一份默认配置作为初始存档
            _playerSettingsData = JsonMapper.ToObject(_cachedSettings.ToJson());
            _isPlayerSaveLoaded = true;

            // 立即将这个新的默认存档写入文件
            WriteSaveDataToFile();
            UnityEngine.Debug.Log("已成功创建并保存了新的玩家存档。");
        }
        // 新的方法，用于迁移玩家存档和清理废弃数据
        private static void MigrateAndCleanUpSaveData()
        {
            // The migration treats the defaults as the schema: the save ends up with exactly the
            // default keys, keeping the player's values for keys that already existed.
            if (_playerSettingsData == null || _cachedSettings == null)
            {
                UnityEngine.Debug.LogWarning("无法执行存档迁移，玩家存档或默认配置未加载。");
                return;
            }

            bool madeChanges = false;

            // 创建一个默认配置的键列表，方便快速查找
            var defaultKeys = new HashSet<string>();
            foreach (JsonData defaultItem in _cachedSettings)
            {
                defaultKeys.Add(defaultItem["setting"].ToString());
            }

            // 步骤 1: 检查并添加新设置
            foreach (JsonData defaultItem in _cachedSettings)
            {
                string key = defaultItem["setting"].ToString();
                bool foundInPlayerSave = false;
                foreach (JsonData playerItem in _playerSettingsData)
                {
                    if (playerItem["setting"].ToString() == key)
                    {
                        foundInPlayerSave = true;
                        break;
                    }
                }

                // 如果玩家存档里没有这个设置，说明是新增的，需要添加
                if (!foundInPlayerSave)
                {
                    // A copy, so editing this value in the save leaves the cached default as it is.
                    _playerSettingsData.Add(JsonMapper.ToObject(defaultItem.ToJson()));
                    madeChanges = true;
                    UnityEngine.Debug.Log($"存档升级：已从默认配置中添加新字段 '{key}'。");
                }
            }

            // 步骤 2: 移除废弃设置
            // 创建一个新的 JsonData 用于存放要保留的项
            JsonData newSaveData = new JsonData();
            foreach (JsonData item in _playerSettingsData)
            {
                string currentKey = item["setting"].ToString();
                // 只有当这个键存在于默认配置中时，才将其添加到新的存档数据中
                if (defaultKeys.Contains(currentKey))
                {
                    newSaveData.Add(item);
                }
                else
                {
                    // 标记发生了更改
                    madeChanges = true;
                    UnityEngine.Debug.Log($"存档清理：已移除废弃字段 '{currentKey}'。");
                }
            }
            // 用清理过的新数据替换掉旧的存档数据
            _playerSettingsData = newSaveData;

            // 步骤 3: 如果有任何变更，立即保存文件
            if (madeChanges)
            {
                WriteSaveDataToFile();
            }
        }

        /// <summary>
        /// fixedDeltaTime is measured in scaled time, so scaling it with timeScale keeps physics at
        /// 50 steps per real second. For example, scale 0.5 gives 0.01 scaled seconds per step,
        /// which is 0.02 real seconds.
        /// </summary>
        public static void SetBulletTime(float scale)
        {
            Time.timeScale = scale;
            Time.fixedDeltaTime = 0.02f * Time.timeScale;
        }

        /// <summary>
        /// Pretty-printed JSON goes first to "&lt;save&gt;.tmp". The old file is deleted, with one
        /// retry after 50 ms on IOException, and the temp file is then moved into place. Any
        /// exception is logged, not thrown, so callers never see a write failure.
        /// </summary>
        private static void WriteSaveDataToFile()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                JsonWriter jsonWriter = new JsonWriter(sb) { PrettyPrint = true };
                JsonMapper.ToJson(_playerSettingsData, jsonWriter);
                string jsonString = sb.ToString();

                // 1. 先写入临时文件 (.tmp)
                string tempPath = _playerSavePath + ".tmp";
                File.WriteAllText(tempPath, jsonString);

                // 2. 如果旧文件存在，先尝试清理
                if (File.Exists(_playerSavePath))
                {
                    // 第一次尝试删除
                    try
                    {
                        File.Delete(_playerSavePath);
                    }
                    catch (IOException)
                    {
                        // 如果马上删除失败（通常是进程占用），休眠 50 毫秒
                        // 这给杀毒软件扫描或碎片整理留出时间
                        Thread.Sleep(50);
                        File.Delete(_playerSavePath);
                    }
                }

                // 3. 将临时文件重命名为正式文件
                File.Move(tempPath, _playerSavePath);
                UnityEngine.Debug.Log("存档已保存至: " + _playerSavePath);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError($"写入存档失败: {e.Message}");
            }
        }
        /// <summary>
        /// Returns the text for id in the current language. Example: with language 2 and an
        /// existing id, it returns the english field; with language 12 it logs a warning and
        /// returns English; an unknown id 7 returns "#MISSING_7".
        /// </summary>
        public static string GetGameString(int id)
        {
            
            lock (_dataLock)
            {
                if (_gameStringDict != null && _gameStringDict.TryGetValue(id, out GameStringEntry entry))
                {
                    // 根据当前 language 的整数值返回对应的字符串
                    switch (language)
                    {
                        case 0: return entry.chineseSimple;     // 0 = 简体中文
                        case 1: return entry.chineseTraditional;  // 1 = 繁体中文
                        case 2: return entry.english;           // 2 = 英语
                        case 3: return entry.japanese;          // 3 = 日语
                        case 4: return entry.german;            // 4 = 德语
                        case 5: return entry.russian;           // 5 = 俄语
                        case 6: return entry.korean;            // 6 = 韩语 (新增)
                        case 7: return entry.portuguese;        // 7 = 葡萄牙语-葡萄牙 (新增)
                        case 8: return entry.spanish;           // 8 = 西班牙语 (新增)
                        case 9: return entry.italian;           // 9 = 意大利语 (新增)
                        case 10: return entry.french;           // 10 = 法语 (新增)
                        case 11: return entry.polish;           // 11 = 波兰语 (新增)
                        default:
                            UnityEngine.Debug.LogWarning($"未知的语言索引: {language}，将返回英文作为默认值。");
                            return entry.english;
                    }
                }
                UnityEngine.Debug.LogWarning($"字符串ID {id} 不存在于字符串表中。");
                return $"#MISSING_{id}";
            }
        }
        /// <summary>
        /// Changes the language only in memory and notifies languageChange listeners; persisting
        /// the choice is a separate WriteSetting call.
        /// </summary>
        public static int ChanegLanguage(int lan)
        {
            language = lan;
            TriggerLanguageChange();
            return language;
        }
        private static void LoadGameConfigurations()
        {
            lock (_dataLock)
            {
                // A missing defaults file only logs an error, leaving _cachedSettings null, and
                // the string table is still loaded.
                if (File.Exists(settingPath))
                {
                    _cachedSettings = JsonMapper.ToObject(File.ReadAllText(settingPath));
                }
                else
                {
                    UnityEngine.Debug.LogError($"默认设定文件未找到: {settingPath}");
                }
                LoadGameStrings();
            }
        }
        /// <summary>
        /// 将秒数转换为 HH:mm:ss 格式的字符串。
        /// </summary>
        /// <param name="totalSeconds">总秒数</param>
        /// <returns>格式化后的时间字符串，例如 "00:15:08"</returns>
        public static string ConvertSecondsToHMS(float totalSeconds)
        {
            totalSeconds = Mathf.Max(0, totalSeconds);
            TimeSpan ts = TimeSpan.FromSeconds(totalSeconds);
            return string.Format("{0:D2}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }
        private static void LoadGameStrings()
        {
            // A missing string file leaves an empty dictionary, so every GetGameString call
            // returns the #MISSING_ placeholder instead of failing.
            if (!File.Exists(stringPath))
            {
                UnityEngine.Debug.LogError($"字符串文件未找到: {stringPath}");
                _gameStringDict = new Dictionary<int, GameStringEntry>();
                return;
            }

            JsonData stringData = JsonMapper.ToObject(File.ReadAllText(stringPath));
            _gameStringDict = new Dictionary<int, GameStringEntry>(stringData.Count);

            foreach (JsonData item in stringData)
            {
                // The explicit cast reads the entry's integer "number" field.
                int id = (int)item["number"];
                var entry = new GameStringEntry
                {
                    chineseSimple = GetString(item, "简体中文"),
                    chineseTraditional = GetString(item, "繁体中文"),
                    english = GetString(item, "英文"),
                    japanese = GetString(item, "日语"),
                    german = GetString(item, "德语"),
                    russian = GetString(item, "俄语"), // 新增读取
                    korean = GetString(item, "韩语"), // 新增读取
                    portuguese = GetString(item, "葡萄牙语 (葡萄牙)"), // 新增读取
                    spanish = GetString(item, "西班牙语"), // 新增读取
                    italian = GetString(item, "意大利语"), // 新增读取
                    french = GetString(item, "法语"), // 新增读取
                    polish = GetString(item, "波兰语") // 新增读取
                };
                // The indexer, unlike Add, lets a repeated id silently replace the earlier entry.
                _gameStringDict[id] = entry;
            }
        }

        /// <summary>
        /// 安全地从 JsonData 中获取字符串值，如果键不存在或值为null则返回空字符串。
        /// </summary>
        private static string GetString(JsonData data, string key)
        {
            // JsonData implements IDictionary, which allows a key-existence check without
            // throwing. A missing key or a JSON null yields an empty string, so a missing
            // translation shows as blank text.
            if (!((IDictionary)data).Contains(key) || data[key] == null)
            {
                return string.Empty;
            }
            return (string)data[key];
        }
        /// <summary>
        /// Resets the save to a copy of the defaults, writes it, re-reads the language from the new
        /// data and raises languageChange so visible text updates at once. If the defaults were
        /// never loaded, it reads them from disk first and gives up when that file is absent.
        /// </summary>
        public static void DeletePlayerSave()
        {
            lock (_dataLock)
            {
                if (_cachedSettings == null)
                {
                    UnityEngine.Debug.LogError("无法重置存档，因为默认配置(_cachedSettings)未加载！");
                    if (File.Exists(settingPath))
                    {
                        _cachedSettings = JsonMapper.ToObject(File.ReadAllText(settingPath));
                    }
                    else
                    {
                        return;
                    }
                }

                try
                {
                    _playerSettingsData = JsonMapper.ToObject(_cachedSettings.ToJson());
                    _isPlayerSaveLoaded = true;

                    WriteSaveDataToFile();

                    UnityEngine.Debug.Log("玩家存档已成功删除并重置为初始状态。");

                    // 1. 检查重置后的数据是否有效，并立即获取语言设置
                    if (_playerSettingsData != null && int.TryParse(GetSettingValue("language"), out int newLanguageValue))
                    {
                        // 2. 更新静态的 language 变量 (用于后续其他系统)
                        language = newLanguageValue;

                        // 3. 直接发送通知给当前语言和字体管理器 (确保画面上的字体立刻变回来)
                        TriggerLanguageChange();
                    }
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogError($"重置存档时发生错误: {e.Message}");
                }
            }
            // This runs outside the lock and needs gameProgressScr to have been set by
            // ReloadAllData.
            gameProgressScr.tutorialMng.currentStepIndex = -1;
        }
        /// <summary>
        /// Writes a value for an existing key only. A key not in the save is ignored, and an
        /// unchanged value causes no disk write.
        /// </summary>
        public static void WriteSetting<T>(string settingKey, T value)
        {
            lock (_dataLock)
            {
                if (!_isPlayerSaveLoaded)
                {
                    CreateNewSaveFromDefaults(); // 如果还没加载，先加载/创建
                }

                bool foundAndChanged = false;
                for (int i = 0; i < _playerSettingsData.Count; i++)
                {
                    if (_playerSettingsData[i]["setting"].ToString() == settingKey)
                    {
                        // The comparison is by string: with a stored "1" and value 1, both give
                        // "1", so nothing is written.
                        if (_playerSettingsData[i]["value"].ToString() != value.ToString())
                        {
                            _playerSettingsData[i]["value"] = new JsonData(value);
                            foundAndChanged = true;
                        }
                        break;
                    }
                }

                if (foundAndChanged)
                {
                    WriteSaveDataToFile();
                }
            }
        }
        /// <summary>
        /// Only the exact strings "1" and "True" map to true, and "0" and "False" to false.
        /// Anything else, including lowercase "true" or the "null" returned for a missing key,
        /// yields defaultValue.
        /// </summary>
        public static bool GetSettingValueAsBool(string targetSetting, bool defaultValue = false)
        {
            // 1. 获取字符串值 (无论来自存档还是默认配置)
            string valueStr = GetSettingValue(targetSetting);
            UnityEngine.Debug.Log("!!!!" + targetSetting + valueStr);
            // 2. 尝试进行布尔值转换
            // 假设 '1' 或 'True' 表示 True

            if (valueStr == "1" || valueStr == "True")
            {
                return true;
            }

            // 假设 '0' 或 'False' 表示 False
            if (valueStr == "0" || valueStr == "False")
            {
                return false;
            }

            // 3. 转换失败，使用调用者提供的默认值
            UnityEngine.Debug.LogWarning($"无法将设置 '{targetSetting}' 的值 '{valueStr}' 解析为布尔值，将返回默认值: {defaultValue}");
            return defaultValue;
        }
        /// <summary>
        /// Looks in the player's save first and then in the defaults, matching keys
        /// case-insensitively. It returns the literal string "null", not a null reference, when
        /// neither has the key.
        /// </summary>
        public static string GetSettingValue(string targetSetting)
        {
            lock (_dataLock)
            {
                if (_isPlayerSaveLoaded && _playerSettingsData != null)
                {
                    foreach (JsonData item in _playerSettingsData)
                    {
                        if (string.Equals(item["setting"].ToString(), targetSetting, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return item["value"].ToString();
                        }
                    }
                }

                if (_cachedSettings != null)
                {
                    foreach (JsonData item in _cachedSettings)
                    {
                        if (string.Equals(item["setting"].ToString(), targetSetting, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return item["value"].ToString();
                        }
                    }
                }
            }
            UnityEngine.Debug.LogWarning($"配置项 '{targetSetting}' 在玩家存档和默认配置中均未找到。");
            return "null";
        }
        public static void SetEnemyCanAttack(bool b)
        {
            EnemyCanAttack = b;
            UnityEngine.Debug.Log(EnemyCanAttack);
        }

        // 添加一个公共方法供外部调用
        public static void TriggerLanguageChange()
        {
            languageChange?.Invoke();
        }
        public static void SayPause()
        {
            pause?.Invoke();
        }
        public static void SayNoPause()
        {
            noPause?.Invoke();
        }

        // 设置摄像机
        public static void SetMainCamera(Camera cmr)
        {
            camera = cmr;
        }
        /// <summary>
        /// Looks up the ProgressController object by name and caches its controller, map creator
        /// and camera. If the object is missing, the previous references are kept.
        /// </summary>
        public static void ReloadAllData()
        {
            GameObject gameProgress = GameObject.Find("ProgressController");

            if (gameProgress != null)
            {
                gameProgressScr = gameProgress.GetComponent<GameProgressControll>();
                mapScr = gameProgressScr.mapCreator;
                camera = gameProgressScr.mainCamera_Out.GetComponent<Camera>();
            }
        }
        /// <summary>
        /// Sets 8x MSAA, refreshes the scene references, then applies the settings object without
        /// the true flag. This needs ProgressController to exist in the scene, because
        /// gameProgressScr is used right after the reload.
        /// </summary>
        public static void Initialize()
        {
            QualitySettings.antiAliasing = 8;//默认抗锯齿
            ReloadAllData();
            gameProgressScr.setObj.UseSetting(false);

        }

        // 这个结构体只在 GamePlaySettings 内部使用，所以设为 private
        private struct GameStringEntry
        {
            public string chineseSimple;    // 简体中文
            public string chineseTraditional; // 繁体中文
            public string english;            // 英文
            public string japanese;           // 日语
            public string german;             // 德语
            public string russian;            // 俄语
            public string korean;             // 韩语 (KR)
            public string portuguese;        // 葡萄牙语-葡萄牙 (PT)
            public string spanish;           // 西班牙语 (SP)
            public string italian;            // 意大利语 (IT)
            public string french;             // 法语 (FR)
            public string polish;             // 波兰语 (PL)
        }
    }
}
