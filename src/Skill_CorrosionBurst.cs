/*
 * Each strike the hero lands drops a poison fog at the victim. From level index 2, killing an
 * enemy that carries the corrosion buff also makes the hero briefly invincible. The hero-side copy
 * listens to the hero's onAttackOther and the global onUnitHP0 event. RegisterEvents is called
 * from OnEnable, Start and GiveSkill, and _isRegistered together with the remove-then-add pairs
 * keeps each handler attached once. Fog lifetime grows with durationIncreasePct, and invincibility
 * length comes from invincibleDurations. GiveSkill either levels the hero's existing copy and
 * overwrites its settings, or adds a new copy carrying this instance's settings.
 */
using UnityEngine;
using System.Collections.Generic;

public class Skill_CorrosionBurst : UpgradeSkill_Basic
{
    [Header("腐蚀碎裂配置")]
    [Tooltip("要生成的毒雾特效预制体")]
    public GameObject poisonFogPrefab;

    [Tooltip("毒雾的基础持续时间（秒）")]
    public float baseFogDuration = 3f;

    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的毒雾持续时间增加百分比（例如：0, 50, 50）")]
    public float[] durationIncreasePct = new float[] { 0f, 50f, 50f };

    [Tooltip("等级1, 2, 3 对应的无敌时间（例如：0, 0, 3）")]
    public float[] invincibleDurations = new float[] { 0f, 0f, 3f };

    [Header("Buff配置 (Lv3 特性)")]
    [Tooltip("腐蚀效果的 Buff ID (用于检测怪物死亡时是否带有该状态)")]
    public string corrosionBuffId = "CorrosionDebuff"; // 默认值，可在编辑器或代码中修改

    [Tooltip("无敌Buff的预制体 (用于给玩家添加无敌效果)")]
    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // The level index 0 text takes no value. Index 1 formats the duration increase percentage,
        // and any higher index formats the invincibility duration, so each level's string must use
        // the matching placeholder.
        if(level ==0) return skillContent;
        else if(level == 1)
        {
            return string.Format(skillContent, durationIncreasePct[level]);
        }
        else
            return string.Format(skillContent, invincibleDurations[level]);
    }

    public void SetValue()
    {
        SetInfo();
        if (pointerSrc && pointerSrc.skillPannelScr.skillContentText)
        {
            pointerSrc.contentTrans = SetContext(0);
            pointerSrc.skillPannelScr.skillContentText.GetComponent<LegacyTextTransfer>()
                .SetText(pointerSrc.contentTrans);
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

    private void Start()
    {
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

    // ==========================================
    // 注册/取消注册 关键逻辑
    // ==========================================
    private void RegisterEvents()
    {
        if (_isRegistered || bdHero == null)
            return;

        // 确保不重复订阅 (防呆设计)
        bdHero.onAttackOther -= OnAttackOther;
        // Removing before adding means a call made after _isRegistered was cleared cannot stack a
        // second copy of the same handler.
        bdHero.onAttackOther += OnAttackOther;

        // 訂阅静态事件：死亡监听 (Lv3)
        GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 -= OnEnemyKilled;
        GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 += OnEnemyKilled;

        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            bdHero.onAttackOther -= OnAttackOther;
        }
        if (GlobalSettings.GamePlaySettings.inGameEvents != null)
            GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 -= OnEnemyKilled;

        // The flag is cleared even when bdHero was null, so a later enable can subscribe again.
        _isRegistered = false;
    }

    // ==========================================
    // 事件处理逻辑
    // ==========================================

    // 攻击命中事件 (Lv1 & Lv2)
    private void OnAttackOther(Basic_CharactorController victim, DamageType dmgType, bool strike)
    {
        if (victim == null || poisonFogPrefab == null)
            return;

        // Hits whose strike flag is false return here without spawning fog.
        if (!strike)
        {
            return;
        }

        float finalDuration = baseFogDuration;
        // With baseFogDuration 3 at level index 1 and 50 percent, the fog lasts 3 * (1 + 50 / 100)
        // = 4.5 seconds. At index 0 the percentage is skipped and the fog lasts 3 seconds.
        if (level >= 1) 
            finalDuration *= (1f + durationIncreasePct[level] / 100f);

        // 生成毒雾 (Lv1 效果不分等级，直接生成，只受 Lv2 持续时间影响)
        GameObject fogObj = ObjectPoolManager.Instance.GetObject(
            poisonFogPrefab, victim.transform.position, Quaternion.identity);
        // The fog is parented under the map's VFX object only when both the map and that object
        // exist; otherwise it stays where the pool placed it.
        if (GlobalSettings.GamePlaySettings.mapScr?.VFX != null)
        {
            fogObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // Lifetime and ownership are set only if the pooled object has these components; a prefab
        // without them keeps its own values.
        if (fogObj.TryGetComponent(out FxLifeTime life))
        {
            life.lifeTime = finalDuration;
        }

        if (fogObj.TryGetComponent(out Basic_OwnerCreate owner))
        {
            owner.team = bdHero.team;
            owner.owner = bdHero;
        }
    }

    // 怪物死亡时处理 (Lv3)
    private void OnEnemyKilled(Basic_CharactorController victim)
    {
        // onUnitHP0 reports every unit, so this filter drops units on the hero's team and units
        // with no buff manager. The effect applies only from level index 2.
        if (level < 2 || victim == null || victim.buffManager == null
        || victim.team == bdHero.team)
            return;

        // 3. 检查被击杀者身上是否拥有“腐蚀效果 Buff”
        bool hasCorrosionBuff = false;
        IReadOnlyList<Basic_Buff> activeBuffs = victim.buffManager.GetActiveBuffs();

        // The scan stops at the first buff whose id exactly equals corrosionBuffId.
        for (int i = 0; i < activeBuffs.Count; i++)
        {
            if (activeBuffs[i].buffId == corrosionBuffId)
            {
                hasCorrosionBuff = true;
                break;
            }
        }

        if (hasCorrosionBuff)
        {
            bdHero.QuickInvicibleForTime(invincibleDurations[level]);
        }
    }

    // ==========================================
    // 核心赋予技能逻辑
    // ==========================================
    public override void GiveSkill()
    {
        Basic_CharactorController targetHero = GetTargetHero();
        UpgradeSkill_Basic sameSkill = CheckSameSkill();
        if (sameSkill != null)
        {
            FreshLevel(sameSkill);
            Skill_CorrosionBurst existingSkill = sameSkill as Skill_CorrosionBurst;
            if (existingSkill != null)
            {
                // A null prefab on the panel instance does not clear the hero copy's fog prefab.
                // The other settings are always overwritten.
                if (poisonFogPrefab != null)
                    existingSkill.poisonFogPrefab = poisonFogPrefab; // 覆盖特戏特效
                existingSkill.baseFogDuration = baseFogDuration;
                existingSkill.durationIncreasePct = durationIncreasePct;
                existingSkill.invincibleDurations = invincibleDurations;
                existingSkill.corrosionBuffId = corrosionBuffId;
            }
        }
        else
        {
            Skill_CorrosionBurst s = GiveSkill<Skill_CorrosionBurst>(targetHero);
            s.poisonFogPrefab = poisonFogPrefab;
            s.baseFogDuration = baseFogDuration;
            s.durationIncreasePct = durationIncreasePct;
            s.invincibleDurations = invincibleDurations;
            s.corrosionBuffId = corrosionBuffId;
            s.skillNum = skillNum;
            s.skillElementType = skillElementType; // 继承类型
            s.RegisterEvents(); // 赋予时立刻开始监听事件
        }
        pointerSrc.skillPannelScr.Go();
    }
}
