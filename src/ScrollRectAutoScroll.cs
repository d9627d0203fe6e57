/*
 * Keeps the UI element selected by a gamepad visible inside a vertical ScrollRect by easing the
 * scroll position toward it. Awake caches the ScrollRect, its content and viewport, and an
 * optional VerticalLayoutGroup on the content. Each LateUpdate, and only while InputManager
 * reports a gamepad, it walks from the EventSystem selection up to the content's direct child. It
 * then compares that item's span with the visible window in content pixels and turns any needed
 * offset back into a verticalNormalizedPosition.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(ScrollRect))]
public class ScrollRectAutoScroll : MonoBehaviour
{
    [Tooltip("滚动速度，数值越大滚动越快")]
    public float scrollSpeed = 10f;

    [Tooltip("确保项目完全可见后，额外滚动的边距（像素）")]
    public float verticalPadding = 5f;

    private ScrollRect scrollRect;
    private RectTransform contentRectTransform;
    private RectTransform viewportRectTransform;
    private VerticalLayoutGroup layoutGroup;

    void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();
        contentRectTransform = scrollRect.content;
        viewportRectTransform = scrollRect.viewport;

        // 为了获得精确的、考虑了间距和边距的总高度，我们需要引用LayoutGroup
        layoutGroup = contentRectTransform.GetComponent<VerticalLayoutGroup>();
    }

    void LateUpdate()
    {
        // 只有在手柄模式下才执行自动滚动
        if (InputManager.Instance.CurrentInputDevice != InputDeviceType.Gamepad)
            return;

        if (EventSystem.current == null)
            return;

        GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
        if (currentSelected == null)
            return;

        // A selection nested deeper resolves to its row directly under content. A selection
        // outside this ScrollRect yields null, and nothing scrolls.
        RectTransform selectedItemRect = FindScrollableItem(currentSelected.transform);
        if (selectedItemRect == null)
            return;

        // 1. 获取Content的总高度
        float totalContentHeight = GetCalculatedContentHeight();
        float viewportHeight = viewportRectTransform.rect.height;

        // 如果内容本身就比视口小，不需要任何滚动
        if (totalContentHeight <= viewportHeight)
            return;

        // 2. 获取选中项的位置和高度
        // 使用Abs()来确保我们处理的是一个正数坐标，更不容易出错
        float itemAnchoredPosY = Mathf.Abs(selectedItemRect.anchoredPosition.y);
        float itemHeight = selectedItemRect.rect.height;

        // 3. 计算视口的可视范围
        float viewportTopY = (totalContentHeight - viewportHeight) * (1 - scrollRect.verticalNormalizedPosition);
        float viewportBottomY = viewportTopY + viewportHeight;

        float targetNormalizedPosition = scrollRect.verticalNormalizedPosition;
        bool needsToScroll = false;

        // 4. 比较与判断
        if (itemAnchoredPosY < viewportTopY + verticalPadding)
        {
            // 项目跑到视口上方了，向上滚动
            float scrollDistance = itemAnchoredPosY - verticalPadding;
            targetNormalizedPosition = 1f - (scrollDistance / (totalContentHeight - viewportHeight));
            needsToScroll = true;
        }
        else if (itemAnchoredPosY + itemHeight > viewportBottomY - verticalPadding)
        {
            // 项目跑到视口下方了，向下滚动
            float scrollDistance = (itemAnchoredPosY + itemHeight) - viewportHeight + verticalPadding;
            targetNormalizedPosition = 1f - (scrollDistance / (totalContentHeight - viewportHeight));
            needsToScroll = true;
        }

        // 5. 应用滚动
        if (needsToScroll)
        {
            // Lerp插值，保证平滑
            targetNormalizedPosition = Mathf.Clamp01(targetNormalizedPosition);
            // Each frame moves unscaledDeltaTime * scrollSpeed of the remaining gap, about 0.17 at
            // 60 fps and speed 10. The motion therefore eases out and still runs when timeScale is
            // 0. A factor of 1 or more jumps straight to the target, because Lerp clamps it.
            scrollRect.verticalNormalizedPosition = Mathf.Lerp(scrollRect.verticalNormalizedPosition, targetNormalizedPosition, Time.unscaledDeltaTime * scrollSpeed);
        }
    }

    /// <summary>
    /// 更精确地计算Content的总高度，包含了上下的padding和子对象之间的spacing。
    /// </summary>
    private float GetCalculatedContentHeight()
    {
        if (layoutGroup == null)
            return contentRectTransform.rect.height; // 如果没有LayoutGroup，退回旧方法

        // The total is the top and bottom padding, plus the heights of active children, plus
        // spacing for childCount - 1 gaps. Example: padding 10 and 10, three 50-pixel rows and
        // spacing 5 give 20 + 150 + 10 = 180.
        float totalHeight = 0;

        // 加上Padding高度
        totalHeight += layoutGroup.padding.top + layoutGroup.padding.bottom;

        // 加上所有子对象的高度
        int childCount = contentRectTransform.childCount;
        // With no children there are no gaps, so padding alone is returned.
        if (childCount == 0)
            return totalHeight;

        for (int i = 0; i < childCount; i++)
        {
            RectTransform child = contentRectTransform.GetChild(i) as RectTransform;
            if (child != null && child.gameObject.activeSelf)
            {
                totalHeight += child.rect.height;
            }
        }

        // 加上所有间距的高度
        totalHeight += (childCount - 1) * layoutGroup.spacing;

        return totalHeight;
    }

    /// <summary>
    /// 从当前选中的物体向上查找，直到找到Content的直接子物体。
    /// </summary>
    private RectTransform FindScrollableItem(Transform selection)
    {
        // The loop stops when the parent chain runs out. The selection itself is returned when it
        // is a direct child of content.
        Transform current = selection;
        while (current.parent != null)
        {
            if (current.parent == contentRectTransform)
            {
                return current.GetComponent<RectTransform>();
            }
            current = current.parent;
        }
        return null;
    }
}
