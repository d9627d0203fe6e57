/*
 * Raises the hero's wind-blade penetration and push force by writing per-level values into the
 * hero's SlashManager. ApplyPassiveEffect fetches the manager, caches it and writes the current
 * level's entries. It runs from OnEnable and Start, and GiveSkill calls it on the upgraded or new
 * copy, so the values follow level changes. On disable, RemovePassiveEffect sets the cached
 * manager back to fixed defaults of 0 penetration and 1.0 force.
 */
using UnityEngine;

// 确保此脚本挂载在 Character (或者被动技能管理器) 上
public class Skill_PiercingWindblade : UpgradeSkill_Basic
{
    // 风刃配置
    [Header("穿透数值配置")]
    [Tooltip("等级1, 2, 3 对应的穿透目标数量")]
    public int[] pierces = new int[] { 2, 4, 99 };

    /// <summary>
    /// Written into SlashManager.pushForce. An entry of exactly -1 is skipped and leaves the
    /// manager's current force unchanged.
    /// </summary>
    [Header("推力数值配置")]
    [Tooltip("等级1, 2, 3 对应的推力倍率")]
    public float[] forces = new float[] { 1.5f, 2.5f, 5f };

    /// <summary>
    /// The manager last written by ApplyPassiveEffect. RemovePassiveEffect resets only this one,
    /// even if the hero's slashManager has changed since.
    /// </summary>
    private SlashManager _mng;

    public override string SetContext(int type)
    {
        // 从全局设置读取技能描述
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);

        // 根据等级显示穿透文本，Lv3 显示“穿透所有”
        string displayPenetrate = (level >= 2) ?
            GlobalSettings.GamePlaySettings.GetGameString(10) :
            pierces[level].ToString();

        // From level index 2 upward, {0} receives the shared game string with id 10 instead of the
        // pierce count. Below that, it receives pierces[level] as text.
        return string.Format(skillContent, displayPenetrate);
    }

    // 更新技能文本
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

        // 被动效果应用
        ApplyPassiveEffect();
    }

    /// <summary>
    /// Applies again once bdHero and level may have been set after OnEnable. Writing the same
    /// values twice leaves the manager unchanged.
    /// </summary>
    private void Start()
    {
        // 确保在已经拥有技能的情况下，切换场景后数值也能正确应用
        ApplyPassiveEffect();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }

        // 移除效果
        RemovePassiveEffect();
    }

    /// <summary>
    /// 核心逻辑：将数值注入 SlashManager
    /// </summary>
    public void ApplyPassiveEffect()
    {
        // 确保英雄存在且具有风刃管理器
        if (bdHero == null) return;

        // The manager is fetched from the hero on every call, so a replaced slashManager is picked
        // up on the next apply.
        _mng = bdHero.slashManager;

        if (_mng != null)
        {
            // 修改穿透次数
            _mng.penetrateTime = pierces[level];

            // 修改斩击推力 (-1 逻辑说明：虽然你要求 Lv1 为 -1，但在底层数值实现上，force 不建议为 -1，否则会导致物理碰撞方向反转异常)
            if (forces[level] != -1)
            {
                _mng.pushForce = forces[level];
            }

            // The log shows the level 1-based, so index 0 appears as Lv1.
            Debug.Log($"<color=#00FF00>穿透风刃 Lv{level + 1} 应用：穿透={_mng.penetrateTime}, 推力倍率={_mng.pushForce}</color>");
        }
    }

    private void RemovePassiveEffect()
    {
        // 安全起见，如果技能被移除，恢复 SlashManager 的原始状态
        if (_mng != null)
        {
            // These are fixed values, not whatever the manager held before the skill first
            // applied.
            _mng.penetrateTime = 0;// 恢复模板默认穿透数
            _mng.pushForce = 1.0f;   // 恢复默认推力
        }
    }

    public override void GiveSkill()
    {
        Basic_CharactorController hero = GetTargetHero();
        UpgradeSkill_Basic checkSameskill = CheckSameSkill();

        if (checkSameskill != null)
        {
            FreshLevel(checkSameskill);
            // 升级后立即更新被动数值
            var existingScr = checkSameskill as Skill_PiercingWindblade;
            // The existing copy writes its new level's numbers into the manager immediately after
            // FreshLevel.
            existingScr.ApplyPassiveEffect();
        }
        else
        {
            // 同步配置数值到新技能对象
            Skill_PiercingWindblade newScr = GiveSkill<Skill_PiercingWindblade>(hero);
            // The arrays are shared by reference with this instance, not duplicated.
            newScr.pierces = this.pierces;
            newScr.forces = this.forces;
            newScr.skillElementType = this.skillElementType;
            // 获得时立即应用
            newScr.ApplyPassiveEffect();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
