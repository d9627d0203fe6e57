/*
 * Shows one HUD entry per distinct skillNum in the hero's buffManager.upSkills, with the highest
 * level seen for that number and the icon of its first entry. Entries are prefab instances kept in
 * uiPool: existing ones are reused in order, new ones are added when needed, and surplus ones are
 * deactivated. The background Image is hidden when the hero has no skills.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class SkillHUDManager : MonoBehaviour
{
    [Header("配置")]
    public GameObject skillHUDPrefab;
    private Image bgImage;
    
    private List<GameObject> uiPool = new List<GameObject>();

    void Awake()
    {
        bgImage = GetComponent<Image>();
    }

    public void RefreshSkillUI(Basic_CharactorController hero)
    {
        // For a missing hero, buff manager or list, only the background is hidden; pooled entries
        // keep their current state.
        if (hero == null || hero.buffManager == null || hero.buffManager.upSkills == null)
        {
            if (bgImage) bgImage.enabled = false;
            return;
        }

        Dictionary<int, int> skillLevels = new Dictionary<int, int>();
        Dictionary<int, Sprite> skillIcons = new Dictionary<int, Sprite>();
        // Despite the name, this keeps the order of first appearance, which sets the HUD order;
        // e.g. (3, lv0), (5, lv1), (3, lv2) gives keys [3, 5] with levels 2 and 1.
        List<int> sortedKeys = new List<int>(); 

        foreach (var skill in hero.buffManager.upSkills)
        {
            if (skill == null) continue;

            if (skillLevels.ContainsKey(skill.skillNum))
            {
                if (skill.level > skillLevels[skill.skillNum])
                    skillLevels[skill.skillNum] = skill.level;
            }
            else
            {
                skillLevels[skill.skillNum] = skill.level;
                skillIcons[skill.skillNum] = skill.skillIcon;
                sortedKeys.Add(skill.skillNum);
            }
        }

        if (sortedKeys.Count == 0)
        {
            if (bgImage != null) bgImage.enabled = false;
            for (int i = 0; i < uiPool.Count; i++) uiPool[i].SetActive(false);
            return;
        }

        if (bgImage != null) bgImage.enabled = true;

        // 复用对象池
        for (int i = 0; i < sortedKeys.Count; i++)
        {
            GameObject item;
            if (i < uiPool.Count)
            {
                item = uiPool[i];
                item.SetActive(true);
            }
            else
            {
                item = Instantiate(skillHUDPrefab, transform);
                item.transform.localScale = Vector3.one; // 确保预制体本身缩放规范
                uiPool.Add(item);
            }

            int key = sortedKeys[i];
            item.GetComponent<SkillOneHUD>().Setup(skillIcons[key], skillLevels[key]);
        }

        for (int i = sortedKeys.Count; i < uiPool.Count; i++)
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
