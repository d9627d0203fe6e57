/*
 * Fires a pooled scythe projectile from the hero whenever the slash manager raises onSlash. At
 * level index 2 and above it also grants a short invincibility. Instances with pointerSrc show the
 * per-level description and answer SkillChoose. GiveSkill upgrades an existing copy through
 * FreshLevel, or adds a new component, hands it the tuning arrays and subscribes it to onSlash.
 */
using UnityEngine;

/// <summary>
/// 腐蚀斩杀：玩家执行斩杀瞬间，爆发出飞行的腐蚀镰刀
/// </summary>
public class Skill_CorrosiveWhirl : UpgradeSkill_Basic
{
    [Header("镰刀子弹配置")]
    [Tooltip("等级1, 2, 3 对应的镰刀斩轮子弹预制体")]
    public GameObject[] scytheBulletPrefabs = new GameObject[3];

    [Header("数值配置 (用于UI展示)")]
    // [范围增幅%, 旋转斩轮数, 续航时间]
    public float[] rangeIncreases = { 0f, 30f, 30f };
    public float[] rotateTurns = { 1f, 2f, 2f };
    public float[] invincibleTimes = { 0f, 0f, 1.5f };

    // === 格式化技能内容 ===
    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);

        // The number of format arguments depends on level: none at level 0, range and turns at
        // level 1, and invincibility time at level 2 or above.
        if (level == 0)
        {
            // 初始等级不需要传参
            return skillContent;
        }
        if (level == 1)
        {
            // 成长态1：扩大范围、增加斩轮数
            return string.Format(skillContent, rangeIncreases[level], rotateTurns[level]);
        }

        // 成长态2：提供无敌时间
        return string.Format(skillContent, invincibleTimes[level]);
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
            DataSet(); // 读取表格基础数据
            SetValue(); // 刷新 UI 界面
        }
    }

    // === 生命周期管理 ===
    private void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
        // Only subscribes once a hero is bound; without one, onSlash is first hooked by GiveSkill
        // calling SubscribeExecutionEvent.
        if (bdHero != null) SubscribeExecutionEvent();
    }

    private void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
        UnsubscribeExecutionEvent();
    }

    // === 事件订阅 ===
    private void SubscribeExecutionEvent()
    {
        if (bdHero != null && bdHero.slashManager != null)
        {
            // 监听主角的斩杀清场事件
            bdHero.slashManager.onSlash -= OnHeroExecute;
            // The preceding removal keeps a single handler when both OnEnable and GiveSkill
            // subscribe.
            bdHero.slashManager.onSlash += OnHeroExecute;
        }
    }

    private void UnsubscribeExecutionEvent()
    {
        if (bdHero != null && bdHero.slashManager != null)
        {
            bdHero.slashManager.onSlash -= OnHeroExecute;
        }
    }

    // === 核心逻辑 ===
    // 主角斩杀触发的回调
    private void OnHeroExecute()
    {
        // 生成飞行镰刀子弹
        if (scytheBulletPrefabs.Length > level && scytheBulletPrefabs[level] != null)
        {
            // The bullet comes from the object pool at the hero's current position.
            GameObject bullet = ObjectPoolManager.Instance.GetObject(scytheBulletPrefabs[level], bdHero.transform.position, Quaternion.identity);
            if (GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.bullets != null)
                bullet.transform.SetParent(GlobalSettings.GamePlaySettings.gameProgressScr.mapCreator.bullets.transform);

            if (bullet.TryGetComponent<BulletsCreate>(out var bulletScr))
            {
                bulletScr.ownerBasicChr = bdHero;
                bulletScr.team = bdHero.team;
                bulletScr.nucRate = 1f;
                // Converts a percentage to a scale factor, e.g. 30 becomes (100 + 30) / 100 = 1.3
                // and 0 stays 1.0.
                bulletScr.scale = (100f + rangeIncreases[level]) / 100f;
            }
        }

        // 等级 3: 触发续航无敌效果
        if (level >= 2 && invincibleTimes[level] > 0)
        {
            // With the defaults, level 2 grants 1.5s; levels whose entry is 0 are skipped by the
            // check above.
            bdHero.QuickInvicibleForTime(invincibleTimes[level]);
        }
    }

    // === 技能升级装配 ===
    public override void GiveSkill()
    {
        var hero = GetTargetHero();
        var existingSkill = CheckSameSkill();

        // The upgrade path only calls FreshLevel and does not re-copy the arrays, so the existing
        // copy keeps the arrays it received on first acquire.
        if (existingSkill != null)
        {
            // 升级旧技能
            FreshLevel(existingSkill);
        }
        else
        {
            // 初获新技能
            var skill = GiveSkill<Skill_CorrosiveWhirl>(hero);

            // 内部数据同步
            skill.scytheBulletPrefabs = this.scytheBulletPrefabs;
            // These are reference assignments, so the new component shares the same array objects
            // as this instance.
            skill.rangeIncreases = this.rangeIncreases;
            skill.rotateTurns = this.rotateTurns;
            skill.invincibleTimes = this.invincibleTimes;
            skill.skillElementType = this.skillElementType;

            // A new component may have had no hero during its own OnEnable, so it subscribes here.
            skill.SubscribeExecutionEvent();
        }

        pointerSrc.skillPannelScr.Go();
    }
}
