/*
 * Converts overflow healing into extra maximum health. Each onHealOverflow amount is added to
 * currentSessionBonus and to the hero's healthReal. RefreshBuffOnly keeps one permanent
 * hpBuffPrefab buff whose MoreHp modifier equals totalPersistentBonus plus currentSessionBonus. On
 * inGameReset, the level's carryOverRates share of the session bonus moves into
 * totalPersistentBonus and the rest is dropped. The reset event clears both counters. The panel
 * copy (pointerSrc set) shows the text and grants the skill, and the granted instance receives its
 * data from that copy through SyncData.
 */
using UnityEngine;

public class Skill_VitalityEvolution : UpgradeSkill_Basic
{
    [Header("Buff 配置")]
    [Tooltip("用于增加生命上限的 ValueBuff 预制体")]
    public GameObject hpBuffPrefab;

    [Header("数值配置")]
    [Tooltip("关卡结束时保留到下一关的比例 (1级:0, 2级:0.2, 3级:0.5)")]
    public float[] carryOverRates = new float[] { 0f, 0.2f, 0.5f };

    [Header("实时状态")]
    public int totalPersistentBonus = 0;
    public int currentSessionBonus = 0;

    private bool _isRegistered;
    public override string SetContext(int type)
    {
        // 1. 安全检查：如果 this 已经为空（对象已销毁），直接返回空字符串
        if (this == null) return "";

        int level_set = Mathf.Clamp(level, 0, carryOverRates.Length - 1);
        int id = (3000 + skillNum) * 10 + level_set;

        // 2. 如果 ID 还是写错了或者对象尚未初始化完成，读到的 skillContent 可能是 null
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(id);

        if (string.IsNullOrEmpty(skillContent))
        {
            return "Missing String";
        }

        // Rates are stored as fractions and shown as percentages: 0.2 is formatted as 20.
        float percentage = carryOverRates[level_set] * 100f;
        return string.Format(skillContent, percentage);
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

    public void RegisterEvents()
    {
        // The flag and the remove-before-add pairs both keep each handler subscribed once.
        // UnregisterEvents clears the flag, so a later OnEnable subscribes again.
        if (bdHero == null || _isRegistered) return;
        bdHero.onHealOverflow -= OnHealOverflow;
        bdHero.onHealOverflow += OnHealOverflow;
        bdHero.inGameReset -= OnStageReset;
        bdHero.inGameReset += OnStageReset;
        bdHero.reset -= OnFullReset;
        bdHero.reset += OnFullReset;
        _isRegistered = true;
    }

    /// <summary>
    /// 反注册事件深度清理
    /// </summary>
    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onHealOverflow -= OnHealOverflow;
            bdHero.inGameReset -= OnStageReset;
            bdHero.reset -= OnFullReset;
        }
        _isRegistered = false;
    }
    private void OnHealOverflow(int amount)
    {
        // Dead heroes, a missing buff prefab and non-positive amounts are ignored, so no bonus is
        // counted without a buff to carry it.
        if (bdHero == null || !bdHero.isAlive || hpBuffPrefab == null || amount <= 0) return;
        
        int actualBonus = amount;
        // The counter is raised before UpdateBuffAndHealth, so RefreshBuffOnly writes the new
        // total into the buff.
        currentSessionBonus += actualBonus;

        UpdateBuffAndHealth(actualBonus);
        
        // 显示浮动提示
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
            bdHero.gameObject,
            Color.cyan,
            $"{GlobalSettings.GamePlaySettings.GetGameString(2093)} +{actualBonus}" ,
            30
        );
    }
    private void OnStageReset()
    {
        if (bdHero == null) return;

        int level_set = Mathf.Clamp(level, 0, carryOverRates.Length - 1);
        float rate = carryOverRates[level_set];
        // Example: a session bonus of 37 at level 1 (rate 0.2) carries RoundToInt(7.4) = 7 into
        // the persistent total. At level 0 the rate is 0, so nothing carries.
        int carriedAmount = Mathf.RoundToInt(currentSessionBonus * rate);
        totalPersistentBonus += carriedAmount;
        currentSessionBonus = 0;
        RefreshBuffOnly();
        // Dropping the session part of the buff lowers the maximum. Current health above healthMax
        // plus the buff manager's moreHp is cut down to that value.
        int maxHealth = bdHero.healthMax + bdHero.buffManager.moreHp;
        if (bdHero.healthReal > maxHealth)
            bdHero.healthReal = maxHealth;

        bdHero.FreshUI();
    }
    // 彻底重置
    private void OnFullReset()
    {
        // Only the counters are cleared here; the buff's MoreHp value changes at the next
        // RefreshBuffOnly call.
        totalPersistentBonus = 0;
        currentSessionBonus = 0;
    }

    private void UpdateBuffAndHealth(int addHealth)
    {
        // The buff is refreshed before healthReal grows, so the maximum already includes the bonus
        // when health rises by the same amount.
        RefreshBuffOnly();
        bdHero.healthReal += addHealth;
        bdHero.FreshUI();
    }

    /// <summary>
    /// 仅更新Buff总量
    /// </summary>
    private void RefreshBuffOnly()
    {
        if (bdHero == null || hpBuffPrefab == null) return;

        int totalBonus = totalPersistentBonus + currentSessionBonus;
        string buffName = hpBuffPrefab.name;
        Basic_Buff existingBuff = bdHero.buffManager.FindBuff(buffName);

        // An existing buff is always rewritten, even to 0, which lets a stage reset shrink it. A
        // new buff is created only once the total is positive.
        if (existingBuff != null)
        {
            foreach (var modifier in existingBuff.Modifiers)
            {
                if (modifier.TargetStat == StatType.MoreHp)
                {
                    modifier.Value = totalBonus;
                    // Only the first MoreHp modifier is updated.
                    break;
                }
            }
            bdHero.buffManager.RecalculateAllStats();
        }
        else if (totalBonus > 0)
        {
            Basic_Buff newBuff = CharatorController2D.Battle.GiveBuff(hpBuffPrefab, bdHero, bdHero, totalBonus);
            if (newBuff != null)
            {
                newBuff.duration = -1f; // 常驻Buff
            }
        }
    }
    /// <summary>
    /// 必须将作为prefab的源数据传入
    /// </summary>
    /// <param name="source"></param>
    public void SyncData(Skill_VitalityEvolution source)
    {
        hpBuffPrefab = source.hpBuffPrefab;
        carryOverRates = source.carryOverRates;

        // 继承基础元数据
        skillNum = source.skillNum;
        skillElementType = source.skillElementType;
    }
    public override void GiveSkill()
    {
        Basic_CharactorController target = GetTargetHero();
        // Without a target nothing is granted and the panel's Go is not called.
        if (target == null)
        {
            Debug.LogError("技能赋予失败：无法通过 UI 链路找到目标英雄");
            return;
        }
        UpgradeSkill_Basic existingSkill = CheckSameSkill();
        if (existingSkill != null)
        {
            FreshLevel(existingSkill);
            Skill_VitalityEvolution existing = existingSkill as Skill_VitalityEvolution;
            // SyncData(this) copies from the panel component into the existing instance; the new
            // instance below receives the same data.
            existing.SyncData(this);
        }
        else
        {
            Skill_VitalityEvolution newSkill = GiveSkill<Skill_VitalityEvolution>(target);
            // RegisterEvents returns early while bdHero is null, so bdHero is set before it is
            // called.
            newSkill.bdHero = target;
            newSkill.SyncData(this);
            newSkill.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }
}
