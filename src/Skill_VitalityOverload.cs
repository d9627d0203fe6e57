/*
 * Converts overflow healing into coins. Once granted, the skill listens to bdHero's
 * onHealOverflow. For each overflow it adds the level's conversionRates percentage, rounded up, to
 * the hero's backpack coins, then refreshes the coin UI and shows a yellow floating text. The
 * panel copy (pointerSrc set) shows the description. On SkillChoose it either updates the instance
 * CheckSameSkill returns or creates one with GiveSkill<Skill_VitalityOverload>, copying
 * conversionRates in both cases.
 */
using UnityEngine;
//this is the skill tag vitality
public class Skill_VitalityOverload : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的转换百分比 (如果你填 20，代表 20%)")]
    public float[] conversionRates = new float[] { 20f, 40f, 60f };
    public override string SetContext(int type)
    {
        // Levels past the table reuse its last rate. The ID is (3000 + skillNum) * 10 + level, and
        // a failed lookup returns a text that carries that ID.
        int level_set = Mathf.Clamp(level, 0, conversionRates.Length - 1);

        // ID 计算
        int id = (3000 + skillNum) * 10 + level_set;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(id);

        if (string.IsNullOrEmpty(skillContent))
        {
            return "Missing String " + id;
        }

        return string.Format(skillContent, conversionRates[level_set]);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
        }
    }

    private void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }

    public void RegisterEvents()
    {
        if (bdHero == null) return;
        // Remove-before-add keeps one subscription when OnEnable and GiveSkill both call this.
        bdHero.onHealOverflow -= HandleHealOverflow;
        bdHero.onHealOverflow += HandleHealOverflow;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onHealOverflow -= HandleHealOverflow;
        }
    }

    private void HandleHealOverflow(int overflowAmount)
    {
        if (overflowAmount <= 0) return;

        int level_set = Mathf.Clamp(level, 0, conversionRates.Length - 1);
        float rate = conversionRates[level_set];
        // Rates are whole percentages, and CeilToInt rounds any fraction up. An overflow of 7 at
        // 20% gives 1.4, so 2 coins; an overflow of 1 still gives 1 coin.
        int pointerStatement = Mathf.CeilToInt(overflowAmount * (rate / 100f));
        // A rate of 0 yields 0 coins, so no coins are added and no text appears.
        if (pointerStatement > 0)
        {
            bdHero.backPackScr.coin += pointerStatement;
            bdHero.playerUIManager.FreshCoinUI();
            string flowText = $"{GlobalSettings.GamePlaySettings.GetGameString(28)}+{pointerStatement}";
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
                bdHero.gameObject,
                Color.yellow,flowText,
                30 );
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            FreshLevel(existingSkill);
            (existingSkill as Skill_VitalityOverload).conversionRates = conversionRates;
            (existingSkill as Skill_VitalityOverload).RegisterEvents();
        }
        else
        {
            Skill_VitalityOverload newD = GiveSkill<Skill_VitalityOverload>(target);
            newD.conversionRates = conversionRates;
            newD.skillNum = skillNum;
            newD.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
