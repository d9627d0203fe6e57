/*
 * Drives one node of a hexagonal skill tree. Each frame it reads its price and unlock state from
 * UnlockDataManager by soAddress, and it counts as unlockable when not yet bought and either at
 * the origin or next to an unlocked hex neighbour. A left-mouse hold, or Enter or the gamepad
 * south button while selected, fills a progress bar; when full it spends points, records the
 * unlock, checks element achievements and asks SkillTreeManager to refresh all nodes. Hovering
 * shows a tooltip above or below the node. The tooltip, progress bar and tooltip owner are static
 * and shared by all nodes.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

[RequireComponent(typeof(CanvasGroup), typeof(ButtonManager))]
public class UnlockNodeUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    [Header("--- 坐标设置 ---")]
    public int q, r; // 六边形坐标

    [Header("--- 核心配置 ---")]
    public GameObject skillPrefab;
    /// <summary>
    /// Key for every UnlockDataManager lookup; when empty, the per-frame state update and TryUnlock
    /// both return early.
    /// </summary>
    public string soAddress;
    /// <summary>
    /// Overwritten every frame from UnlockDataManager once the manager and soAddress exist, so the
    /// inspector value only shows before that.
    /// </summary>
    public int price = 100;
    public int skillNum;

    [Header("--- 动态 UI 预制体 ---")]
    public GameObject tipPanelPrefab;
    public GameObject progressBarPrefab;
    [Tooltip("请拖入 SkillGrowthUI 根节点或 Canvas")]
    public RectTransform uiOverlayContainer;

    [Header("--- 状态监控 (调试用) ---")]
    public bool isDiscoverableInternal;
    public bool isAlreadyUnlocked;      // 已购买状态
    public bool canBeUnlocked;          // 可被解锁状态

    [Header("--- 强制解锁测试 (仅限开发) ---")]
    public bool forceEnableUnlock = false; // 外部强制开启解锁可能性

    [Header("--- UI 引用 ---")]
    public Image panelImage;
    public Image iconImage;
    public GameObject lockMask;
    public Text priceText;
    public CanvasGroup canvasGroup;

    [Header("--- 交互设置 ---")]
    public float maxTipWidth = 450f;
    public float tipDelay = 0.1f;
    /// <summary>
    /// Hold length in unscaled seconds, so the bar still fills while Time.timeScale is 0.
    /// </summary>
    public float holdTimeRequired = 1.5f;
    public float tipMargin = 15f;

    [Header("特效配置")]
    public GameObject unlockEffectPrefab;

    // 缓存与静态管理
    private ButtonManager myButtonManager;
    /// <summary>
    /// At most one tooltip and one progress bar exist; currentActiveNode marks the tooltip's owner
    /// so only that node removes it on hover loss.
    /// </summary>
    private static GameObject globalTipInstance;
    private static GameObject globalProgressInstance;
    private static UnlockNodeUI currentActiveNode;

    /// <summary>
    /// Grows by unscaled time while held and shrinks at twice that rate after release; the tooltip
    /// logic also reads it.
    /// </summary>
    private float currentHoldTimer;
    private float hoverTimer;
    private bool isHolding;
    /// <summary>
    /// Set when this node creates the bar; the implicit bool checks before use treat a destroyed
    /// Image as false.
    /// </summary>
    private Image progressFillImageRef;

    public SkillTreeManager manager;

    [Header("音效设置")]
    public AudioClip chargeSound; // 充能音效
    private AudioSource currentChargeSource;
    public AudioClip unlockSound; // 解锁成功音效

    // 缓存池
    private List<UnlockNodeUI> _cachedNeighbors = new List<UnlockNodeUI>();

    // 缓存组件，避免重复查找
    private Canvas _parentCanvas;
    private BuildingUIPanelController _parentPanel;
    /// <summary>
    /// Neighbours are searched once; coordinates or siblings changed after Init are not picked up
    /// by UpdateLogicalState.
    /// </summary>
    private bool _hasInitedNeighbors = false;
    #region 生命周期与初始化
    void Awake()
    {
        myButtonManager = GetComponent<ButtonManager>();
        canvasGroup = GetComponent<CanvasGroup>();
        // Null when no BuildingUIPanelController is above, in which case Update never skips for a
        // closed panel.
        _parentPanel = GetComponentInParent<BuildingUIPanelController>();
    }

    /// <summary>
    /// This can run before Init, while the neighbour cache is still empty, so until Init only the
    /// origin node counts as discoverable.
    /// </summary>
    void OnEnable() => RefreshUI();


    /// <summary>
    /// Neighbours must be found before RefreshUI so its state check already sees them.
    /// </summary>
    public void Init(SkillTreeManager mng)
    {
        manager = mng;
        FindNeighborsOnce();
        RefreshUI();
    }
    #endregion

    #region 核心逻辑：实时状态计算
    /// <summary>
    /// 只执行一次邻居搜索，结果存入缓存
    /// </summary>
    private void FindNeighborsOnce()
    {
        if (_hasInitedNeighbors) return;

        // The six axial hex offsets; a node at (2,1) has neighbours at (3,1), (1,1), (2,2), (2,0),
        // (3,0) and (1,2).
        Vector2Int[] dirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, -1), new Vector2Int(-1, 1) };
        // 注意：这里用 includeInactive = true，防止刚初始化时父物体还没开启导致搜不到
        UnlockNodeUI[] all = transform.parent.GetComponentsInChildren<UnlockNodeUI>(true);

        _cachedNeighbors.Clear();
        foreach (var other in all)
        {
            if (other == this) continue;
            foreach (var d in dirs)
            {
                if (other.q == q + d.x && other.r == r + d.y)
                {
                    _cachedNeighbors.Add(other);
                }
            }
        }
        _hasInitedNeighbors = true;
    }

    void Update()
    {
        // 检查面板是否已关闭，如果关闭则重置状态
        // 如果父物体是我们关心的面板，且面板 Canvas 未启用，则不处于激活状态
        if (_parentPanel != null && !_parentPanel.canvas.enabled)
        {
            // Releasing the hold here removes the progress bar and charge sound while the panel is
            // hidden; the return skips input and tooltip handling.
            if (currentHoldTimer > 0) ResetHold();
            return;
        }

        // Order matters: state comes first so input sees the current price and canBeUnlocked, and
        // the tooltip comes last so it reads this frame's hold timer.
        UpdateLogicalState();
        HandleInputAndLongPress();
        HandleTooltipTimer();
    }

    /// <summary>
    /// 每一帧检测：自己是否已解锁，或者邻居是否已解锁
    /// </summary>
    private void UpdateLogicalState()
    {
        if (UnlockDataManager.Instance == null || string.IsNullOrEmpty(soAddress)) return;

        // 1. 价格和已解锁状态每帧检查
        price = UnlockDataManager.Instance.GetPriceByAddress(soAddress);
        isAlreadyUnlocked = UnlockDataManager.Instance.IsUnlockedByAddress(soAddress);

        // 2. 使用缓存的邻居列表进行逻辑判断
        bool hasNeighbor = false;
        foreach (var neighbor in _cachedNeighbors)
        {
            if (UnlockDataManager.Instance.IsUnlockedByAddress(neighbor.soAddress))
            {
                hasNeighbor = true;
                break;
            }
        }

        // The origin is the tree's seed and is discoverable without neighbours.
        bool isOrigin = (q == 0 && r == 0);
        isDiscoverableInternal = hasNeighbor || isOrigin;

        // 3. 最终判定
        canBeUnlocked = (isDiscoverableInternal || forceEnableUnlock) && !isAlreadyUnlocked;
    }
    #endregion

    #region 输入处理
    private void HandleInputAndLongPress()
    {
        // 引入了新输入系统对键盘的判断
        bool isFocused = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        bool enterHolding = isHolding || (isFocused &&
                           ((Keyboard.current != null && Keyboard.current.enterKey.isPressed) ||
                            (Gamepad.current != null && Gamepad.current.buttonSouth.isPressed)));

        // 增加对 GrowPoints 充足性的检查
        bool canAfford = UnlockDataManager.Instance != null && (UnlockDataManager.Instance.currentGrowPoints >= price || forceEnableUnlock);

        if (enterHolding && canBeUnlocked && canAfford)
        {
            // 开始播放充能音效
            StartChargeSound();
            // 如果当前显示着常驻菜单，先彻底关闭它
            if (currentHoldTimer > 0.05f) DestroyTipPanel();

            if (globalProgressInstance == null) CreateProgressBar();

            currentHoldTimer += Time.unscaledDeltaTime;
            // With holdTimeRequired 1.5, a hold of 0.75 seconds shows the bar half full.
            if (progressFillImageRef) progressFillImageRef.fillAmount = currentHoldTimer / holdTimeRequired;

            if (currentHoldTimer >= holdTimeRequired)
            {
                // ResetHold follows whether or not points were spent, so a full bar always
                // restarts from empty.
                TryUnlock();
                ResetHold();
            }
        }
        else
        {
            if (currentHoldTimer > 0)
            {
                // At double speed, a 0.6 second hold empties 0.3 seconds after release; the fill
                // is clamped at 0 on the last step.
                currentHoldTimer -= Time.unscaledDeltaTime * 2f;
                if (progressFillImageRef) progressFillImageRef.fillAmount = Mathf.Max(0, currentHoldTimer / holdTimeRequired);
                // The looping charge sound keeps playing through the drain and stops only here.
                if (currentHoldTimer <= 0) ResetHold();
            }
        }
    }

    private void HandleTooltipTimer()
    {
        // The tooltip needs the button highlighted and the hold timer at 0.1 seconds or less;
        // hoverTimer only counts under those conditions.
        if (myButtonManager != null && myButtonManager.isHighlighted && currentHoldTimer <= 0.1f)
        {
            hoverTimer += Time.unscaledDeltaTime;
            if (hoverTimer >= tipDelay)
            {
                // 如果当前还没显示，才创建
                if (currentActiveNode != this || globalTipInstance == null)
                {
                    CreateTipPanel();
                }
            }
        }
        else
        {
            hoverTimer = 0;
            // 只有当鼠标移走时才销毁
            if (currentActiveNode == this) DestroyTipPanel();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) isHolding = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) isHolding = false;
    }
    public void OnPointerEnter(PointerEventData eventData)
    {

    }
    public void OnPointerExit(PointerEventData eventData)
    {
        if (isHolding) isHolding = false; // 鼠标移走直接取消长按
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        // Focus loss resets the hold at once rather than draining it; pause does the same below.
        if (!hasFocus) ResetHold();
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus) ResetHold();
    }

    private void OnDisable()
    {
        // ResetHold also clears the static progress bar, whichever node made it.
        ResetHold();
        // 当父物体或所在的界面面板被禁用时，确保静态引用被释放，防止内存泄漏
        if (currentActiveNode == this) DestroyTipPanel();
    }
    #endregion

    #region 弹窗管理
    private void CreateTipPanel()
    {
        // When either reference is missing nothing is shown, and HandleTooltipTimer tries again
        // each frame because globalTipInstance stays null.
        if (tipPanelPrefab == null || uiOverlayContainer == null) return;

        // 醒目的销毁逻辑：如果已存在全局弹窗，先彻底清理
        if (globalTipInstance != null) Destroy(globalTipInstance);

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        currentActiveNode = this;

        RectTransform tipRect = globalTipInstance.transform as RectTransform;
        tipRect.localScale = Vector3.one;

        // 1. 查找子对象
        Text titleComp = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        Text contentComp = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        // 读取技能名称

        string title = GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum).Trim();

        // Bought nodes show the plain title and level texts; discoverable nodes add a status line
        // coloured by affordability; other nodes show only a locked label with an empty body.
        if (isAlreadyUnlocked)
        {
            titleComp.text = title ?? "";
            if (contentComp != null) contentComp.text = GetFormattedBodyInfo();
        }
        else
        {
            if (isDiscoverableInternal)
            {
                string status;
                string statusColor;
                // The text is built once on creation, so the status reflects the points held at
                // that moment.
                if (UnlockDataManager.Instance.currentGrowPoints < price)
                {
                    // 灵韵不足
                    status = GlobalSettings.GamePlaySettings.GetGameString(333);
                    statusColor = "#FF4444"; // 红灯常亮警告
                }
                else
                {
                    // 可解锁
                    status = GlobalSettings.GamePlaySettings.GetGameString(229); // "Hold to unlock"
                    statusColor = "#00FF00"; // 绿灯
                }
                titleComp.text = title + $"\n<size=28><color={statusColor}>{status}</color></size>";
                if (contentComp != null) contentComp.text = GetFormattedBodyInfo();
            }
            else
            {
                // 未解锁
                titleComp.text = $"<color=#FF4444>{GlobalSettings.GamePlaySettings.GetGameString(16)}</color>"; //"Locked"
                if (contentComp != null) contentComp.text = "";
            }
        }

        // A LayoutElement is added when missing so the width can be constrained below.
        LayoutElement titleLE = titleComp.GetComponent<LayoutElement>() ?? titleComp.gameObject.AddComponent<LayoutElement>();
        LayoutElement contentLE = contentComp != null ? (contentComp.GetComponent<LayoutElement>() ?? contentComp.gameObject.AddComponent<LayoutElement>()) : null;

        // Minus one leaves the preferred width unset, so the first rebuild measures the natural
        // width.
        titleLE.preferredWidth = -1;
        if (contentLE != null) contentLE.preferredWidth = -1;

        LayoutRebuilder.ForceRebuildLayoutImmediate(tipRect);

        // With maxTipWidth 450 and a natural width of 600, both texts get a preferred width of 420
        // and wrap on the second rebuild.
        if (tipRect.rect.width > maxTipWidth)
        {
            float rightPadding = 30f;
            float constrainedWidth = maxTipWidth - rightPadding;

            titleLE.preferredWidth = constrainedWidth;
            if (contentLE != null) contentLE.preferredWidth = constrainedWidth;

            LayoutRebuilder.ForceRebuildLayoutImmediate(tipRect);
        }

        // 2. 摄像机与坐标转换
        Canvas parentCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // RectTransformUtility takes a null camera for a screen space overlay canvas; otherwise
        // this uses the canvas's worldCamera.
        Camera cam = (parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                     ? (parentCanvas != null ? parentCanvas.worldCamera : null) : null;

        // 3. 方向逻辑：节点在屏幕下半部分时，菜单往上放
        float nodeScreenY = RectTransformUtility.WorldToScreenPoint(cam, transform.position).y;
        // Screen y runs from the bottom: at a height of 1080, a node below 486 pixels gets the
        // tooltip above it.
        bool showTipAbove = (nodeScreenY < Screen.height * 0.45f);

        // 4. 计算间隙偏移
        RectTransform nodeRT = transform as RectTransform;
        float nodeHalfH = nodeRT.rect.height * 0.5f;
        // Half the node's rect height moves the target point to its top or bottom edge.
        Vector3 targetOffset = showTipAbove ? new Vector3(0, nodeHalfH, 0) : new Vector3(0, -nodeHalfH, 0);

        // 5. 坐标锁定
        Vector2 inv = showTipAbove ? new Vector2(0.5f, 0f) : new Vector2(0.5f, 1f);
        // The pivot sits on the edge facing the node, so the anchored position places that edge
        // tipMargin away from the node's top or bottom. Anchors sit on the container pivot to
        // match local points.
        tipRect.pivot = inv;
        tipRect.anchorMax = tipRect.anchorMin = uiOverlayContainer.pivot;

        Vector3 worldTargetPos = transform.position + targetOffset;
        Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(cam, worldTargetPos);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(uiOverlayContainer, screenPos, cam, out Vector2 localPoint);

        tipRect.anchoredPosition = localPoint + new Vector2(0, showTipAbove ? tipMargin : -tipMargin);
        LayoutRebuilder.ForceRebuildLayoutImmediate(tipRect);
    }

    private static void DestroyTipPanel()
    {
        if (globalTipInstance != null) Destroy(globalTipInstance);
        globalTipInstance = null;
        currentActiveNode = null;
    }

    private void CreateProgressBar()
    {
        if (progressBarPrefab == null || uiOverlayContainer == null) return;
        if (globalProgressInstance != null) Destroy(globalProgressInstance);

        globalProgressInstance = Instantiate(progressBarPrefab, uiOverlayContainer);
        globalProgressInstance.name = "ProgressBar_Instance";

        RectTransform pRect = globalProgressInstance.transform as RectTransform;
        pRect.localScale = Vector3.one;
        pRect.SetAsLastSibling();

        Canvas parentCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        Camera cam = (parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                     ? (parentCanvas != null ? parentCanvas.worldCamera : null) : null;

        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(cam, transform.position);

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(uiOverlayContainer, screenPoint, cam, out localPoint);
        pRect.anchoredPosition = localPoint;

        // 3. 统一 Z 轴，确保在 ScreenSpaceCamera 下正确排序
        pRect.localPosition = new Vector3(pRect.localPosition.x, pRect.localPosition.y, 0);

        // 4. 获取填充 Image
        Transform realTrans = globalProgressInstance.transform.Find("ProgressBarReal");
        // Prefers the child named ProgressBarReal; otherwise it takes the first Image found, which
        // may be the root's own Image.
        progressFillImageRef = realTrans != null ? realTrans.GetComponent<Image>() : globalProgressInstance.GetComponentInChildren<Image>();

        if (progressFillImageRef != null)
        {
            progressFillImageRef.fillAmount = 0f;
            if (skillPrefab != null)
            {
                UpgradeSkill_Basic skill = skillPrefab.GetComponent<UpgradeSkill_Basic>();
                // Tints the fill by the skill's element; without a skill, the prefab colour stays.
                if (skill != null) progressFillImageRef.color = GetColorByElementType(skill.skillElementType);
            }
        }
    }

    private static void DestroyProgressBar()
    {
        if (globalProgressInstance != null)
        {
            Destroy(globalProgressInstance);
            globalProgressInstance = null;
        }
    }

    private string GetFormattedBodyInfo()
    {
        string content = "";
        if (skillPrefab != null)
        {
            UpgradeSkill_Basic skill = skillPrefab.GetComponent<UpgradeSkill_Basic>();
            if (skill != null)
            {
                // Levels 0 to 2 are shown as LV1 to LV3, separated by newlines.
                for (int i = 0; i < 3; i++)
                {
                    int originalLevel = skill.level;
                    // SetContext is read at each level by setting the prefab component's level and
                    // then restoring it, leaving the stored level as it was.
                    skill.level = i;
                    // 关键：去除回车符以及开头可能导致空行的换行符和空格
                    string rawInfo = (skill.SetContext(0) ?? "").Replace("\r", "");
                    // Strips leading whitespace so the text starts on the same line as its LV
                    // label.
                    rawInfo = Regex.Replace(rawInfo, "^[\\r\\n\\s]+", "");
                    skill.level = originalLevel;

                    // 级别颜色处理
                    content += $"<color=#FFD700>LV{i + 1}:</color>{rawInfo.TrimEnd()}";

                    // 只有非最后一级才加换行
                    if (i < 2) content += "\n";
                }
            }
        }
        return content;
    }
    #endregion

    #region 状态刷新与视觉
    private void ResetHold()
    {
        // Clears the mouse hold, timer, charge sound and shared progress bar in one step; with
        // nothing active, it only zeroes the fields.
        isHolding = false;
        currentHoldTimer = 0;
        StopChargeSound();
        DestroyProgressBar();
    }

    public void RefreshUI()
    {
        if (UnlockDataManager.Instance == null) return;
        UpdateLogicalState();
        ApplyStateVisuals();
    }

    /// <summary>
    /// 专门处理 UI 的显示效果（颜色、遮罩、价格）
    /// </summary>
    private void ApplyStateVisuals()
    {
        // Bought nodes hide the mask and price and dim the icon; unbought nodes show the mask,
        // show the price only when discoverable, and fade or darken the icon depending on whether
        // they are discoverable.
        if (isAlreadyUnlocked)
        {
            if (lockMask) lockMask.SetActive(false);
            if (priceText) priceText.gameObject.SetActive(false);
            if (iconImage) iconImage.color = new Color(1, 1, 1, 0.7f);
        }
        else
        {
            if (lockMask)
            {
                lockMask.SetActive(true);
                Image maskImg = lockMask.GetComponent<Image>();
                if (maskImg) maskImg.color = isDiscoverableInternal ? new Color(0, 0, 0, 0.7f) : new Color(0, 0, 0, 0.7f);
            }
            if (priceText)
            {
                priceText.gameObject.SetActive(isDiscoverableInternal);
                if (isDiscoverableInternal)
                {
                    priceText.text = price.ToString();
                    priceText.color = UnlockDataManager.Instance.currentGrowPoints >= price ? Color.green : Color.gray;
                }
            }
            if (iconImage) iconImage.color = isDiscoverableInternal ? new Color(1, 1, 1, 0.35f) : new Color(0, 0, 0, 0.3f);
        }
    }

    private void CheckElementAchievementCount(ElementType type)
    {
        if (type == ElementType.Normal) return;

        // 统计匹配该属性且已解锁的技能数量
        int count = 0;
        // 遍历整个 SkillTreeManager 下的所有节点
        var allNodes = transform.parent.GetComponentsInChildren<UnlockNodeUI>(true);

        foreach (var node in allNodes)
        {
            if (node.skillPrefab == null) continue;
            var skill = node.skillPrefab.GetComponent<UpgradeSkill_Basic>();

            // 匹配属性 + 确认在数据库中已解锁
            if (skill != null && skill.skillElementType == type && UnlockDataManager.Instance.IsUnlockedByAddress(node.soAddress))
            {
                count++;
            }
        }

        // 触发成就逻辑
        if (count >= 8)
        {
            switch (type)
            {
                case ElementType.Burn: AchievementManager.Instance.Unlock(AchievementID.ACH_20); break;
                case ElementType.Ice: AchievementManager.Instance.Unlock(AchievementID.ACH_21); break;
                case ElementType.Lightning: AchievementManager.Instance.Unlock(AchievementID.ACH_22); break;
                case ElementType.Nuclear: AchievementManager.Instance.Unlock(AchievementID.ACH_23); break;
                case ElementType.Wind: AchievementManager.Instance.Unlock(AchievementID.ACH_24); break;
            }
            Debug.Log($"[成就系统] 元素 {type} 已解锁数量: {count}，触发成就解锁。");
        }
    }

    private void TryUnlock()
    {
        if (string.IsNullOrEmpty(soAddress) || UnlockDataManager.Instance == null) return;
        // Points are spent before the unlock is recorded; when ConsumePoints refuses, nothing else
        // happens.
        if (!UnlockDataManager.Instance.ConsumePoints(price)) return;

        UnlockDataManager.Instance.ExecUnlockByAddress(soAddress);
        // 1. 提取当前技能数据并检查成就
        if (skillPrefab != null)
        {
            var skillLogic = skillPrefab.GetComponent<UpgradeSkill_Basic>();
            if (skillLogic != null && AchievementManager.Instance != null)
            {
                CheckElementAchievementCount(skillLogic.skillElementType);
            }
        }

        if (unlockEffectPrefab != null)
        {
            // 实例化特效
            GameObject vfx = Instantiate(unlockEffectPrefab, uiOverlayContainer);

            // 同步按钮的世界坐标
            vfx.transform.position = this.transform.position;

            // 强制把特效的本地 Z 轴压到 UI 层面
            Vector3 pos = vfx.transform.localPosition;
            pos.z = -20f;
            vfx.transform.localPosition = pos;

            // 强制本地旋转和缩放为 1
            vfx.transform.localRotation = Quaternion.identity;
            vfx.transform.localScale = Vector3.one;

            vfx.transform.SetAsLastSibling();
        }
        if (AudioManager.Instance != null && unlockSound != null)
        {
            AudioManager.Instance.PlaySFX(unlockSound.name, 1.0f);
        }

        // 请求 Manager 重新计算全局拓扑状态，而不仅仅是刷新自己
        if (manager != null)
        {
            manager.RefreshAllNodes();
        }
    }
    #endregion

    #region 逻辑辅助
    /// <summary>
    /// Checks the manager first, then scans siblings at the six hex offsets; unlike the cached
    /// check in UpdateLogicalState, this ignores neighbours with an empty soAddress.
    /// </summary>
    private bool HasUnlockedNeighborRuntime()
    {
        if (manager != null && manager.HasUnlockedNeighbor(q, r))
            return true;

        if (transform.parent == null) return false;
        var all = transform.parent.GetComponentsInChildren<UnlockNodeUI>(true);
        Vector2Int[] dirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, -1), new Vector2Int(-1, 1) };
        foreach (var other in all)
        {
            if (other == this || string.IsNullOrEmpty(other.soAddress)) continue;
            foreach (var d in dirs)
                if (other.q == q + d.x && other.r == r + d.y)
                    if (UnlockDataManager.Instance != null && UnlockDataManager.Instance.IsUnlockedByAddress(other.soAddress)) return true;
        }
        return false;
    }
    #endregion

    /// <summary>
    /// 开始播放充能音效
    /// </summary>
    private void StartChargeSound()
    {
        // Only one source exists per node, so calling this every held frame does not stack sounds.
        if (currentChargeSource == null && chargeSound != null && AudioManager.Instance != null)
        {
            // The source comes from AudioManager's pool and loops until StopChargeSound.
            currentChargeSource = AudioManager.Instance.GetSFXForManualControl(chargeSound.name, 1.0f);
            if (currentChargeSource != null)
            {
                currentChargeSource.loop = true;
                currentChargeSource.Play();
            }
        }
    }

    /// <summary>
    /// 停止充能音效并回收资源
    /// </summary>
    private void StopChargeSound()
    {
        if (currentChargeSource != null)
        {
            currentChargeSource.Stop();
            // Loop is cleared before the source goes back to the pool, so its next user does not
            // inherit looping.
            currentChargeSource.loop = false;

            // 必须通知 AudioManager 将那个特殊的对象池小物体归还
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.ReturnSFXToPool(currentChargeSource);
            }

            currentChargeSource = null;
        }
    }

    /// <summary>
    /// Progress bar fill colour; unmatched types, Normal included, fall through to the default.
    /// </summary>
    Color GetColorByElementType(ElementType type)
    {
        // 当你的 ElementType 扩充后，这里只需要增加对应的颜色返回
        switch (type)
        {
            case ElementType.Burn:      return new Color(0.95f, 0.35f, 0.25f); // 火元素
            case ElementType.Ice:       return new Color(0.25f, 0.7f, 0.95f);  // 冰元素
            case ElementType.Lightning: return new Color(0.65f, 0.40f, 0.90f); // 雷元素：紫
            case ElementType.Nuclear:   return new Color(0.23f, 0.64f, 0.16f); // 核元素
            case ElementType.Wind:      return new Color(0.2f, 0.85f, 0.7f);   // 风元素
            default:            return new Color(0.64f, 0.76f, 0.24f); 
        }
    }


    /// <summary>
    /// Rebuilds the skill's neighborAddresses from sibling nodes at the six hex offsets, preferring
    /// an UpgradeSkill_Basic on this object over the one on skillPrefab. The list is cleared first,
    /// neighbours with an empty soAddress are left out, and the method rescans siblings instead of
    /// reading the neighbour cache.
    /// </summary>
    public void SyncNeighborsToSkill()
    {
        UpgradeSkill_Basic skillLogic = GetComponent<UpgradeSkill_Basic>();
        if (skillLogic == null && skillPrefab != null)
        {
            skillLogic = skillPrefab.GetComponent<UpgradeSkill_Basic>();
        }
        if (skillLogic == null)
        {
            return;
        }
         
        if (transform.parent == null)
        {
            return;
        }

        Vector2Int[] hexDirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, -1), new Vector2Int(-1, 1) };

        // 获取节点
        UnlockNodeUI[] allNodes = transform.parent.GetComponentsInChildren<UnlockNodeUI>(true);

        // 清空前解锁邻居
        skillLogic.neighborAddresses.Clear();

        // 解锁坐标匹配
        foreach (var other in allNodes)
        {
            if (other == this) continue;
            foreach (var d in hexDirs)
            {
                if (other.q == q + d.x && other.r == r + d.y)
                {
                    if (!string.IsNullOrEmpty(other.soAddress))
                        skillLogic.neighborAddresses.Add(other.soAddress);
                }
            }
        }
    }
}
