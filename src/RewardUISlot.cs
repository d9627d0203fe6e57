/*
 * Drives one reward card through two phases. SetToRollingState blanks and relocks the card,
 * UpdateRollingVisuals swaps icons during the roll, and Setup fills in the final item, breaks the
 * lock with a coroutine and enables clicking. For weapon mod rewards, Update measures how long the
 * card has been hovered or focused and, after tipDelay seconds of unscaled time, spawns a tip
 * listing the weapons the mod fits. The tip instance, the active and hovered slots and a
 * first-input flag are static, so all slots share them and any slot can close a tip another slot
 * opened. A click passes the item to the manager given to Setup.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;
using TMPro;

public class RewardUISlot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    private RewardItem currentItem;
    /// <summary>
    /// Kept as a plain MonoBehaviour; OnSlotClicked only acts when it is a RelicStoreManager or
    /// DataTableStoreManager, so any other type makes a click just close the tip.
    /// </summary>
    private MonoBehaviour manager;

    [Header("UI Components")]
    public Text typeText;
    public Image iconImage;           // 物品主图标
    public Image backgroundImage;
    public Text nameText;
    public Text descText;
    public Button selectButton;

    [Header("Lock Animation (锁链效果)")]
    public Image lockImage;
    public Sprite lockedSprite;
    public Sprite brokenSprite;
    [Range(0, 20)] public float shakeIntensity = 5f;
    public float fallDistance = 100f;
    public float animDuration = 0.6f;

    [Header("Rolling State Assets")]
    public Sprite rollingPlaceholderIcon;
    public Color rollingBackgroundColor = new Color(0.3f, 0.3f, 0.3f, 1f);
    [Header("Finished State Assets")]
    public Color finishedBackgroundColor = Color.white;

    [Header("--- 武器模组适配 Tip 设置 ---")]
    public GameObject tipPanelPrefab;
    public RectTransform uiOverlayContainer;
    public float tipDelay = 0.15f;
    public float tipMargin = 12f;
    public float maxTipWidth = 400f;

    /// <summary>
    /// Captured once in Awake so SetToRollingState can put the lock back after BreakLockAnimation
    /// has shaken and dropped it.
    /// </summary>
    private Vector2 originalLockPos;
    private ButtonManager myButtonManager;

    private bool isPointerInside = false;
    private float hoverTimer = 0f;
    /// <summary>
    /// True only between Setup and the next SetToRollingState or OnDisable, so a card still rolling
    /// never shows a tip.
    /// </summary>
    private bool isReadyForTip = false;

    private static GameObject globalTipInstance;
    private static RewardUISlot currentActiveSlot;
    private static RewardUISlot currentlyHoveredSlot;
    /// <summary>
    /// Stays false until real mouse, keyboard or gamepad input, so a card that is selected by
    /// default does not open a tip before the player does anything.
    /// </summary>
    private static bool hasUserInteracted = false;

    void Awake()
    {
        if (lockImage != null) originalLockPos = lockImage.rectTransform.anchoredPosition;

        myButtonManager = GetComponent<ButtonManager>();

        // Without an assigned container, the tip is parented to the nearest parent Canvas's
        // RectTransform.
        if (uiOverlayContainer == null)
        {
            Canvas parentCanvas = GetComponentInParent<Canvas>();
            if (parentCanvas != null) uiOverlayContainer = parentCanvas.GetComponent<RectTransform>();
        }
    }

    void Update()
    {
        HandleTooltipTimer();
    }

    private void HandleTooltipTimer()
    {
        // A card that is not ready or not clickable closes its own tip and restarts its timer.
        if (!isReadyForTip || (selectButton != null && !selectButton.interactable))
        {
            if (currentActiveSlot == this) DestroyTipPanel();
            hoverTimer = 0f;
            return;
        }

        DetectFirstUserInput();

        bool shouldShowTip = false;

        // Hover wins over focus: while any card is hovered, only that card may show a tip, even if
        // another card holds navigation focus.
        if (currentlyHoveredSlot != null)
        {
            shouldShowTip = (currentlyHoveredSlot == this);
        }
        else if (hasUserInteracted && CheckIsFocused())
        {
            shouldShowTip = true;
        }

        // A non-mod card that would otherwise show a tip closes whatever tip is open, even one
        // another card created.
        if (currentItem == null || currentItem.type != RewardItem.RewardType.WeaponMod || currentItem.modData == null)
        {
            if (shouldShowTip && globalTipInstance != null) DestroyTipPanel();
            hoverTimer = 0f;
            return;
        }

        if (shouldShowTip)
        {
            // Unscaled time keeps the delay running while Time.timeScale is zero; with tipDelay
            // 0.15 at 60 fps the tip appears on about the ninth frame.
            hoverTimer += Time.unscaledDeltaTime;
            // Also recreates the tip when this card is active but the shared instance was
            // destroyed elsewhere.
            if (hoverTimer >= tipDelay && (currentActiveSlot != this || globalTipInstance == null))
            {
                CreateModTipPanel();
            }
        }
        else
        {
            hoverTimer = 0f;
            if (currentActiveSlot == this) DestroyTipPanel();
        }
    }

    /// <summary>
    /// Focus counts when the EventSystem has this card or its button selected, or when the attached
    /// ButtonManager reports itself highlighted.
    /// </summary>
    private bool CheckIsFocused()
    {
        if (EventSystem.current == null) return false;
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        if (selected == null) return false;

        if (selected == gameObject) return true;
        if (selectButton != null && selected == selectButton.gameObject) return true;
        if (myButtonManager != null && myButtonManager.isHighlighted) return true;

        return false;
    }

    private void DetectFirstUserInput()
    {
        if (hasUserInteracted) return;
        if (isPointerInside)
        {
            hasUserInteracted = true;
            return;
        }

        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb != null && kb.anyKey.wasPressedThisFrame)
        {
            hasUserInteracted = true;
            return;
        }

        var gp = UnityEngine.InputSystem.Gamepad.current;
        if (gp != null)
        {
            if (gp.dpad.up.wasPressedThisFrame || gp.dpad.down.wasPressedThisFrame ||
                gp.dpad.left.wasPressedThisFrame || gp.dpad.right.wasPressedThisFrame ||
                gp.leftStick.ReadValue().sqrMagnitude > 0.15f || gp.buttonSouth.wasPressedThisFrame)
            {
                hasUserInteracted = true;
                return;
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isPointerInside = true;
        currentlyHoveredSlot = this;
        hasUserInteracted = true;

        // Selecting the card on hover keeps mouse and keyboard or gamepad focus on the same card.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        // Non-mod items close any tip at once instead of waiting for the next Update.
        if (currentItem == null || currentItem.type != RewardItem.RewardType.WeaponMod) DestroyTipPanel();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isPointerInside = false;
        if (currentlyHoveredSlot == this) currentlyHoveredSlot = null;
        if (currentActiveSlot == this) DestroyTipPanel();
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Selection counts as interaction only once the card is ready, so selections made during
        // the roll do not set the flag.
        if (isReadyForTip) hasUserInteracted = true;
        if (currentItem == null || currentItem.type != RewardItem.RewardType.WeaponMod) DestroyTipPanel();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        if (currentActiveSlot == this) DestroyTipPanel();
    }

    private void CreateModTipPanel()
    {
        if (tipPanelPrefab == null || uiOverlayContainer == null || currentItem?.modData == null) return;

        // Closing the previous tip first keeps a single tip on screen at any time.
        DestroyTipPanel();

        globalTipInstance = Instantiate(tipPanelPrefab, uiOverlayContainer);
        currentActiveSlot = this;

        CanvasGroup cg = globalTipInstance.GetComponent<CanvasGroup>();
        if (cg == null) cg = globalTipInstance.AddComponent<CanvasGroup>();
        // Without this the tip could catch pointer raycasts where it overlaps the card and fire
        // OnPointerExit, closing itself.
        cg.blocksRaycasts = false;

        RectTransform tipRt = globalTipInstance.transform as RectTransform;
        tipRt.localScale = Vector3.one;

        // Children are looked up by name; if either is missing, the steps that use it are skipped.
        Text titleText = globalTipInstance.transform.Find("TitleText")?.GetComponent<Text>();
        Text contentText = globalTipInstance.transform.Find("ContentText")?.GetComponent<Text>();

        if (titleText != null) { titleText.text = ""; titleText.gameObject.SetActive(false); }

        WeaponModSO mod = currentItem.modData;
        string label = GlobalSettings.GamePlaySettings.GetGameString(378); // 适用武器:
        string weaponNames;

        if (mod.allowedWeaponTypes != null && mod.allowedWeaponTypes.Count > 0)
        {
            List<string> names = new List<string>();
            foreach (var wt in mod.allowedWeaponTypes)
            {
                // Types whose ID is zero or below are left out, so the list can come out empty.
                int id = ModLocalization.GetWeaponTypeLocalizationID(wt);
                if (id > 0) names.Add(GlobalSettings.GamePlaySettings.GetGameString(id));
            }
            weaponNames = string.Join(" / ", names);
        }
        else
        {
            weaponNames = GlobalSettings.GamePlaySettings.GetGameString(377);
            // If string 377 is empty, a built-in literal is shown instead.
            if (string.IsNullOrEmpty(weaponNames)) weaponNames = "全类型武器通用";
        }

        if (contentText != null)
        {
            contentText.text = $"<color=#5A7A9E>{label}：</color><color=#FFD700>{weaponNames}</color>";
        }

        LayoutElement contentLayout = contentText?.GetComponent<LayoutElement>();
        if (contentLayout == null) contentLayout = contentText?.gameObject.AddComponent<LayoutElement>();

        if (contentLayout != null)
        {
            // Resetting to -1 lets the first rebuild measure the text at its natural width.
            contentLayout.preferredWidth = -1;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(tipRt);

        // Second pass: with maxTipWidth 400 and a natural width of 520, the text is limited to 370
        // and the layout is rebuilt so it wraps.
        if (tipRt.rect.width > maxTipWidth)
        {
            float padding = 30f;
            if (contentLayout != null) contentLayout.preferredWidth = maxTipWidth - padding;
            LayoutRebuilder.ForceRebuildLayoutImmediate(tipRt);
        }

        PositionTipUnderCard(tipRt);
    }

    private void PositionTipUnderCard(RectTransform tipRt)
    {
        Canvas tipCanvas = uiOverlayContainer.GetComponentInParent<Canvas>();
        // A screen space overlay canvas takes a null camera in RectTransformUtility calls.
        Camera targetCamera = (tipCanvas != null && tipCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? tipCanvas.worldCamera : null;

        RectTransform myRt = transform as RectTransform;

        Vector3[] cardCorners = new Vector3[4];
        myRt.GetWorldCorners(cardCorners);
        // GetWorldCorners gives bottom-left, top-left, top-right and bottom-right, so this point
        // is the middle of the card's bottom edge.
        Vector3 cardTopCenterWorld = (cardCorners[0] + cardCorners[3]) * 0.5f;
        Vector2 cardScreenPos = RectTransformUtility.WorldToScreenPoint(targetCamera, cardTopCenterWorld);

        // With a screen 1080 pixels high, a card whose bottom edge is below 162 pixels gets its
        // tip above it instead.
        bool isTooCloseToBottom = cardScreenPos.y < (Screen.height * 0.15f);

        Vector3 anchorWorldPos;
        if (isTooCloseToBottom)
        {
            anchorWorldPos = (cardCorners[1] + cardCorners[2]) * 0.5f;
            // A pivot at bottom centre makes the tip grow upward from the top edge; the else
            // branch grows it downward. Anchors sit on the container pivot to match local points.
            tipRt.pivot = new Vector2(0.5f, 0f);
            tipRt.anchorMax = tipRt.anchorMin = uiOverlayContainer.pivot;
        }
        else
        {
            anchorWorldPos = cardTopCenterWorld;
            tipRt.pivot = new Vector2(0.5f, 1f);
            tipRt.anchorMax = tipRt.anchorMin = uiOverlayContainer.pivot;
        }

        Vector2 anchorLocalPos;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            uiOverlayContainer,
            RectTransformUtility.WorldToScreenPoint(targetCamera, anchorWorldPos),
            targetCamera,
            out anchorLocalPos
        );

        // tipMargin shifts the tip away from the card edge, upward when above and downward when
        // below.
        tipRt.anchoredPosition = anchorLocalPos + new Vector2(0f, isTooCloseToBottom ? tipMargin : -tipMargin);
        LayoutRebuilder.ForceRebuildLayoutImmediate(tipRt);
    }

    public static void DestroyTipPanel()
    {
        // Static so any code can close the tip; currentActiveSlot is cleared even when no tip
        // exists.
        if (globalTipInstance != null) { Destroy(globalTipInstance); globalTipInstance = null; }
        currentActiveSlot = null;
    }

    public void SetToRollingState()
    {
        // Stops a running lock animation so it cannot hide the lock after it has been reset below.
        StopAllCoroutines();
        DestroyTipPanel();
        isReadyForTip = false;
        // This flag is shared, so starting a roll on any card resets it for every card.
        hasUserInteracted = false;
        isPointerInside = false;

        if (nameText != null) nameText.text = "???";
        if (typeText != null) typeText.text = "???";
        if (descText != null) descText.text = "";
        // Unlike the other fields, iconImage is used here without a null check.
        if (rollingPlaceholderIcon != null) iconImage.sprite = rollingPlaceholderIcon;
        if (backgroundImage != null) backgroundImage.color = rollingBackgroundColor;
        if (lockImage != null)
        {
            lockImage.gameObject.SetActive(true);
            lockImage.sprite = lockedSprite;
            lockImage.rectTransform.anchoredPosition = originalLockPos;
            lockImage.color = Color.white;
        }
        SetInteractable(false);
    }

    public void UpdateRollingVisuals(Sprite randomSprite)
    {
        if (iconImage != null) iconImage.sprite = randomSprite;
    }

    public void Setup(RewardItem item, MonoBehaviour mgr)
    {
        currentItem = item;
        manager = mgr;

        if (backgroundImage != null) backgroundImage.color = finishedBackgroundColor;

        // 设置主图标
        iconImage.sprite = item.GetIcon();

        int nameID = item.GetNameID();
        nameText.text = GlobalSettings.GamePlaySettings.GetGameString(nameID);

        UpdateTypeName(item.type);
        UpdateDescription(item, nameID);
        if (lockImage != null)
        {
            StartCoroutine(BreakLockAnimation());
        }
        SetInteractable(true);
        // Set last so the tip timer only starts once the card holds its final item.
        isReadyForTip = true;
    }

    /// <summary>
    /// Uses scaled time, unlike the tip timer. At animDuration 0.6 and elapsed 0.3, progress is
    /// 0.5: shake up to 2.5 units each way, a 50-unit drop with fallDistance 100, and alpha 0.5.
    /// </summary>
    private System.Collections.IEnumerator BreakLockAnimation()
    {
        if (brokenSprite != null) lockImage.sprite = brokenSprite;
        float elapsed = 0f;
        Vector2 startPos = originalLockPos;
        Color startColor = lockImage.color;

        while (elapsed < animDuration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / animDuration;
            float offsetX = (UnityEngine.Random.Range(-1f, 1f) * shakeIntensity) * (1 - progress);
            float offsetY = (UnityEngine.Random.Range(-1f, 1f) * shakeIntensity) * (1 - progress);
            float currentYDrop = progress * fallDistance;
            lockImage.rectTransform.anchoredPosition = startPos + new Vector2(offsetX, offsetY - currentYDrop);
            float alpha = 1f - progress;
            lockImage.color = new Color(startColor.r, startColor.g, startColor.b, alpha);
            yield return null;
        }
        // The last frame can push progress slightly past 1, and the lock is then hidden.
        lockImage.gameObject.SetActive(false);
    }

    private void UpdateTypeName(RewardItem.RewardType type)
    {
        if (typeText == null) return;
        // A type with no case keeps -1, which leaves the type text empty.
        int typeID = -1;
        switch (type)
        {
            case RewardItem.RewardType.Weapon: typeID = 61; break;
            case RewardItem.RewardType.UsableItem: typeID = 62; break;
            case RewardItem.RewardType.Relic: typeID = 193; break;
            case RewardItem.RewardType.WeaponMod: typeID = 191; break;
        }
        typeText.text = typeID != -1 ? GlobalSettings.GamePlaySettings.GetGameString(typeID) : "";
    }

    private void UpdateDescription(RewardItem item, int nameID)
    {
        if (descText == null) return;
        switch (item.type)
        {
            case RewardItem.RewardType.Relic: descText.text = GetRelicDesc(item.relicData); break;
            case RewardItem.RewardType.Weapon: descText.text = GlobalSettings.GamePlaySettings.GetGameString(114) + ": " + item.weaponData.bulletDamage.ToString(); break;
            case RewardItem.RewardType.WeaponMod: descText.text = item.modData.GetModFullDescription(false); break;
            // Description strings are looked up at nameID * 10 + 1, so nameID 12 reads string 121.
            case RewardItem.RewardType.UsableItem: descText.text = nameID > 0 ? GlobalSettings.GamePlaySettings.GetGameString(nameID * 10 + 1) : ""; break;
        }
    }

    private string GetRelicDesc(RelicData data)
    {
        float val = data.effectValue;
        // When effectValue is zero, the value shown comes from the first modifier on the buff
        // prefab's Basic_Buff.
        if (Mathf.Approximately(val, 0f) && data.buffPrefab != null)
        {
            Basic_Buff bb = data.buffPrefab.GetComponent<Basic_Buff>();
            if (bb != null && bb.Modifiers != null && bb.Modifiers.Length > 0) val = bb.Modifiers[0].Value;
        }
        // Values strictly between -1 and 1 are shown as percentages: 0.25 becomes 25, -0.1 becomes
        // -10, while 3.6 rounds to 4.
        int displayVal = (Mathf.Abs(val) < 1f && val != 0f) ? Mathf.RoundToInt(val * 100) : Mathf.RoundToInt(val);
        string template = GlobalSettings.GamePlaySettings.GetGameString(data.nameID * 10 + 1);
        // If the template does not fit string.Format, the raw template is returned instead of
        // throwing.
        try { return string.Format(template, displayVal); } catch { return template; }
    }

    public void SetInteractable(bool state)
    {
        if (selectButton != null) selectButton.interactable = state;
        // Turning off raycastTarget keeps a disabled card's background from receiving pointer
        // events.
        if (backgroundImage != null) backgroundImage.raycastTarget = state;
    }

    public void OnSlotClicked()
    {
        DestroyTipPanel();
        if (manager == null || currentItem == null) return;
        if (manager is RelicStoreManager rsm) rsm.ConfirmAndGain(currentItem);
        else if (manager is DataTableStoreManager dsm) dsm.ConfirmAndGain(currentItem);
    }

    void OnDisable()
    {
        // Clears this card's hover and tip state so the shared statics never point at a hidden
        // card.
        isPointerInside = false; isReadyForTip = false;
        if (currentlyHoveredSlot == this) currentlyHoveredSlot = null;
        if (currentActiveSlot == this) DestroyTipPanel();
    }

    void OnDestroy()
    {
        if (currentlyHoveredSlot == this) currentlyHoveredSlot = null;
        if (currentActiveSlot == this) DestroyTipPanel();
    }
}
