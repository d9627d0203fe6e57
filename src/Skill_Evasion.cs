/*
 * Raises the hero's dodge chance through a buff with a -1 duration. From the third level it also
 * heals a percent of max health on each successful dodge. GiveSkill copies the panel's
 * configuration into the hero's component with SyncData, whether that copy is new or already
 * there, and then applies a dodge buff at the current level; only a new copy hooks onDodge here. A
 * registration flag keeps the dodge handler attached once, and disabling clears the flag so a
 * later enable attaches it again.
 */
using UnityEngine;

public class Skill_Evasion : UpgradeSkill_Basic
{
    [Header("Buff 配置")]
    [Tooltip("永久增加闪避的 Buff 预制体")]
    public GameObject dodgeBuffPrefab;

    [Header("数值配置")]
    [Tooltip("不同等级对应的闪避率增加值 {0}")]
    public float[] dodgeRates = new float[] { 10f, 15f, 20f };
    [Tooltip("Lv3 对应的生命值恢复百分比 {1}")]
    public float hpRecoverPercent = 5f;

    /// <summary>
    /// True while OnHeroDodgeSuccess is attached; RegisterEvents does nothing while it is set.
    /// </summary>
    private bool _isRegistered = false;

    [Header("子弹时间配置")]
    [Tooltip("子弹时间持续秒数")]
    public float[] slowDurations = new float[] { 1.5f, 2.0f, 2.5f };
    [Tooltip("子弹时间倍率")]
    public float slowScale = 0.25f;

    public override string SetContext(int type)
    {
        if (this == null)
        {
            return "";
        }

        // Clamped index; skillNum 8 at index 1 gives string id (3008)*10+1 = 30081.
        int valueLv = Mathf.Clamp(level, 0, dodgeRates.Length - 1);
        int stringId = (3000 + skillNum) * 10 + valueLv;

        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringId);
        if (string.IsNullOrEmpty(skillContent)) return "Missing Text";

        // From index 2 on, the text has a second placeholder for the heal percent.
        if (level >= 2)
        {
            return string.Format(skillContent, dodgeRates[valueLv], hpRecoverPercent);
        }

        return string.Format(skillContent, (dodgeRates[valueLv]));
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
            // Removing before adding keeps repeated enables from attaching these handlers twice.
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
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

    private void RegisterEvents()
    {
        if (bdHero == null || _isRegistered) return;

        bdHero.onDodge -= OnHeroDodgeSuccess;
        bdHero.onDodge += OnHeroDodgeSuccess;

        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onDodge -= OnHeroDodgeSuccess;
        }
        // Cleared even when bdHero is null, so the next RegisterEvents can attach again.
        _isRegistered = false;
    }

    public void ApplyDodgeBuff()
    {
        if (bdHero == null || dodgeBuffPrefab == null) return;

        // The rate goes in as stored, such as 15 at index 1. This runs on every pick, using
        // whatever level is current at that moment.
        Basic_Buff dodgeBuff = CharatorController2D.Battle.GiveBuff(dodgeBuffPrefab, bdHero, bdHero, new float[] { dodgeRates[level] });
        if (dodgeBuff != null)
        {
            // The duration is set to -1 for this buff, which the tooltip calls permanent.
            dodgeBuff.duration = -1;
        }
    }

    private void OnHeroDodgeSuccess()
    {
        if (bdHero == null || !bdHero.isAlive) return;

        // --- 处理回血逻辑 ---
        if (level >= 2)
        {
            // Rounded percent of max health plus the bonus; 5% of 200 heals 10.
            int recoverAmount = Mathf.RoundToInt((bdHero.healthMax + bdHero.buffManager.moreHp) * (hpRecoverPercent / 100f));
            bdHero.healHP(recoverAmount);
        }
    }

    public void SyncData(Skill_Evasion source)
    {
        this.dodgeBuffPrefab = source.dodgeBuffPrefab;
        this.dodgeRates = source.dodgeRates;
        this.hpRecoverPercent = source.hpRecoverPercent;
        this.slowDurations = source.slowDurations;
        this.slowScale = source.slowScale;
        this.skillNum = source.skillNum;
        this.skillElementType = source.skillElementType;
    }

    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        UpgradeSkill_Basic same = CheckSameSkill();

        if (same != null)
        {
            // The refresh runs before ApplyDodgeBuff, so the buff uses the raised level; the
            // existing copy also takes this panel's configuration first.
            FreshLevel(same);
            (same as Skill_Evasion).SyncData(this);
            (same as Skill_Evasion).ApplyDodgeBuff();
        }
        else
        {
            var newSkill = this.GiveSkill<Skill_Evasion>(target);
            newSkill.SyncData(this);
            newSkill.RegisterEvents();
            newSkill.ApplyDodgeBuff();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
