/*
 * Shows one upgradeable skill in the pause menu: its icon, cooldown fill, level pips, and a
 * tooltip on hover or selection that lists all three levels. It holds no data until SetSkillData
 * supplies the UpgradeSkill_Basic, tooltip prefab and overlay container, and it refreshes the
 * tooltip if one is open. One static panel and owner are shared among PauseSkillOne instances; a
 * new tooltip replaces the old one, and only the owner closes it. The panel is placed above or
 * below the slot and pushed back inside the screen's left and right edges.
 */
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PauseSkillOne : MonoBehaviour ,IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    [Header("--- 基础 UI 引用 ---")]
    public int level = 0;
    public Image skillImage;
    public Image skillImageBack;
    public Sprite levelOnImage;
    public Sprite levelOffImage;
    /// <summary>
    /// Pips in order; pip i is lit when i is at most level.
    /// </summary>
    public Image[] levelImage;

    // --- Tooltip ---
    [Header("--- Tooltip 配置 ---")]
    public GameObject tipPanelPrefab; // 预制件引用
    /// <summary>
    /// Until SetSkillData sets this, ShowTooltip does nothing.
    /// </summary>
    [HideInInspector] public RectTransform uiOverlayContainer; // 由 PauseMenu 动态注入
    [Tooltip("当提示显示在上方时的额外垂直偏移修正")]
    public float verticalOffsetCorrection;
    /// <summary>
    /// Gap in container units between the slot edge and the tooltip.
    /// </summary>
    public float tipMargin = 10f;

    private UpgradeSkill_Basic _skillData;
    private static GameObject globalTipInstance; // 当前全局唯一的Tip实例
    private static PauseSkillOne currentActiveSkill; // 当前是哪个槽位激活了Tip

    /// <summary>
    /// PauseMenu 调用此方法时，将数据和显示资源注入
    /// </summary>
    public void SetSkillData(UpgradeSkill_Basic data, GameObject tipPrefab, RectTransform container)
    {
        // data must be non-null, since its fields are read straight away.
        _skillData = data;
        tipPanelPrefab = tipPrefab; // 使用外部传入的预制体引用
        uiOverlayContainer = container;

        if (skillImage != null)
        {
            skillImage.sprite = data.skillIcon;
            skillImage.SetNativeSize();
        }
        if (skillImageBack != null)
        {
            skillImageBack.sprite = data.skillIcon;
            skillImageBack.SetNativeSize();
        }
        
        // 【核心补充】：恢复灰色扇形倒计时遮罩
        float fillAmount = 1f; // 默认无CD (满亮度)
        // A zero or negative cdTimeMax leaves fillAmount at 1 and skips the division. Otherwise
        // the value is cdTimeMax minus cdTimeNow, divided by cdTimeMax, and it is applied to
        // skillImage only.
        if (data.cdTimeMax > 0)
        {
            fillAmount = (data.cdTimeMax - data.cdTimeNow) / data.cdTimeMax;
        }
        if (skillImage != null)
        {
            skillImage.fillAmount = fillAmount;
        }
        
        level = data.level;
        SetLevel();

        // 动态刷新：如果当前这个技能正在被鼠标悬停，且面板已经打开，
        // 那么在数据变化时，实时更新Tip内容并重新计算位置。
        if (currentActiveSkill == this && globalTipInstance != null)
        {
            UpdateTipContent();
            // The panel is repositioned as well as refilled, since new text can change its height.
            PositionUIElement(globalTipInstance.GetComponent<RectTransform>());
        }
    }
    



    public void SetLevel()
    {
        if (levelImage == null) return;
        for (int i = 0; i < levelImage.Length; i++)
        {   
            if (levelImage[i] == null) continue;
            // Example: level 1 lights pips 0 and 1 and turns the rest off.
            levelImage[i].sprite = (i < level+1) ? levelOnImage : levelOffImage;
            // SetNativeSize lets the on and off sprites differ in size.
            levelImage[i].SetNativeSize();
            
        }
    }
    

    // 鼠标进入
    public void OnPointerEnter(PointerEventData eventData) {ShowTooltip();}

    // 鼠标退出
    public void OnPointerExit(PointerEventData eventData) {HideTooltip();}

    // 被选中
    public void OnSelect(BaseEventData eventData) {ShowTooltip();}

    // 取消选中
    public void OnDeselect(BaseEventData eventData) { HideTooltip();}



    void OnDisable()
    {
        //关闭了当前的面板，暂不显示
        if (currentActiveSkill == this)
        {
            // Only the owner closes the panel, so disabling another slot leaves it open.
            HideTooltip();
        }
    }

    // ==========================================
    // 动态 Tooltip UI 生命周期管理
    // ==========================================
    private void ShowTooltip()
    {
        // Nothing opens before SetSkillData has run.
        if (_skillData == null || tipPanelPrefab == null || uiOverlayContainer == null) return;

        CreateTipPanel();
    }
    
    private void HideTooltip()
    {
        if (currentActiveSkill == this) DestroyTipPanel();
    }

    private void CreateTipPanel()
    {
        // Removes a panel owned by any other skill slot before this one takes ownership.
        if (globalTipInstance != null) Destroy(globalTipInstance);


        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        currentActiveSkill = this;

        UpdateTipContent();
        
        // 立即强制刷新布局系统，确保内部子节点的 Size 已被计算出来
        RectTransform tipRt = globalTipInstance.GetComponent<RectTransform>();
        // The content must be laid out before PositionUIElement reads the panel's corners.
        LayoutRebuilder.ForceRebuildLayoutImmediate(tipRt);
        
        PositionUIElement(tipRt);
    }
    
    private void UpdateTipContent()
    {
        if (globalTipInstance == null || _skillData == null) return;

        var titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        var contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        if (titleText != null)
        {
            // The title text ID is skillNum + 2000; for example, skill 3 uses 2003.
            titleText.text = GlobalSettings.GamePlaySettings.GetGameString(_skillData.skillNum + 2000) ?? "";
        }

        if (contentText != null)
        {
            StringBuilder sb = new StringBuilder();
            string activeColor = "#FFFFFF"; // 白色
            string inactiveColor = "#888888";// 灰色
            
            // 实际游戏系统中，UpgradeSkill_Basic 有固定 3 级 (level 0,1,2)
            for (int i = 0; i < 3; i++)
            {
                // Example: at level 1 the lines read LV1 in grey, LV2 in white keeping its own
                // colours, and LV3 in grey.
                bool isCurrent = (i == _skillData.level);

                // 临时切换等级以获取对应等级的文本描述
                int originalLvl = _skillData.level;
                // SetContext is called for each level in turn by setting level temporarily. The
                // level is put back right after, so the skill's real level is unchanged when the
                // loop ends.
                _skillData.level = i;
                string text = _skillData.SetContext(0); 
                _skillData.level = originalLvl; // 恢复原始等级显示

                // 过滤掉原如文本里多余的换行符，保持 UI 排版紧凑
                text = text.Replace("\r", "").Trim(); 

                if (isCurrent)
                {
                    sb.Append($"<color={activeColor}>LV{i+1}: {text}</color>");
                }
                else
                {
                    // 剥离原文本自带的颜色标签，强制变灰
                    string strippedText = System.Text.RegularExpressions.Regex.Replace(text, @"<color=[^>]+>|</color>", "");
                    sb.Append($"<color={inactiveColor}>LV{i+1}: {strippedText}</color>");
                }

                // Newlines go between lines only, with none after LV3.
                if (i < 2) sb.Append("\n"); // 每级分隔
            }

            contentText.text = sb.ToString();
        }
    }
    // UI 定位逻辑
    private void PositionUIElement(RectTransform tipRt)
    {
        if (uiOverlayContainer == null) return;

        // 1. 获取相机，准备好进行屏幕坐标核算
        var myCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // Overlay canvases convert points without a camera; other render modes use the canvas
        // camera.
        Camera cam = (myCanvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : myCanvas.worldCamera;

        // 2. 获取技能槽的世界边界坐标角 (0:左下, 1:左上, 2:右上, 3:右下)
        RectTransform slotRt = transform as RectTransform;
        Vector3[] corners = new Vector3[4];
        slotRt.GetWorldCorners(corners);

        // 3. 判断是否在屏幕上半部分 (屏幕高度占比 > 45%)
        bool isHigh = RectTransformUtility.WorldToScreenPoint(cam, slotRt.transform.position).y > Screen.height * 0.45f;

        Vector3 anchorWorld;
        
        // 4. 设置面板轴心与对齐槽
        if (isHigh)
        {
            // 放在下方：将面板的上边沿(Pivot Y = 1)对着槽位的底端线(corners[0], [3])
            anchorWorld = (corners[0] + corners[3]) * 0.5f; // 底边中点
            tipRt.pivot = new Vector2(0.5f, 1f);
        }
        else
        {
            // 放在上方：将面板的下边沿(Pivot Y = 0)对着槽位的顶端线(corners[1], [2])
            anchorWorld = (corners[1] + corners[2]) * 0.5f; // 顶边中点
            tipRt.pivot = new Vector2(0.5f, 0f);
        }

        // 5. 将世界坐标转为该面板父容器内的局部坐标
        Vector2 anchorScreen = RectTransformUtility.WorldToScreenPoint(cam, anchorWorld);
        Vector2 localPos;
        // If the point can't be mapped into the container, the panel stays where it was
        // instantiated.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(uiOverlayContainer, anchorScreen, cam, out localPos))
        {
            // 6. 加上具体间距或修正值
            float offsetY = isHigh ? -tipMargin : (tipMargin + verticalOffsetCorrection);
            tipRt.anchoredPosition = localPos + new Vector2(0, offsetY);

            // 映射真实缩放防止堆叠变形
            tipRt.localScale = Vector3.one;

            // 7. 边缘溢出防护（左右屏幕）
            LayoutRebuilder.ForceRebuildLayoutImmediate(tipRt);
            Vector3[] cornersCheck = new Vector3[4];
            tipRt.GetWorldCorners(cornersCheck);
            cornersCheck[0] = RectTransformUtility.WorldToScreenPoint(cam, cornersCheck[0]);
            cornersCheck[2] = RectTransformUtility.WorldToScreenPoint(cam, cornersCheck[2]);
            float screenWidth = Screen.width;
            float margin = 20f; // 最小贴边距
            float deltaX = 0f;
            
            // Keeps a 20-pixel gap from each screen edge, using the corners' screen-space x.
            if (cornersCheck[0].x < margin)
            {
                deltaX = margin - cornersCheck[0].x;
            }
            else if (cornersCheck[2].x > screenWidth - margin)
            {
                deltaX = (screenWidth - margin) - cornersCheck[2].x;
            }

            // Shifts of 0.1 px or less are ignored.
            if (Mathf.Abs(deltaX) > 0.1f)
            {
                // deltaX is in screen pixels, and dividing by the canvas scaleFactor turns it into
                // canvas units. Example: a left edge at x 5 gives deltaX 15, and with scaleFactor
                // 1.5 the panel moves 10 units right.
                tipRt.anchoredPosition += new Vector2(deltaX / myCanvas.scaleFactor, 0);
            }
        }
    }

    private void DestroyTipPanel()
    {
        if (globalTipInstance != null) Destroy(globalTipInstance);
        // Destroy is deferred to later in the frame, so the static references are cleared at once
        // so other slots see no open panel.
        globalTipInstance = null;
        currentActiveSkill = null;
    }
}
