/*
 * A chest that opens once when its BeOperational interaction fires, plays its sound, animation and
 * pooled particle effect, then rolls a single drop. The drop table is read once from a JSON file
 * in StreamingAssets into a static list that every chest shares. The drop routine filters that
 * list by type, unlock state, current chapter and this chest's drop switches. It then picks one
 * entry by weight, using LootManager's dynamic weights when that manager exists, and loads the
 * entry's Addressables asset. Mutations are granted straight away; weapons, relics, mods and
 * usable items spawn a pickup that is launched outward and recorded with LootManager.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class DataTableChest : MonoBehaviour
{
    /// <summary>
    /// One row of the master table. JsonUtility fills these public fields by matching their names,
    /// so renaming a field stops it from loading. Level holds stage numbers separated by '|', and
    /// Type is compared against fixed strings such as "Weapon" and "Mutation".
    /// </summary>
    [System.Serializable]
    public class MasterDatabaseEntry
    {
        public int Global_ID;
        public string Type;
        public string noteName;
        public int SOID;
        public int Rare;
        public string Level;
        public int Weight;
        public string SOAddress;
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level JSON array, so LoadTableData wraps the file's array in
    /// an object whose "items" key maps to this list.
    /// </summary>
    [System.Serializable]
    private class Wrapper
    {
        public List<MasterDatabaseEntry> items;
    }

    [Header("表现设置")]
    public Animator animator;
    public AnimationClip openClip;
    public AudioClip openAudio;
    public SpriteRenderer chestRenderer;
    public Sprite openedSprite;
    public GameObject opEffect;

    [Header("产出开关")]
    public bool dropWeapon = true;
    public bool dropRelic = true;
    public bool dropMod = true;
    public bool dropUsable = true;
    public bool dropMutation = true;

    private BeOperational optionScr;
    private bool isOpen = false;
    /// <summary>
    /// Shared by all chests and loaded by the first Awake that finds the file. If the file is
    /// missing it stays null, a later Awake tries again, and any chest opened meanwhile drops
    /// nothing.
    /// </summary>
    private static List<MasterDatabaseEntry> _masterTable;
    
    private void Awake()
    {
        // BeOperational must be on the same object; Start, OnEnable and PerformOpen all rely on
        // optionScr.
        optionScr = GetComponent<BeOperational>();
        optionScr.optionCode = this;
        if (chestRenderer == null) chestRenderer = GetComponent<SpriteRenderer>();
        LoadTableData();
    }

    private void Start()
    {
        optionScr.itemName = 198;
        optionScr.offsetY = 8f;
    }

    private void OnEnable()
    {
        // Awake runs before OnEnable on the same object, so optionScr is set here. Pairing this
        // with the removal in OnDisable keeps the handler from being added twice when the chest is
        // toggled.
        if (optionScr != null) optionScr.onOption += PerformOpen;
    }

    private void OnDisable()
    {
        if (optionScr != null) optionScr.onOption -= PerformOpen;
    }

    private void LoadTableData()
    {
        if (_masterTable != null) return;
        string path = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (File.Exists(path))
        {
            // Wraps the raw array text, e.g. "[...]" becomes {"items":[...]}, to match Wrapper.
            string json = "{\"items\":" + File.ReadAllText(path) + "}";
            _masterTable = JsonUtility.FromJson<Wrapper>(json).items;
        }
    }

    public void PerformOpen()
    {
        // Only the first call does anything, and nothing here resets isOpen.
        if (isOpen) return;
        isOpen = true;
        
        // The drop waits on asynchronous Addressables loads, so the item appears after the visuals
        // below have already started.
        StartCoroutine(ExecuteTableDropRoutine());

        if (openAudio) AudioManager.Instance.PlaySFXAtPosition(openAudio, transform.position, 1f);
        if (animator && openClip) animator.Play(openClip.name, 0, 0);

        if (opEffect)
        {
            GameObject optionEffect = ObjectPoolManager.Instance.GetObject(opEffect, transform.position, Quaternion.identity);
            if (optionEffect != null)
            {
                if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                {
                    optionEffect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                }
                ParticleSystem ps = optionEffect.GetComponent<ParticleSystem>();
                if (ps != null) ps.Play();
            }
        }

        // Clearing uses and canBeOption stops the prompt from offering this chest again.
        optionScr.useNum = 0;
        optionScr.canBeOption = false;

        LiveObject liveObject;
        // A chest with a LiveObject is driven to zero health and its opened state is left to that
        // component. Otherwise the animator is switched off so it cannot overwrite the opened
        // sprite.
        if (TryGetComponent<LiveObject>(out liveObject))
        {
            if (liveObject.healthReal > 0) liveObject.healthReal = 0;
        }
        else
        {
            if (animator) animator.enabled = false;
            if (openedSprite != null) chestRenderer.sprite = openedSprite;
        }
    }

    private IEnumerator ExecuteTableDropRoutine()
    {
        if (_masterTable == null) yield break;

        // Falls back to stage 1 when any part of the chapter chain is missing; chapter index 0
        // maps to stage 1.
        int stage = 1;
        if (GlobalSettings.GamePlaySettings.mapScr != null && 
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager != null)
        {
            stage = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager.currentChapter + 1;
        }
        string stageKey = stage.ToString();

        // 过滤出所有在当前关卡且符合内容开关的物品
        var validPool = _masterTable.Where(entry => {
            // 1. 排除掉“英雄（Hero）”本身
            if (entry.Type == "Hero") return false;

            // 2. 调用解锁管理中心，检查是否已经解锁
            if (UnlockDataManager.Instance != null)
            {
                // Unlock filtering applies only when the manager exists; without it, every
                // non-Hero entry passes this step.
                if (!UnlockDataManager.Instance.IsUnlockedByAddress(entry.SOAddress)) return false;
            }

            // 3. 检查当前关卡 (Level字段)
            if (!entry.Level.Split('|').Contains(stageKey)) return false;

            // 4. 检查宝箱自身的掉落开关设置
            if (entry.Type == "Weapon" && !dropWeapon) return false;
            // Each switch removes only its own type; Types not listed here are never excluded by
            // these switches.
            if (entry.Type == "Relic" && !dropRelic) return false;
            if (entry.Type == "WeaponMod" && !dropMod) return false;
            if (entry.Type == "UsableItem" && !dropUsable) return false;
            if (entry.Type == "Mutation" && !dropMutation) return false;

            return true;
        }).ToList();

        // An empty pool ends the routine with nothing spawned and no drop recorded.
        if (validPool.Count == 0)
        {
            Debug.LogWarning("当前关卡没有已解锁的物品可供掉落！");
            yield break; 
        }

        MasterDatabaseEntry selected = GetWeightedItem(validPool);
        yield return StartCoroutine(LoadAndSpawn(selected, stage));
    }

    /// <summary>
    /// Without LootManager this is plain weighted sampling: with weights 5, 3 and 2 (total 10), a
    /// roll of 6.2 passes 5 and stops at cumulative 8, picking the second item. A roll landing
    /// exactly on the total returns no item from the loop and falls through to pool.Last(). A total
    /// of zero or less switches to a uniform pick.
    /// </summary>
    private MasterDatabaseEntry GetWeightedItem(List<MasterDatabaseEntry> pool)
    {
        if (pool == null || pool.Count == 0) return null;

        // ==========================================
        // 保底机制：如果没有战利品管理器，退化为普通随机
        // ==========================================
        if (LootManager.Instance == null)
        {
            float originalTotalWeight = pool.Sum(x => x.Weight);
            if (originalTotalWeight <= 0f) return pool[Random.Range(0, pool.Count)];
            
            float randNorm = Random.Range(0f, originalTotalWeight);
            float currNorm = 0f;
            foreach (var item in pool) {
                currNorm += item.Weight;
                if (randNorm < currNorm) return item;
            }
            return pool.Last();
        }

        // ==========================================
        // 动态概率机制：计算被冷却过滤后的新总权重
        // ==========================================
        float totalWeight = pool.Sum(x => LootManager.Instance.GetDynamicWeight(x.Global_ID, x.Type, x.Weight));
        
        // 如果奖池里所有东西都在冷却中
        if (totalWeight <= 0f) 
        {
            // pool[0].Type is used only to label the message; the pool can mix types.
            Debug.LogWarning($"[DataTableChest] 警告: 奖池({pool[0].Type})中所有物品均在冷却队列中。执行保底随机。");
            return pool[Random.Range(0, pool.Count)]; 
        }

        // The int 0 promotes to float, so this is the float overload. The sum and the loop call
        // GetDynamicWeight separately, so they agree only if it returns the same value for the
        // same arguments.
        float randomValue = Random.Range(0, totalWeight);
        float cumulativeWeight = 0f;

        foreach (var item in pool)
        {
            float currentDynamicWeight = LootManager.Instance.GetDynamicWeight(item.Global_ID, item.Type, item.Weight);
            cumulativeWeight += currentDynamicWeight;
            // 只有权重大于 0（不在冷却中）的物品才可能被 Roll 中
            if (randomValue <= cumulativeWeight && currentDynamicWeight > 0f) 
            {
                return item;
            }
        }
        return pool.Last();
    }

    /// <summary>
    /// Returns the highest Dofire.level among the hero's weapons that match the target asset by
    /// reference or by id, or -1 when there is no match or the inputs are null. Slots with weaponID
    /// 0 or below are skipped.
    /// </summary>
    private int GetHeroEquippedWeaponQuality(Basic_CharactorController heroController, WeaponScriptObject targetWeaponData)
    {
        if (heroController == null || targetWeaponData == null) return -1;
        
        // 检查英雄身上是否存在武器数组
        if (heroController.weapon_Scr == null) return -1;
        
        int maxQuality = -1;
        for (int i = 0; i < heroController.weapon_Scr.Length; i++)
        {
            Basic_Weapon weapon = heroController.weapon_Scr[i];
            if (weapon == null || weapon.weaponID <= 0) continue;
            
            // 双重匹配：优先匹配 ScriptableObject 引用，再回退到 weaponID
            bool isMatch = false;
            if (weapon.Dofire.weaponData != null && weapon.Dofire.weaponData == targetWeaponData) 
            {
                isMatch = true;
            }
            else if (weapon.weaponID == targetWeaponData.id) 
            {
                isMatch = true;
            }
            
            if (isMatch)
            {
                int q = weapon.Dofire.level;
                if (q > maxQuality) maxQuality = q;
            }
        }
        return maxQuality;
    }

    private void SetWeaponUpgradedQuality(Item_Weapon ws, int targetQuality)
    {
        // Quality is kept within 0 to 4 before it is applied.
        targetQuality = Mathf.Clamp(targetQuality, 0, 4);
        ws.InitializeWeaponQuality(targetQuality);
    }

    /// <summary>
    /// Rolls quality from Random.value in [0,1]. Stage 1 gives 25% quality 0, 72% quality 1 and 3%
    /// quality 2. Stages 2 to 3 give 82% quality 1 and 18% quality 2. Stages 4 to 5 give 30%
    /// quality 1, 55% quality 2 and 15% quality 3. Stage 6 and above give 35% quality 2, 53%
    /// quality 3 and 12% quality 4.
    /// </summary>
    private int GetGuaranteedWeaponQuality(int stage)
    {
        float roll = Random.value;
        if (stage <= 1) 
        {
            if (roll < 0.25f) return 0;
            if (roll < 0.97f) return 1;
			
            return 2;
        }
        else if (stage <= 3) 
        {
            if (roll < 0.82f) return 1;
            return 2;
        }
        else if (stage <= 5) 
        {
            if (roll < 0.30f) return 1;
            if (roll < 0.85f) return 2;
            return 3;
        }
        else 
        {
            if (roll < 0.35f) return 2;
            if (roll < 0.88f) return 3;
            return 4;
        }
    }

    /// <summary>
    /// hero is the object that triggered the interaction; it is used for the floating text and the
    /// equipped-weapon comparison.
    /// </summary>
    private IEnumerator LoadAndSpawn(MasterDatabaseEntry entry, int displayStage)
    {
        GameObject hero = optionScr.oprator;
        string address = entry.SOAddress;

        // A mutation's prefab is loaded but never instantiated; GiveSkill is called on its
        // component directly. The drop is recorded only if that component is found, and the method
        // returns before the shared spawn block.
        if (entry.Type == "Mutation")
        {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                UpgradeSkill_Basic upgrade = handle.Result.GetComponent<UpgradeSkill_Basic>();
                if (upgrade != null) 
                {
                    upgrade.GiveSkill();
                    
                    // 抽中变异卡，记录开启
                    if (LootManager.Instance != null) LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type);
                    
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, hero, Color.cyan, $"获得变异: {entry.noteName}", 35);
                }
            }
            yield break;
        }

        GameObject spawned = null;

        if (entry.Type == "Weapon")
        {
            AsyncOperationHandle<WeaponScriptObject> handle = Addressables.LoadAssetAsync<WeaponScriptObject>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Object.Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, transform.position, Quaternion.identity);
                Item_Weapon ws = spawned.GetComponent<Item_Weapon>();
                ws.weaponData = handle.Result;
                ws.itemName = handle.Result.id;
                // weaponData, itemName and _isInitialized are all set before the quality is chosen
                // below.
                ws._isInitialized = true;

                // 识别英雄已装备的武器及等级
                Basic_CharactorController heroController = hero != null ? hero.GetComponent<Basic_CharactorController>() : null;
                int heroEquippedQuality = GetHeroEquippedWeaponQuality(heroController, ws.weaponData);
                
                // A drop matching an equipped weapon goes one tier higher, e.g. an equipped level
                // 2 gives 3. An equipped level 4 stays at 4 after the clamp.
                if (heroEquippedQuality >= 0)
                {
                    // 英雄已经装备了此种类型的武器：品质强制比英雄当前武器高一阶
                    int nextQuality = Mathf.Clamp(heroEquippedQuality + 1, 0, 4);
                    SetWeaponUpgradedQuality(ws, nextQuality);
                }
                else
                {
                    // 英雄身上没有这种类型的武器：根据关卡进度抽取满足底层概率要求的品质
                    int initialQuality = GetGuaranteedWeaponQuality(displayStage);
                    SetWeaponUpgradedQuality(ws, initialQuality);
                }
            }
        }
        else if (entry.Type == "Relic")
        {
            AsyncOperationHandle<RelicData> handle = Addressables.LoadAssetAsync<RelicData>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Object.Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<RelicContainer>().Initialize(handle.Result);
            }
        }
        else if (entry.Type == "WeaponMod")
        {
            AsyncOperationHandle<WeaponModSO> handle = Addressables.LoadAssetAsync<WeaponModSO>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Object.Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<WeaponModContainer>().Initialize(handle.Result);
            }
        }
        else if (entry.Type == "UsableItem")
        {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Object.Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.itemContainerPrefab, transform.position, Quaternion.identity);
                ItemContainer ic = spawned.GetComponent<ItemContainer>();
                ic.itemPrefab = handle.Result; 
                ic.Initialize();
            }
        }

        // spawned stays null if the load failed or the Type matched no branch, so no drop is
        // recorded in that case.
        if (spawned != null)
        {
            // 记录战利品被成功创建出来，提交给分配管理器
            if (LootManager.Instance != null) LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type);

            if (spawned.TryGetComponent<Item_ChestOutPut>(out var outputScr))
            {
                outputScr.active = true;
                // The integer Range excludes its maximum, so the sideways speed is -12 to 11 times
                // vectorX1 and the upward speed is 40 to 49.
                outputScr.XVelocity = Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
                outputScr.heightVelocity = Random.Range(40, 50);
                // The launched pickup is moved under the map's dropThings object.
                outputScr.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            }
        }
    }
}
