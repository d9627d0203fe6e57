using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The relic row of a player's HUD, beside SkillHUDManager. RefreshRelicUI is called when the hero
/// is reset for a map and when a relic is bought; it shows one icon per relic kind the hero owns
/// (grouped by nameID as in the pause list), with the stack count on the icon.
/// </summary>
public class RelicHUDManager : MonoBehaviour
{
    [Header("配置")]
    [Tooltip("单个遗物图标预制体(PauseRelicOne)")]
    public GameObject relicHUDPrefab;
    private Image bgImage;

    private List<GameObject> uiPool = new List<GameObject>();

    void Awake()
    {
        bgImage = GetComponent<Image>();
    }

    public void RefreshRelicUI(Basic_CharactorController hero)
    {
        if (hero == null || hero.backPackScr == null || hero.backPackScr.ownedRelics == null)
        {
            if (bgImage) bgImage.enabled = false;
            for (int i = 0; i < uiPool.Count; i++) uiPool[i].SetActive(false);
            return;
        }

        var groupedRelics = hero.backPackScr.ownedRelics.Where(r => r != null).GroupBy(r => r.nameID).ToList();

        if (bgImage != null) bgImage.enabled = groupedRelics.Count > 0;

        // 复用对象池
        for (int i = 0; i < groupedRelics.Count; i++)
        {
            GameObject item;
            if (i < uiPool.Count)
            {
                item = uiPool[i];
                item.SetActive(true);
            }
            else
            {
                item = Instantiate(relicHUDPrefab, transform);
                item.transform.localScale = Vector3.one;
                uiPool.Add(item);
            }

            item.GetComponent<PauseRelicOne>().SetRelicData(groupedRelics[i].First(), groupedRelics[i].Count());
        }

        for (int i = groupedRelics.Count; i < uiPool.Count; i++)
        {
            uiPool[i].SetActive(false);
        }

        // 只有在 GameObject 是活的时候才刷新布局
        if (gameObject.activeInHierarchy)
        {
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
        }
    }
}
