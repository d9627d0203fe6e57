/*
 * Gives the hero poison charges and spends them on attacks. When pointerSrc is set, the component
 * fills the skill panel text and grants the skill on SkillChoose. The instance returned by
 * GiveSkill<Skill_ToxicArmament> gets this component's tables and listens to ammo pickups and to
 * bdHero's attacks. Each pickup adds the level's charge count, up to maxChargeLimit. Each melee,
 * firearm or explosive attack on a victim spends one charge to apply nucBuff.
 */
using TMPro;
using UnityEngine;

public class Skill_ToxicArmament : UpgradeSkill_Basic
{
    [Header("运行时电荷")]
    public int currentCharges = 0;


    public override string SetContext(int type)
    {
        // Clamping makes levels past the table reuse the last entry, so level 4 with three entries
        // reads index 2 (8 charges). The string ID is (3000 + skillNum) * 10 + level; skillNum 5
        // at level 1 gives 30051.
        int level_set = Mathf.Clamp(level, 0, toxicAttackCounts.Length - 1);
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level_set);
        return string.Format(skillContent, toxicAttackCounts[level_set]);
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

    private void Start()
    {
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

        // Removing before adding keeps one subscription per handler, even though OnEnable, Start
        // and GiveSkill can each call this.
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoPickup;
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained += OnAmmoPickup;
        bdHero.onAttackOther -= HandleHeroAttack;
        bdHero.onAttackOther += HandleHeroAttack;
    }

    public void UnregisterEvents()
    {
        GlobalSettings.GamePlaySettings.inGameEvents.onAmmoGained -= OnAmmoPickup;
        if (bdHero != null)
        {
            bdHero.onAttackOther -= HandleHeroAttack;
        }
    }

    private void OnAmmoPickup(Basic_CharactorController hero)
    {
        // onAmmoGained is raised for any hero, so pickups by other characters are ignored here.
        if (hero != bdHero) return;

        int level_set = Mathf.Clamp(level, 0, toxicAttackCounts.Length - 1);
        // The float entry is truncated to int, so 3.7 would add 3 charges.
        int addNumber = (int)toxicAttackCounts[level_set];
        // Example: 8 charges plus 5 at level 1 makes 13, which the default limit caps at 10.
        currentCharges = Mathf.Min(currentCharges+ addNumber, maxChargeLimit);
    }

    private void HandleHeroAttack(Basic_CharactorController victim, DamageType dmgType, bool isStrike)
    {
        // isStrike is not checked, so any attack of the listed types applies the buff while a
        // charge is left.
        if (currentCharges <= 0 || victim == null) return;
       
        if (dmgType == DamageType.Melee || dmgType == DamageType.Firearm || dmgType == DamageType.Explosive)
        {
            CharatorController2D.Battle.GiveBuff(GlobalSettings.GamePlaySettings.gameProgressScr.nucBuff, bdHero , victim);
          
            currentCharges--; 
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic existingSkill = CheckSameSkill();
        if (existingSkill != null)
        {
            // The arrays are assigned by reference, so the existing skill and this component share
            // the same toxicAttackCounts array.
            FreshLevel(existingSkill);
            (existingSkill as Skill_ToxicArmament).toxicAttackCounts = toxicAttackCounts;
            (existingSkill as Skill_ToxicArmament).maxChargeLimit = maxChargeLimit;
        }
        else
        {
            Skill_ToxicArmament skill = GiveSkill<Skill_ToxicArmament>(target);
            skill.toxicAttackCounts = toxicAttackCounts;
            skill.maxChargeLimit = maxChargeLimit;
            skill.skillNum = skillNum;
            skill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }



    [Header("数值配置")]
    [Tooltip("每次拾取弹药增加的电荷数")]
    public float[] toxicAttackCounts = new float[] { 3 , 5 ,8 };
    [Header("限制配置")]
    [Tooltip("电荷最大储存上限")]
    public int maxChargeLimit = 10;
}
