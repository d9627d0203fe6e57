/*
 * Shows one weapon unlock node inside a scrollable panel and unlocks the weapon when the player
 * holds long enough. ForceRefresh reads price, required level, unlocked state and new state from
 * UnlockDataManager by autoAddress, then redraws the name, stats, lock mask and hint. Each frame,
 * Update shows a tooltip after the node has been highlighted for tipDelay and marks the item as
 * seen. HandleHoldProgress then builds up hold time from the pointer, the Enter key or the gamepad
 * south button while the node is affordable, and calls DoUnlock once holdTimeRequired is reached.
 * Two static fields hold the live tooltip and the node that owns it, and all nodes share them, so
 * each new tooltip replaces the previous one.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Text;
using GlobalSettings;

[RequireComponent(typeof(ButtonManager))]
public class WeaponUnlockNodeUI : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler
{
    [Header("--- 数据源 ---")]
    public WeaponScriptObject weaponData;

    /// <summary>
    /// Key for every UnlockDataManager lookup. It is hidden in the Inspector, and while it is null
    /// or empty ForceRefresh returns early and the UI keeps its earlier values.
    /// </summary>
    [HideInInspector]public string autoAddress; // 武器地址

    [Header("--- 核心配置 ---")]
    public int unlockPrice = 500;
    public int requiredFarLevel = 0;

    [Header("--- UI 引用 ---")]
    public Text weaponNameText;
    public Image weaponIcon;
    public GameObject lockMask;
    public Text lockHintText;

    [Header("--- 数值显示组件 ---")]
    public Text atkText;
    public Text ammoText;
    public Text fireRateText;
    public Text critRateText;

    [Header("--- 交互设置 ---")]
    public Image unlockFillImage;
    /// <summary>
    /// Image on lockMask whose alpha fades from maxAlpha toward 0 as hold progress rises.
    /// </summary>
    private Image maskImage;
    //创建一个可被复用的 StringBuilder，初始容量设为 128 字节（足以应对绝大多数描述文字）
    private StringBuilder sb = new StringBuilder(128);

    [Tooltip("新物品提示图标 (例如感叹号或 New 标签)")]
    public GameObject newItemNotifier; // 新增：新物品提示

    [Header("--- 外部预制体配置 ---")]
    public GameObject tipPanelPrefab;
    public RectTransform uiOverlayContainer;

    [Header("--- 特效与音效配置 ---")]
    public GameObject unlockEffectPrefab;
    public AudioClip chargeSound;
    public AudioClip unlockSound;
    private AudioSource currentChargeSource;

    /// <summary>
    /// Seconds of unscaled hold time. It grows at real time while holding and drains at double
    /// speed after release.
    /// </summary>
    private float currentHoldTimer;
    private float hoverTimer;
    private bool isHolding;
    private bool isUnlocked;
    private bool isLevelMet;
    /// <summary>
    /// Mask alpha used at zero hold progress and whenever the node is locked and idle.
    /// </summary>
    private float maxAlpha = 0.7058824f;
    public float tipDelay = 0.1f;
    public float holdTimeRequired = 1.2f;
    public float tipMargin = 5f;


    /// <summary>
    /// Shared by every node: the single live tooltip and the node that created it. Update compares
    /// against them to decide whether to build or destroy the tooltip.
    /// </summary>
    private static GameObject globalTipInstance;
    private static WeaponUnlockNodeUI currentActiveNode;
    private ScrollRect parentScrollRect;
    private ButtonManager myButtonManager;
    private Canvas _parentCanvas;
    private BuildingUIPanelController _parentPanel;

    private bool _isInitialized = false;

    void Awake()
    {
        // [修改] 从 weaponSheet.json 读取所有信息 (保留逻辑，确保统一)
        if (weaponData != null) weaponData.readWeaponSheet();

        // Parent lookups are cached once. The ScrollRect receives forwarded drag starts, and the
        // parent panel's canvas gates Update.
        parentScrollRect = GetComponentInParent<ScrollRect>();
        myButtonManager = GetComponent<ButtonManager>();
        if (lockMask) maskImage = lockMask.GetComponent<Image>();
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
    }

    private void OnEnable()
    {
        // Re-reads state on every enable, so a node shown again reflects unlocks and point changes
        // made while it was hidden.
        RefreshUI();
    }

    void Start()
    {
        // [修改] 从 weaponSheet.json 读取所有信息
        if (weaponData != null) weaponData.readWeaponSheet();
        RefreshUI();
    }

    void StartChargeSound()
    {
        // Only one charge source is held per node, so calling this every frame of a hold does not
        // stack sounds.
        if (currentChargeSource == null && chargeSound != null && AudioManager.Instance != null)
        {
            // 从音乐总管 (AudioManager) 提取一个专门用于手动管理的循环音效
            currentChargeSource = AudioManager.Instance.GetSFXForManualControl(chargeSound.name, 1.0f);
            if (currentChargeSource != null)
            {
                // Looping is set here because the pooled source is taken for manual control and
                // must keep playing for the whole hold.
                currentChargeSource.loop = true; // 确保它在我们控制声源期间是循环的
                currentChargeSource.Play();
            }
        }
    }

    void StopChargeSound()
    {
        if (currentChargeSource != null)
        {
            currentChargeSource.Stop();
            // Looping is cleared before the source goes back to the pool, and the field is nulled
            // so the next hold fetches a fresh source.
            currentChargeSource.loop = false; // 释放前解除循环
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.ReturnSFXToPool(currentChargeSource); // 放回对象池
            }
            currentChargeSource = null;
        }
    }

    // 供外部调用的标准刷新方法
    public void RefreshUI()
    {
        ForceRefresh();
    }

    private void ForceRefresh()
    {// 判空拦截：缺少数据或管理器时直接终止执行
        // These early returns leave the previous UI and _isInitialized untouched.
        if ( weaponData == null || UnlockDataManager.Instance == null)
        {
            return;
        }

        // 安全验证：强制使用锁定的 ID
        if (string.IsNullOrEmpty(autoAddress))
        {
            return;
        }

        // 全量实时评估当前条件（直接走万能门卫接口）
        unlockPrice = UnlockDataManager.Instance.GetPriceByAddress(autoAddress);
        requiredFarLevel = UnlockDataManager.Instance.GetUnlockPointByAddress(autoAddress);
        isUnlocked = UnlockDataManager.Instance.IsUnlockedByAddress(autoAddress);

        int farLevel;
        // A missing or non-numeric farLevel parses to 0, which meets only requirements of 0 or
        // less. For example, farLevel "3" against requiredFarLevel 4 gives isLevelMet false.
        int.TryParse(GamePlaySettings.GetSettingValue("farLevel"), out farLevel);
        isLevelMet = farLevel >= requiredFarLevel;

        // 渲染武器属性
        if (weaponNameText) weaponNameText.text = GamePlaySettings.GetGameString(weaponData.id);
        if (weaponIcon) weaponIcon.sprite = weaponData.weaponSprite;
        UpdateStatsDisplay();

        // 结合新状态重绘锁定状态与高亮通知
        UpdateLockState();
        UpdateNewItemStatus();

        _isInitialized = true;
    }

    private void UpdateNewItemStatus()
    {
        if (newItemNotifier == null || UnlockDataManager.Instance == null) return;

        // Unlocked items never show the new marker. For locked ones the manager alone decides,
        // whatever the level.
        if (isUnlocked)
        {
            newItemNotifier.SetActive(false);
            return;
        }

        // 移除上一级筛查层对 isLevelMet 的耦合，全权交予最底层的门卫判定真实状态
        bool isNewDiscovery = UnlockDataManager.Instance.IsNewDiscovery(autoAddress);
        newItemNotifier.SetActive(isNewDiscovery);
    }

    private void UpdateLockState()
    {
        if (isUnlocked)
        {
            if (lockMask) lockMask.SetActive(false);
            if (lockHintText) lockHintText.gameObject.SetActive(false);
            if (unlockFillImage) unlockFillImage.fillAmount = 0;
            return;
        }

        if (lockMask) lockMask.SetActive(true);
        // Every refresh resets the mask to full maxAlpha and the fill to 0, discarding any partly
        // faded hold display.
        if (maskImage) maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, maxAlpha);
        if (unlockFillImage) unlockFillImage.fillAmount = 0;

        if (lockHintText) 
        {
            lockHintText.gameObject.SetActive(true);
            // The hint shows the level requirement first, in red. Once the level is met it shows
            // the price, green if current points cover it and gray otherwise; for example, price
            // 500 with 300 points shows "500" in gray.
            if (!isLevelMet)
            {
                lockHintText.text = GamePlaySettings.GetGameString(16);
                lockHintText.color = Color.red;
            }
            else
            {
                bool hasEnough = UnlockDataManager.Instance.currentGrowPoints >= unlockPrice;
                lockHintText.text = unlockPrice.ToString();
                lockHintText.color = hasEnough ? Color.green : Color.gray;
            }
        }
    }

    void Update()
    {

        // 呼叫父级 Canvas (BuildingUIPanelController) 的运行状态网关——如果父级Canvas当前已经被隐藏，直接拒绝所有处理逻辑
        // 【核心防线】：核查父级 Panel，如果父级 Canvas 都已经关闭，彻底中止子节点逻辑
        // 【物理斩断拦截层】：如果自身的父级容器 Canvas 已被核心坞站隐藏（即用户按了 Esc 取消选择），彻底斩断子级逻辑
        if (_parentPanel != null && !_parentPanel.canvas.enabled)
        {
            // 安全闭环：如果在坞站彻底关闭时刚好有长按蓄力残留，立即清零安全退出
            if (currentHoldTimer > 0f) StopChargeSound();
            return; // 切除后续所有计算
        }


        // 快捷指令长按检测：检测是否获得 UI 系统焦点
        bool isFocused = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        // 使用 ButtonManager 来判断是否处于激活状态
        bool isActive = myButtonManager != null ? myButtonManager.isHighlighted : false;


        // Hover time builds only while the node is highlighted and not charging. Losing the
        // highlight or starting a charge resets hoverTimer and removes the tooltip if this node
        // owns it.
        if (myButtonManager != null && myButtonManager.isHighlighted && currentHoldTimer <= 0)
        {
            hoverTimer += Time.unscaledDeltaTime;
            // 使用基类偷瞄的物理判定码 isHighlighted 判断激活状态
            if (hoverTimer >= tipDelay && (currentActiveNode != this || globalTipInstance == null))
            {
                // 🚀 核心驱散特权：当悬停 tipDelay 成功且确认处于激活高亮焦点时，清除 New 状态
                if (UnlockDataManager.Instance != null && !string.IsNullOrEmpty(autoAddress))
                {
                    // 1. 执行业务逻辑：标记为已读
                    UnlockDataManager.Instance.MarkAsSeenByAddress(autoAddress);

                    // 2. 存档逻辑：由节点主动发起保存（符合“节点负责自己的存档”）
                    UnlockDataManager.Instance.SaveToDisk();

                    // 3. 即时视觉：立即关闭红点
                    if (newItemNotifier) newItemNotifier.SetActive(false);
                }

                CreateTipPanel();
            }
        }
        else
        {
            hoverTimer = 0f;
            if (currentActiveNode == this) DestroyTipPanel();
        }
        // Hold handling runs every frame after the hover check, whether or not the node is
        // highlighted.
        HandleHoldProgress(isFocused);
    }

    void HandleHoldProgress(bool isFocused)
    {
        //🎯 【核心修复】：安全拼接长按判定，防止 Null Reference
        bool isButtonHeld = isHolding;

        // 当节点被高亮激活且未明确按下鼠标时，才安全检测物理按键
        if (!isButtonHeld && isFocused)
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var gamepad = UnityEngine.InputSystem.Gamepad.current;

            isButtonHeld = (keyboard != null && keyboard.enterKey.isPressed) ||
                           (gamepad != null && gamepad.buttonSouth.isPressed);
        }

        // 条件：未解锁、等级满足、且积分足够
        bool canAfford = !isUnlocked && isLevelMet && (UnlockDataManager.Instance.currentGrowPoints >= unlockPrice);

        if (isButtonHeld && canAfford)
        {
            StartChargeSound();
            // With holdTimeRequired 1.2, unlocking happens after 1.2 s of continuous holding. The
            // early return skips drawing the fill in that frame.
            currentHoldTimer += Time.unscaledDeltaTime;
            if (currentHoldTimer >= holdTimeRequired)
            {
                DoUnlock();
                return;
            }
        }
        else
        {
            // 松开空格或鼠标训读条逐渐自动回退计时器
            if (currentHoldTimer > 0)
            {
                // Release drains at twice the charge rate, so a 0.6 s charge empties in 0.3 s. The
                // charge sound stops only when the timer reaches zero.
                currentHoldTimer -= Time.unscaledDeltaTime * 2f;
                if (currentHoldTimer <= 0)
                {
                    currentHoldTimer = 0f;
                    StopChargeSound();
                }
            }
            else
            {
                // With no charge and nothing held, the method returns before touching the fill and
                // mask, leaving what UpdateLockState drew.
                return;
            }
        }

        // Progress from 0 to 1 sets the fill directly and the mask alpha inversely. A timer of 0.6
        // out of 1.2 gives progress 0.5, fill 0.5 and alpha 0.5 × maxAlpha.
        float progress = Mathf.Clamp01(currentHoldTimer / holdTimeRequired);
        if (unlockFillImage) unlockFillImage.fillAmount = progress;
        if (maskImage) maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, (1f - progress) * maxAlpha);
    }
    private void DoUnlock()
    {
        // Points are consumed first, and the address is unlocked only if that succeeds. On failure
        // the timer drops to 0, so a fresh full hold is needed.
        if (UnlockDataManager.Instance.ConsumePoints(unlockPrice))
        {
            UnlockDataManager.Instance.ExecUnlockByAddress(autoAddress);

            // 实例化大尺寸特效容器
            if (unlockEffectPrefab != null)
            {
                GameObject effect = Instantiate(unlockEffectPrefab, uiOverlayContainer);
                // The effect is parented to the overlay container at this node's world position.
                // It is then moved to local z -20 and made the last sibling so it draws after the
                // container's other children.
                effect.transform.position = transform.position;

                // 🎯 强制设定 Z 坐标，防止被 UI 层级遮挡
                Vector3 effectPos = effect.transform.localPosition;
                effectPos.z = -20f;
                effect.transform.localPosition = effectPos;

                effect.transform.localScale = Vector3.one;
                effect.transform.SetAsLastSibling();
                // (实例化完毕后的控制交由容器上挂载的依赖组件自动管理)
            }

            // 调用全局统一播报管理器挂出解锁音效
            if (AudioManager.Instance && unlockSound != null)
            {
                AudioManager.Instance.PlaySFX(unlockSound.name, 1.0f);
            }

            // Hold state and the tooltip are cleared before RefreshUI reads the new unlocked
            // state. The parent WeaponUnlockManager, if there is one, then refreshes every node,
            // since spending points changes what the other nodes can afford.
            StopChargeSound();
            ResetUI();
            RefreshUI();
            // 向管理层打招呼，通知所有情报员接收已解锁的数据并更新
            GetComponentInParent<WeaponUnlockManager>()?.RefreshAllNodes();
        }
        else
        {
            currentHoldTimer = 0f;
        }
    }

    void ResetUI()
    {
        // Clears the mouse hold, timer, sound, fill and mask. DestroyTipPanel removes whichever
        // tooltip is current, even one owned by another node.
        isHolding = false;
        currentHoldTimer = 0f;
        StopChargeSound();
        if (unlockFillImage) unlockFillImage.fillAmount = 0f;
        if (maskImage) maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, maxAlpha);
        DestroyTipPanel();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button starts a pointer hold. Releasing, exiting or starting a drag ends
        // it.
        if (eventData.button != PointerEventData.InputButton.Left) return;
        isHolding = true;
    }
    public void OnPointerUp(PointerEventData eventData) { isHolding = false; }
    public void OnPointerEnter(PointerEventData eventData) { }
    public void OnPointerExit(PointerEventData eventData) { isHolding = false; }
    public void OnBeginDrag(PointerEventData eventData)
    {
        isHolding = false;
        // The drag start is forwarded to the parent ScrollRect so dragging across a node still
        // scrolls the list, and it cancels any hold.
        if (parentScrollRect) parentScrollRect.OnBeginDrag(eventData);
    }

    void OnDisable() 
    { 
        ResetUI(); 
        if (currentActiveNode == this) currentActiveNode = null;
    }

    void CreateTipPanel()
    {
        if (tipPanelPrefab == null || uiOverlayContainer == null) return;

        // 🎯 【核心修复】：清理容器中可能残留的旧提示气泡实例
        foreach (Transform child in uiOverlayContainer)
        {
            // Any child whose name contains "TipPanel" is destroyed, and the renamed clone below
            // also matches, so each call removes the previous tooltip. Destroy takes effect at the
            // end of the frame.
            if (child.name.Contains("TipPanel")) Destroy(child.gameObject);
        }

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);

        // 🎯 【核心修复】：强制更改实例名字，防止下次被循环销毁
        globalTipInstance.name = "TipPanel_Weapon_Clone";
        currentActiveNode = this;

        // Title and content are found by child name; if the prefab lacks either, that part is
        // skipped.
        Text titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        Text contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        // 🎯 构建嵌入标题行的动态状态标签
        string statusLabel = "";
        string colorHex = "#AAAAAA"; // 默认灰色

        // The status label depends on state. An unlocked item shows its level string if there is
        // one. Otherwise an unmet level requirement shows in red, then missing points in red, else
        // the ready string in green.
        if (isUnlocked)
        {
            string levelStr = UnlockDataManager.Instance.GetLevelString(autoAddress);
            if (!string.IsNullOrEmpty(levelStr))
            {
                statusLabel = string.Format(GamePlaySettings.GetGameString(332), levelStr);
            }
        }
        else if (!isLevelMet)
        {
            // The required level is shown halved. Even values format string 331 with level/2, and
            // odd values format string 347 with (level+1)/2, so 4 gives 2 and 5 gives 3.
            if (requiredFarLevel % 2 == 0)
            {
                statusLabel = string.Format(GlobalSettings.GamePlaySettings.GetGameString(331), requiredFarLevel / 2);
            }
            else
            {
                statusLabel = string.Format(GlobalSettings.GamePlaySettings.GetGameString(347), ((requiredFarLevel + 1) / 2));
            }
            colorHex = "#FF4444"; // 红色警告
        }
        else if (UnlockDataManager.Instance.currentGrowPoints < unlockPrice)
        {
            statusLabel = GamePlaySettings.GetGameString(333);
            colorHex = "#FF4444"; // 红色警告
        }
        else
        {
            statusLabel = GamePlaySettings.GetGameString(229);
            colorHex = "#00FF00";
        }

        // 🎯 标题块：拼接并显示（如：名称 [ 等级要求 ]）
        if (titleText != null)
        {
            string weaponName = GlobalSettings.GamePlaySettings.GetGameString(weaponData.id);
            titleText.text = weaponName ?? "";
            if (!string.IsNullOrEmpty(statusLabel))
            {
                // 文本换行拼接展示
                titleText.text += $"\n<size=22><color={colorHex}>{statusLabel}</color></size>";
            }
        }
        if (contentText != null)
        {
            // 🎯 优化：使用 Clear() 复用构建器，消除 GC 抖动
            sb.Clear();

            contentText.text = sb.ToString();
        }

        // The layout is rebuilt right away so the tooltip's rect size is final before it is
        // positioned.
        LayoutRebuilder.ForceRebuildLayoutImmediate(globalTipInstance.transform as RectTransform);
        PositionUIElement(globalTipInstance.transform as RectTransform, true);
    }

    void PositionUIElement(RectTransform rt, bool isTip)
    {
        Canvas parentCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // An overlay canvas needs a null camera for screen conversion; other render modes use
        // their worldCamera.
        Camera cam = parentCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : parentCanvas.worldCamera;

        Vector3 worldPos = transform.position;

        // 判断节点处于屏幕上半部分还是下半部分
        bool isTouchingTop = RectTransformUtility.WorldToScreenPoint(cam, worldPos).y > Screen.height * 0.5f;

        if (isTip)
        {
            rt.pivot = new Vector2(0.5f, isTouchingTop ? 1f : 0f);
            // The offset is half the node's height plus tipMargin, both scaled by lossyScale.y
            // into world units. Height 100, scale 0.01 and margin 5 give 0.5 + 0.05 = 0.55.
            float halfHeight = ((RectTransform)transform).rect.height * 0.5f * transform.lossyScale.y;
            float scaledMargin = tipMargin * transform.lossyScale.y; // 外部缩放时同步保持视觉间距一致

            float yOffset = isTouchingTop ? (-halfHeight - scaledMargin) : (halfHeight + scaledMargin);
            rt.position = worldPos + new Vector3(0, yOffset, 0);
        }

        // 将本地 z 坐标归零并重置缩放
        rt.localPosition = new Vector3(rt.localPosition.x, rt.localPosition.y, 0);
        rt.localScale = Vector3.one;
    }

    void DestroyTipPanel()
    {
        if (globalTipInstance) Destroy(globalTipInstance);
        // Both statics are cleared so any node may create the next tooltip.
        globalTipInstance = null;
        currentActiveNode = null;
    }
    void UpdateStatsDisplay()
    {
        // 内部辅助函数：安全赋值文本
        void SetText(Text t, string headId, string val)
        {
            if (t)
            {
                // headId is parsed as an integer string id; every caller passes a numeric literal.
                t.text = $"{GamePlaySettings.GetGameString(int.Parse(headId))}: {val}";
            }
        }
        if (weaponData == null) return;
        // 1. 攻击力
        int dmg = weaponData.bulletDamage > 0 ? weaponData.bulletDamage : weaponData.specialDamage;

        string dmgStr = dmg.ToString() + ((weaponData.multibullets > 1) ? $"x{weaponData.multibullets}" : "");
        SetText(atkText, "114", dmgStr);// 攻击力
        SetText(ammoText, "115", weaponData.ammoRoom.ToString());// 弹仓
        // The rate shown is 1/fireCDMx to one decimal, so 0.25 shows "4.0"; a value of 0 or less
        // shows "0.0".
        float fireRate = weaponData.fireCDMx > 0 ? (1f / weaponData.fireCDMx) : 0f;
        SetText(fireRateText, "117", fireRate.ToString("F1"));// 冷却时间
        // 单独处理暴击率，因为它在你的 JSON 里是小数
        if (critRateText)
        {
            // strkRt is formatted with "0.#" plus a percent sign, so 12.5 shows "12.5%" and 10
            // shows "10%".
            critRateText.text = $"{GamePlaySettings.GetGameString(118)}: {weaponData.strkRt.ToString("0.#")}%";
        }
    }
}
