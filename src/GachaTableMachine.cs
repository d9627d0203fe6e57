/*
 * A coin-operated gacha machine. Each interaction raised through BeOperational's onOption calls
 * TryTwist, which charges the operator, counts down remaining uses and raises the price. A
 * coroutine then picks an entry from a JSON master table shared by all machines and spawns it as a
 * drop, or grants it directly for mutations. Entries are filtered by current stage, type switches
 * and unlock state, and weighted by LootManager's dynamic weight plus a rarity bonus that grows
 * with each pull. When nothing qualifies or loading fails, the fallback prefab drops instead;
 * after the last use the machine stops accepting interaction and shows its empty sprite.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[RequireComponent(typeof(BeOperational))]
public class GachaTableMachine : MonoBehaviour
{
    [Header("价格与次数配置")]
    public GameObject uiPrefab;
    public int initialPrice = 50;
    /// <summary>
    /// The price after n pulls is ceil(initialPrice * priceMultiplier^n); with 50 and 1.5 the
    /// second pull costs 75 and the third 113.
    /// </summary>
    public float priceMultiplier = 1.5f;
    public int maxUses = 3;
    public int itemNameID = 194;

    [Header("保底设置")]
    public GameObject fallbackPrefab;

    [Header("表现设置")]
    public Animator animator;
    public AnimationClip twistClip;
    public AudioClip twistAudio;
    public AudioClip failAudio;
    public SpriteRenderer machineRenderer;
    public Sprite emptySprite;
    public GameObject opEffect;
	
    [Header("稀有度补正")]
    [Tooltip("每抽一次，高稀有度权重的额外加成系数。")]
    public float rarityEscalationPower = 0.5f; // 建议值 0.2 ~ 1.0

    [Header("产出类型开关")]
    public bool dropWeapon = true;
    public bool dropRelic = true;
    public bool dropMod = true;
    public bool dropMutation = true; 

    private int currentPrice;
    private int remainingUses;
    /// <summary>
    /// Counts pulls already paid for; it still holds the old value while the current pull's item is
    /// being chosen.
    /// </summary>
    private int pullCount = 0;
    
    private BeOperational optionScr;
    /// <summary>
    /// The price UI is instantiated as a root object, not a child, which is why OnDestroy and
    /// FinishGacha destroy it explicitly.
    /// </summary>
    private RelicUiManager myUI;

    // 全局缓存
    private static List<MasterDatabaseEntry> _masterTable;

    void Awake()
    {
        optionScr = GetComponent<BeOperational>();
        optionScr.optionCode = this;
        currentPrice = initialPrice;
        remainingUses = maxUses;
        LoadTableData();
    }

    void Start()
    {
        optionScr.itemName = itemNameID;
        optionScr.offsetY = 8f;

        Basic_CharactorController player = null;
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.heroP1 != null)
        {
            player = GlobalSettings.GamePlaySettings.mapScr.heroP1.GetComponent<Basic_CharactorController>();
        }
        if (player != null && player.backPackScr != null)
        {
            int playerMoney = player.backPackScr.coin;
            // A player with fewer coins than initialPrice gets a first price equal to their coins
            // (30 coins against 50 makes it 30); later prices are still computed from
            // initialPrice.
            if (playerMoney < initialPrice) { currentPrice = playerMoney; }
        }
        CreatePriceUI();
        UpdateStatus();
    }
    
    void OnEnable() { if (optionScr != null) optionScr.onOption += TryTwist; }
    void OnDisable() { if (optionScr != null) optionScr.onOption -= TryTwist; }
    void OnDestroy() { if (myUI != null) Destroy(myUI.gameObject); }

    private void LoadTableData()
    {
        // The table is static, so it is parsed once and shared by every machine; while the file is
        // missing it stays null and each later Awake tries again.
        if (_masterTable != null) return;
        string p = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (File.Exists(p)) {
            string json = File.ReadAllText(p);
            // JsonUtility cannot parse a bare top-level array, so the file's array is wrapped as
            // the items field of Wrapper first.
            _masterTable = JsonUtility.FromJson<Wrapper>("{\"items\":" + json + "}").items;
        }
    }

    void CreatePriceUI() {
        if(uiPrefab==null) return;
        GameObject uiObj = Instantiate(uiPrefab);
        myUI = uiObj.GetComponent<RelicUiManager>();
        if(myUI != null) myUI.Setup(transform, currentPrice, 11f);
    }

    public void TryTwist()
    {
        // After the last use this does nothing; with too few coins it plays failAudio and floats
        // game string 32 in red, spending nothing.
        if (remainingUses <= 0) return;
        Basic_CharactorController player = optionScr.oprator.GetComponent<Basic_CharactorController>();
        if (player.backPackScr.coin >= currentPrice) { PerformTwist(player); }
        else { if (failAudio) AudioManager.Instance.PlaySFXAtPosition(failAudio, transform.position, 1f); GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, gameObject, Color.red, GlobalSettings.GamePlaySettings.GetGameString(32), 35); }
    }

    private void PerformTwist(Basic_CharactorController player)
    {
        player.backPackScr.coin -= currentPrice;
        player.playerUIManager.FreshCoinUI();
        remainingUses--;

        if (twistAudio) AudioManager.Instance.PlaySFXAtPosition(twistAudio, transform.position, 1f);
        if (animator && twistClip) animator.Play(twistClip.name, 0, 0f);

        // StartCoroutine runs the routine synchronously up to its first yield and selection
        // happens before any yield, so the item is chosen before pullCount is incremented: the
        // first pull gets no rarity bonus.
        StartCoroutine(ExecuteTableGachaRoutine());

        pullCount++;
        if (remainingUses > 0)
        {
            // Computed from the number of pulls rather than the previous price, so rounding up
            // never compounds.
            currentPrice = Mathf.CeilToInt(initialPrice * Mathf.Pow(priceMultiplier, pullCount));
            UpdateStatus();
        }
        else FinishGacha();

        GameObject vfx = ObjectPoolManager.Instance.GetObject(opEffect, transform.position, Quaternion.identity);
        if (vfx != null)
        {
            if(GlobalSettings.GamePlaySettings.mapScr!=null && GlobalSettings.GamePlaySettings.mapScr.VFX != null) vfx.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            ParticleSystem ptc = vfx.GetComponent<ParticleSystem>();
            if (ptc != null) ptc.Play();
        }
    }

    void UpdateStatus()
    {
        optionScr.useNum = remainingUses;
        if (myUI != null) myUI.FreshPrice(currentPrice);
    }

    // --- 核心抽卡逻辑 ---

    IEnumerator ExecuteTableGachaRoutine()
    {
        // With no table loaded, every pull drops the fallback prefab.
        if (_masterTable == null)
        {
            SpawnFallback();
            yield break;
        }

        // 1. 计算当前关卡键
        int chapterNum = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager.currentStage + 1;
        // Keys are one-based: currentStage 0 matches entries whose Level lists 1.
        string chapterKey = chapterNum.ToString();

        // 2. 构建候选池
        var candidates = _masterTable.Where(entry => 
        {
            // 排除类型
            if (entry.Type == "Hero") return false;

            // 过滤关卡阶级
            string[] limitLevels = entry.Level.Split('|');
            // Level is a '|' separated list compared as whole strings, so "1|2|10" matches stages
            // 1, 2 and 10 but not 0.
            if (!limitLevels.Contains(chapterKey)) return false;

            // 过滤开关
            if (entry.Type == "Weapon" && !dropWeapon) return false;
            if (entry.Type == "Relic" && !dropRelic) return false;
            if (entry.Type == "WeaponMod" && !dropMod) return false;
            if (entry.Type == "Mutation" && !dropMutation) return false; 

            // 过滤存档解锁状态
            if (UnlockDataManager.Instance != null)
            {
                // Without an UnlockDataManager instance this check is skipped and locked entries
                // stay in the pool.
                if (!UnlockDataManager.Instance.IsUnlockedByAddress(entry.SOAddress))
                {
                    return false;
                }
            }

            return true;
        }).ToList();

        if (candidates.Count == 0) { 
            Debug.LogWarning($"[Gacha] 关卡 {chapterKey} 没有符合条件的已解锁物品，执行保底。");
            SpawnFallback(); 
            yield break; 
        }

        // 3. 基于次数的动态加权随机抽取
        var selected = GetEscalatedWeightedItem(candidates);

        // 4. 执行加载与生成
        yield return StartCoroutine(LoadAndSpawn(selected));
    }
	
	private MasterDatabaseEntry GetEscalatedWeightedItem(List<MasterDatabaseEntry> pool)
    {
        float totalWeight = 0f;
        List<float> weights = new List<float>();

        // 1. 计算每个道具的动态权重
        for (int i = 0; i < pool.Count; i++)
        {
            var entry = pool[i];
            // 获取全局衰减权重
            float dynamicWeight = entry.Weight; 
            if (LootManager.Instance != null)
            {
                dynamicWeight = LootManager.Instance.GetDynamicWeight(entry.Global_ID, entry.Type, entry.Weight);
            }

            // 计算当前机器的稀有度补偿
            // 假设 Rare=1(普通), Rare=2(Rare), Rare=3(传说)
            // 普通物品在后期系数趋近于1（权重不变）
            // 传说物品在后期会被系数成倍放大
            float rarityOffset = (entry.Rare - 1) * pullCount * rarityEscalationPower;
            // Rare 1 keeps its weight; on the third pull (pullCount 2) with power 0.5, a Rare 3
            // entry gets offset 2 and three times its weight.
            float finalWeight = dynamicWeight * (1f + rarityOffset);
            
            weights.Add(finalWeight);
            totalWeight += finalWeight;
        }

        // 2. 轮盘抽取
        float r = Random.Range(0, totalWeight);
        float countW = 0;
        for (int i = 0; i < pool.Count; i++)
        {
            countW += weights[i];
            if (r <= countW) return pool[i];
        }

        return pool.Last(); // 兜底
    }

    IEnumerator LoadAndSpawn(MasterDatabaseEntry entry)
    {
        GameObject hero = optionScr.oprator;
        string a = entry.SOAddress;

        // 1. 变异处理
        if (entry.Type == "Mutation")
        {
            // Mutations spawn nothing: the loaded prefab's UpgradeSkill_Basic grants the skill
            // directly; a failed load drops the fallback, while a loaded object without that
            // component grants nothing.
            var handle = Addressables.LoadAssetAsync<GameObject>(a);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                UpgradeSkill_Basic skillObj = handle.Result.GetComponent<UpgradeSkill_Basic>();
                if (skillObj != null) { 
                    skillObj.GiveSkill(); 
                    if (LootManager.Instance != null) LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type);
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, hero, Color.cyan, "获得变异: " + entry.noteName, 35); 
                }
            }
            else SpawnFallback();
            yield break;
        }

        // 2. Prefab类型物品加载
        GameObject spawnedObj = null;
        // Each branch loads a data asset by SOAddress and initialises a generic prefab from
        // gameProgressScr with it; any other Type leaves spawnedObj null and falls through to the
        // fallback.
        if (entry.Type == "Weapon") {
            var h = Addressables.LoadAssetAsync<WeaponScriptObject>(a);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded) { 
                spawnedObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, transform.position, Quaternion.identity); 
                Item_Weapon item = spawnedObj.GetComponent<Item_Weapon>(); 
                item._isInitialized = true; item.weaponData = h.Result; item.GenerateRandomQuality();
            }
        }
        else if (entry.Type == "Relic") {
            var h = Addressables.LoadAssetAsync<RelicData>(a);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded) { 
                spawnedObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, transform.position, Quaternion.identity); 
                spawnedObj.GetComponent<RelicContainer>().Initialize(h.Result);
            }
        }
        else if (entry.Type == "WeaponMod") {
            var h = Addressables.LoadAssetAsync<WeaponModSO>(a);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded) { 
                spawnedObj = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, transform.position, Quaternion.identity); 
                spawnedObj.GetComponent<WeaponModContainer>().Initialize(h.Result); 
            }
        }

        // 3. 记录最终实例化成功的掉落
        if (spawnedObj != null)
        {
            // Drops are recorded only once something was instantiated, so failed loads are never
            // recorded.
            if (LootManager.Instance != null) LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type);
            
            if (spawnedObj.TryGetComponent<Item_ChestOutPut>(out var io)) { 
                io.active = true; 
                float v = Random.Range(10f, 20f); 
                // Launches the drop sideways at 10 to 20 times vectorX1 in a random direction and
                // upward at 40, parented under the map's dropThings; SpawnFallback repeats the
                // same launch.
                io.XVelocity = Random.value > 0.5f ? v * GlobalSettings.GamePlaySettings.vectorX1 : -v * GlobalSettings.GamePlaySettings.vectorX1;
                io.heightVelocity = 40f; io.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform); 
            }
        }
        else 
        {
            // 加载失败或未匹配到支持的类型，执行常规掉落保底
            SpawnFallback();
        }
    }

    void SpawnFallback()
    {
        // With no fallbackPrefab set, a pull that reaches this point yields nothing for the coins
        // already spent.
        if (fallbackPrefab == null) return;
        GameObject obj = Instantiate(fallbackPrefab, transform.position, Quaternion.identity);
        if (obj.TryGetComponent<Item_ChestOutPut>(out var io)) { io.active = true; float v = Random.Range(10f, 20f); io.XVelocity = Random.value > 0.5f ? v * GlobalSettings.GamePlaySettings.vectorX1 : -v * GlobalSettings.GamePlaySettings.vectorX1; io.heightVelocity = 40f; io.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform); }
        if (obj.TryGetComponent<DropPackage>(out var nm)) nm.InitAndDrop();
    }

    void FinishGacha()
    {
        // Runs after the final pull has started its coroutine, so that last item still spawns.
        optionScr.canBeOption = false;
        if (myUI != null) Destroy(myUI.gameObject);
        if (emptySprite != null) machineRenderer.sprite = emptySprite;
    }

    [System.Serializable] public class MasterDatabaseEntry {
        /// <summary>
        /// Field names must match the JSON keys, since JsonUtility maps by field name.
        /// </summary>
        public int Global_ID; public string Type; public string noteName; public int Rare; public string Level; public int Weight; public string SOAddress;
    }
    [System.Serializable] private class Wrapper { public List<MasterDatabaseEntry> items; }
}
