/*
 * Runs one mod entry in the pause-menu backpack: SetModData fills its icon and count, hovering or
 * selecting shows a tooltip, submitting picks the mod up and moves selection to a weapon slot, and
 * dragging shows a floating copy of its icon. Every entry shares one tooltip panel through two
 * static fields, so a new tooltip replaces the old one and only the entry that owns it can remove
 * it. The mod being held is stored in ModTransferSystem; an entry that is the held mod's source
 * stays tilted until the hold ends. SetModData has to run first, because submit, drag and tooltip
 * do nothing while the data is null.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PauseWeaponModOne : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler,
    IPointerEnterHandler, IPointerExitHandler,
    ISelectHandler, IDeselectHandler, ISubmitHandler
{
    [Header("--- 基础 UI 引用 ---")]
    public Image modImage;
    public Text countText;

    [Header("--- Tooltip 配置 ---")]
    public GameObject tipPanelPrefab;
    public RectTransform uiOverlayContainer;
    public float tipMargin = 10f;
    public float normalRotation = 0f;

    [Header("交互表现设置")]
    public float selectedRotation = 15f;
    public AudioClip uiClick;

    /// <summary>
    /// Null until SetModData is called; ShowTooltip, OnSubmit and OnBeginDrag all return early
    /// while it is null.
    /// </summary>
    private WeaponModSO _data;
    private int _count;
    /// <summary>
    /// Non-null only between OnBeginDrag and OnEndDrag or OnDisable, and ShowTooltip stays silent
    /// while it is set.
    /// </summary>
    private GameObject _dragIcon;

    /// <summary>
    /// Shared by all entries: there is at most one panel, and currentActiveNode records its owner
    /// so that a pointer leaving one entry cannot remove a tooltip another entry opened.
    /// </summary>
    private static GameObject globalTipInstance;
    private static PauseWeaponModOne currentActiveNode;

    public void SetModData(WeaponModSO data, int count, GameObject tipPrefab, RectTransform container)
    {
        this._data = data;
        this._count = count;
        this.tipPanelPrefab = tipPrefab;
        this.uiOverlayContainer = container;

        if (modImage != null)
        {
            modImage.sprite = data.icon;
            modImage.SetNativeSize();
        }

        if (countText != null)
        {
            countText.text = "x" + count.ToString();
            // The count label shows only for stacks: a count of 1 hides "x1", while a count of 3
            // shows "x3".
            countText.gameObject.SetActive(count > 1);
        }
    }

    void Update()
    {
        // The tilt is reapplied every frame while this entry is the source of the held mod, so it
        // stays tilted after losing selection.
        if (ModTransferSystem.sourceBackpack == this)
        {
            transform.localRotation = Quaternion.Euler(0, 0, selectedRotation);
        }
    }

    public void OnPointerEnter(PointerEventData eventData) { ShowTooltip(); }
    public void OnPointerExit(PointerEventData eventData) { HideTooltip(); }
    public void OnSelect(BaseEventData eventData) { ShowTooltip(); transform.localRotation = Quaternion.Euler(0, 0, selectedRotation); }

    public void OnDeselect(BaseEventData eventData)
    {
        HideTooltip();
        // The source entry keeps its tilt; Update holds it until ModTransferSystem points
        // elsewhere.
        if (ModTransferSystem.sourceBackpack != this)
            transform.localRotation = Quaternion.Euler(0, 0, normalRotation);
    }

    void OnDisable()
    {
        CleanupDragIcon();
        // Only the owning entry removes the shared tooltip; the rotation resets in either case.
        if (currentActiveNode == this) HideTooltip();
        transform.localRotation = Quaternion.Euler(0, 0, normalRotation);
    }

    void ShowTooltip()
    {
        if (_data == null || _dragIcon != null || tipPanelPrefab == null || uiOverlayContainer == null) return;
        CreateTipPanel();
    }

    void HideTooltip()
    {
        if (currentActiveNode == this) DestroyTipPanel();
    }

    void CreateTipPanel()
    {
        // Any other entry's panel is destroyed before ownership moves to this entry.
        if (globalTipInstance != null) Destroy(globalTipInstance);

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        currentActiveNode = this;

        UpdateTipContent();
        // The content is filled and the layout rebuilt before positioning, so the corner check
        // below measures the panel's final size.
        PositionUIElement(globalTipInstance.transform as RectTransform);
    }

    void UpdateTipContent()
    {
        if (globalTipInstance == null) return;

        // A missing child makes Find return null, and ?. then skips GetComponent; that field is
        // simply left unset.
        Text titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        Text contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        if (titleText != null)
        {
            string modDisplayName = GlobalSettings.GamePlaySettings.GetGameString(_data.modID);
            titleText.text = modDisplayName ?? "";
        }

        if (contentText != null)
        {
            string fullDes = _data.GetModFullDescription(showCompatibility: true);
            contentText.text = $"<color=#FFFFFF>{fullDes}</color>";
        }

        // 【强制布局刷新】解决内容改变后提示框高度不跟随的问题
        LayoutRebuilder.ForceRebuildLayoutImmediate(globalTipInstance.transform as RectTransform);
    }

    void PositionUIElement(RectTransform rt)
    {
        Canvas canvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases project with a null camera, and other render modes use the
        // canvas camera.
        Vector2 nodeScreenPos = RectTransformUtility.WorldToScreenPoint(canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, transform.position);
        bool isInTopHalf = nodeScreenPos.y > Screen.height * 0.5f;

        // An entry above mid-screen gets a panel hanging below it (pivot at its top edge),
        // otherwise the panel sits above it. On a 1080-pixel screen, an entry at y=700 is above
        // 540, so the pivot y is 1 and the offset is negative.
        rt.pivot = new Vector2(0.5f, isInTopHalf ? 1f : 0f);

        // Half the entry's height in world units. tipMargin is added to it unscaled.
        float nodeHalfHeight = (transform as RectTransform).rect.height * 0.5f * transform.lossyScale.y;
        float yOffset = isInTopHalf ? -nodeHalfHeight - tipMargin : nodeHalfHeight + tipMargin;
        rt.position = transform.position + new Vector3(0, yOffset, 0);
        rt.localPosition = new Vector3(rt.localPosition.x, rt.localPosition.y, 0);
        rt.localScale = Vector3.one;

        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        corners[0] = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        corners[2] = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        // This converts screen pixels to world units. For example, a left corner at x=-30 shifts
        // the panel right by (30+20) pixels times this factor.
        float worldPerPixel = canvas.transform.lossyScale.x / canvas.scaleFactor;
        float width = Screen.width;
        // Corners 0 and 2 are bottom-left and top-right in screen pixels; an overflow on either
        // side is shifted back with 20 pixels of extra padding.
        if (corners[0].x < 0) rt.position += new Vector3((-corners[0].x + 20f) * worldPerPixel, 0, 0);
        else if (corners[2].x > width) rt.position -= new Vector3((corners[2].x - width + 20f) * worldPerPixel, 0, 0);
    }

    void DestroyTipPanel()
    {
        if (globalTipInstance != null) Destroy(globalTipInstance);
        // Destroy takes effect at the end of the frame, so the statics are cleared at once to make
        // later checks in this frame see no tooltip.
        globalTipInstance = null;
        currentActiveNode = null;
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (_data == null) return;
        if (uiClick != null) AudioManager.Instance.PlaySFX(uiClick.name, 0.4f);

        // The held mod is recorded with this entry as its source, and sourceSlot is cleared so no
        // weapon slot is also recorded as a source.
        ModTransferSystem.currentHeldMod = _data;
        UI_WeaponModSlot.NotifyAllWeapons(_data);
        ModTransferSystem.sourceBackpack = this;
        ModTransferSystem.sourceSlot = null;

        // Calls RefreshAllSlots on this object and its ancestors; it is no error if none of them
        // has one.
        SendMessageUpwards("RefreshAllSlots", SendMessageOptions.DontRequireReceiver);
        JumpToBestSlot();
    }

    /// <summary>
    /// A mod flagged isOverlimit goes to slot index 3. Any other mod goes to the lowest index from
    /// 0 to 2 whose weapon has nothing in that mod slot, and falls back to index 0. For example,
    /// with index 0 occupied and index 1 empty, slot 1 is selected.
    /// </summary>
    void JumpToBestSlot()
    {
        UI_WeaponModSlot[] slots = FindObjectsByType<UI_WeaponModSlot>(FindObjectsSortMode.None);
        if (slots == null || slots.Length == 0) return;

        UI_WeaponModSlot targetSlot = null;
        if (_data.isOverlimit)
        {
            foreach (var s in slots) if (s.slotIndex == 3) { targetSlot = s; break; }
        }
        else
        {
            bool found = false;
            for (int i = 0; i <= 2 && !found; i++)
            {
                foreach (var s in slots)
                {
                    if (s.slotIndex == i)
                    {
                        Basic_Weapon w = s.GetWeapon();
                        if (w != null && w._modManager.slots[s.slotIndex] == null) { targetSlot = s; found = true; break; }
                    }
                }
            }
            if (!found)
            {
                foreach (var s in slots) if (s.slotIndex == 0) { targetSlot = s; break; }
            }
        }

        // If no slot matched, the current selection is left unchanged.
        if (targetSlot != null) EventSystem.current.SetSelectedGameObject(targetSlot.gameObject);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (_data == null) return;
        // The tooltip is hidden before _dragIcon is set, and from then on ShowTooltip stays silent
        // for the whole drag.
        HideTooltip();
        UI_WeaponModSlot.NotifyAllWeapons(_data);
        CleanupDragIcon();
        _dragIcon = new GameObject("DragIcon");
        Canvas rootCanvas = GetComponentInParent<Canvas>();
        if (rootCanvas == null) return;

        _dragIcon.transform.SetParent(rootCanvas.transform);
        _dragIcon.transform.SetAsLastSibling();
        Image img = _dragIcon.AddComponent<Image>();
        img.sprite = modImage.sprite;
        // Turning off raycasts lets pointer raycasts pass through the icon to whatever lies under
        // it.
        img.raycastTarget = false;
        RectTransform iconRt = _dragIcon.GetComponent<RectTransform>();
        iconRt.pivot = new Vector2(0.5f, 0.5f);
        iconRt.localScale = new Vector3(0.2f, 0.2f, 1);
        // With a scale of 0.2 applied before SetNativeSize, the icon shows at one fifth of the
        // sprite's pixel size.
        img.SetNativeSize();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_dragIcon != null)
        {
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                GetComponentInParent<Canvas>().transform as RectTransform,
                eventData.position, eventData.pressEventCamera, out Vector2 localPointerPosition))
            {
                _dragIcon.GetComponent<RectTransform>().anchoredPosition = localPointerPosition;
            }
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        CleanupDragIcon();
        // Passing null undoes the NotifyAllWeapons(_data) call made in OnBeginDrag.
        UI_WeaponModSlot.NotifyAllWeapons(null);
    }

    void CleanupDragIcon()
    {
        if (_dragIcon != null) { Destroy(_dragIcon); _dragIcon = null; }
    }

    public WeaponModSO GetModData() { return _data; }
}
