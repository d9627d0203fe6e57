/*
 * Puts an invincibility buff on the hero whenever the skill manager raises skillOn and the hero's
 * second skill slot has fired or holds a buffered input. The buff lasts a time chosen by level.
 * Instances with pointerSrc show the level text and answer SkillChoose. GiveSkill upgrades or adds
 * a copy, pulls this instance's tuning into it with SyncData, and registers it on the hero's skill
 * manager.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// 两重防御：技能释放后一段时间内免疫所有形式的负面伤害
/// </summary>
public class Skill_DoubleGuard : UpgradeSkill_Basic
{
    [Header("Buff 配置")]
    [Tooltip("无敌 Buff 的预制体 (需挂载 Basic_Buff)")]
    public GameObject invincibleBuffPrefab;

    [Header("数值配置")]
    [Tooltip("不同等级对应的无敌持续秒数 {0}")]
    public float[] invincibleDurations = { 2f, 3f, 5f };

    // 内部状态
    private bool _isRegistered = false;

    // === 格式化技能内容 ===
    public override string SetContext(int type)
    {
        if (this == null) return "";

        // 防止等级越界
        int lvlIdx = Mathf.Clamp(level, 0, invincibleDurations.Length - 1);

        int index = (3000 + this.skillNum) * 10 + this.level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(index);

        if (string.IsNullOrEmpty(skillContent)) return "String Missing";

        // Clamped like the index above, so with the default three durations, level 1 shows 3.
        return string.Format(skillContent, invincibleDurations[lvlIdx]);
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

    // === 生命周期管理 ===
    private void OnEnable()
    {
        if (pointerSrc)
        {
            // Removing first stops a repeated enable from adding GiveSkill to SkillChoose twice.
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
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

    // === 事件订阅与触发 ===
    private void RegisterEvents()
    {
        // _isRegistered blocks a second subscription; if no hero or skill manager exists yet, the
        // later call from GiveSkill registers instead.
        if (bdHero == null || bdHero.skillMng == null || _isRegistered) return;

        // 订阅角色的技能释放事件
        bdHero.skillMng.skillOn -= OnAnySkillUsed;
        bdHero.skillMng.skillOn += OnAnySkillUsed;
        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null && bdHero.skillMng != null)
        {
            bdHero.skillMng.skillOn -= OnAnySkillUsed;
        }
        // Reset even when no hero is bound, so the next RegisterEvents can subscribe again.
        _isRegistered = false;
    }

    // 当玩家释放任何技能时触发
    private void OnAnySkillUsed()
    {
        if (bdHero == null || bdHero.skillMng == null || !bdHero.isAlive) return;

        // HeroSkillManager 的 skills 列表索引 0, 1, 2 对应技能 1, 2, 3
        HeroSkillManager.SkillConfig cfg = bdHero.skillMng.skills.Count > 1 ? bdHero.skillMng.skills[1] : null;

        // skillOn fires for any skill, but only the entry at index 1 is checked. The buff is
        // applied when its action has triggered or it holds a buffered input.
        if (cfg != null && cfg.actionInstance != null)
        {
            // 检查条件：
            // 1. triggered == true: 技能已成功发动动作
            // 2. hasBufferedInput == true: 玩家进行了预输入
            if (cfg.actionInstance.triggered || cfg.hasBufferedInput)
            {
                ApplyInvincibleBuff();
            }
        }
    }

    // === 核心逻辑 ===
    private void ApplyInvincibleBuff()
    {
        if (invincibleBuffPrefab == null) return;

        // 给自己施加 Buff，并设置特定的持续时间
        var buff = CharatorController2D.Battle.GiveBuff(invincibleBuffPrefab, bdHero, bdHero);
        // The level-indexed duration replaces the buff's own duration, e.g. level 1 gives 3s with
        // the defaults.
        if (buff != null) buff.duration = invincibleDurations[level];

        // 视觉反馈：跳字提示
        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, bdHero.gameObject, Color.white, GlobalSettings.GamePlaySettings.GetGameString(2000 + skillNum), 35);
    }

    /// <summary>
    /// Copies from source into this instance, the opposite direction from the helpers in the other
    /// skills, so callers pass the configured instance as source.
    /// </summary>
    public void SyncData(Skill_DoubleGuard source)
    {
        invincibleBuffPrefab = source.invincibleBuffPrefab;
        invincibleDurations = source.invincibleDurations;
        skillNum = source.skillNum;
        skillElementType = source.skillElementType;
    }

    // === 技能升级装配 ===
    public override void GiveSkill()
    {
        var hero = GetTargetHero();
        var existingSkill = CheckSameSkill();

        if (existingSkill != null)
        {
            // 升级逻辑
            FreshLevel(existingSkill);
            (existingSkill as Skill_DoubleGuard).SyncData(this);

            (existingSkill as Skill_DoubleGuard).RegisterEvents();
        }
        else
        {
            // 初获得逻辑
            var skill = GiveSkill<Skill_DoubleGuard>(hero);

            // The new copy pulls its prefab and durations from this configured instance before
            // subscribing.
            skill.SyncData(this);

            skill.RegisterEvents();
        }

        // Go runs on both the upgrade path and the first-acquire path.
        pointerSrc.skillPannelScr.Go();
    }
}
