/*
 * Manages one relic unlock node in a scrollable panel. It reads the node's price, required level
 * and unlock state for `autoAddress` from UnlockDataManager, then shows a lock mask and a hint.
 * The relic unlocks when the player holds the left pointer, Enter or the gamepad south button for
 * `holdTimeRequired` seconds while eligible. Each frame, Update handles hovering, which opens a
 * tip panel after `tipDelay` and marks the node seen, and then HandleHoldProgress fills the bar,
 * fades the mask and loops a charge sound. DoUnlock spends points, records the unlock, plays
 * effects, resets and refreshes this node, then asks a parent RelicUnlockManager to refresh all
 * nodes. The tip instance and the node that owns it are static, so every node shares them.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using System.Text;

[RequireComponent(typeof(ButtonManager))]
public class RelicUnlockNodeUI : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IPointerExitHandler
{
    [Header("--- 数据源 ---")]
    public RelicData relicData;

    [Tooltip("必须与 UnlockData.json 中的 SOAddress 一致")]
    public string autoAddress;

    /// <summary>
    /// Inspector defaults only; RefreshUI overwrites unlockPrice and requiredFarLevel from
    /// UnlockDataManager whenever autoAddress is set and the manager exists.
    /// </summary>
    public int unlockPrice = 300;      
    [Header("--- 核心配置 ---")]
    public int requiredFarLevel;    
    /// <summary>
    /// Mask opacity at zero progress; HandleHoldProgress scales it by (1 - progress), so at half of
    /// holdTimeRequired the alpha is half of maxAlpha.
    /// </summary>
    private float maxAlpha = 0.7058824f;  

    [Header("--- UI 引用 ---")]
    public Text relicNameText;         
    public Image relicIcon;            
    public GameObject lockMask;       
    public Text lockHintText;  
        
    [Header("--- 交互设置 ---")]
    public Image unlockFillImage;      
    /// <summary>
    /// Cached in Awake from lockMask; when lockMask has no Image this stays null and every alpha
    /// step is skipped.
    /// </summary>
    private Image maskImage;           
    public float tipDelay = 0.1f;      
    public float holdTimeRequired = 1.2f; 
    public float tipMargin = 5f;       

    [Tooltip("新物品提示图标 (例如感叹号)")]
    public GameObject newItemNotifier; // 由于这是即开即消耗的特质(不是研究)，使用独立的 Notifier

    [Header("--- 外部预制体 ---")]
    public GameObject tipPanelPrefab; 
    public RectTransform uiOverlayContainer; 

    [Header("--- 特效与音效配置 ---")]
    public GameObject unlockEffectPrefab; 
    public AudioClip chargeSound;         
    public AudioClip unlockSound;         
    
    /// <summary>
    /// Pooled AudioSource borrowed from AudioManager while charging; non-null means a loop is
    /// playing and must go back through StopChargeSound.
    /// </summary>
    private AudioSource currentChargeSource; 

    /// <summary>
    /// Seconds of accumulated hold; Update also reads it so the tip only appears while this is
    /// zero.
    /// </summary>
    private float currentHoldTimer = 0f;
    private float hoverTimer = 0f;
    private bool isHolding = false;
    private bool isUnlocked = false;
    private bool isLevelMet = false;

    private ButtonManager myButtonManager;
    /// <summary>
    /// Shared by all nodes: the one tip panel and the node that built it, so a node only rebuilds
    /// the tip when another node owns it or it was destroyed.
    /// </summary>
    private static GameObject globalTipInstance;
    private static RelicUnlockNodeUI currentActiveNode;
    private ScrollRect parentScrollRect;
    private BuildingUIPanelController _parentPanel;

    void Awake()
    {
        parentScrollRect = GetComponentInParent<ScrollRect>();
        myButtonManager = GetComponent<ButtonManager>();
        if (lockMask) maskImage = lockMask.GetComponent<Image>();
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
    }

    /// <summary>
    /// RefreshUI returns early while UnlockDataManager.Instance is null, and on first activation
    /// OnEnable runs before Start, so the Start call gives a second chance to load the state.
    /// </summary>
    void OnEnable() => RefreshUI();
    void Start() => RefreshUI();

    // --- 音效控制 ---
    void StartChargeSound()
    {
        // Borrows a source only when none is held, so calling this on every frame of a hold starts
        // the loop once.
        if (currentChargeSource == null && chargeSound != null && AudioManager.Instance != null)
        {
            currentChargeSource = AudioManager.Instance.GetSFXForManualControl(chargeSound.name, 1.0f);
            if (currentChargeSource != null)
            {
                currentChargeSource.loop = true;
                currentChargeSource.Play();
            }
        }
    }

    void StopChargeSound()
    {
        if (currentChargeSource != null)
        {
            currentChargeSource.Stop();
            // The loop flag is cleared before the source goes back to the pool, so whoever reuses
            // it does not inherit looping.
            currentChargeSource.loop = false; 
            if (AudioManager.Instance != null)
                AudioManager.Instance.ReturnSFXToPool(currentChargeSource);
            // Nulled so that repeated stop calls do nothing and the next charge borrows a fresh
            // source.
            currentChargeSource = null;
        }
    }

    public void RefreshUI()
    {
        if (relicData == null) return;
        if (relicNameText) relicNameText.text = GlobalSettings.GamePlaySettings.GetGameString(relicData.nameID);
        if (relicIcon) relicIcon.sprite = relicData.icon;

        // Name and icon update even without an address; price, level and lock state only change
        // when both autoAddress and the manager exist, otherwise the old values stay.
        if (string.IsNullOrEmpty(autoAddress) || UnlockDataManager.Instance == null) return;

        unlockPrice = UnlockDataManager.Instance.GetPriceByAddress(autoAddress);
        requiredFarLevel = UnlockDataManager.Instance.GetUnlockPointByAddress(autoAddress);
        isUnlocked = UnlockDataManager.Instance.IsUnlockedByAddress(autoAddress);

        // If the setting does not parse, currentFarLevel is 0, so any requiredFarLevel above 0
        // counts as not met; e.g. "3" against a required 4 is also not met.
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out int currentFarLevel);
        isLevelMet = currentFarLevel >= requiredFarLevel;

        UpdateLockState();
        UpdateNewItemStatus(); // <--- 刷新新物品状态
    }

    // 根据数据管理器显示或隐藏“新物品”提示
    void UpdateNewItemStatus()
    {
        if (newItemNotifier == null || UnlockDataManager.Instance == null) return;
        
        // 如果已经解锁了，肯定不能再显示“新物品”
        if (isUnlocked)
        {
            newItemNotifier.SetActive(false);
            return;
        }

        // 如果没解锁，去档案库查有没有见过
        bool isNew = UnlockDataManager.Instance.IsNewDiscovery(autoAddress);
        newItemNotifier.SetActive(isNew);
    }

    /// <summary>
    /// Queries the manager live instead of the isUnlocked value cached by RefreshUI.
    /// </summary>
    bool IsCurrentlyUnlocked() => UnlockDataManager.Instance != null && !string.IsNullOrEmpty(autoAddress) && UnlockDataManager.Instance.IsUnlockedByAddress(autoAddress);

    /// <summary>
    /// Three display states: unlocked hides the mask and hint; level not met shows game string 16
    /// in red; level met shows the price, green if affordable and gray if not.
    /// </summary>
    void UpdateLockState()
    {
        if (isUnlocked)
        {
            if (lockMask) lockMask.SetActive(false);
            if (lockHintText) lockHintText.gameObject.SetActive(false);
            if (unlockFillImage) unlockFillImage.fillAmount = 0f;
        }
        else
        {
            if (lockMask) lockMask.SetActive(true);
            if (maskImage) maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, maxAlpha);
            if (unlockFillImage) unlockFillImage.fillAmount = 0f;

            if (lockHintText)
            {
                lockHintText.gameObject.SetActive(true);
                if (!isLevelMet)
                {
                    lockHintText.text = GlobalSettings.GamePlaySettings.GetGameString(16);
                    lockHintText.color = Color.red;
                }
                else
                {
                    // E.g. 250 points against a price of 300 gives a gray price.
                    bool canAfford = UnlockDataManager.Instance.currentGrowPoints >= unlockPrice;
                    lockHintText.text = unlockPrice.ToString();
                    lockHintText.color = canAfford ? Color.green : Color.gray;
                }
            }
        }
    }

    void Update()
    {
        // While the parent panel's canvas is disabled, nothing advances: the charge sound stops if
        // a hold was running, but currentHoldTimer is kept as is.
        if (_parentPanel != null && !_parentPanel.canvas.enabled)
        {
            if (currentHoldTimer > 0)
            {
                StopChargeSound();
            }
            return;
        }
        // Unscaled time keeps hover and charge working when Time.timeScale is 0; any charge (timer
        // above zero) or leaving the node resets hoverTimer and removes the tip if this node owns
        // it.
        if (myButtonManager != null && myButtonManager.isHighlighted && currentHoldTimer <= 0)
        {
            hoverTimer += Time.unscaledDeltaTime;
            if (hoverTimer >= tipDelay)
            {
                // Only rebuilds when the tip belongs to another node or is gone, so marking seen
                // and saving to disk happen once per tip rather than every frame.
                if (currentActiveNode != this || globalTipInstance == null)
                {
                    // 只有当鼠标悬停满足延迟后，才将其标记为“已查看”并保存到本地，同时关闭红点图标
                    if (UnlockDataManager.Instance != null && !string.IsNullOrEmpty(autoAddress))
                    {
                        UnlockDataManager.Instance.MarkAsSeenByAddress(autoAddress);
                        UnlockDataManager.Instance.SaveToDisk();
                        if (newItemNotifier != null) newItemNotifier.SetActive(false);
                    }

                    CreateTipPanel();
                }
            }
        }
        else
        {
            hoverTimer = 0;
            if (currentActiveNode == this) DestroyTipPanel();
        }

        // Runs whether hovered or not, so the bar keeps draining after the pointer leaves.
        HandleHoldProgress();
    }

    void HandleHoldProgress()
    {
        // Keys only count while this node is the EventSystem's selected object; pointer holds come
        // through isHolding.
        bool keyboardHolding = EventSystem.current != null && 
                               EventSystem.current.currentSelectedGameObject == this.gameObject && 
                               (Keyboard.current?.enterKey.isPressed == true || Gamepad.current?.buttonSouth.isPressed == true);
                               
        // Chargeable only when locked, level met and points at least the price; 300 points against
        // a price of 300 qualifies.
        bool isChargable = !isUnlocked && isLevelMet && !(UnlockDataManager.Instance.currentGrowPoints < unlockPrice);

        if ((isHolding || keyboardHolding) && isChargable)
        {
            StartChargeSound();
            // With holdTimeRequired 1.2 at 60 frames per second this takes about 72 frames of
            // holding.
            currentHoldTimer += Time.unscaledDeltaTime;
            if (currentHoldTimer >= holdTimeRequired)
            {
                DoUnlock();
                // Skips the fill update below, since DoUnlock has already reset or zeroed the
                // timer.
                return; 
            }
        }
        else
        {
            if (currentHoldTimer > 0)
            {
                // Drains at twice the fill rate, so 0.6 s of charge empties in 0.3 s; the sound
                // keeps playing until the timer reaches zero.
                currentHoldTimer -= Time.unscaledDeltaTime * 2f;
                if (currentHoldTimer <= 0)
                {
                    StopChargeSound(); 
                }
            }
            else
            {
                StopChargeSound(); 
            }
        }

        // Clamps drain overshoot to zero; e.g. a timer of 0.6 out of 1.2 gives fill 0.5 and mask
        // alpha 0.5 × maxAlpha.
        currentHoldTimer = Mathf.Max(0, currentHoldTimer);
        float progress = Mathf.Clamp01(currentHoldTimer / holdTimeRequired);

        if (unlockFillImage) unlockFillImage.fillAmount = progress;
        if (maskImage) maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, (1f - progress) * maxAlpha);
    }

    void DoUnlock()
    {
        // ConsumePoints decides; on failure the timer drops to zero, so a continued hold starts
        // charging over.
        if (UnlockDataManager.Instance.ConsumePoints(unlockPrice))
        {
            UnlockDataManager.Instance.ExecUnlockByAddress(autoAddress);
            
            if (unlockEffectPrefab != null && uiOverlayContainer != null)
            {
                // The effect is parented to the overlay at the node's world position, pushed to
                // local z -20 with unit scale, and made the last sibling so it draws over the
                // other overlay children.
                GameObject effect = Instantiate(unlockEffectPrefab, uiOverlayContainer);
                effect.transform.position = transform.position;
                Vector3 localPos = effect.transform.localPosition;
                localPos.z = -20f;
                effect.transform.localPosition = localPos;
                effect.transform.localScale = Vector3.one;
                effect.transform.SetAsLastSibling(); 
            }

            if (AudioManager.Instance != null && unlockSound != null)
            {
                AudioManager.Instance.PlaySFX(unlockSound.name, 1.0f);
            }

            StopChargeSound(); 

            // ResetUI clears hold state, sound and tip first; RefreshUI then reads the new
            // unlocked state and hides the mask, after which the parent manager, if any, refreshes
            // the other nodes.
            ResetUI();
            RefreshUI();

            RelicUnlockManager manager = GetComponentInParent<RelicUnlockManager>();
            if (manager != null) manager.RefreshAllNodes();
        }
        else
        {
            currentHoldTimer = 0;
        }
    }

    /// <summary>
    /// Puts the mask back to full maxAlpha and destroys the shared tip no matter which node owns
    /// it.
    /// </summary>
    void ResetUI()
    {
        isHolding = false;
        currentHoldTimer = 0f;
        StopChargeSound(); 
        if (unlockFillImage) unlockFillImage.fillAmount = 0f;
        if (maskImage) maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, maxAlpha);
        DestroyTipPanel();
    }

    // --- 携带中交互 ---
    public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) isHolding = true; }
    public void OnPointerUp(PointerEventData eventData) { isHolding = false; }
    public void OnPointerExit(PointerEventData eventData) { isHolding = false; }
    public void OnBeginDrag(PointerEventData eventData)
    {
        isHolding = false;
        // Forwards the drag start to the parent ScrollRect so the list still scrolls when a drag
        // begins on a node.
        if (parentScrollRect) parentScrollRect.OnBeginDrag(eventData);
    }

    void OnDisable()
    {
        // Disabling ends any hold, stops the charge sound and removes the tip.
        ResetUI();
        if (currentActiveNode == this) currentActiveNode = null;
    }

    // --- 悬浮文本逻辑 ---
    void CreateTipPanel()
    {
        // Without both a prefab and a container no tip is built.
        if (tipPanelPrefab == null || uiOverlayContainer == null) return;
        
        foreach (Transform child in uiOverlayContainer)
        {
            // Removes every child whose name contains "TipPanel", which includes the clone name
            // set below, so an earlier tip in this container goes first.
            if (child.name.Contains("TipPanel")) Destroy(child.gameObject);
        }

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        globalTipInstance.name = "TipPanel_Relic_Clone";
        // Marks this node as owner, which Update checks to avoid rebuilding the tip each frame.
        currentActiveNode = this;

        Text titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        Text contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        string lockReason = "";
        string reasonColorHex = "#AAAAAA"; // 默认灰色

        if (!isUnlocked)
        {
            if (!isLevelMet)
            {
                // Even levels use string 331 with half the level, odd ones string 347 with (level
                // + 1) / 2; e.g. 4 gives 2 and 5 gives 3.
                if (requiredFarLevel % 2 == 0)
                {
                    lockReason = string.Format(GlobalSettings.GamePlaySettings.GetGameString(331), requiredFarLevel / 2);
                }
                else
                {
                    lockReason = string.Format(GlobalSettings.GamePlaySettings.GetGameString(347), (requiredFarLevel + 1) / 2);
                }
                reasonColorHex = "#FF4444"; 
            }
            else if (UnlockDataManager.Instance.currentGrowPoints < unlockPrice)
            {
                lockReason = GlobalSettings.GamePlaySettings.GetGameString(333);
                reasonColorHex = "#FF4444"; 
            }
            else
            {
                lockReason = GlobalSettings.GamePlaySettings.GetGameString(229);
                reasonColorHex = "#00FF00";
            }
        }

        if (titleText != null)
        {
            string baseTitle = GlobalSettings.GamePlaySettings.GetGameString(relicData.nameID);
            titleText.text = baseTitle ?? "";

            // 仅在存在锁定原因时（留空表示已解锁），才拼接原因行
            if (!string.IsNullOrEmpty(lockReason))
            {
                titleText.text += $"\n<size=22><color={reasonColorHex}>{lockReason}</color></size>";
            }
        }

        if (contentText != null) contentText.text = GetRelicDescription();

        // Forces layout so the tip's rect has its final size before PositionUIElement places it by
        // its pivot.
        LayoutRebuilder.ForceRebuildLayoutImmediate(globalTipInstance.transform as RectTransform);
        PositionUIElement(globalTipInstance.transform as RectTransform, true);
    }

    /// <summary>
    /// Unlocked nodes start with a gray level line built from GetLevelString and string 332; every
    /// node then gets the description template, whose id is nameID × 10 + 1, so nameID 12 uses 121.
    /// </summary>
    string GetRelicDescription()
    {
        StringBuilder sb = new StringBuilder();

        if (UnlockDataManager.Instance != null && !string.IsNullOrEmpty(autoAddress))
        {
            if (isUnlocked)
            {
                string currentLevel = UnlockDataManager.Instance.GetLevelString(autoAddress);
                if (!string.IsNullOrEmpty(currentLevel))
                {
                    string fullLevelText = string.Format(GlobalSettings.GamePlaySettings.GetGameString(332), currentLevel);
                    sb.Append($"<color=#AAAAAA>{fullLevelText}</color>\n\n");
                }
            }
        }

        string template = GlobalSettings.GamePlaySettings.GetGameString(relicData.nameID * 10 + 1);
        
        float rawValue = relicData.effectValue;
        // An effectValue of zero falls back to the first modifier of the Basic_Buff on buffPrefab,
        // when there is one.
        if (Mathf.Approximately(rawValue, 0f) && relicData.buffPrefab != null)
        {
            Basic_Buff bSource = relicData.buffPrefab.GetComponent<Basic_Buff>();
            if (bSource != null && bSource.Modifiers != null && bSource.Modifiers.Length > 0)
            {
                rawValue = bSource.Modifiers[0].Value;
            }
        }
        // Magnitudes under 1 are treated as fractions and shown ×100 (0.15 → 15, -0.5 → -50);
        // others are rounded (2.6 → 3); zero stays 0.
        int previewValue = (Mathf.Abs(rawValue) < 1f && rawValue != 0f) ? Mathf.RoundToInt(rawValue * 100f) : Mathf.RoundToInt(rawValue);
        string statText;
        // A malformed template makes string.Format throw, and the raw template text is shown
        // instead.
        try { statText = string.Format(template, previewValue); } 
        catch { statText = template; }

        sb.Append(statText);
        return sb.ToString();
    }

    /// <summary>
    /// Overlay canvases need a null camera for WorldToScreenPoint. A node in the top half gets the
    /// tip below it (pivot at its top), otherwise above, offset by half the node's height plus
    /// tipMargin, both scaled by lossyScale.y; e.g. height 100, scale 1, margin 5 gives 55 units.
    /// </summary>
    void PositionUIElement(RectTransform rt, bool isTip)
    {
        Canvas canvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        Camera cam = (canvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : canvas.worldCamera;
        Vector3 worldPos = transform.position;
        bool targetTopHalf = RectTransformUtility.WorldToScreenPoint(cam, worldPos).y > Screen.height * 0.5f;

        if (isTip)
        {
            rt.pivot = new Vector2(0.5f, targetTopHalf ? 1f : 0f);
            float halfHeight = (transform as RectTransform).rect.height * 0.5f * transform.lossyScale.y;
            float margin = tipMargin * transform.lossyScale.y;
            float verticalOffset = targetTopHalf ? -halfHeight - margin : halfHeight + margin;
            rt.position = worldPos + new Vector3(0, verticalOffset, 0); 
        }
        // Whether or not it is a tip, local z is zeroed and scale reset after placement.
        rt.localPosition = new Vector3(rt.localPosition.x, rt.localPosition.y, 0);
        rt.localScale = Vector3.one;
    }

    void DestroyTipPanel()
    {
        // Clears both static fields so the next hover on any node rebuilds the tip.
        if (globalTipInstance) Destroy(globalTipInstance);
        globalTipInstance = null;
        currentActiveNode = null;
    }
}
