/*
 * Grants a permanent maximum-HP buff as an upgrade skill and shows the level's text in the skill
 * panel. Choosing the skill runs GiveSkill. It either hands the hero's existing copy to FreshLevel
 * and applies its effect again, or attaches a new copy, copies this configuration onto it and
 * applies it. ApplyEffect gives the buff with the level's value and makes it permanent. It then
 * heals by the same amount and refreshes the UI, and the effectApplied flag keeps OnEnable from
 * granting it a second time.
 */
using System;
using UnityEngine;

public class Skill_Fortitude : UpgradeSkill_Basic
{
    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的最大生命值增加量 (对应文本 {0})")]
    public float[] hpBoostValues = {2f, 4f, 6f};

    [Header("Buff 预制体")]
    [Tooltip("增加最大生命值的永久 Buff (Modifier需设为 MoreHp)")]
    public GameObject hpBuffPrefab; 

    private bool effectApplied;

    public override string SetContext(int type)
    {
        // Clamps the level into the array so the text never indexes past its end; with three
        // values, level 5 reads index 2.
        int tLevel = Mathf.Clamp(level, 0, (hpBoostValues.Length) - 1);
        // The string key joins skill number and level, e.g. skillNum 7 at level 2 gives (3000 + 7)
        // * 10 + 2 = 30072.
        int strNum = (3000 + skillNum) * 10 + tLevel;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strNum);
        if (string.IsNullOrEmpty(skillContent)) return "Missing String 3065x";
        
        return string.Format(skillContent, hpBoostValues[tLevel]);
    }

    public void SetValue()
    {
        if (this == null || gameObject == null) return;
        SetInfo();
        if (pointerSrc != null 
         && pointerSrc.skillPannelScr != null 
         && pointerSrc.skillPannelScr.skillContentText != null)
        {
            pointerSrc.contentTrans = SetContext(0);
            var legacy = pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>();
            if (legacy != null)
            {
                legacy.SetText(pointerSrc.contentTrans);
            }
        }
    }

    void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    void OnEnable()
    {
        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            // Removing before adding keeps a re-enabled component from subscribing to the same
            // event twice.
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;

            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // Applies only if this component has not granted its buff and heal yet.
        if (!effectApplied) ApplyEffect();
    }

    void OnDisable()
    {
        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
    }

    public void ApplyEffect()
    {
        if (bdHero == null || hpBuffPrefab == null) return;
        // The flag is set only after both checks pass, so a missing hero or prefab leaves a later
        // OnEnable free to try again.
        effectApplied = true;

        var buff = CharatorController2D.Battle.GiveBuff(hpBuffPrefab, bdHero, bdHero, new float[] { hpBoostValues[level] });
        if (buff != null)
        {
            // 设置 Buff 为永久
            buff.duration = -1f;
        }
        
        // 立即触发一次治疗以应用最大生命值的变动
        bdHero.healHP((int)hpBoostValues[level]);
        bdHero.FreshUI();
    }

    // ================= 核心升级逻辑 =================
    public override void GiveSkill()
    {
        if (this == null) return;
        var tgetH = GetTargetHero();
        var existedSkill = CheckSameSkill();

        if (existedSkill != null)
        {
            // After FreshLevel the existing copy calls ApplyEffect directly, so each pick grants
            // another buff and heal at the value for its current level.
            FreshLevel(existedSkill);
            (existedSkill as Skill_Fortitude).ApplyEffect();
        }
        else
        {
            var myComponent = GiveSkill<Skill_Fortitude>(tgetH);
            // 将配置同步给新挂载的赋值对象
            myComponent.hpBoostValues = this.hpBoostValues;
            myComponent.hpBuffPrefab = this.hpBuffPrefab;
            myComponent.skillNum = this.skillNum;
            
            myComponent.ApplyEffect();
        }

        if (pointerSrc != null && pointerSrc.skillPannelScr != null)
        {
            pointerSrc.skillPannelScr.Go();
        }
    }
}
