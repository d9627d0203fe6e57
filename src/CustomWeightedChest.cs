/*
 * Turns the object into a chest that opens once when its BeOperational component raises onOption.
 * Opening plays audio, a pooled effect and the opened sprite, then runs a coroutine that drops the
 * fixed reward and dropCount weighted picks from dropPool. Each pick's globalID is looked up in a
 * master table, read once from a JSON file in StreamingAssets and shared by every chest. The
 * matching asset is loaded through Addressables according to its Type, wrapped in a pickup prefab
 * and scattered. If rewardUIPrefab is set, the chest also opens that UI, pauses the game and
 * limits input to the player who opened it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Linq;

[RequireComponent(typeof(BeOperational))]
public class CustomWeightedChest : MonoBehaviour
{
    /// <summary>
    /// One pool entry: globalID is matched against Global_ID in the master table, and weight is its
    /// static share of the draw.
    /// </summary>
    [Serializable]
    public class DropRewardEntry
    {
        public string noteName;
        public int globalID;
        public int weight;
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level JSON array, so the file's array is wrapped as the items
    /// field of this class.
    /// </summary>
    [Serializable]
    private class Wrapper
    {
        public List<DataTableChest.MasterDatabaseEntry> items;
    }

    [Header("0. 奖励 UI (可选，填入后将额外弹出选卡/商店UI)")]
    [Tooltip("将 ChooseStore 的预制体拖入此处。无论是否配置UI，下方的奖励掉落都会照常产出")]
    public GameObject rewardUIPrefab;

    [Header("1. 固定奖励 (开箱必掉)")]
    public GameObject inherentReward;

    [Header("2. 随机掉落配置")]
    public int dropCount = 1;
    public List<DropRewardEntry> dropPool = new List<DropRewardEntry>();

    [Header("3. 表现设置")]
    public Animator animator;
    public AnimationClip openClip;
    public AudioClip openAudio;
    public SpriteRenderer chestRenderer;
    public Sprite openedSprite;
    public GameObject opEffect;

    private BeOperational optionScr;
    private bool isOpen = false;
    /// <summary>
    /// Static, so every chest shares one copy, loaded by the first Awake; if the file is missing it
    /// stays null, every type lookup falls back to UsableItem and random drops spawn nothing.
    /// </summary>
    private static List<DataTableChest.MasterDatabaseEntry> _masterTable;

    void Awake()
    {
        optionScr = GetComponent<BeOperational>();
        optionScr.optionCode = this;
        // Falls back to components on the same object when these were not assigned in the
        // inspector.
        if (chestRenderer == null) chestRenderer = GetComponent<SpriteRenderer>();
        if (animator == null) animator = GetComponent<Animator>();
        LoadTableData();
    }

    private void Start()
    {
        optionScr.itemName = 198;
        optionScr.offsetY = 8f;
    }

    private void OnEnable()
    {
        // Awake runs before OnEnable on the same component, so optionScr is already set the first
        // time this subscribes.
        if (optionScr != null) optionScr.onOption += PerformOpen;
    }

    private void OnDisable()
    {
        if (optionScr != null) optionScr.onOption -= PerformOpen;
    }

    private void LoadTableData()
    {
        // Skips the disk read once any chest has filled the shared table.
        if (_masterTable != null) return;
        string table2_path = Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json");
        if (File.Exists(table2_path))
        {
            string jsonText = File.ReadAllText(table2_path);
            // For example, file text [{...},{...}] becomes {"items":[{...},{...}]} before parsing.
            _masterTable = JsonUtility.FromJson<Wrapper>("{\"items\":" + jsonText + "}").items;
        }
    }

    private string GetItemTypeByID(int id)
    {
        if (_masterTable == null) return "UsableItem";
        var data = _masterTable.FirstOrDefault(x => x.Global_ID == id);
        // An ID missing from the table is treated as UsableItem, the same default as a missing
        // table; Trim strips whitespace around the stored type.
        return data != null ? data.Type.Trim() : "UsableItem";
    }

    public void PerformOpen()
    {
        // Nothing shown here resets isOpen, so later onOption calls do nothing.
        if (isOpen) return;
        isOpen = true;

        if (openAudio) AudioManager.Instance.PlaySFXAtPosition(openAudio, transform.position);

        if (opEffect)
        {
            // 使用对象池管理开箱特效以提升性能
            GameObject effectObj = ObjectPoolManager.Instance.GetObject(opEffect, transform.position, Quaternion.identity);
            if (effectObj != null)
            {
                // 挂载到地图的 VFX 节点下
                if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                    effectObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

                // 粒子系统开启 (用于对象池由自定义脚本重复播放)
                ParticleSystem ps = effectObj.GetComponent<ParticleSystem>();
                if (ps != null) ps.Play();
            }
        }

        optionScr.useNum = 0;
        // Stops any further interaction with the opened chest.
        optionScr.canBeOption = false;

        if (rewardUIPrefab != null)
        {
            // 如果存在UI，直接将箱子替成开箱画面
            if (chestRenderer != null && openedSprite != null) chestRenderer.sprite = openedSprite;
            // The animator is disabled so it cannot overwrite the opened sprite that was just set.
            if (animator != null) animator.enabled = false;
        }
        else
        {
            // 没有UI的处理方式
            if (animator && openClip) animator.Play(openClip.name, 0, 0f);
            if (openedSprite != null && chestRenderer != null)
            {
                // With an animator, the sprite swap waits for UpdateSpriteAfterAnim so the open
                // clip can play first.
                if (!animator) chestRenderer.sprite = openedSprite;
                else StartCoroutine(UpdateSpriteAfterAnim());
            }
        }

        // The drop waits use WaitForSecondsRealtime, so a Time.timeScale change does not slow the
        // drops.
        StartCoroutine(ExecuteCustomDropRoutine());

        // 执行选卡UI并控制输入全盘接管
        if (rewardUIPrefab != null)
        {
            OpenRewardUI();
        }
    }

    /// <summary>
    /// 生成奖励帧选卡UI，并进行全局输入接管
    /// </summary>
    private void OpenRewardUI()
    {
        RectTransform targetRoot = GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.rewardUIRoot;

        if (targetRoot != null)
        {

            targetRoot.gameObject.SetActive(true);
            GameObject uiInst = GameObject.Instantiate(rewardUIPrefab);
            if (uiInst.TryGetComponent(out DataTableStoreManager ui))
            {
                // Passes the hero who operated the chest to the UI as its opener.
                ui.openner = optionScr.oprator;
            }
            // worldPositionStays is false, so the prefab keeps its own local layout under the UI
            // root.
            uiInst.transform.SetParent(targetRoot.transform,false);
            uiInst.SetActive(true);
        }


        // 强制游戏暂停并显示鼠标
        GlobalSettings.GamePlaySettings.isPause = true;
        Cursor.visible = true;

        // 根据打开者调整玩家输入状态
        if (optionScr.oprator == GlobalSettings.GamePlaySettings.mapScr.heroP1)
        {
            // 玩家1 打开
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(true, false);
        }

        // The two checks are independent; if the opener is neither hero, the input state is left
        // unchanged.
        if (optionScr.oprator == GlobalSettings.GamePlaySettings.mapScr.heroP2)
        {
            // 玩家2 打开
            GlobalSettings.GamePlaySettings.inGameEvents.SetPlayersInputState(false, true);
        }
        
        // Lowers the music to 80% of bgmVolume, for example from 1.0 to 0.8.
        AudioManager.Instance.SetBGMVolume(AudioManager.Instance.bgmVolume*0.8f);
        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(false);
    }

    private IEnumerator UpdateSpriteAfterAnim()
    {
        // This is scaled time, unlike the realtime waits used for drops.
        yield return new WaitForSeconds(0.5f);
        if (openedSprite != null) chestRenderer.sprite = openedSprite;
    }

    private IEnumerator ExecuteCustomDropRoutine()

    {
        if (inherentReward != null)
        {
            // 使用对象池管理固定奖励掉落物，并挂载到地图道具物品生成总栏
            GameObject inherent = ObjectPoolManager.Instance.GetObject(inherentReward, transform.position, transform.rotation);
            // The fixed reward is parented under the map's drop container, and InitAndDrop runs
            // only if it has a DropPackage.
            inherent.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            if (inherent.TryGetComponent(out DropPackage dp)) dp.InitAndDrop();
            yield return new WaitForSecondsRealtime(0.2f);
        }

        // Without a pool, only the fixed reward drops.
        if (dropPool == null || dropPool.Count == 0) yield break;


        for (int i = 0; i < dropCount; i++)
        {
            DropRewardEntry selected = GetWeightedItem(dropPool);
            if (selected != null)
            {
                // A pick whose globalID is zero or less, or is not in the table, spawns nothing
                // but still takes the 0.15s pause.
                if (selected.globalID > 0 && _masterTable != null)
                {
                    var entry = _masterTable.FirstOrDefault(x => x.Global_ID == selected.globalID);
                    // The spawn coroutine is awaited, so loads finish and drops appear in the
                    // order they were picked.
                    if (entry != null)
                    {
                        // 将加载打开的内容通过异步流平滑化执行

                        yield return StartCoroutine(LoadAndSpawnFromDB(entry));
                    }
                }
                yield return new WaitForSecondsRealtime(0.15f);
            }
        }
    }

    /// <summary>
    /// Without a LootManager, the draw uses the static weights. For example, weights [3,1] give a
    /// total of 4, and Random.Range(0,4) returns 0 to 3. Values 0, 1 and 2 fall below the running
    /// sum of 3 and pick the first entry, while 3 picks the second. A total of zero or less returns
    /// null.
    /// </summary>
    private DropRewardEntry GetWeightedItem(List<DropRewardEntry> pool)
    {
        if (LootManager.Instance == null)
        {
            // 静态固定比例备用 (防万一数值还没构建)
            int totalWeight = pool.Sum(x => x.weight);
            if (totalWeight <= 0) return null;
            int random = UnityEngine.Random.Range(0, totalWeight);
            int current = 0;
            foreach (var e in pool)
            {
                current += e.weight;
                if (random < current) return e;
            }
            // Reached only if the running sum never passes random, which can happen when some
            // weights are negative.
            return pool.Last();
        }

        // 使用动态权重
        float totalDynamicWeight = 0f;
        foreach (var e in pool)
        {
            string t = GetItemTypeByID(e.globalID);
            // The first pass only sums the dynamic weights. The second pass below relies on
            // GetDynamicWeight returning the same values.
            totalDynamicWeight += LootManager.Instance.GetDynamicWeight(e.globalID, t, e.weight);
        }

        // When all dynamic weights are zero, the first entry is returned instead of null.
        if (totalDynamicWeight <= 0f) return pool.FirstOrDefault();

        // The float overload of Random.Range can return totalDynamicWeight itself. That value
        // never falls below any running sum, so the loop finishes and pool.Last() is returned.
        float rand = UnityEngine.Random.Range(0f, totalDynamicWeight);

        float current_draw = 0f;
        foreach (var e in pool)
        {
            string t = GetItemTypeByID(e.globalID);
            current_draw += LootManager.Instance.GetDynamicWeight(e.globalID, t, e.weight);
            if (rand < current_draw) return e;
        }
        return pool.Last();
    }

    /// <summary>
    /// 奖励箱子直接计算：应该得到的品质
    /// </summary>
    private int GetGuaranteedQualityForAdvancedChest()
    {
        int currentRealStage = 1;
        if (GlobalSettings.GamePlaySettings.mapScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager != null)
        {
            // currentStage is shifted by one. Stages 1 to 2 give quality 1, stages 3 to 5 give 2,
            // and 6 or more give 3. For example, currentStage 4 becomes stage 5 and gives 2. If
            // any link in the chain is missing, the stage stays 1.
            currentRealStage = GlobalSettings.GamePlaySettings.mapScr.gameProgressScr.chapterManager.currentStage + 1;
        }
        
        if (currentRealStage >= 6) return 3;
        if (currentRealStage >= 3) return 2;
        return 1; // 前2阶段保底品质1
    }

    /// <summary>
    /// 查找玩家当前拥有的【同种族】武器的最高品质
    /// </summary>
    private int GetHeroEquippedWeaponQuality(Basic_CharactorController heroController, WeaponScriptObject targetWeaponData)
    {
        // -1 means no usable hero or weapon data, or no match; real levels are compared against
        // it.
        if (heroController == null || targetWeaponData == null || heroController.weapon_Scr == null)
            return -1;

        int maxQuality = -1;
        for (int i = 0; i < heroController.weapon_Scr.Length; i++)
        {
            Basic_Weapon weapon = heroController.weapon_Scr[i];
            if (weapon == null || weapon.weaponID <= 0) continue;
            
            // 匹配：武器ID一致，或者引用的WeaponScriptObject对象一致
            if ((weapon.Dofire.weaponData != null && weapon.Dofire.weaponData == targetWeaponData) || 
                weapon.weaponID == targetWeaponData.id)
            {
                // Among matching weapons, found by the same data reference or the same id, the
                // highest Dofire.level is kept.
                if (weapon.Dofire.level > maxQuality)
                {
                    maxQuality = weapon.Dofire.level;
                }
            }
        }
        return maxQuality;
    }

    private IEnumerator LoadAndSpawnFromDB(DataTableChest.MasterDatabaseEntry entry)
    {
        string address = entry.SOAddress;
        GameObject spawned = null;
        // The hero who operated the chest decides how the quality of a weapon drop is computed.
        GameObject hero = optionScr.oprator;


        // Type is compared exactly here. An entry whose Type matches none of the five branches
        // spawns nothing.
        if (entry.Type == "Weapon")
        {
            AsyncOperationHandle handle = Addressables.LoadAssetAsync<WeaponScriptObject>(address);
            // Yielding the handle waits for the Addressables load; a failed load leaves spawned
            // null.
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = GameObject.Instantiate(
                    GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab,
                    transform.position,
                    Quaternion.identity
                );
                Item_Weapon itemWeapon = spawned.GetComponent<Item_Weapon>();
                itemWeapon._isInitialized = true;
                itemWeapon.weaponData = (WeaponScriptObject)handle.Result;
                itemWeapon.itemName = itemWeapon.weaponData.id;
                
                int guaranteedQuality = GetGuaranteedQualityForAdvancedChest();
                Basic_CharactorController currentHero = hero != null ? hero.GetComponent<Basic_CharactorController>() : null;
                
                int heroQuality = GetHeroEquippedWeaponQuality(currentHero, itemWeapon.weaponData);
                // With a matching weapon, the drop is one level above the hero's and never below
                // the guarantee. Hero level 1 at guarantee 2 gives max(2,2) = 2. Hero level 4
                // gives 5, which is clamped to 4.
                if (heroQuality >= 0)
                {
                    // 玩家已经拥有同种族武器：取 玩家品质+1 与保底品质 中的较大者
                    int desiredQuality = Mathf.Max(heroQuality + 1, guaranteedQuality);
                    int finalQuality = Mathf.Clamp(desiredQuality, 0, 4); // 品质索引最高为4
                    itemWeapon.InitializeWeaponQuality(finalQuality);
                }
                else
                {
                    // 没有武器：按照章节保底规则生成
                    itemWeapon.GenerateQualityWithPity(guaranteedQuality);
                }
            }
        }
        else if (entry.Type == "Relic")
        {
            AsyncOperationHandle handle = Addressables.LoadAssetAsync<RelicData>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = GameObject.Instantiate(
                    GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab,
                    transform.position,
                    Quaternion.identity
                );
                spawned.GetComponent<RelicContainer>().Initialize((RelicData)handle.Result);
            }
        }
        else if (entry.Type == "WeaponMod")
        {
            AsyncOperationHandle handle = Addressables.LoadAssetAsync<WeaponModSO>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = GameObject.Instantiate(
                    GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab,
                    transform.position,
                    Quaternion.identity
                );
                spawned.GetComponent<WeaponModContainer>().Initialize((WeaponModSO)handle.Result);
            }
        }
        else if (entry.Type == "UsableItem")
        {
            AsyncOperationHandle handle = Addressables.LoadAssetAsync<GameObject>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = GameObject.Instantiate(
                    GlobalSettings.GamePlaySettings.gameProgressScr.itemContainerPrefab,
                    transform.position,
                    Quaternion.identity
                );
                ItemContainer itemContainer = spawned.GetComponent<ItemContainer>();
                // itemPrefab must be set before Initialize is called.
                itemContainer.itemPrefab = (GameObject)handle.Result;
                itemContainer.Initialize();
            }
        }
        else if (entry.Type == "Mutation")
        {
            // 变异体在散落时即时赋予
            AsyncOperationHandle handle = Addressables.LoadAssetAsync<GameObject>(address);
            yield return handle;
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                // A mutation spawns no object and is granted at once. It is recorded here because
                // the spawned check below skips it.
                UpgradeSkill_Basic skill = ((GameObject)handle.Result).GetComponent<UpgradeSkill_Basic>();
                if (skill != null)
                {
                    skill.GiveSkill();
                    if (LootManager.Instance != null)
                    {
                        LootManager.Instance.RecordDrop(entry.Global_ID, "Mutation");
                    }
                }
            }
        }

        // 如果成功生成了可以物理掉落的物体
        if (spawned != null)
        {
            if (LootManager.Instance != null)
            {
                // A drop is recorded only when an object was spawned, using the trimmed type.
                LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type.Trim());
            }
            ApplyPhysicalPop(spawned);
        }
    }

    private void ApplyPhysicalPop(GameObject obj)
    {

        // 将该对象作为物体散落
        if (obj == null) return;
        if (obj.TryGetComponent(out Item_ChestOutPut o))
        {
            o.active = true;
            // Integer Random.Range excludes its maximum, so the horizontal factor is -12 to 11
            // times vectorX1 and the height velocity is 40 to 54.
            o.XVelocity = UnityEngine.Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
            o.heightVelocity = UnityEngine.Random.Range(40, 55);
            if (GlobalSettings.GamePlaySettings.mapScr.dropThings != null)
                o.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
        }
        // 同步处理存在表现逻辑的组件
        if (obj.TryGetComponent(out DropPackage dp)) dp.InitAndDrop();
    }
}
