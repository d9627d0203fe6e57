/*
 * Grants the hero a timed attack-speed buff each time it kills something. The instance with
 * pointerSrc set drives the skill-choice card: it fills the description text. When SkillChoose
 * fires, it either levels up an existing copy on the hero or adds a new Skill_WarIntent there and
 * copies its config across. The hero-side copy listens to bdHero.onKillOther and applies
 * speedBuffPrefab with the current level's percent and duration.
 */
using UnityEngine;

public class Skill_WarIntent : UpgradeSkill_Basic
{
    [Header("战意高昂 配置")]
    [Tooltip("攻速提升百分比 {0}")]
    public float[] speedBoostPercents = { 20f, 30f, 40f }; 
    [Tooltip("持续时间 {1}")]
    public float[] durations = { 5f, 5f, 6f };
    [Tooltip("攻速加成 Buff 预制体")]
    public GameObject speedBuffPrefab;

    private bool _isRegistered = false;

    // 更新技能内容描述
    public override string SetContext(int type)
    {
        // The text ID packs the skill number and the level: skillNum 5 at level 1 gives (3000 + 5)
        // * 10 + 1 = 30051. The string's {0} receives the percent and {1} the duration.
        int contentID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(contentID);
        return string.Format(skillContent, speedBoostPercents[level],durations[level]);
    }

    // 刷新 UI
    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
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
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents();
    }

    void Start()
    {
        // Repeats the OnEnable registration so that a hero assigned after OnEnable still gets
        // subscribed; otherwise _isRegistered turns this second call into a no-op.
        RegisterEvents();
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents();
    }

    // 订阅底层英雄的击杀事件
    public void RegisterEvents()
    {
        if (bdHero == null || _isRegistered) return;
        // Removing before adding keeps a single subscription even when _isRegistered was reset
        // while the handler stayed attached.
        bdHero.onKillOther -= HandleHeroKill;
        bdHero.onKillOther += HandleHeroKill;
        _isRegistered = true;
    }

    public void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onKillOther -= HandleHeroKill;
        }
        _isRegistered = false;
    }

    // 击杀回调：处理 Buff 逻辑
    private void HandleHeroKill(Basic_CharactorController victim)
    {
        if (bdHero == null || !bdHero.isAlive || speedBuffPrefab == null) return;

        // The percent is passed as a fraction, so 30 at level 1 becomes 0.3. The returned buff's
        // duration is then overwritten with the level's value.
        Basic_Buff buff =CharatorController2D.Battle.GiveBuff(speedBuffPrefab, bdHero, bdHero, new float[] { speedBoostPercents[level] / 100f });
        if (buff != null)
        {
            buff.duration = durations[level];
        }
    }

    // 赋予技能
    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic existing = CheckSameSkill();

        if (existing != null)
        {
            FreshLevel(existing);
        }
        else
        {
            Skill_WarIntent newSkill = this.GiveSkill<Skill_WarIntent>(targetHero);
            // Arrays are assigned by reference, so the new component shares these arrays with this
            // instance.
            newSkill.speedBoostPercents = this.speedBoostPercents;
            newSkill.durations = this.durations;
            newSkill.speedBuffPrefab = this.speedBuffPrefab;
            newSkill.skillNum = this.skillNum;
            newSkill.skillElementType = this.skillElementType;

            newSkill.RegisterEvents(); // 启动监听
        }
        pointerSrc.skillPannelScr.Go();
    }
}
