/*
 * Shows one inventory slot of the first player's hero, plus a tooltip for its item on hover or
 * selection. On enable and every frame, UpdateItemDisplay looks the hero up through
 * GlobalSettings, takes the ItemManager entry at index number, and fills in the icon and localized
 * name or clears the slot. Pointer and selection events open or close a tooltip panel instanced
 * from tipPanelPrefab under uiOverlayContainer. The panel and the slot that owns it are static, so
 * all slots share at most one panel: opening one destroys any other, and only the owner closes it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ItemInfoUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    [Header("--- 槽位 UI 引用 (严格参考原版) ---")]
    [Tooltip("此UI槽位对应的角色道具栏编号 (从0开始)")]
    public int number; // 对应原版的 itemNum
    [Tooltip("用于显示道具图标的Image组件")]
    public Image spr;  // 沿用原版变量名 spr
    [Tooltip("用于显示道具名称的Text组件")]
    public Text itemNameText; // 对应原版的 Text_name

    [Header("--- 动态 Tooltip 配置 ---")]
    public GameObject tipPanelPrefab;
    /// <summary>
    /// Parent of the instanced tooltip; the Canvas above it decides which camera is used for screen
    /// conversions.
    /// </summary>
    public RectTransform uiOverlayContainer;
    /// <summary>
    /// Gap in world units between the slot's top or bottom edge and the tooltip.
    /// </summary>
    public float tipMargin = 15; 
    
    // 运行时状态
    private GameObject targetItemPrefab; 
    private ItemManager itemManager;  
    public Basic_CharactorController hero;       
    
    /// <summary>
    /// Shared by all slots: the one live tooltip panel and the slot that created it. CreateTipPanel
    /// sets both together and DestroyTipPanel clears both together.
    /// </summary>
    private static GameObject globalTipInstance;
    private static ItemInfoUI currentActiveSlot; 

    void OnEnable()
    {
        // 【核心优化】在 OnEnable 时立即刷新，确保切换角色时数据瞬间同步
        UpdateItemDisplay();
    }

    /// <summary>
    /// Because this runs every frame, slots follow inventory changes and hero switches without any
    /// event. While this slot owns the tooltip, its text and layout are rebuilt every frame too.
    /// </summary>
    void Update()
    {
        // 使用帧间刷新作为冗余保障
        UpdateItemDisplay();
    }
    
    /// <summary>
    /// 核心刷新逻辑：完全对齐原版，直接读取角色背包数组
    /// </summary>
    private void UpdateItemDisplay()
    {
        // 严格按照原版路径寻找引用，确保 100% 兼容
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.heroP1 != null)
        {
            // The hero and ItemManager are re-read only when the map and hero exist; otherwise the
            // values from the last successful lookup stay in use.
            hero = GlobalSettings.GamePlaySettings.mapScr.hero1Scr;
            if (hero != null) itemManager = hero.GetComponent<ItemManager>();
        }

        // 如果没有背包系统或没有数据，直接静默隐藏
        if (itemManager == null)
        {
            ClearSlot();
            return;
        }

        // 按照槽位编号，精准从背包列表中取道具 (完全没有任何排序或偏移干扰)
        targetItemPrefab = (number < itemManager.items.Count) ? itemManager.items[number] : null;

        // Example: with three items and number 3 the index is past the end, so targetItemPrefab is
        // null and the slot clears.
        if (targetItemPrefab != null)
        {
            // An entry without ItemUse is treated like an empty slot.
            ItemUse itemUse = targetItemPrefab.GetComponent<ItemUse>();
            if (itemUse != null)
            {
                // 更新图标
                if (itemUse.itemSprite != null)
                {
                    spr.gameObject.SetActive(true);
                    spr.sprite = itemUse.itemSprite;
                    spr.color = Color.white;
                }
                
                // 更新名称
                if (itemNameText != null)
                {
                    itemNameText.gameObject.SetActive(true);
                    string name = GlobalSettings.GamePlaySettings.GetGameString(itemUse.nameID);
                    // The name goes through LegacyTextTransfer rather than Text.text; if that
                    // component is missing, the name isn't updated.
                    itemNameText.GetComponent<LegacyTextTransfer>()?.SetString(name);
                }
                
                // 动态刷新悬浮窗数据：确保切换角色背包不同时，如果鼠标还在上面，内容能立刻跟着变
                if (currentActiveSlot == this && globalTipInstance != null)
                {
                    // Only the content is refreshed here; the panel keeps the position it got when
                    // it was created.
                    UpdateTipContent(itemUse);
                }
                return; // 成功找到数据，直接退出
            }
        }
        
        // 找不到数据，执行清理
        ClearSlot();
    }

    private void ClearSlot()
    {
        // Nulling the item keeps ShowTooltip from opening a panel until an item appears again. The
        // name object stays active but blank.
        targetItemPrefab = null;
        if (spr != null && spr.gameObject.activeSelf) 
        {
            spr.gameObject.SetActive(false);
        }
        if (itemNameText != null)
        {
            itemNameText.GetComponent<LegacyTextTransfer>()?.SetString("");
        }
        
        // 如果当前正激活的 Tip 是由于该槽位引起的，则关闭它
        if (currentActiveSlot == this)
        {
            HideTooltip();
        }
    }

    // ==========================================
    // 悬浮与选中事件处理
    // ==========================================
    public void OnPointerEnter(PointerEventData eventData) { ShowTooltip(); }
    /// <summary>
    /// Exit and deselect go through HideTooltip, which ignores them unless this slot owns the
    /// panel, so a late exit from the previous slot can't close the panel just opened.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData) { HideTooltip(); }
    public void OnSelect(BaseEventData eventData) { ShowTooltip(); }
    public void OnDeselect(BaseEventData eventData) { HideTooltip(); }

    /// <summary>
    /// 【代码接口】供外部代码调用
    /// </summary>
    public void ShowInfo() { ShowTooltip(); }
    
    /// <summary>
    /// 【代码接口】供外部代码调用
    /// </summary>
    public void HideInfo() { HideTooltip(); }

    void OnDisable()
    {
        // Disabling the slot, for example when its menu closes, removes any tooltip it owns.
        if (currentActiveSlot == this)
        {
            HideTooltip();
        }
    }

    // ==========================================
    // 动态 Tooltip UI 生命周期管理
    // ==========================================
    private void ShowTooltip()
    {
        // Hovering shows nothing unless there is an item and both tooltip references are set.
        if (targetItemPrefab == null || tipPanelPrefab == null || uiOverlayContainer == null)
        {
            return;
        }

        CreateTipPanel();
    }
    
    private void HideTooltip()
    {
        if (currentActiveSlot == this)
        {
            DestroyTipPanel();
        }
    }

    private void CreateTipPanel()
    {
        // Replaces whatever panel is open, including one owned by another slot, before claiming
        // ownership.
        if (globalTipInstance != null)
        {
            Destroy(globalTipInstance);
        }

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        currentActiveSlot = this;

        ItemUse itemUse = targetItemPrefab.GetComponent<ItemUse>();
        if (itemUse != null)
        {
            // UpdateTipContent also rebuilds the layout, so the panel's size is known before it is
            // positioned.
            UpdateTipContent(itemUse);
        }
        
        PositionUIElement(globalTipInstance.transform as RectTransform);
    }
    
    private void UpdateTipContent(ItemUse item)
    {
        if (globalTipInstance == null) return;

        var titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        var contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        if (titleText != null)
        {
            titleText.text = GlobalSettings.GamePlaySettings.GetGameString(item.nameID) ?? "";
        }

        if (contentText != null)
        {
            // The title uses nameID and the description uses nameID * 10 + 1; for example, nameID
            // 12 gives text ID 121.
            string desc = GlobalSettings.GamePlaySettings.GetGameString(item.nameID * 10 + 1);
            // The white colour tag overrides the Text component's own colour for the description.
            contentText.text = $"<color=#FFFFFF>{desc}</color>";
        }
        
        // 强制刷新布局以准确计算高度
        LayoutRebuilder.ForceRebuildLayoutImmediate(globalTipInstance.transform as RectTransform);
    }
    
    private void PositionUIElement(RectTransform rt)
    {
        // 【核心修复 1】获取自身槽位和容器所在的 Canvas
        var myCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases convert points without a camera, so null is passed; other
        // render modes use the canvas camera.
        Camera cam = (myCanvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : myCanvas.worldCamera;

        // 判断槽位是否位于屏幕上半部分
        Vector2 slotScreenPoint = RectTransformUtility.WorldToScreenPoint(cam, transform.position);
        // A slot above mid-screen gets the tooltip below it (pivot on the panel's top edge); a
        // slot in the lower half gets it above (pivot on the bottom edge).
        bool isHigh = slotScreenPoint.y > Screen.height * 0.5f;

        // 根据算出的中心点高度，设定 Pivot（0.5, 1) 定位 上方/下方
        rt.pivot = new Vector2(0.5f, isHigh ? 1f : 0f);

        // 计算槽位极值边缘
        RectTransform slotRt = transform as RectTransform;
        float height = slotRt.rect.height * transform.lossyScale.y;
        // Measured from the slot's centre. Example: slot height 80 at scale 1 with tipMargin 15
        // gives -55 when high and +55 when low.
        float offset = isHigh ? (-height * 0.5f - tipMargin) : (height * 0.5f + tipMargin);
        
        rt.position = transform.position + new Vector3(0, offset, 0);
        // Only z is reset, so the panel stays flat within its container.
        rt.localPosition = new Vector3(rt.localPosition.x, rt.localPosition.y, 0);
        rt.localScale = Vector3.one;

        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        corners[0] = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        corners[2] = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        // Turns a screen-pixel overshoot back into the world units used by rt.position.
        float worldPerPixel = myCanvas.transform.lossyScale.x / myCanvas.scaleFactor;
        float screenWidth = Screen.width;
        // Corners 0 and 2 are bottom-left and top-right in screen pixels; an overflowing side is
        // pushed back in by a 20-pixel gap.
        if (corners[0].x < 0)
        {
            // Example: a left edge at -30 px moves the panel right by 50 px.
            rt.position += new Vector3((-corners[0].x + 20) * worldPerPixel, 0, 0);
        }
        else if (corners[2].x > screenWidth)
        {
            rt.position -= new Vector3((corners[2].x - screenWidth + 20) * worldPerPixel, 0, 0);
        }
    }

    private void DestroyTipPanel()
    {
        if (globalTipInstance != null)
        {
            Destroy(globalTipInstance);
        }
        
        // Destroy takes effect later in the frame, so the static references are cleared at once so
        // other slots see no panel.
        globalTipInstance = null;
        currentActiveSlot = null;
    }
}
