/*
 * Station that raises the quality level of a hero's active weapon for coins. Each frame
 * UpdateInteractionUI finds the closest hero inside detectRadius and writes a colour and condition
 * text onto BeOperational. That text is a price with the coloured weapon name, a maxed-out notice,
 * or a no-weapon message. DoUpgrade runs from onOption while the station is enabled and checks the
 * operator's active weapon. It charges GetUpgradeCost for the current level and re-rolls damage
 * from the weapon data for the next level. It then applies the new quality and shows floating
 * text. Levels run 0 to 4, with 4 as the cap.
 */
using UnityEngine;

[RequireComponent(typeof(BeOperational))]
public class WeaponUpgradeStation : MonoBehaviour
{
    [Header("音效配置")]
    public AudioClip upgradeSuccessSFX; // 升级成功音效
    public AudioClip failAudio;         // 交互失败音效

    private BeOperational operationalScript;
    /// <summary>
    /// Limits only the prompt; DoUpgrade acts on whoever operated the station without checking
    /// distance.
    /// </summary>
    public float detectRadius = 5f; // 探测半径

    #region 生命周期
    private void Awake()
    {
        operationalScript = GetComponent<BeOperational>();
        operationalScript.itemName = 354;
        // Fills the prompt once before the first Update.
        UpdateInteractionUI();
    }

    private void OnEnable()
    {
        operationalScript.onOption += DoUpgrade;
    }

    private void OnDisable()
    {
        operationalScript.onOption -= DoUpgrade;
    }

    private void Update()
    {
        UpdateInteractionUI();
    }
    #endregion

    /// <summary>
    /// 获取升级所需金币
    /// </summary>
    /// <param name="currentLevel">武器当前等级 0-3</param>
    /// <returns>所需花费</returns>
    private int GetUpgradeCost(int currentLevel)
    {
        // Price to move from currentLevel to the next one: 0 costs 150, 3 costs 400, and any other
        // level also returns 400.
        switch (currentLevel)
        {
            case 0: return 150; // 升级到绿色
            case 1: return 200; // 升级到蓝色
            case 2: return 300; // 升级到紫色
            case 3: return 400; // 升级到红色
            default: return 400;
        }
    }

