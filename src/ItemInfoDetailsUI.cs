/*
 * Shows an item's description in a panel. ShowItemInfo reads ItemUse from the given prefab, looks
 * up the description string from its nameID, passes it to the text's LegacyTextTransfer and
 * activates the panel. A null prefab or a prefab without ItemUse hides the panel instead. The
 * panel defaults to this object and starts hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ItemInfoDetailsUI : MonoBehaviour
{
    [Header("UI组件引用")]
    [Tooltip("信息面板的根对象，用于整体显示/隐藏")]
    public GameObject infoPanelRoot; // 引用上面的 P2Info Panel
    
    [Tooltip("显示道具说明的Text组件")]
    public Text itemDescriptionText;  // 引用 Describle Text (如果是TMP用 TMP_Text)

    private void Awake()
    {
        // 如果没手动指定，默认就是自己
        if (infoPanelRoot == null) 
            infoPanelRoot = this.gameObject; 
            
        // Hiding in Awake keeps the panel closed until the first ShowItemInfo.
        HideUI();
    }

    /// <summary>
    /// 显示指定道具的信息
    /// </summary>
    /// <param name="itemPrefab">道具的 Prefab (Library里存的那个预制体)</param>
    public void ShowItemInfo(GameObject itemPrefab)
    {
        if (itemPrefab == null)
        {
            HideUI();
            return;
        }

        // 获取道具脚本
        ItemUse itemScript = itemPrefab.GetComponent<ItemUse>();
        // Without ItemUse there is no nameID to derive the text from; with nameID 12, the string
        // read below is 12 * 10 + 1 = 121.
        if (itemScript == null)
        {
            Debug.LogWarning("道具 " + itemPrefab.name + " 上没有找到 ItemUse 脚本！");
            HideUI();
            return;
        }
        // --- 读取道具说明文本 ---
        // 文本编号由道具的 nameID 计算得出
        if (itemDescriptionText != null)
        itemDescriptionText.GetComponent<LegacyTextTransfer>().SetString(GlobalSettings.GamePlaySettings.GetGameString(itemScript.nameID * 10 + 1));

        // 显示面板
        infoPanelRoot.SetActive(true);
    }

    /// <summary>
    /// 隐藏详情面板
    /// </summary>
    public void HideUI()
    {
        // The activeSelf check skips SetActive when the panel is already hidden.
        if (infoPanelRoot != null && infoPanelRoot.activeSelf)
            infoPanelRoot.SetActive(false);
    }
}
