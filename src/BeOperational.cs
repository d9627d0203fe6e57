/*
 * Lets a nearby character act on an object by a tap (DoOption) or a timed hold (StartHolding, then
 * HandleLongPress each frame), with swapHoldAndTap choosing which gesture runs the option path and
 * which recycles. The option path goes through ExecuteOption, which may defer to a ChestChallenge
 * on the same object before hiding ShowEffect and raising onOption. Recycling pays the operator
 * coins from CalculateItemPrice times recycleRate, spawns an optional drop, raises
 * onRecycleSuccess and destroys the object. The hold fields are shared by StartHolding,
 * CancelHolding, HandleLongPress and DoRecycle.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 可操作物体：Player 靠近后可触发操作
/// 开启自动操作时，靠近即触发操作
/// 单按与长按分别对应使用(Option)与分解(Recycle)，可通过 swapHoldAndTap 互换
/// </summary>

public class BeOperational : MonoBehaviour
{
    //本地化ID显示
    [Header("基础交互配置")]
    [Tooltip("操作对象名称 (本地化ID)")]
    public int itemName; //此物品的名称，可以直接输出到信息中。比如1176

    /// <summary>
    /// AutoOption checks this each frame together with canBeOption. While both are true, every hero
    /// within 5 units triggers DoOption on every frame it stays in range.
    /// </summary>
    [Tooltip("是否自动操作 (靠近即触发)")]
    public bool autoOption;//勾选后，玩家靠近此物品时会自动操作此物品

    [Tooltip("是否可以操作")]
    public bool canBeOption = true;

    /// <summary>
    /// A value of zero or less blocks StartHolding, HandleLongPress, DoOption and ExecuteOption,
    /// but not a direct DoRecycle call. Nothing in this class decrements it.
    /// </summary>
    [Tooltip("剩余可操作次数")]
    public int useNum = 1;//可操作次数为 0 时不再响应操作

    [Tooltip("显示特效")]
    public GameObject ShowEffect;

    /// <summary>
    /// Set by StartHolding, DoOption and ExecuteOption. The walk-away check, the recycle payout and
    /// the floating text read it, so a null operator pays no coins.
    /// </summary>
    [Tooltip("当前的操作者")]
    public GameObject oprator;//当前的操作者

    /// <summary>
    /// GetName and CalculateItemPrice read public fields named itemName and price from its runtime
    /// type, and only when they are declared as int.
    /// </summary>
    [Tooltip("持有 itemName 字段的脚本引用")]
    public MonoBehaviour optionCode;//可操作的物体数据引用；传进来它就可以通过反射获取到它的 itemName ，而无需去引用具体哪个属性

    [Tooltip("操作功能编号")]
    public int actionFunc;
    [Tooltip("操作提示条件文字")]
    public string actionCondition;
    [Tooltip("操作详细说明 (本地化ID)")]
    public int actionInfo;
    [Tooltip("UI显示颜色")]
    public Color clr = Color.white;
    [Tooltip("UI纵向偏移量")]
    public float offsetY = 5f;

    [Header("操作模式配置")]
    [Tooltip("开启后：长按触发使用(Option)，单按触发分解(Recycle)。关闭时：默认单按使用，长按分解")]
    public bool swapHoldAndTap = false;

    [Header("分解/长按功能配置")]
    [Tooltip("是否允许长按/分解")]
    public bool canRecycle = false;
    [Tooltip("分解后额外产出的物体预制体 (非必填，若只需金币可留空)")]
    public GameObject recycleOutputPrefab;
    /// <summary>
    /// Seconds of accumulated Time.deltaTime before the hold enters the triggering state.
    /// Completion follows about 0.05 s later.
    /// </summary>
    [Tooltip("长按所需时间")]
    public float holdThreshold = 1.2f;
    [Tooltip("分解音效")]
    public AudioClip recycleAudio;

    [Header("回收收益配置")]
    [Tooltip("回收价值比例 (默认 80%)")]
    public float recycleRate = 0.8f;
    [Tooltip("兜底物品价值 (未能从数据读取价格时使用)")]
    public int defaultItemPrice = 100;

    // 外部事件
    public event System.Action onOption;
    public event System.Action onRecycleSuccess;

    // 长按状态
    public float holdTimer = 0f;
    /// <summary>
    /// isHolding marks an active hold. isTriggering marks that holdThreshold was reached, after
    /// which CancelHolding does nothing until completion or DoRecycle clears it.
    /// </summary>
    public bool isHolding = false;
    public bool isTriggering = false;  // 长按已到达阈值的触发态
    /// <summary>
    /// Counts time spent in the triggering state. HandleLongPress completes the hold once it
    /// reaches 0.05 s.
    /// </summary>
    private float _completeTimer = 0f;
    private float _completeHoldTime = 0.15f;

    // 长按进度 0~1（用于 UI 显示）
    public float holdProgress => Mathf.Clamp01(holdTimer / holdThreshold);

    // 当前是否处于长按操作中
    public bool IsHolding => isHolding;
    // 当前是否已触发长按完成
    public bool IsTriggering => isTriggering;

    /// <summary>
    /// Both steps run every frame while the component is enabled. OnDisable cancels any hold that
    /// has not yet reached the triggering state.
    /// </summary>
    void Update()
    {
        AutoOption();
        HandleLongPress();
    }

    void OnEnable()
    {
        // Re-shows the effect on every enable, and ExecuteOption hides it when the option fires.
        if (ShowEffect)
        {
            ShowEffect.SetActive(true);
        }
    }

    // ====================== 长按处理 ======================
    void HandleLongPress()
    {
        // 未处于长按、或无剩余次数、或配置不允许，直接返回
        if (!isHolding || useNum <= 0 || !(swapHoldAndTap ? canBeOption : canRecycle))
        {
            return;
        }

        // 检查操作者是否走开
        if (oprator != null && Vector2.Distance(transform.position, oprator.transform.position) > 8f)
        {
            // Beyond 8 units the hold is cancelled. CancelHolding ignores a hold that is already
            // triggering, so such a hold stays frozen here every frame until the operator returns
            // within range.
            CancelHolding();
            return;
        }

        // Reaching the threshold and completing take separate frames. The frame that hits
        // holdThreshold clamps the timer, enters triggering and returns, and later frames add to
        // _completeTimer. With holdThreshold 1.2 at 60 fps, completion comes about 75 frames,
        // roughly 1.25 s, after StartHolding.
        bool targetReached = false;

        if (!isTriggering)
        {
            // 正常计时阶段
            holdTimer += Time.deltaTime;
            if (holdTimer >= holdThreshold)
            {
                holdTimer = holdThreshold;
                isTriggering = true;
                _completeTimer = 0f;
                return;
            }
        }
        else
        {
            // 到达阈值后继续按住片刻触发完成
            _completeTimer += Time.deltaTime;
            if (_completeTimer >= 0.05f)
            {
                targetReached = true;
            }
        }

        if (targetReached)
        {
            // State is cleared before dispatching so the same hold cannot complete twice. In swap
            // mode the hold runs ExecuteOption, otherwise DoRecycle, which destroys the object.
            isHolding = false;
            isTriggering = false;
            holdTimer = 0f;
            _completeTimer = 0f;
            
            if (swapHoldAndTap)
            {
                ExecuteOption(oprator);
            }
            else
            {
                DoRecycle();
            }
        }
    }

    // ====================== 开始/重置长按 (由外部驱动调用) ======================
    public void StartHolding(GameObject operater)
    {
        // Uses the same permission test as HandleLongPress. A refused start leaves earlier hold
        // state as it was, while an accepted start restarts both timers from zero, even in the
        // middle of a hold.
        if (useNum <= 0 || !(swapHoldAndTap ? canBeOption : canRecycle))
        {
            return;
        }

        oprator = operater;
        isHolding = true;
        isTriggering = false;
        holdTimer = 0f;
        _completeTimer = 0f;
    }

    /// <summary>
    /// 释放按键，取消长按进度（在触发态前有效）
    /// </summary>
    public void CancelHolding()
    {
        // Once the threshold is reached the hold can no longer be withdrawn.
        if (isTriggering) return;

        isHolding = false;
        isTriggering = false;
        holdTimer = 0f;
        _completeTimer = 0f;
    }

    // ====================== 操作执行 ======================
    public void DoOption(GameObject operater)
    {
        if (useNum <= 0)
        {
            return;
        }

        oprator = operater;

        // In swap mode a tap recycles at once, destroying the object, with no hold needed.
        // Otherwise the tap runs the option path.
        if (swapHoldAndTap)
        {
            // 互换模式：短按 = 分解
            if (canRecycle)
            {
                DoRecycle();
            }
        }
        else
        {
            // 普通模式：短按 = Option
            if (canBeOption)
            {
                ExecuteOption(operater);
            }
        }
    }

    /// <summary>
    /// 执行 Option 效果（触发 onOption 事件）
    /// </summary>
    private void ExecuteOption(GameObject operater)
    {
        // Rechecked here because HandleLongPress calls this directly without passing through
        // DoOption.
        if (!canBeOption || useNum <= 0)
        {
            return;
        }

        oprator = operater;

        // 挑战机制检查（如 ChestChallenge，若挑战未触发则先开始挑战）
        if (TryGetComponent(out ChestChallenge challenge))
        {
            if (!challenge.isTriggered)
            {
                challenge.StartChallenge();
                return;
            }
            else if (!challenge.isFinished)
            {
                return;
            }
        }

        if (ShowEffect)
        {
            ShowEffect.SetActive(false);
        }

        onOption?.Invoke();
    }

    /// <summary>
    /// 执行分解回收
    /// </summary>
    public void DoRecycle()
    {
        // 重置状态
        isHolding = false;
        // Clearing here matters because a tap can reach DoRecycle while a hold is in progress.
        isTriggering = false;
        holdTimer = 0f;
        _completeTimer = 0f;

        // 分解收益
        GiveRecycleGoldToPlayer();

        // 音效播放
        if (recycleAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(recycleAudio, transform.position);
        }

        // 产出额外物体
        if (recycleOutputPrefab != null)
        {
            // The drop spawns at this object's position and rotation. A DropPackage on it is
            // started first, and it is then reparented under the map's dropThings holder when a
            // map exists.
            GameObject dropObj = Instantiate(recycleOutputPrefab, transform.position, transform.rotation);
            if (dropObj.TryGetComponent(out DropPackage drop))
            {
                drop.InitAndDrop();
            }
            if (GlobalSettings.GamePlaySettings.mapScr != null)
            {
                dropObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.dropThings.transform);
            }
        }

        // 触发完成事件并销毁物体
        onRecycleSuccess?.Invoke();
        // Handlers run before Destroy, and Unity defers the actual destruction to the end of the
        // frame.
        Destroy(gameObject);
    }

    // ====================== 分解逻辑 ======================
    private void GiveRecycleGoldToPlayer()
    {
        // Without an operator, a Basic_CharactorController or a backpack, no coins, sound or text
        // are given, but DoRecycle still finishes and destroys the object.
        if (oprator == null) return;

        Basic_CharactorController playerCtrl = oprator.GetComponent<Basic_CharactorController>();
        if (playerCtrl == null || playerCtrl.backPackScr == null) return;

        // 计算金币收益 (四舍五入取整)
        int realPrice = CalculateItemPrice();
        // Rounded to the nearest int: a price of 100 at rate 0.8 pays 80, and a price of 3 pays 2
        // because 2.4 rounds down.
        int finalRecycleGold = Mathf.RoundToInt(realPrice * recycleRate);

        // 为玩家结算金币
        if (finalRecycleGold > 0)
        {
            // Only a positive amount is paid and announced, so a zero price or a zero rate gives
            // no coin feedback at all.
            playerCtrl.backPackScr.coin += finalRecycleGold;

            // 交互音效
            if (GlobalSettings.GamePlaySettings.gameProgressScr != null && GlobalSettings.GamePlaySettings.gameProgressScr.coinGetAudio != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(GlobalSettings.GamePlaySettings.gameProgressScr.coinGetAudio, transform.position);
            }

            // 更新 UI 展示
            if (playerCtrl.playerUIManager != null)
            {
                playerCtrl.playerUIManager.FreshCoinUI();
            }

            // 战局 HUD 飘字反馈
            if (GlobalSettings.GamePlaySettings.inGameEvents != null && GlobalSettings.GamePlaySettings.inGameEvents.inGameUI != null)
            {
                string coinName = GlobalSettings.GamePlaySettings.GetGameString(28); // 金币
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.normalText,
                    oprator,
                    Color.yellow,
                    string.Format("+{0} {1}", finalRecycleGold, coinName),
                    30);
            }
        }
    }

    /// <summary>
    /// Only the first matching component among Item_Weapon, RelicContainer and WeaponModContainer
    /// with its data set is asked for a price, using the data asset's name. A non-positive price
    /// falls through to a public int price field on optionCode, then to defaultItemPrice.
    /// </summary>
    private int CalculateItemPrice()
    {
        // 武器类
        if (TryGetComponent(out Item_Weapon itemWeapon) && itemWeapon.weaponData != null)
        {
            if (UnlockDataManager.Instance != null)
            {
                int price = UnlockDataManager.Instance.GetPriceByAddress(itemWeapon.weaponData.name);
                if (price > 0) return price;
            }
        }
        // 遗迹类
        else if (TryGetComponent(out RelicContainer itemRelic) && itemRelic.relicData != null)
        {
            if (UnlockDataManager.Instance != null)
            {
                int price = UnlockDataManager.Instance.GetPriceByAddress(itemRelic.relicData.name);
                if (price > 0) return price;
            }
        }
        // 武器模组类
        else if (TryGetComponent(out WeaponModContainer itemMod))
        {
            if (itemMod.modData != null && UnlockDataManager.Instance != null)
            {
                int price = UnlockDataManager.Instance.GetPriceByAddress(itemMod.modData.name);
                if (price > 0) return price;
            }
        }

        // 尝试通过反射兜底拿取 optionCode 中的 price 字段
        if (optionCode != null)
        {
            // Properties, or fields named price of another numeric type, are ignored and lead to
            // defaultItemPrice.
            var field = optionCode.GetType().GetField("price");
            if (field != null && field.FieldType == typeof(int))
            {
                return (int)field.GetValue(optionCode);
            }
        }

        // 兜底
        return defaultItemPrice;
    }

    void OnDisable()
    {
        // A hold that is already triggering keeps its flags, so it carries on completing if the
        // object is enabled again.
        CancelHolding();
    }

    // 靠近自动触发
    #region 自由畅玩

    void AutoOption()
    {
        // Each hero child of mapScr.heroes within 5 units gets DoOption, and CallInteraction is
        // passed this itemName.
        if (autoOption && canBeOption)
        {
            foreach (Transform item in GlobalSettings.GamePlaySettings.mapScr.heroes.transform)
            {
                if (Vector2.Distance(item.position, transform.position) < 5f)
                {
                    DoOption(item.gameObject);
                    GlobalSettings.GamePlaySettings.inGameEvents.CallInteraction(item.GetComponent<Basic_CharactorController>(), transform.position, this.itemName);
                }
            }
        }
    }
    #region 公共的
    public void GetName()
    {
        if (optionCode == null)
            return;
        // A missing field, or one not declared as int, leaves the current itemName unchanged.
        var field = optionCode.GetType().GetField("itemName");
        if (field != null && field.FieldType == typeof(int))
        {
            //给物体自己的 itemName 赋值
            itemName = (int)field.GetValue(optionCode);

        }
    }
    void Start()
    {
        // Start runs after this object's Awake calls, so a name read from optionCode overrides one
        // set in Awake, such as BuildingInteractController's buildingNameID.
        GetName();
    }
    #endregion

    #endregion
}