    #region 交互UI逻辑
    private void UpdateInteractionUI()
    {
        Basic_CharactorController foundHero = null;
        // Starting the minimum at detectRadius makes the loop both a range filter and a nearest
        // pick: with heroes at 3 and 4 units and radius 5, the 3-unit hero wins.
        float minDistance = detectRadius; 

        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.heroes != null)
        {
            // Iterating a Transform walks its direct children, so each child of the heroes object
            // counts as one hero.
            foreach (Transform t in GlobalSettings.GamePlaySettings.mapScr.heroes.transform)
            {
                float d = Vector2.Distance(transform.position, t.position);
                if (d < minDistance)
                {
                    minDistance = d;
                    foundHero = t.GetComponent<Basic_CharactorController>();
                }
            }
        }
        // With no hero in range, the prompt keeps whatever text and colour it last had.
        if (foundHero != null)
        {
            Basic_Weapon activeWeapon = foundHero.weapon_Scr[foundHero.weapon_Active];
            string plzLabel = GlobalSettings.GamePlaySettings.GetGameString(28);

            // A weaponID of zero or below counts as no usable weapon, the same test DoUpgrade
            // uses.
            if (activeWeapon != null && activeWeapon.weaponID > 0)
            {
                string weaponName = GlobalSettings.GamePlaySettings.GetGameString(activeWeapon.weaponID);
                int currentLevel = activeWeapon.Dofire.level;

                // Level 4 is the top, so the prompt turns grey and returns before any price is
                // shown.
                if (currentLevel >= 4)
                {
                    operationalScript.clr = Color.gray;
                    string limitFormat = string.Format(GlobalSettings.GamePlaySettings.GetGameString(355), weaponName);
                    operationalScript.actionCondition = "\n" + limitFormat;
                    return;
                }
                operationalScript.clr = Color.yellow; 

                int cost = GetUpgradeCost(currentLevel);
                string qHex = GetQualityColorHex(currentLevel);
                string coloredWeaponName = "<color=" + qHex + ">" + weaponName + "</color>";

                string upDesc = string.Format(GlobalSettings.GamePlaySettings.GetGameString(353), coloredWeaponName);
                // Builds the cost, the label from string 28, a line break, then the upgrade
                // description in white.
                operationalScript.actionCondition = string.Format(" {0} {1}\n<color=white>{2}</color>", cost, plzLabel, upDesc);
            }
            else
            {
                operationalScript.clr = Color.white;
                string failMsg = GlobalSettings.GamePlaySettings.GetGameString(332);
                operationalScript.actionCondition = "\n" + failMsg;
            }
        }
    }
    #endregion

    #region 核心功能
    public void DoUpgrade()
    {
        GameObject operator_Obj = operationalScript.oprator;

        // oprator is the object that triggered the interaction; without it, or without a character
        // controller on it, nothing happens.
        if (operator_Obj == null)
        {
            return;
        }

        Basic_CharactorController heroScr = operator_Obj.GetComponent<Basic_CharactorController>();
        if (heroScr == null)
        {
            return;
        }

        Basic_Weapon activeWeapon = heroScr.weapon_Scr[heroScr.weapon_Active];
        if (activeWeapon == null || activeWeapon.weaponID <= 0)
        {
            ShowFloatingText(operator_Obj, 332, Color.red); // 未生成品质或非武器
            return;
        }

        // Checked again here because the operator need not be the hero the prompt was built for; a
        // maxed weapon shows the limit message and costs nothing.
        if (activeWeapon.Dofire.level >= 4)
        {
            string name = GlobalSettings.GamePlaySettings.GetGameString(activeWeapon.weaponID);
            string msg = string.Format(GlobalSettings.GamePlaySettings.GetGameString(355), name);
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, operator_Obj, Color.yellow, msg, 30
            );
            return;
        }

        int cost = GetUpgradeCost(activeWeapon.Dofire.level);

        // Coins must cover the full cost: 180 coins at level 1 (cost 200) goes to the failure
        // branch with nothing charged.
        if (heroScr.backPackScr.coin >= cost)
        {
            heroScr.backPackScr.coin -= cost;

            // Damage is recomputed from the base weapon data rather than the current value, so
            // each upgrade replaces earlier rolls. For example, a base of 20 with multiplier 1.3
            // writes 26, since both values are rounded to the nearest int.
            int nextLevel = activeWeapon.Dofire.level + 1;
            float baseDamage = (float)activeWeapon.Dofire.weaponData.bulletDamage;
            float baseSpecial = (float)activeWeapon.Dofire.weaponData.specialDamage;
            float multi = QualityManager.GetRandomMultiplier(nextLevel);

            activeWeapon.Dofire.writeDamage = Mathf.RoundToInt(baseDamage * multi);
            activeWeapon.Dofire.writeDamageSpecial = Mathf.RoundToInt(baseSpecial * multi);
            activeWeapon.ChangeQuality(nextLevel);
            activeWeapon.RecalculateAllWeaponStats();

            if (upgradeSuccessSFX)
            {
                AudioManager.Instance.PlaySFXAtPosition(upgradeSuccessSFX, transform.position);
            }

            string wName = GlobalSettings.GamePlaySettings.GetGameString(activeWeapon.weaponID);
            string cMsg = string.Format(GlobalSettings.GamePlaySettings.GetGameString(356), wName);
            
            // The success message takes the new level's colour, for example blue on reaching level
            // 2.
            Color qCol = GetQualityColor(nextLevel);

            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, operator_Obj, qCol, cMsg, 40
            );

            heroScr.FreshUI();
        }
        else
        {

            // Coins and weapon are left unchanged on this path.
            if (failAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(failAudio, transform.position);
            }

            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, operator_Obj, Color.red, GlobalSettings.GamePlaySettings.GetGameString(32), 30
            );
        }
    }

    /// <summary>
    /// Shows the string for stringID as floating text on the target, in the same slow style and
    /// size 30 used by the other messages.
    /// </summary>
    private void ShowFloatingText(GameObject target, int stringID, Color color)
    {
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, target, color, GlobalSettings.GamePlaySettings.GetGameString(stringID), 30
        );
    }
    /// <summary>
    /// Rich-text hex colours for the prompt, matching GetQualityColor level for level; level 0 and
    /// unknown levels give white.
    /// </summary>
    private string GetQualityColorHex(int level)
    {
        switch (level)
        {
            case 1: return "#19FF19"; // 绿
            case 2: return "#54E7FF"; // 蓝
            case 3: return "#BF00FF"; // 紫
            case 4:return "#FF0000"; //红
            default: return "#FFFFFF";
        }
    }
    private Color GetQualityColor(int level)
    {
        switch (level)
        {
            case 1: return new Color(0.1f, 1f, 0.1f);      // 绿
            case 2: return new Color(0.33f, 0.91f, 1f);   // 蓝
            case 3: return new Color(0.75f, 0f, 1f);      // 紫
            case 4: return Color.red;                      // 红
            default: return Color.white;
        }
    }
    #endregion
}
