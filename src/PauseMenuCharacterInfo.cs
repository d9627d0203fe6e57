/*
 * Fills the pause menu's character page for one hero: avatar, level and a row of skill slots.
 * SetHero caches the hero's Basic_HeroGrowth and HeroSkillManager. While a hero is set,
 * UpdateCharacterInfo runs on enable and again every frame. Skill slot i mirrors skills[i] of the
 * HeroSkillManager, and slots past the skill count are hidden or blanked.
 */
using UnityEngine;
using UnityEngine.UI;

public class PauseMenuCharacterInfo : MonoBehaviour
{
    
    [Header("技能显示UI列表")]
    [Tooltip("按顺序配置技能1、技能2等UI元素")]
    public SkillDisplayUI[] skillDisplays = new SkillDisplayUI[2]; // 默认2个技能位

    [Tooltip("用于显示角色立绘的Image组件")]
    public Image heroAvatarImage;//角色头像
    [Tooltip("用于显示角色背景的Image组件")]
    public Image heroAvatarImageBack;//角色头像背景

    [Tooltip("用于显示角色等级的Text组件")]
    public Text levelText;
    public SpriteNumber levelSpriteScr;

    /// <summary>
    /// Public so it can be set in the Inspector, but only SetHero or FindAndCachePlayerReferences
    /// fill the growth and skill caches. With the controller alone, level and skills are skipped.
    /// </summary>
    public Basic_CharactorController heroController;      // 缓存的角色核心组件
    private Basic_HeroGrowth heroGrowth;                  // 缓存的成长组件
    private HeroSkillManager heroSkillManager;            // 缓存的技能组件

    private void OnEnable()
    {
        // 然后更新显示 (换成Update效果比较好)
        if (heroController != null)
        {
            UpdateCharacterInfo();
        }

    }
    /// <summary>
    /// chrScr must be non-null, since both components are read from it at once.
    /// </summary>
    public void SetHero(Basic_CharactorController chrScr)
    {
        heroController = chrScr;
        heroGrowth = heroController.GetComponent<Basic_HeroGrowth>();
        heroSkillManager = heroController.GetComponent<HeroSkillManager>();
    }
    private void Update()
    {
        // 确保即使找到引用也刷新一次
        if (heroController != null) 
        {
            UpdateCharacterInfo();
        }
    }

    private void FindAndCachePlayerReferences()
    {
        // Looks the hero up through the map's first player and fills the same caches SetHero does.
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.heroP1 != null)
        {
            heroController = GlobalSettings.GamePlaySettings.mapScr.hero1Scr;
            heroGrowth = heroController.GetComponent<Basic_HeroGrowth>();
            heroSkillManager = heroController.GetComponent<HeroSkillManager>();

        }
        else
        {
            Debug.LogWarning("在暂停菜单中未能找到玩家角色。");
        }
    }

    private void UpdateCharacterInfo()
    {
        // 更新头像
        if (heroAvatarImage != null && heroController.icon != null)
        {
            // Both images get the same sprite, and SetNativeSize resizes each image to that
            // sprite's pixel size.
            heroAvatarImage.sprite = heroController.UISprite;
            heroAvatarImage.SetNativeSize();
        }
        if (heroAvatarImageBack != null && heroController.icon != null)
        {
            heroAvatarImageBack.sprite = heroController.UISprite;
            heroAvatarImageBack.SetNativeSize();
        }

        // 更新等级
        if (levelText != null && heroGrowth != null)
        {
            levelText.text = heroGrowth.lvNow.ToString();
            // Runs after levelText has the new value and needs levelSpriteScr assigned whenever
            // levelText is.
            levelSpriteScr.FreshSprite();
        }

        // Without a HeroSkillManager, the avatar and level still update but the skill slots keep
        // their last content.
        if (skillDisplays == null || heroSkillManager == null) return;

        for (int i = 0; i < skillDisplays.Length; i++)
        {
            SkillDisplayUI display = skillDisplays[i];
            
            // Example: with two slots and one skill, slot 0 shows that skill and slot 1 is
            // cleared.
            if (i < heroSkillManager.skills.Count)
            {
                // 如果角色有这个技能，则显示
                SkillBase skill = heroSkillManager.skills[i].skill as SkillBase;

                // If the entry isn't a SkillBase, the slot keeps whatever it showed before.
                if (skill != null)
                {
                    // 更新图标
                    if (display.skillIcon != null)
                    {
                        display.skillIcon.gameObject.SetActive(true);
                        display.skillIcon.sprite = skill.icon;
                    }

                    // 更新名称
                    if (display.skillNameText != null)
                    {
                        display.skillNameText.gameObject.SetActive(true);
                        display.skillNameText.GetComponent<LegacyTextTransfer>().SetString(GlobalSettings.GamePlaySettings.GetGameString(skill.nameID));
                    }

                    // 更新说明内容
                    if (display.skillContentText != null)
                    {
                        display.skillContentText.gameObject.SetActive(true);
                        // The description text ID is nameID + 1000; for example, 7 gives 1007.
                        display.skillContentText.GetComponent<LegacyTextTransfer>().SetString(GlobalSettings.GamePlaySettings.GetGameString(skill.nameID+1000));
                    }

                }
            }
            else
            {
                // 如果角色没有这个技能，隐藏对应的UI
                if (display.skillIcon != null) display.skillIcon.gameObject.SetActive(false);
                // The name and content texts here are null-checked, like the filled
                // branch.
                if (display.skillNameText != null) display.skillNameText.GetComponent<LegacyTextTransfer>().SetString("");
                if (display.skillContentText != null) display.skillContentText.GetComponent<LegacyTextTransfer>().SetString("");

            }
        }
    }
    

    /// <summary>
    /// Serializable so the array shows in the Inspector with three references per slot.
    /// </summary>
    [System.Serializable]
    public class SkillDisplayUI
    {
        [Tooltip("技能图标的Image组件")]
        public Image skillIcon;
        [Tooltip("技能名称的Text组件")]
        public Text skillNameText;
        [Tooltip("技能名称的Text组件")]
        public Text skillContentText;
    }
}
