/*
 * Adds a stacking buff to move speed and attack speed on every strike the hero lands. Each time,
 * it refreshes the buff's duration and stack cap from per-level tables. The hero-side copy listens
 * to onAttackOther. The panel-side copy formats a three-value description and, when chosen,
 * upgrades or attaches the hero's copy, syncs the tables with SyncData and registers it. The level
 * is clamped against the bonus table before indexing, so the duration and stack tables must be at
 * least as long as that table.
 */
using UnityEngine;
using UnityEngine.UI;

public class Skill_StormOverflow : UpgradeSkill_Basic
{
    [Header("Buff 预制体配置")]
    [Tooltip("增加移速和攻速的 Buff 预制体 (需设置为可堆叠)")]
    public GameObject stormBuffPrefab;

    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("增加的百分比数值 {0}")]
    public float[] bonusPercentages = { 10f, 15f, 20f };

    [Tooltip("持续时间 (秒) {1}")]
    public float[] durations = { 5f, 5f, 6f };

    [Tooltip("最大叠加层数 {2}")]
    public int[] maxStacks = { 5, 8, 10 };

    public override string SetContext(int type)
    {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so a
        // destroyed instance returns an empty string.
        if (this == null) return "";

        int levelIndex = Mathf.Clamp(level, 0, bonusPercentages.Length - 1);
        // The string ID uses the unclamped level, while the values use the clamped index.
        int stringID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);

        // A missing or empty localized string gives a fixed placeholder text instead of a format
        // call. Otherwise, level 1 with the defaults fills in 15, 5 and 8.
        if (string.IsNullOrEmpty(skillContent)) return "String Missing";

        // 传入的参数顺序：{0} 增加比例, {1} 持续时间, {2} 叠加层数上限
        return string.Format(skillContent, bonusPercentages[levelIndex], durations[levelIndex], maxStacks[levelIndex]);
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
            // Removing before adding keeps a single handler on the panel's choose event, even if
            // OnEnable runs twice without OnDisable in between.
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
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

    private bool _isRegistered = false;

    private void RegisterEvents()
    {
        // Registration needs a bound hero. Both the flag and the removal before adding prevent a
        // double subscription.
        if (_isRegistered || bdHero == null) return;
        bdHero.onAttackOther -= OnAttackOther;
        bdHero.onAttackOther += OnAttackOther;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }
        // Resetting the flag lets OnEnable or GiveSkill subscribe again.
        _isRegistered = false;
    }

    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        // 只有在斩击击中敌人时才触发层数叠加
        if (!strike || bdHero == null || !bdHero.isAlive) return;

        // Only strikes landed while the hero is alive reach this call.
        ApplyStormBuff();
    }

    private void ApplyStormBuff()
    {
        if (stormBuffPrefab == null) return;

        int levelIndex = Mathf.Clamp(level, 0, bonusPercentages.Length - 1);

        // 从英雄身上获取 / 添加 Buff，显式传入所有者和释放者双方
        float bonusRate = bonusPercentages[levelIndex] / 100f;
        // At level index 1, the table value 15 becomes 0.15, which is passed twice as the buff's
        // two values.
        Basic_Buff buff = CharatorController2D.Battle.GiveBuff(stormBuffPrefab, bdHero, bdHero, new float[] { bonusRate, bonusRate });

        if (buff != null)
        {
            // 运行时动态更新持续时间和叠加上限
            buff.duration = durations[levelIndex];
            // Each hit overwrites the returned buff's duration and stack cap, for example 6
            // seconds and 10 stacks at level index 2.
            buff.MaxStacks = maxStacks[levelIndex];
        }
    }



    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic hasSameSkill = CheckSameSkill();

        if (hasSameSkill != null)
        {
            // Both branches sync the tables and register. For an existing copy that is already
            // subscribed, registration returns early on the flag.
            FreshLevel(hasSameSkill);
            (hasSameSkill as Skill_StormOverflow).SyncData(this);
            (hasSameSkill as Skill_StormOverflow).RegisterEvents();
        }
        else
        {
            var skill = this.GiveSkill<Skill_StormOverflow>(targetHero);
            skill.SyncData(this);
            skill.RegisterEvents();
        }

        pointerSrc.skillPannelScr.Go();
    }

    public void SyncData(Skill_StormOverflow source)
    {
        // The prefab and the arrays are assigned by reference, so the hero copy shares the panel
        // copy's tables.
        this.stormBuffPrefab = source.stormBuffPrefab;
        this.bonusPercentages = source.bonusPercentages;
        this.durations = source.durations;
        this.maxStacks = source.maxStacks;
        this.skillNum = source.skillNum;
        this.skillElementType = source.skillElementType;
    }
}
