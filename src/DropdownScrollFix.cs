/*
 * Keeps the EventSystem's selected item visible inside a ScrollRect on the same object. Each frame
 * it checks the selection. Only a newly selected object inside the scroll content triggers
 * EnsureVisible, which shifts the content just far enough to bring that item inside the viewport.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DropdownScrollFix : MonoBehaviour
{
    private ScrollRect scrollRect;
    private GameObject lastSelected;

    void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();
    }

    void Update()
    {
        if (EventSystem.current == null) return;

        GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
        if (currentSelected == null || currentSelected == lastSelected) return;

        if (currentSelected.transform.IsChildOf(scrollRect.content))
        {
            RectTransform itemRect = currentSelected.GetComponent<RectTransform>();
            EnsureVisible(itemRect);
        }

        // This is recorded even when the selection lies outside the content, so the same object
        // isn't tested again every frame.
        lastSelected = currentSelected;
    }

    private void EnsureVisible(RectTransform target)
    {
        if (target == null) return;

        RectTransform content = scrollRect.content;
        RectTransform viewport = scrollRect.viewport;

        // The item's position is converted into viewport space so it can be compared with
        // viewport.rect. That position is treated as the item's vertical centre.
        Vector3 itemPos = viewport.InverseTransformPoint(target.position);
        float itemHeight = target.rect.height;
        float viewMax = viewport.rect.yMax;
        float viewMin = viewport.rect.yMin;

        float diff = 0f;

        // Example: viewMax 100, item centre 90, height 40. The top edge at 110 overshoots by 10,
        // so diff is 10 and the content moves down 10, putting the top edge at 100.
        if (itemPos.y + itemHeight * 0.5f > viewMax)
        {
            diff = (itemPos.y + itemHeight * 0.5f) - viewMax;
        }
        else if (itemPos.y - itemHeight * 0.5f < viewMin)
        {
            diff = (itemPos.y - itemHeight * 0.5f) - viewMin;
        }

        if (Mathf.Abs(diff) > 0.01f)
        {
            Vector2 pos = content.anchoredPosition;
            pos.y -= diff;
            content.anchoredPosition = pos;
        }
    }
}
