/*
 * Lets the hero's slashes hit bullets and strengthens bullets that the hero parries. Registration
 * adds HandleChopCreated to the slash manager's normal and full-energy chop events, where it sets
 * canBeatBullet on each chop. It also adds OnBulletReflected to the hero's onParryBulletInstance
 * event. A reflected bullet gains damage from level 1 upwards, and from level 2 upwards the hero
 * also gets the speedBuffPrefab buff with a fixed duration. Choosing the skill copies the data
 * into either the existing copy or a new copy and registers it.
 */
using UnityEngine;

public class Skill_BladeParry : UpgradeSkill_Basic
{
    [Header("数值配置 (对应 Lv1, Lv2, Lv3)")]
    [Tooltip("反弹子弹伤害增加百分比 {0}")]
    public float[] damageBoosts = new float[] { 0f, 50f, 100f };

    [Header("Buff 配置 (针对 Lv3)")]
    [Tooltip("反弹成功后的攻速 Buff 预制体")]
    public GameObject speedBuffPrefab;
    [Tooltip("Buff 持续时间")]
    public float buffDuration = 3f;

    /// <summary>
    /// Set by RegisterEvents and cleared by UnregisterEvents; while it is true, RegisterEvents does
    /// nothing, so handlers are never added twice.
    /// </summary>
    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        // Unity's overloaded equality makes this true for a destroyed component that is still
        // invoked.
        if (this == null) return "";

        // 根据文本预期，依然使用确定的三项文本结构
        int idx = Mathf.Clamp(level, 0, damageBoosts.Length - 1);
        // For example, skillNum 15 at level 2 gives key 30152; only the array index is clamped to
        // the last entry.
        int targetKey = (3000 + skillNum) * 10 + level;

        skillContent = GlobalSettings.GamePlaySettings.GetGameString(targetKey);
        if (string.IsNullOrEmpty(skillContent))
        {
            return "String Missing";
        }

        return string.Format(skillContent, damageBoosts[idx]);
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
            // Removing before adding keeps the panel and language handlers single when the
            // component is enabled more than once.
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

    /// <summary>
    /// 处理源头挂载，统一事件节点
    /// </summary>
    private void RegisterEvents()
    {
        // Without a hero the flag stays false, so a later call after bdHero is set can still
        // subscribe.
        if (_isRegistered || bdHero == null) return;

        // 挂载斩击创建钩子
        if (bdHero.slashManager != null)
        {
            bdHero.slashManager.onNormalChopCreated -= HandleChopCreated;
            bdHero.slashManager.onNormalChopCreated += HandleChopCreated;

            bdHero.slashManager.onFullEnergyChopCreated -= HandleChopCreated;
            bdHero.slashManager.onFullEnergyChopCreated += HandleChopCreated;
        }

        // The parry hook is attached even when there is no slash manager, so damage and buff
        // bonuses still apply to parries.
        bdHero.onParryBulletInstance -= OnBulletReflected;
        bdHero.onParryBulletInstance += OnBulletReflected;

        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero == null) return;

        // 解绑斩击特性修改
        if (bdHero.slashManager != null)
        {
            bdHero.slashManager.onNormalChopCreated -= HandleChopCreated;
            bdHero.slashManager.onFullEnergyChopCreated -= HandleChopCreated;
        }

        // 解绑反弹钩子
        bdHero.onParryBulletInstance -= OnBulletReflected;
        _isRegistered = false;
    }

    /// <summary>
    /// 激活斩击弹反权限，在斩击时刻修改
    /// </summary>
    private void HandleChopCreated(BulletsCreate bc)
    {
        if (bc == null) return;

        // 为即将创建的斩击能量体打上允许弹反弹道的标签
        bc.canBeatBullet = true;
    }

    /// <summary>
    /// 反弹成功后的逻辑执行 (Lv2 伤害加成 & Lv3 攻速 Buff)
    /// </summary>
    private void OnBulletReflected(Bullet_Basic reflectedBullet)
    {
        if (reflectedBullet == null || bdHero == null) return;

        // 执行 Lv 2 逻辑：伤害强化
        if (level >= 1)
        {
            // For example, damage 25 at level 1 gives 25 * 1.5 = 37.5, and RoundToInt makes it 38;
            // at level 2 it becomes 50.
            float boostRate = 1f + (damageBoosts[level] / 100f);
            reflectedBullet.Damage = Mathf.RoundToInt(reflectedBullet.Damage * boostRate);
        }

        // 执行 Lv 3 逻辑：攻速提升
        if (level >= 2 && speedBuffPrefab != null)
        {
            // This buff is given without modifier values, so its strength comes from the prefab
            // itself.
            Basic_Buff speedBuff = CharatorController2D.Battle.GiveBuff(
                speedBuffPrefab,
                bdHero,
                bdHero
            );

            if (speedBuff != null)
            {
                // The duration override is the same at every level and replaces the prefab's own
                // duration.
                speedBuff.duration = buffDuration;
            }
        }
    }

    public override void GiveSkill()
    {
        var nb = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();

        if (sameSkill != null)
        {
            FreshLevel(sameSkill);

            // 安全向下转型，并且补全订阅动作
            var skill = sameSkill as Skill_BladeParry;
            if (skill != null)
            {
                // The existing copy takes every synced field, including the prefab and skillNum,
                // and then registers; if it is already registered, the flag makes that call do
                // nothing.
                SyncData(skill);
                skill.RegisterEvents();
            }
        }
        else
        {
            var sb = GiveSkill<Skill_BladeParry>(nb);
            SyncData(sb);
            sb.RegisterEvents();
        }
        pointerSrc.skillPannelScr.Go();
    }

    /// <summary>
    /// Arrays and the prefab are assigned by reference, so source and target share them.
    /// </summary>
    private void SyncData(Skill_BladeParry target)
    {
        target.damageBoosts = damageBoosts;
        target.speedBuffPrefab = speedBuffPrefab;
        target.buffDuration = buffDuration;
        target.skillNum = skillNum;
        target.skillElementType = skillElementType;
    }
}
