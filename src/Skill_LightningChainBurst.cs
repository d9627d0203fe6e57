/*
 * When a slash sequence ends with at least minComboTrigger combos, this spawns the level's storm
 * object from the pool at the hero, owned by the hero's team and lasting a combo-scaled time. At
 * level 3 it also gives a speed buff for the same time. Each combo above the minimum, counted up
 * to maxComboCap, adds durationMultiplierPerCombo of the base duration. A copy with pointerSrc set
 * builds the panel text. Its GiveSkill levels up an existing copy or adds a new one, CopyData
 * pushes this instance's settings into the target, and a new copy is then hooked to the hero's
 * SlashManager.
 */
using UnityEngine;


public class Skill_LightningChainBurst : UpgradeSkill_Basic
{
    [Header("连环雷爆 预制体配置")]
    [Tooltip("等级1, 2, 3 对应的雷暴特效预制体")]
    public GameObject[] stormPrefabs = new GameObject[3];

    [Header("数值配置")]
    [Tooltip("Lv1, 2, 3 对应的雷暴基础持续时间")]
    public float[] baseDurations = { 3f, 5f, 7f };

    [Header("Lv3 特性配置")]
    [Tooltip("Lv3 额外获得的移速 Buff 预制体")]
    public GameObject speedBuffPrefab;

    [Header("连击成长配置")]
    [Tooltip("最小触发连击数 (默认3)")]
    public int minComboTrigger = 3;
    [Tooltip("连击加成上限 (计算时长加成时最高只计算到此数值)")]
    public int maxComboCap = 10;
    [Tooltip("每增加一次连击，雷暴持续时间增加的倍率 (例如0.2表示每多1连击时长增加20%)")]
    public float durationMultiplierPerCombo = 0.2f;


    #region 表现与UI更新
    public override string SetContext(int type)
    {
        // 基础描述取自 Language 配置
        int strID = (3000 + skillNum) * 10 + level;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strID);
        return string.Format(skillContent, baseDurations[level]); // 字符串中的 {0} 展示持续时间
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
    #endregion

    #region 生命周期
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
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill; // 绑定技能选择事件
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        RegisterEvents(); // 绑定刀刃事件
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnregisterEvents(); // 解绑刀刃事件
    }
    #endregion

    #region 核心战斗逻辑
    private SlashManager _mng;

    private void RegisterEvents()
    {
        if (bdHero == null) return;
        // Cached so UnregisterEvents detaches from the same manager it subscribed to.
        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished; // 防止重复绑定
            _mng.onSequenceEnd += OnSlashSequenceFinished;
        }
    }

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onSequenceEnd -= OnSlashSequenceFinished;
        }
    }

    private void OnSlashSequenceFinished(int finalCombo)
    {
        if (finalCombo >= minComboTrigger)
        {
            // 计算有效的连击加成次数
            int extraCombos = Mathf.Min(finalCombo, maxComboCap) - minComboTrigger;
            // 计算最终持续时间：基础时间 * (1 + 额外连击次数 * 每次倍率)
            float multiplier = 1f + (extraCombos * durationMultiplierPerCombo);
            float finalDuration = baseDurations[level] * multiplier;

            ExecuteLightningChainBurst(finalDuration);
        }
    }

    private void ExecuteLightningChainBurst(float finalDuration)
    {
        if (bdHero == null) return;

        // 1. 产生定点的大范围雷暴特效 (发射物)
        if (stormPrefabs.Length > level && stormPrefabs[level] != null)

        {
            // Spawned at the hero's position when the sequence ends and not moved afterward, so
            // the storm stays fixed where it appeared.
            var bullet = ObjectPoolManager.Instance.GetObject(stormPrefabs[level], bdHero.transform.position, Quaternion.identity);
            if (bullet.TryGetComponent<Basic_OwnerCreate>(out var bulletBasic))
            {
                // Owner and team are set so the storm's effects are credited to the hero and side
                // with the hero's team.
                bulletBasic.SetOwner(bdHero);
                bulletBasic.team = bdHero.team;
            }
            if (bullet.TryGetComponent<FxLifeTime>(out var bulletLifeTime)) bulletLifeTime.owner = bdHero;
            // SetTimeDead receives the scaled duration, so the storm lasts the same time as the
            // level 3 speed buff.
            if (bullet.TryGetComponent<SetTimeDead>(out var bulletLifeTimeTime)) bulletLifeTimeTime.lifetime = finalDuration;
            //放在场景中
            if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
                bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // 2. Lv3 满级Buff：移速提升
        if (level >= (int)SkillLevel.Level3 && speedBuffPrefab != null)
        {
            var buff = CharatorController2D.Battle.GiveBuff(speedBuffPrefab, bdHero, bdHero);
            if (buff != null)
            {
                // The speed buff's duration is overwritten with the combo-scaled value, so both
                // effects end together.
                buff.duration = finalDuration;
            }
        }

    }
    #endregion

    #region 技能授予
    public override void GiveSkill()
    {
        var targetHero = GetTargetHero();
        var existSkill = CheckSameSkill();

        if (existSkill != null)
        {
            FreshLevel(existSkill);
            var existScr = existSkill as Skill_LightningChainBurst;
            // Refreshes the existing copy's settings from this instance, so changes to this
            // instance's values reach the leveled copy.
            CopyData(existScr); // 复制配置数值
        }
        else
        {
            var skillScr = GiveSkill<Skill_LightningChainBurst>(targetHero);
            CopyData(skillScr);
            // Hooks the new copy to the hero's SlashManager after its settings are copied; a
            // repeated subscription is prevented inside RegisterEvents.
            skillScr.RegisterEvents(); // 激活监听
        }

        pointerSrc.skillPannelScr.Go();
    }

    // 将数据复制逻辑提取出来保持代码整洁
    private void CopyData(Skill_LightningChainBurst target)
    {
        // Arrays are assigned, not cloned, so the target shares the same stormPrefabs and
        // baseDurations arrays as this instance.
        target.stormPrefabs = stormPrefabs;
        target.baseDurations = baseDurations;
        target.speedBuffPrefab = speedBuffPrefab;
        target.minComboTrigger = minComboTrigger;
        target.maxComboCap = maxComboCap;
        target.durationMultiplierPerCombo = durationMultiplierPerCombo;
        target.skillNum = skillNum;
        target.skillElementType = skillElementType;
    }
    #endregion
}
