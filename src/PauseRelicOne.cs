/*
 * An icon for one relic stack in the pause screen, which shows a tooltip on pointer hover or on UI
 * selection. The tooltip instance and the icon that owns it are static, so all icons share at most
 * one tooltip. Showing a new tooltip destroys the previous one, and a hide request is ignored
 * unless it comes from the owner. The text comes from game strings keyed by the relic's nameID,
 * with the effect value and a stack total filled in. The panel is placed above or below the icon
 * and pushed back onto the screen horizontally.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PauseRelicOne : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    [Header("--- 基础 UI 引用 ---")]
    public Image relicImage;
    public Text countText;

    [Header("--- Tooltip 配置 ---")]
    public GameObject tipPanelPrefab;
    /// <summary>
    /// The display manager assigns this container before use. Without it, CreateTipPanel does
    /// nothing.
    /// </summary>
    [HideInInspector] public RectTransform uiOverlayContainer;
    public float tipMargin = 10f;

    private RelicData _data;
    private int _count;

    private static GameObject globalTipInstance;
    private static PauseRelicOne currentActiveRelic;

    public void SetRelicData(RelicData data, int count)
    {
        _data = data;
        _count = count;

        if (relicImage != null)
        {
            relicImage.sprite = data.icon;
            relicImage.SetNativeSize();
        }

        if (countText != null)
        {
            countText.text = "x" + count.ToString();
            countText.gameObject.SetActive(count > 1);
        }
    }

    // --- 事件接收台 ---
    public void OnPointerEnter(PointerEventData eventData) { ShowTooltip(); }
    public void OnPointerExit(PointerEventData eventData) { HideTooltip(); }
    public void OnSelect(BaseEventData eventData) { ShowTooltip(); }
    public void OnDeselect(BaseEventData eventData) { HideTooltip(); }

    void OnDisable()
    {
        // Removes the tooltip when the icon that owns it is disabled, so the tooltip does not
        // outlive its icon.
        if (currentActiveRelic == this) HideTooltip();
    }

    private void ShowTooltip()
    {
        if (_data == null) return;
        CreateTipPanel();
    }

    private void HideTooltip()
    {
        // 只有自己是正在显示的那个时候，才允许隐藏
        if (currentActiveRelic == this)
        {
            DestroyTipPanel();
        }
    }

    private void CreateTipPanel()
    {
        if (tipPanelPrefab == null || uiOverlayContainer == null) return;

        // 清理旧实例
        if (globalTipInstance != null) Destroy(globalTipInstance);

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        currentActiveRelic = this;

        // 填充文本
        Text titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        Text contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        string title = GlobalSettings.GamePlaySettings.GetGameString(_data.nameID);
        // The description format ID is nameID times ten plus one; for example, nameID 12 gives
        // 121.
        string rawFormat = GlobalSettings.GamePlaySettings.GetGameString((_data.nameID * 10) + 1);
        string countPrefix = GlobalSettings.GamePlaySettings.GetGameString(185);

        float val = _data.effectValue;
        if (Mathf.Approximately(val, 0f) && _data.buffPrefab != null)
        {
            Basic_Buff buff = _data.buffPrefab.GetComponent<Basic_Buff>();
            if (buff != null && buff.Modifiers != null && buff.Modifiers.Length > 0)
            {
                val = buff.Modifiers[0].Value;
            }
        }
        // Fractions become percentages and other values are rounded, both taken as absolute
        // values: 0.15 gives 15, -0.2 gives 20 and 3.6 gives 4, while zero stays 0.
        int baseVal = Mathf.Abs(val) < 1f && val != 0 ? Mathf.RoundToInt(Mathf.Abs(val) * 100f) : Mathf.RoundToInt(Mathf.Abs(val));

        string content = string.Format(rawFormat, baseVal);
        if (_count > 1)
        {
            // The total is the per-relic figure times the stack size; for example, 15 with three
            // copies gives 45. A % sign is added when the format string contains one.
            int total = baseVal * _count;
            string unit = rawFormat.Contains("%") ? "%" : "";
            content += $" ({countPrefix}: <color=#00FF00>{total}{unit}</color>)";
        }

        if (titleText != null) titleText.text = title ?? "";
        if (contentText != null) contentText.text = content;

        // The layout is rebuilt first so the panel's rect reflects the new text before its size is
        // used to place it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(globalTipInstance.transform as RectTransform);
        PositionUIElement(globalTipInstance.transform as RectTransform);
    }

    private void PositionUIElement(RectTransform rt)
    {
        Canvas canvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // Compares the icon's screen position with half the screen height. Overlay canvases need a
        // null camera for this conversion.
        bool isTopHalf = RectTransformUtility.WorldToScreenPoint(canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, transform.position).y > Screen.height * 0.5f;

        rt.pivot = new Vector2(0.5f, isTopHalf ? 1f : 0f);

        float iconHalfHeight = (transform as RectTransform).rect.height * 0.5f * transform.lossyScale.y;
        // With the pivot on the edge nearest the icon, the panel sits half the icon's world height
        // plus tipMargin away from it: below the icon in the top half of the screen, above it in
        // the bottom half.
        float yDist = isTopHalf ? -iconHalfHeight - tipMargin : iconHalfHeight + tipMargin;
        rt.position = transform.position + new Vector3(0, yDist, 0);
        rt.localPosition = new Vector3(rt.localPosition.x, rt.localPosition.y, 0);
        rt.localScale = Vector3.one;

        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        corners[0] = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        corners[2] = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        // Converts screen pixels back to world units. With a canvas lossy scale of 1 and a scale
        // factor of 1, a left corner at -30 pixels moves the panel 50 units right. Only one side
        // is corrected per call.
        float worldPerPixel = canvas.transform.lossyScale.x / canvas.scaleFactor;
        float screenWidth = Screen.width;
        // Corner 0 is bottom-left and 2 is top-right in screen pixels; overflow is pushed back
        // with a 20 pixel margin.
        if (corners[0].x < 0) rt.position += new Vector3((-corners[0].x + 20) * worldPerPixel, 0, 0);
        else if (corners[2].x > screenWidth) rt.position -= new Vector3((corners[2].x - screenWidth + 20) * worldPerPixel, 0, 0);
    }

    private void DestroyTipPanel()
    {
        if (globalTipInstance != null) Destroy(globalTipInstance);
        globalTipInstance = null;
        currentActiveRelic = null;
    }
}
