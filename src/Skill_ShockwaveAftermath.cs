/*
 * Reduces the damage of every normal or full-energy chop made by the hero's slash manager by a
 * rate that depends on the level, and sets that manager's shockwave count from a per-level table.
 * A panel-side instance builds the description text. When the skill is chosen, that instance
 * either upgrades the hero's existing copy or attaches a new one, then copies the tables across.
 * The hero-side copy subscribes its damage handler to both chop events and pushes the shockwave
 * count to the manager. A flag guards the subscription and OnDisable clears it, so enabling the
 * component again subscribes again.
 */
using UnityEngine;
using UnityEngine.UI;

public class Skill_ShockwaveAftermath : UpgradeSkill_Basic
{
    [Header("技能数值配置")]
    [Tooltip("每个等级对应的冲击波个数")]
    public int[] shockwaveCounts = { 2, 2, 3 };

    [Tooltip("伤害减少比例 (如 0.3 表示减少30%)")]
    public float[] damageReduceRates = { 0.3f, 0.25f, 0.2f };

    // 外部调用的输入字为等级type
    // 补充伤害减免的占位符
    public override string SetContext(int type)
    {
        int stringID = 30660 + level; // 30660, 30661, 30662
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(stringID);
        // The type argument is not read. At level 1 the rate 0.25 becomes the integer 25 that
        // fills {0}.
        return string.Format(skillContent, (int)(damageReduceRates[level] * 100)); // 保留百分比进度的文本
    }

    public void SetValue()
    {
        SetInfo();
        // Only an instance on a skill panel with a content text object writes the text; a
        // hero-side copy just runs SetInfo.
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>().SetText(pointerSrc.contentTrans);
        }
    }

    // 使用 Awake 替代 Start，确保在外部初始化（SkillPannel）之前完成自身基础数值的加载
    void Awake()
    {
        if (pointerSrc)
        {
            DataSet();
            SetValue();
        }
    }

    private SlashManager _mng;
    private bool _isRegistered = false;

    /// <summary>
    /// 提供给外部代码在挂载/分配后显式注册事件的方法
    /// </summary>
    public void RegisterEvents()
    {
        // If the slash manager isn't available yet, the flag stays false, so a later call from
        // OnEnable, Start or GiveSkill can try again.
        if (_isRegistered || bdHero == null) return;

        _mng = bdHero.slashManager;
        if (_mng != null)
        {
            // 防止重复挂载，先移除再添加
            _mng.onNormalChopCreated -= HandleChopCreated;
            _mng.onNormalChopCreated += HandleChopCreated;

            _mng.onFullEnergyChopCreated -= HandleChopCreated;
            _mng.onFullEnergyChopCreated += HandleChopCreated;

            _isRegistered = true;
        }
    }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // OnEnable and Start both try registration and the passive. The flag and the removal
        // before adding make the repeated calls harmless.
        RegisterEvents();
        ApplyPassiveEffect();
    }

    void Start()
    {
        RegisterEvents();
        ApplyPassiveEffect();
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

    private void UnregisterEvents()
    {
        if (_mng != null)
        {
            _mng.onNormalChopCreated -= HandleChopCreated;
            _mng.onFullEnergyChopCreated -= HandleChopCreated;
        }
        // Clearing the flag lets the next OnEnable subscribe again.
        _isRegistered = false;
    }

    public void ApplyPassiveEffect()
    {
        // The manager is resolved lazily, so the passive can be applied before registration has
        // run. With no hero or no manager, the method does nothing.
        if (_mng == null)
        {
            _mng = bdHero?.slashManager;
        }

        if (_mng == null)
        {
            return;
        }

        _mng.shockwaveCount = shockwaveCounts[level];
    }

    private void HandleChopCreated(BulletsCreate bc)
    {
        if (bc == null) return;

        // Example at level 0: a chop of 10 damage becomes (int)(10 × 0.7) = 7. A chop of 1 gives
        // 0, which the floor raises back to 1.
        float dmgMultiflier = 1 - damageReduceRates[level];
        bc.Damage = Mathf.Max(1, (int)(bc.Damage * dmgMultiflier));
    }

    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic hasSameSkill = CheckSameSkill();
        if (hasSameSkill != null)
        {
            FreshLevel(hasSameSkill);
            Skill_ShockwaveAftermath skill = hasSameSkill as Skill_ShockwaveAftermath;
            CopyData(skill); // 同步数据
            // Reapplying writes the shockwave count for this instance's current level into the
            // manager.
            skill.ApplyPassiveEffect();
        }
        else
        {
            Skill_ShockwaveAftermath newSkill = this.GiveSkill<Skill_ShockwaveAftermath>(targetHero);
            CopyData(newSkill);
            // A new copy subscribes and applies its count at once instead of waiting for its own
            // Start.
            newSkill.RegisterEvents();
            newSkill.ApplyPassiveEffect();
        }
        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// 统一数据赋值，防止漏拷贝
    /// </summary>
    private void CopyData(Skill_ShockwaveAftermath target)
    {
        // Arrays are assigned by reference, so the source and the target share the same table
        // objects.
        target.shockwaveCounts = this.shockwaveCounts;
        target.damageReduceRates = this.damageReduceRates;
        target.skillNum = this.skillNum;
        target.skillElementType = this.skillElementType;
    }
}
