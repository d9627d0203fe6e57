// The start's stand-in for the menu's built content: the hero-select data assets (HeroChooseUIData)
// under their addresses "HeroUI_<heroNumber>", which the unlock data uses as keys.
using UnityEngine;

namespace Play
{
    public static partial class Content
    {
        /// <summary>The hero-select data, in heroNumber order (1-6), as the hero slots take them.</summary>
        public static HeroChooseUIData[] HeroUIData;

        static partial void RegisterMenu()
        {
            HeroUIData = new HeroChooseUIData[6];
            for (int n = 1; n <= HeroUIData.Length; n++)
            {
                var data = ScriptableObject.CreateInstance<HeroChooseUIData>();
                data.name = "HeroUI_" + n;
                data.heroNumber = n;
                data.heroIcon = Placeholders.Sprite("HeroIcon_" + n);
                data.heroShow = Placeholders.Sprite("HeroShow_" + n);
                data.skill1_Sprite = Placeholders.Sprite("HeroSkill1_" + n);
                data.skill2_Sprite = Placeholders.Sprite("HeroSkill2_" + n);
                // skill1_StringNumber and skill2_StringNumber are the hero's two skills' (set with the skills, SceneHeroes)
                HeroUIData[n - 1] = data;
                Add(data.name, data);
            }
        }
    }
}
