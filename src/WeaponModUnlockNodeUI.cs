/*
 * Drives one lockable weapon-mod node in an upgrade tree. It reads the price, required distance
 * level and unlocked state from UnlockDataManager using its address, then shows a lock mask and a
 * hint. It unlocks when the player holds the pointer, Enter or the gamepad south button long
 * enough while they have enough points. Each frame, Update does two things: hovering past tipDelay
 * marks the item as seen, saves, and spawns one shared tip panel held in static fields, and
 * HandleHoldProgress fills or drains a charge timer. A successful unlock spends points, spawns an
 * effect, and refreshes this node, the parent WeaponUnlockManager and its sibling nodes.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

[RequireComponent(typeof(ButtonManager))]
public class WeaponModUnlockNodeUI : MonoBehaviour,
    IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler
{
    [Header("--- 数据源 ---")]
    public WeaponModSO modData;
    /// <summary>
    /// Key for every UnlockDataManager lookup; RefreshUI does nothing while it is empty.
    /// </summary>
    [HideInInspector] public string autoAddress;
    [Header("--- 核心配置 ---")]
    public int requiredFarLevel;
    public int unlockPrice = 200;

    [Header("--- UI 引用 ---")]
    public Text modNameText;

    public Image modIcon;
    public GameObject lockMask;
    public Text lockHintText;

    [Header("--- 交互设置 ---")]
    public Image unlockFillImage;
    private Image maskImage;
    /// <summary>
    /// Lock-mask alpha when fully locked; hold progress scales it down toward zero.
    /// </summary>
    private float maxAlpha = 0.7058824f;

    /// <summary> 新物品提示图标 (例如感叹号) </summary>
    [Tooltip("新物品提示图标 (例如感叹号)")]
    public GameObject newItemNotifier;
    public float tipDelay = 0.1f;
    /// <summary>
    /// Measured in unscaled seconds, so charging still works while the game's time scale is zero.
    /// </summary>
    public float holdTimeRequired = 1.2f;
    public float tipMargin = 5f;

    [Header("--- 外部预制体 ---")]
    public GameObject tipPanelPrefab;

    public RectTransform uiOverlayContainer;

    [Header("--- 特效与音效配置 ---")]
    public GameObject unlockEffectPrefab;

    public AudioClip chargeSound;
    public AudioClip unlockSound;
    /// <summary>
    /// Pooled source borrowed from AudioManager; non-null means a charge loop is playing, and
    /// StopChargeSound hands it back and clears it.
    /// </summary>
    private AudioSource currentChargeSource;

    // 状态变量
    private float currentHoldTimer = 0f;

    /// <summary>
    /// Counts highlighted time before a tip appears; reset whenever the node is not highlighted or
    /// a charge is in progress.
    /// </summary>
    private float hoverTimer = 0f;
    /// <summary>
    /// Set only by pointer events; keyboard and gamepad holds are checked separately in
    /// HandleHoldProgress.
    /// </summary>
    private bool isHolding = false;
    private bool isUnlocked;
    private bool isLevelMet;

    private ButtonManager myButtonManager;

    // 全局单例 TipPanel
    private static GameObject globalTipInstance;

    /// <summary>
    /// Static, so all nodes share it: it records which node owns globalTipInstance, allowing only
    /// one tip on screen at a time.
    /// </summary>
    private static WeaponModUnlockNodeUI currentActiveNode;
    private ScrollRect parentScrollRect;

    private Canvas _parentCanvas;
    private BuildingUIPanelController _parentPanel; // 缓存父面板

    private void Awake()
    {
        // Cached so drags that start on this node can be forwarded to the scroll view.
        parentScrollRect = GetComponentInParent<ScrollRect>();
        myButtonManager = GetComponent<ButtonManager>();
        if (lockMask)
        {
            maskImage = lockMask.GetComponent<Image>();
        }
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
    }

    private void Start()
    {
        RefreshUI();
    }

    private void OnEnable()
    {
        // On first activation OnEnable runs before Start, so the node is refreshed twice;
        // RefreshUI only reads data and sets UI, so repeating it is harmless.
        RefreshUI();
    }

    public void RefreshUI()
    {
        if (modData == null || string.IsNullOrEmpty(autoAddress) || UnlockDataManager.Instance == null) return;

        unlockPrice = UnlockDataManager.Instance.GetPriceByAddress(autoAddress);
        requiredFarLevel = UnlockDataManager.Instance.GetUnlockPointByAddress(autoAddress);
        isUnlocked = UnlockDataManager.Instance.IsUnlockedByAddress(autoAddress);

        // If the setting is missing or not a number, currentFarLevel stays 0, so any node with
        // requiredFarLevel above 0 counts as not reached.
        int.TryParse(GlobalSettings.GamePlaySettings.GetSettingValue("farLevel"), out int currentFarLevel);
        isLevelMet = currentFarLevel >= requiredFarLevel;

        // 更新名称
        if (modNameText)
        {
            modNameText.text = GlobalSettings.GamePlaySettings.GetGameString(modData.modID);
        }

        // 更新图标
        if (modIcon)
        {
            modIcon.sprite = modData.icon;
        }
        UpdateNewItemStatus();
        UpdateLockState();
    }

    private void UpdateNewItemStatus()
    {
        if (newItemNotifier == null || UnlockDataManager.Instance == null) return;

        // Unlocked nodes never show the new-item marker, whatever the discovery flag says.
        if (isUnlocked)
        {
            newItemNotifier.SetActive(false);
            return;
        }

        bool isNew = UnlockDataManager.Instance.IsNewDiscovery(autoAddress);
        newItemNotifier.SetActive(isNew);
    }

    private void StartChargeSound()
    {
        if (currentChargeSource == null && chargeSound != null && AudioManager.Instance != null)
        {
            // Only borrows a source when none is held, so calling this every frame during a hold
            // does not stack sounds.
            currentChargeSource = AudioManager.Instance.GetSFXForManualControl(chargeSound.name);
            if (currentChargeSource != null)
            {
                currentChargeSource.loop = true; // 设置循环以确保在长按时持续播放
                currentChargeSource.Play();
            }
        }
    }

    private void StopChargeSound()
    {
        if (currentChargeSource != null)
        {
            currentChargeSource.Stop();
            currentChargeSource.loop = false; // 重置循环设置，准备回池
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.ReturnSFXToPool(currentChargeSource);
            }
            currentChargeSource = null;
        }
    }

    /// <summary>
    /// The hint shows red text when the level is not reached; otherwise it shows the price, green
    /// if points suffice and gray if not.
    /// </summary>
    private void UpdateLockState()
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
            // Restores full mask alpha, because an interrupted hold may have faded it.
            if (maskImage)
                maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, maxAlpha);
            if (unlockFillImage) unlockFillImage.fillAmount = 0f;

            if (lockHintText)
            {
                lockHintText.gameObject.SetActive(true);

                if (!isLevelMet)
                {
                    lockHintText.text = GlobalSettings.GamePlaySettings.GetGameString(16); // not_arrived
                    lockHintText.color = Color.red;
                }
                else
                {
                    bool isPointsEnough = UnlockDataManager.Instance.currentGrowPoints >= unlockPrice;
                    lockHintText.text = unlockPrice.ToString();
                    lockHintText.color = isPointsEnough ? Color.green : Color.gray;
                }
            }
        }
    }

    private void Update()
    {
        // While the parent panel's canvas is off, hover and hold logic is skipped; a running
        // charge sound is stopped, but the timer keeps its value.
        if (_parentPanel != null && !_parentPanel.canvas.enabled)
        {
            if (currentHoldTimer > 0) StopChargeSound();
            return;
        }

        bool isFocused = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        bool isHighlighted = myButtonManager != null ? myButtonManager.isHighlighted : false;

        // Hover counting runs only while no charge is in progress, so starting a hold falls into
        // the else branch and removes this node's tip.
        if (myButtonManager != null && myButtonManager.isHighlighted && currentHoldTimer <= 0)
        {
            hoverTimer += Time.unscaledDeltaTime;
            // The tip is built once per hover, not every frame: only when this node does not own
            // it or it has been destroyed. Each creation also marks the item seen and saves.
            if (hoverTimer >= tipDelay && (currentActiveNode != this || globalTipInstance == null))
            {
                if (UnlockDataManager.Instance != null && !string.IsNullOrEmpty(autoAddress))
                {
                    UnlockDataManager.Instance.MarkAsSeenByAddress(autoAddress);
                    UnlockDataManager.Instance.SaveToDisk();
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

        HandleHoldProgress(isFocused);
    }

    private void HandleHoldProgress(bool isFocused)
    {
        // Keyboard Enter or gamepad south count as holding only when this node is the
        // EventSystem's selected object.
        bool activeHold = isHolding;
        if (!activeHold && isFocused)
        {
            var kB = Keyboard.current;
            var gP = Gamepad.current;
            activeHold = (kB != null && kB.enterKey.isPressed) || (gP != null && gP.buttonSouth.isPressed);
        }

        bool canUnlock = !isUnlocked && isLevelMet && UnlockDataManager.Instance.currentGrowPoints >= unlockPrice;

        if (activeHold && canUnlock)
        {
            StartChargeSound();
            // With holdTimeRequired 1.2, the unlock fires after 1.2 s of continuous hold.
            currentHoldTimer += Time.unscaledDeltaTime;
            if (currentHoldTimer >= holdTimeRequired)
            {
                DoUnlock();
                // Returning here skips the fill update, because DoUnlock has already reset the
                // fill and mask.
                return;
            }
        }
        else if (currentHoldTimer > 0f)
        {
            // Drains twice as fast as it charges: 0.6 s of charge drains in 0.3 s, and the sound
            // stops once it reaches zero.
            currentHoldTimer -= Time.unscaledDeltaTime * 2f;
            if (currentHoldTimer <= 0f)
            {
                currentHoldTimer = 0f;
                StopChargeSound();
            }
        }
        else return;

        // At 0.6 s of 1.2 s, progress is 0.5: the fill is half and the mask alpha is half of
        // maxAlpha.
        float progress = Mathf.Clamp01(currentHoldTimer / holdTimeRequired);
        if (unlockFillImage) unlockFillImage.fillAmount = progress;
        if (maskImage)
        {
            maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b,
                (1f - progress) * maxAlpha);
        }
    }

    private void CreateTipPanel()
    {
        if (tipPanelPrefab == null || uiOverlayContainer == null) return;

        // Removes any child whose name contains "TipPanel", which includes the clone renamed
        // below, so leftover tips are cleared before a new one is made.
        foreach (Transform child in uiOverlayContainer)
        {
            if (child.name.Contains("TipPanel"))
                Destroy(child.gameObject);
        }

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        globalTipInstance.name = "TipPanel_Mod_Clone"; // 保持名字一致方便查找
        currentActiveNode = this;

        // Children are looked up by name; if one is missing, its text is simply skipped.
        var titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        var contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        // 状态栏处理
        string statusText = "";
        string statusColor = "#AAAAAA";

        // Status priority: unlocked level, then unmet distance, then too few points, then the hold
        // prompt.
        if (isUnlocked)
        {
            string levelStr = UnlockDataManager.Instance.GetLevelString(autoAddress);
            if (!string.IsNullOrEmpty(levelStr))
            {
                statusText = string.Format(GlobalSettings.GamePlaySettings.GetGameString(332), levelStr);
            }
        }
        else if (!isLevelMet)
        {
            // 格式化距离文案
            if (requiredFarLevel % 2 == 0)
            {
                // The required level is halved for display: 6 gives 3 with one string, and 7 gives
                // (7+1)/2 = 4 with another.
                statusText =
                    string.Format(GlobalSettings.GamePlaySettings.GetGameString(331), requiredFarLevel / 2);
            }
            else
            {
                statusText =
                    string.Format(GlobalSettings.GamePlaySettings.GetGameString(347),
                        (requiredFarLevel + 1) / 2);
            }

            statusColor = "#FF4444";
        }
        else if (UnlockDataManager.Instance.currentGrowPoints < unlockPrice)
        {
            statusText = GlobalSettings.GamePlaySettings.GetGameString(333);
            statusColor = "#FF4444";
        }
        else
        {
            statusText = GlobalSettings.GamePlaySettings.GetGameString(229); // hold
            statusColor = "#00FF00"; // 绿色提示
        }

        // 赋值文本
        if (titleText != null)
        {
            // 1. 先获取干净的名字
            string cleanName = GlobalSettings.GamePlaySettings.GetGameString(modData.modID);
            // The status line is appended below the name as a second line, wrapped in rich-text
            // size and color tags.
            titleText.text = cleanName ?? "";

            // 2. 附加状态信息 (如果有)
            if (!string.IsNullOrEmpty(statusText))
            {
                // 直接加在标题后面，另起一行
                titleText.text += "\n<size=22><color=" + statusColor + ">" + statusText + "</color></size>";
            }
        }

        if (contentText != null)
        {
            contentText.text = modData.GetModFullDescription(true);
        }

        // Rebuilding first settles the panel's content-driven size before it is pivoted and
        // placed.
        LayoutRebuilder.ForceRebuildLayoutImmediate(globalTipInstance.transform as RectTransform);
        PositionUIElement(globalTipInstance.transform as RectTransform, true);
    }

    private void PositionUIElement(RectTransform rt, bool isTip)
    {
        Canvas rootCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases convert with a null camera; other modes use the canvas
        // camera.
        Camera cam = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
        Vector3 nodeWorldPos = transform.position;

        // A node in the upper half of the screen gets its tip below it, pivoted at the tip's top;
        // a node in the lower half gets it above.
        bool isNodeTop =
            RectTransformUtility.WorldToScreenPoint(cam, nodeWorldPos).y > Screen.height * 0.5f;

        if (isTip)
        {
            rt.pivot = new Vector2(0.5f, isNodeTop ? 1f : 0f); // 顶对底
            // Offset equals half the node height plus the margin, both in world units. For
            // example, height 100, scale 0.5 and margin 5 give 25 + 2.5 = 27.5.
            float nodeWorldHeight = (transform as RectTransform).rect.height * 0.5f * transform.lossyScale.y;
            float scaledMargin = tipMargin * transform.lossyScale.y;
            float yOffset = isNodeTop ? -nodeWorldHeight - scaledMargin : nodeWorldHeight + scaledMargin;
            rt.position = nodeWorldPos + new Vector3(0, yOffset, 0);
        }

        // Local z is zeroed and scale reset so the tip sits flat and unscaled in the container.
        rt.localPosition = new Vector3(rt.localPosition.x, rt.localPosition.y, 0);
        rt.localScale = Vector3.one;
    }

    private void DoUnlock()
    {
        // If the points cannot be consumed, only the charge timer is reset to zero.
        if (UnlockDataManager.Instance.ConsumePoints(unlockPrice))
        {
            UnlockDataManager.Instance.ExecUnlockByAddress(autoAddress);

            if (unlockEffectPrefab != null && uiOverlayContainer != null)
            {
                // 实例化
                GameObject vfx = Instantiate(unlockEffectPrefab, uiOverlayContainer);

                // A. 对齐节点在屏幕上的位置
                vfx.transform.position = this.transform.position;

                // B. 设置特效的本地 Z 坐标
                Vector3 lPos = vfx.transform.localPosition;
                lPos.z = -20f;
                vfx.transform.localPosition = lPos;

                // C. 适配 Canvas 缩放
                vfx.transform.localScale = Vector3.one;

                // D. 层级优先级：确保特效在其他内容之上
                vfx.transform.SetAsLastSibling();
            }

            // 播放音效
            if (AudioManager.Instance != null && unlockSound != null)
            {
                AudioManager.Instance.PlaySFX(unlockSound.name);
            }

            StopChargeSound();
            // ResetUI clears the hold and tip first; RefreshUI then reloads the now-unlocked
            // state.
            ResetUI();
            RefreshUI();

            // 通知全局刷新其他节点和顶栏
            var manager = GetComponentInParent<WeaponUnlockManager>();
            // The manager's refresh is spread over frames, whereas the sibling loop below runs
            // immediately.
            if (manager != null) manager.RefreshAllNodes();

            // 刷新同级节点
            WeaponModUnlockNodeUI[] allNodes = transform.parent.GetComponentsInChildren<WeaponModUnlockNodeUI>();
            foreach (var node in allNodes)
            {
                node.RefreshUI();
            }
        }
        else
        {
            currentHoldTimer = 0f;
        }
    }

    private void ResetUI()
    {
        isHolding = false;
        currentHoldTimer = 0f;
        StopChargeSound();
        if (unlockFillImage) unlockFillImage.fillAmount = 0f;
        if (maskImage)
        {
            maskImage.color = new Color(maskImage.color.r, maskImage.color.g, maskImage.color.b, maxAlpha);
        }

        DestroyTipPanel();
    }

    private void DestroyTipPanel()
    {
        // Static state, so a call from any node clears the shared tip and its owner.
        if (globalTipInstance) Destroy(globalTipInstance);
        globalTipInstance = null;
        currentActiveNode = null;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isHolding = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button starts a hold; OnPointerUp and OnPointerExit end it.
        if (eventData.button == PointerEventData.InputButton.Left) isHolding = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isHolding = false;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        isHolding = false;
        // Forwarding lets a drag that starts on a node scroll the list instead of charging an
        // unlock.
        if (parentScrollRect) parentScrollRect.OnBeginDrag(eventData);
    }

    private void OnDisable()
    {
        // Disabling mid-hold stops the charge sound and removes the shared tip.
        ResetUI();
        if (currentActiveNode == this) currentActiveNode = null;
    }
}
