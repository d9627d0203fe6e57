/*
 * Summons temporary rotworm units. Each execution by the hero spawns wormCounts[level] worms at
 * the victim, and from level index 2 any enemy that dies while carrying the corrosion buff does
 * the same. The hero-side copy subscribes to the SlashManager's onExcute and the global onUnitHP0
 * event in RegisterEvents. That method is called from OnEnable, Start and GiveSkill and is guarded
 * by _isRegistered. Each worm gets a SetTimeDead component with lifetime 6. When the hero already
 * has this skill, GiveSkill only levels it up and copies no settings.
 */
using UnityEngine;
using System.Collections.Generic;

public class Skill_CorrosionExecution : UpgradeSkill_Basic
{
    [Header("腐蚀处决配置")]
    [Tooltip("要生成的腐虫单位预制体")]
    public GameObject rotwormPrefab;

    [Tooltip("生成时播放的特效")]
    public GameObject spawnFx;

    [Header("数值配置")]
    [Tooltip("等级1, 2, 3 对应的生成数量")]
    public int[] wormCounts = new int[] { 1, 2, 3 };

    [Header("Lv3 特性配置")]
    [Tooltip("腐蚀效果的 Buff ID (需与 Buff 预制体一致)")]
    public string corrosionBuffId = "NucDebuff";

    private bool _isRegistered = false;

    public override string SetContext(int type)
    {
        skillContent = GlobalSettings.GamePlaySettings.GetGameString((3000 + skillNum) * 10 + level);
        // The text ID is (3000 + skillNum) * 10 + level. Placeholder {0} receives the worm count,
        // for example 2 at level index 1 with the default array.
        return string.Format(skillContent, wormCounts[level]);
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

        // Lv1: 处决生成虫子
        if (bdHero.slashManager != null)
        {
            // If the hero has no SlashManager at this point, only the death listener is attached.
            // The flag set below then stops later calls from adding the execution listener.
            bdHero.slashManager.onExcute += OnHeroExecute;
        }

        // Lv3: 击杀带有腐蚀Buff的怪物也生成虫子
        GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 += OnEnemyKilled;

        _isRegistered = true;
    }

    private void UnregisterEvents()
    {
        if (bdHero != null)
        {
            if (bdHero.slashManager != null)
            {
                bdHero.slashManager.onExcute -= OnHeroExecute;
            }
            // The global death listener is removed only inside the bdHero check, so a copy whose
            // bdHero is null leaves that event untouched.
            GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 -= OnEnemyKilled;
        }
        _isRegistered = false;
    }

    // ==========================================
    // 事件处理逻辑
    // ==========================================

    // 英雄处决敌人时 (Lv1 & Lv2)
    private void OnHeroExecute(Basic_CharactorController victim)
    {
        if (rotwormPrefab == null || victim == null)
            return;
        SpawnWorms(victim.transform.position, wormCounts[level]);
    }

    //全局监听怪死 (Lv3)
    private void OnEnemyKilled(Basic_CharactorController victim)
    {
        // Because the global event covers every unit, this keeps only level index 2 and above and
        // only victims that are not on the hero's team.
        if (level < 2 || victim == null || victim.buffManager == null 
        || victim.team == bdHero.team)
            return;
        Debug.Log("尸体召唤虫子");
        // 检查被处决/击杀的怪物是否带有腐蚀Buff
        bool hasCorrosionBuff = false;
        IReadOnlyList<Basic_Buff> activeBuffs = victim.buffManager.GetActiveBuffs();

        // Each active buff id is logged during the search, and the loop stops at the first exact
        // match with corrosionBuffId.
        for (int i = 0; i < activeBuffs.Count; i++)
        {
            Debug.Log("检查到" + activeBuffs[i].buffId);
            if (activeBuffs[i].buffId == corrosionBuffId)
            {
                hasCorrosionBuff = true;
                break;
            }
        }

        if (hasCorrosionBuff)
        {
            SpawnWorms(victim.transform.position, wormCounts[level]);
        }
    }

    // ==========================================
    // 召唤逻辑
    // ==========================================
    private void SpawnWorms(Vector2 position, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Every worm is placed at the same position through PutAUnit with spawnFx. The
            // returned unit gets a new SetTimeDead whose lifetime is set to 6.
            SetTimeDead lifeTime = CharatorController2D.Battle
            .PutAUnit(rotwormPrefab, position, 1, spawnFx).gameObject.AddComponent<SetTimeDead>();
            lifeTime.lifetime = 6f;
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
            // An existing copy keeps the prefab, effect, counts and buff id it received when it
            // was first added.
            FreshLevel(sameSkill);
        }
        else
        {
            Skill_CorrosionExecution s = GiveSkill<Skill_CorrosionExecution>(targetHero);
            s.rotwormPrefab = rotwormPrefab;
            s.spawnFx = spawnFx;
            s.wormCounts = wormCounts;
            s.corrosionBuffId = corrosionBuffId;
            s.skillNum = skillNum;
            s.skillElementType = skillElementType; // 继承类型
            s.RegisterEvents(); // 赋予时立刻开始监听事件
        }
        pointerSrc.skillPannelScr.Go();
    }
}
