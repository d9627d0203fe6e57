// The start's stand-in for the menu's built content: the hero-select data assets (HeroChooseUIData)
// under their addresses "HeroUI_<heroNumber>", which the unlock data uses as keys.
using UnityEngine;

namespace Play
{
    public static partial class Content
    {
        /// <summary>The hero-select data, in heroNumber order (1, 2), as the hero slots take them.</summary>
        public static HeroChooseUIData[] HeroUIData;

        static partial void RegisterMenu()
        {
            HeroUIData = new HeroChooseUIData[2];
            for (int n = 1; n <= 2; n++)
            {
                var data = ScriptableObject.CreateInstance<HeroChooseUIData>();
                data.name = "HeroUI_" + n;
                data.heroNumber = n;
                data.heroIcon = Placeholders.Sprite("HeroIcon_" + n);
                data.heroShow = Placeholders.Sprite("HeroShow_" + n);
                data.skill1_Sprite = Placeholders.Sprite("HeroSkill1_" + n);
                data.skill2_Sprite = Placeholders.Sprite("HeroSkill2_" + n);
                // Names are 2000 + number, texts 3000 + number (HeroChooseManager.SetHeroUIInfo):
                // the texts of the hero's two skills (SceneHeroes, name ids 2101-2104).
                data.skill1_StringNumber = 100 + n * 2 - 1;
                data.skill2_StringNumber = 100 + n * 2;
                HeroUIData[n - 1] = data;
                Add(data.name, data);
            }
        }
    }
}
