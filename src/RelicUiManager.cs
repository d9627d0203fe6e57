/*
 * A price label that follows a world object. Awake moves it under the in-game damage text root.
 * Setup stores the target and vertical offset and writes the price. Each LateUpdate passes the
 * rect and the target's position plus offsetY to SetUIatPos, and the label destroys itself once
 * the target is gone.
 */
using UnityEngine;
using UnityEngine.UI;


public class RelicUiManager : MonoBehaviour
{
    public Text priceText;
    public RectTransform rect;
    private Transform target;
    private float offsetY;

    void Awake()
    {
        if (GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot != null)
        {
            // Passing false keeps the label's local position, rotation and scale rather than its
            // world placement.
            transform.SetParent(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.damageTextRoot, false);
        }
    }

    public void FreshPrice(int newPrice)
    {
        if (priceText != null)
        {
            priceText.text = newPrice.ToString();
        }
    }
    
    public void Setup(Transform chestTrans, int price, float offset)
    {
        target = chestTrans;
        offsetY = offset;
        rect = GetComponent<RectTransform>();
        rect.pivot = new Vector2(0.5f, 0.5f); // 设置pivot为中心（视觉居中）
        priceText.text = price.ToString();

        // 强制刷新Canvas布局
        Canvas.ForceUpdateCanvases();
        // The layout is rebuilt immediately so the rect's size is current before the first
        // LateUpdate positions it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
    }

    void LateUpdate()
    {
        if (target == null)
        {
            Destroy(gameObject);
            return;
        }
        
        // Example: target at (3,2) with offsetY 1.5 places the label at (3,3.5).
        CharatorController2D.Controller2D.SetUIatPos(rect, (Vector2)target.position + new Vector2(0, offsetY));
    }

}
