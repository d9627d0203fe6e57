/*
 * Runs one shop slot that prices, displays and sells a single catalog entry. InitializeFromTable
 * must be called first: it stores the entry, wires BeOperational, computes finalPrice from the
 * address price lookup, weapon quality and a stage multiplier, then starts LoadDisplayDataRoutine,
 * which loads the asset by its Type through Addressables and fills the prompt via UpdateUI.
 * DoOption is ignored until that load yields an asset; a buyer with enough coins is charged and
 * LoadAndSpawn drops the matching pickup or grants a mutation. HandleRecycle refunds 80% instead,
 * and _isPurchased lets only one of the two happen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class StoreItem : ItemContainer
{
    [Header("商店引用")]
    public MerchantController merchantScr;
    /// <summary>
    /// Null until InitializeFromTable runs; SetPriceMultiplier checks it before use.
    /// </summary>
    private GachaTableMachine.MasterDatabaseEntry _entry;
    /// <summary>
    /// Stays null when the load fails or the type matches no branch, which keeps DoOption a no-op.
    /// </summary>
    private object _loadedAsset; 
    /// <summary>
    /// Quality level: it sets the prompt colour for every type, but scales price and stats only for
    /// weapons; non-weapons keep 1.
    /// </summary>
    private int _randomLevel = 1; 
    private float _currentPriceMultiplier = 1.0f;
    /// <summary>
    /// Kept so that SetPriceMultiplier can rebuild the prompt text without reloading the asset.
    /// </summary>
    private string _cachedBodyText = ""; 
    private bool _isLoading;
    public AudioClip failAudio;
    /// <summary>
    /// Set by whichever of purchase or recycle happens first; both check it and return early
    /// afterwards.
    /// </summary>
    private bool _isPurchased = false;


    /// <summary>
    /// Never below 1, because both places that set it clamp with Mathf.Max.
    /// </summary>
    public int finalPrice { get; private set; }

    public void InitializeFromTable(GachaTableMachine.MasterDatabaseEntry entry, float stageMultiplier = 1.0f, int presetQuality = -1)
    {
        _entry = entry;
        _currentPriceMultiplier = stageMultiplier;
        // Reuses an existing BeOperational or adds one, so the slot works on prefabs without it.
        operationalScript = GetComponent<BeOperational>();
        if (operationalScript == null)
        {
            operationalScript = gameObject.AddComponent<BeOperational>();
        }

        operationalScript.optionCode = this; // 绑定回调
        operationalScript.canRecycle = false; // 禁止回收
        operationalScript.recycleOutputPrefab = null; // 回收产出提示（可选，通常是一个选中的光效或者提示图标）

        // 当菜单界面确认回收时，执行此方法
        operationalScript.onRecycleSuccess += HandleRecycle;

        // The fallback of 100 applies only when no UnlockDataManager exists.
        int basePrice = 100;
        if (UnlockDataManager.Instance != null)
        {
            // 🌟 核心：查价格数据库！如果没导入，默认给 100
            basePrice = UnlockDataManager.Instance.GetPriceByAddress(entry.SOAddress);
        }
        // 1. 只有武器需要 Roll 品质
        if (_entry.Type.Trim() == "Weapon")
        {
            // 如果传了 presetQuality (比如来自存档的 10)，就死死套用它。
            // 如果没传 (默认为 -1)，则去随机 Roll 一个品质。
            _randomLevel = presetQuality >= 0 ? presetQuality : RollRandomLevel();

            // 🌟 让价格随品质动态变化 (防止控制台传入神话武器却便宜买到)
            float actualMultiplier = QualityManager.GetRandomMultiplier(_randomLevel);
            float standardMultiplier = QualityManager.GetRandomMultiplier(1); 

            // 按照比例重算基础售价
            basePrice = Mathf.RoundToInt(basePrice * (actualMultiplier / standardMultiplier));
        }

        // 2. 🌟 加上关卡倍率计算最终价格
        finalPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * _currentPriceMultiplier));

        // Started after finalPrice is set, so UpdateUI formats the correct price once the asset
        // arrives.
        StartCoroutine(LoadDisplayDataRoutine());
    }

    /// <summary>
    /// 商店等级提升时，动态刷新物品售价
    /// </summary>
    public void SetPriceMultiplier(float multiplier)
    {
        // The price is rebuilt from the base each time, not scaled from the old finalPrice, so
        // repeated calls do not compound multipliers or rounding.
        _currentPriceMultiplier = multiplier;

        // 重新从已缓存的 Excel 数据中提取底价
        int basePrice = 100;
        if (UnlockDataManager.Instance != null && _entry != null)
        {
            basePrice = UnlockDataManager.Instance.GetPriceByAddress(_entry.SOAddress);
        }

        // 武器需要应用品质价格弹性
        if (_entry != null && _entry.Type.Trim() == "Weapon")
        {
            float actualMultiplier = QualityManager.GetRandomMultiplier(_randomLevel);
            float standardMultiplier = QualityManager.GetRandomMultiplier(1);
            
            // 乘以武器品质带来的真实售价倍率
            basePrice = Mathf.RoundToInt(basePrice * (actualMultiplier / standardMultiplier));
        }

        // 🌟 买方市场结算
        finalPrice = Mathf.Max(1, Mathf.RoundToInt(basePrice * _currentPriceMultiplier));

        // 如果已经加载出资料了，立刻刷新它身上的冒泡 UI 上的金币数字！
        if (operationalScript != null && _entry != null)
        {
            // Reuses the current name and sprite; if loading is still running,
            // LoadDisplayDataRoutine later overwrites the prompt with the new finalPrice anyway.
            UpdateUI(operationalScript.itemName, spriteRenderer != null ? spriteRenderer.sprite : null, _cachedBodyText);
        }
    }

    private int RollRandomLevel()
    {
        // Random.value lies in [0, 1], so level 1 comes up about 85% of the time and level 2 about
        // 15%.
        return UnityEngine.Random.value < 0.85f ? 1 : 2;
    }

    private IEnumerator LoadDisplayDataRoutine()
    {
        // While this is true, DoOption refuses to sell.
        _isLoading = true;
        string adr = _entry.SOAddress;
        // The null-conditional Trim here lets an entry without a Type fall through every branch.
        string type = _entry.Type?.Trim();

        if (type == "Weapon")
        {
            var h = Addressables.LoadAssetAsync<WeaponScriptObject>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                _loadedAsset = h.Result;
                // Called before the damage fields are read below.
                h.Result.readWeaponSheet();

                // 拼装武器预览说明文案
                float multiplier = QualityManager.GetRandomMultiplier(_randomLevel);
                // With bulletDamage 10 and multiplier 1.2 this is 12; if it rounds to 0 the
                // special damage is shown, and multibullets 3 appends " x3".
                int rolledDmg = Mathf.RoundToInt(h.Result.bulletDamage * multiplier);
                int rolledSpecial = Mathf.RoundToInt(h.Result.specialDamage * multiplier);
                string mainDmgStr = (rolledDmg > 0 ? rolledDmg : rolledSpecial).ToString() +
                    (h.Result.multibullets > 1 ? $" x{h.Result.multibullets}" : "");

                // 使用第 114 号(伤害) 和 115 号(弹药) 的动态游戏字典
                _cachedBodyText = $"{GlobalSettings.GamePlaySettings.GetGameString(114)}: {mainDmgStr}  " +
                                  $"{GlobalSettings.GamePlaySettings.GetGameString(115)}: {h.Result.ammoRoom}";

                // 调用封装好的 UI 渲染
                UpdateUI(h.Result.id, h.Result.weaponSprite, _cachedBodyText);
            }
        }
        else if (type == "Relic")
        {
            var h = Addressables.LoadAssetAsync<RelicData>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                _loadedAsset = h.Result;

                // 生成神器的动态说明文案
                _cachedBodyText = GetRelicFullDescription(h.Result);

                // 调用封装好的 UI 渲染
                UpdateUI(h.Result.nameID, h.Result.icon, _cachedBodyText);
            }
        }
        else if (type == "WeaponMod")
        {
            var h = Addressables.LoadAssetAsync<WeaponModSO>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                _loadedAsset = h.Result;

                // 词条本身就带彩色描述，直接接管
                _cachedBodyText = h.Result.GetModFullDescription(true);

                // 调用封装好的 UI 渲染
                UpdateUI(h.Result.modID, h.Result.icon, _cachedBodyText);
            }
        }
        else if (type == "UsableItem")
        {
            var h = Addressables.LoadAssetAsync<GameObject>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                _loadedAsset = h.Result;
                this.itemPrefab = h.Result;

                // 消耗品：没有正文，使用默认描述布局
                ItemUse iu = h.Result.GetComponent<ItemUse>();
                // A null body makes UpdateUI pick the short layout; without an ItemUse the prompt
                // is not updated, but the slot can still be bought.
                _cachedBodyText = null;
                if (iu != null)
                {
                    UpdateUI(iu.nameID, iu.itemSprite, null);
                }
            }
        }

        // Reset even after a failed load; _loadedAsset then stays null and buying remains blocked.
        _isLoading = false;
    }

    /// <summary>
    /// 动态构造遗物的完美 Buff 描述（读取底层真实数值，支持概率和数值自适应展示）
    /// </summary>
    private string GetRelicFullDescription(RelicData data)
    {
        // The description key is nameID × 10 + 1, so nameID 12 reads string 121.
        string baseDesc = GlobalSettings.GamePlaySettings.GetGameString(data.nameID * 10 + 1);

        // 1. 优先读取 SO 中配置的面板数值
        float rawValue = data.effectValue;

        // 2. 如果面板数值为 0（适配所有把数值藏在 Prefab 首个 Buff 里的遗物），自动穿透读取底层 Prefab 挂载的真实数值
        if (Mathf.Approximately(rawValue, 0f) && data.buffPrefab != null)
        {
            Basic_Buff buff = data.buffPrefab.GetComponent<Basic_Buff>();
            if (buff != null && buff.Modifiers != null && buff.Modifiers.Length > 0)
            {
                rawValue = buff.Modifiers[0].Value;
            }
        }

        // 3. 智能判断格式化展示逻辑：小于 1 且大于 0 的浮点数（如 0.25 概率或 0.05）转换为百分比整数；大于等于 1 的数值（如 50 硬币或 2 次跳跃）直接取整作为原生数字
        int displayValue;
        // Fractions become percentages: 0.25 gives 25 and -0.1 gives -10, while 50 stays 50 and 0
        // stays 0.
        if (Mathf.Abs(rawValue) < 1f && rawValue != 0f)
        {
            displayValue = Mathf.RoundToInt(rawValue * 100f);
        }
        else
        {
            displayValue = Mathf.RoundToInt(rawValue);
        }

        // 4. 直接填充 Localization.cs 第 x0 行行尾自带的 {0} 占位符
        try
        {
            // string.Format throws a FormatException on malformed placeholders; the catch then
            // returns the unformatted text.
            return string.Format(baseDesc, displayValue);
        }
        catch
        {
            return baseDesc; // 兜底防报错
        }
    }

    // 🌟 提取出的统一渲染方法，彻底干掉重复代码
    private void UpdateUI(int nameID, Sprite icon, string formattedBodyText)
    {
        // The icon is replaced only when one was loaded; otherwise the current sprite stays.
        if (spriteRenderer != null && icon != null)
        {
            spriteRenderer.sprite = icon;
        }

        if (operationalScript != null)
        {
            operationalScript.itemName = nameID;

            // 品质染色
            Color qColor = QualityManager.GetQualityColor(_randomLevel);
            // The prompt colour follows _randomLevel for every item type.
            operationalScript.clr = qColor;

            // 金币强制金色
            string goldHex = "FFD700";
            string priceStr = string.Format("{0} {1}", finalPrice, GlobalSettings.GamePlaySettings.GetGameString(28));

            // 🌟 根据有无 Buff 文本，智能切换弹窗布局
            if (!string.IsNullOrEmpty(formattedBodyText))
            {
                // [有 Buff 文本] 使用 actionInfo = 0
                // 面板会自动排版为：第一行=>标题=>换行=>金币=>换行=>三行文字，且不画灰色框
                operationalScript.actionInfo = 0;
                operationalScript.actionCondition = $"<color=#{goldHex}>{priceStr}</color>\n<color=white>{formattedBodyText}</color>";
            }
            else
            {
                // [没有长文] 使用 actionInfo = nameID*10+1
                // 面板会自动排版为：第一行=>金币=>换行=>第二行=>标题=>描述，并画灰色框
                operationalScript.actionCondition = $"<color=#{goldHex}>{priceStr}</color>";
                // The key nameID × 10 + 1 is the same description string that
                // GetRelicFullDescription reads.
                operationalScript.actionInfo = nameID * 10 + 1;
            }
        }
    }

    public override void DoOption()
    {
        // Blocks sales until the display load has finished with an asset.
        if (_isLoading || _loadedAsset == null) return;
        OnPickedUp(operationalScript.oprator);
    }

    void OnPickedUp(GameObject picker)
    {
        // A null operator or an already settled slot ends the call.
        if (picker == null || _isPurchased) return;
        Basic_CharactorController c = picker.GetComponent<Basic_CharactorController>();
        if (c == null) return;

        if (c.backPackScr.coin >= finalPrice)
        {
            // Locked before the charge and before the async spawn, so further operations during
            // loading cannot charge twice.
            _isPurchased = true; // 立刻锁死状态

            // 🌟 购买成功：瞬间关闭交互和回收权限
            if (operationalScript != null)
            {
                operationalScript.canBeOption = false;
                operationalScript.canRecycle = false;
            }
            c.backPackScr.coin -= finalPrice;
            if (c.playerUIManager != null) c.playerUIManager.FreshCoinUI();
            if (merchantScr != null) merchantScr.BuyOne();
            StartCoroutine(LoadAndSpawn(_entry, picker));
        }
        else
        {
            // Failure charges nothing; it notifies the merchant, plays failAudio if set and floats
            // red text over the player.
            if (merchantScr != null) merchantScr.NoMoney();
            if (failAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(failAudio, transform.position, 1.0f);
            }
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, picker, Color.red, GlobalSettings.GamePlaySettings.GetGameString(32) ?? "", 30);
        }
    }

    /// <summary>
    /// 处理商店物品被玩家丢弃回收兑换金币
    /// </summary>
    private void HandleRecycle()
    {
        // Blocks a refund after a purchase or an earlier recycle.
        if (_isPurchased) return;

        _isPurchased = true;
        // 防误判套现：立即挂起交互状态和操作判定
        if (operationalScript != null)
        {
            operationalScript.canBeOption = false;
            operationalScript.canRecycle = false;
        }

        // 按照 80% 比例退还金币 (最低不低于 1 金)
        int refundAmount = Mathf.RoundToInt(finalPrice * 0.8f);
        if (refundAmount <= 0) refundAmount = 1;

        // The refund goes to the current operator; without one, nothing is paid, but the slot is
        // still destroyed.
        GameObject p = operationalScript.oprator;
        if (p != null)
        {
            var playerScript = p.GetComponent<Basic_CharactorController>();
            if (playerScript != null)
            {
                playerScript.backPackScr.coin += refundAmount;
                if (playerScript.playerUIManager != null) playerScript.playerUIManager.FreshCoinUI();
                
                // 播放退币提示
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.normalText, p, Color.yellow, $"+{refundAmount}{GlobalSettings.GamePlaySettings.GetGameString(28)}", 30);
            }
        }
        // The merchant is notified through BuyOne on recycle as well as on purchase.
        if (merchantScr != null) merchantScr.BuyOne();
        

        Destroy(gameObject);
    }


    // 新的原位异步加载
    private IEnumerator LoadAndSpawn(GachaTableMachine.MasterDatabaseEntry entry, GameObject picker)
    {
        GameObject hero = picker;
        string adr = entry.SOAddress;
        string type = entry.Type.Trim();
        GameObject spawned = null;

        // The mutation type is handled only here; LoadDisplayDataRoutine has no branch for it.
        if (type == "Mutation")
        {
            // 变异逻辑 (手动挂载，不走掉落容器，无特效)
            var h = Addressables.LoadAssetAsync<GameObject>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                UpgradeSkill_Basic up = h.Result.GetComponent<UpgradeSkill_Basic>();
                // GiveSkill is called on the loaded prefab's component directly, without
                // instantiating it.
                if (up != null) up.GiveSkill();

                // 直接处理账本，不再调用 generate 方法避免空引用
                if (LootManager.Instance != null)
                    LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type);
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText( GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,hero, Color.cyan, "获得变异: " + entry.noteName, 35);
            }
            // This path ends here with its own cyan message instead of the shared text below.
            yield break;
        }

        // 掉落物容器生成逻辑
        if (type == "Weapon")
        {
            var h = Addressables.LoadAssetAsync<WeaponScriptObject>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.weaponPrefab, transform.position, Quaternion.identity);
                Item_Weapon iw = spawned.GetComponent<Item_Weapon>();
                iw.weaponData = h.Result;
                iw.itemName = h.Result.id;
                iw._isInitialized = true;
                // The stored _randomLevel is passed on, so the spawned weapon has the quality that
                // set its price.
                iw.InitializeWeaponQuality(this._randomLevel);
            }
        }
        else if (type == "Relic")
        {
            var h = Addressables.LoadAssetAsync<RelicData>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.relicPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<RelicContainer>().Initialize(h.Result);
            }
        }
        else if (type == "WeaponMod")
        {
            var h = Addressables.LoadAssetAsync<WeaponModSO>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.modPrefab, transform.position, Quaternion.identity);
                spawned.GetComponent<WeaponModContainer>().Initialize(h.Result);
            }
        }
        else if (type == "UsableItem")
        {
            var h = Addressables.LoadAssetAsync<GameObject>(adr);
            yield return h;
            if (h.Status == AsyncOperationStatus.Succeeded)
            {
                spawned = Instantiate(GlobalSettings.GamePlaySettings.gameProgressScr.itemContainerPrefab, transform.position, Quaternion.identity);
                ItemContainer ic = spawned.GetComponent<ItemContainer>();
                ic.itemPrefab = h.Result;
                ic.Initialize();
            }
        }

        // A drop is recorded only when a pickup was actually spawned.
        if (spawned != null)
        {
            // --- 商店全局战果账本记录 ---
            if (LootManager.Instance != null)
            {
                LootManager.Instance.RecordDrop(entry.Global_ID, entry.Type);
            }

            Item_ChestOutPut item = spawned.GetComponent<Item_ChestOutPut>();
            if (item != null)
            {
                item.active = true;
                // The horizontal speed is an integer from -12 to 11 scaled by vectorX1; the lift
                // is 40 to 49.
                item.XVelocity = UnityEngine.Random.Range(-12, 12) * GlobalSettings.GamePlaySettings.vectorX1;
                item.heightVelocity = UnityEngine.Random.Range(40, 50);
                item.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            }
        }
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, picker, Color.green, GlobalSettings.GamePlaySettings.GetGameString(91) ?? "", 30);
        // The slot removes itself after the pickup is spawned and the message is shown.
        Destroy(gameObject);
    }
}
