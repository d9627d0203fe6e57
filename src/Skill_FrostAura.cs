/*
 * Gives the hero a frost aura buff each time the slash gauge fills, and tells that aura which
 * debuff to put on enemies. Update polls the hero's SlashManager and uses a latch so one full
 * gauge triggers only once. The latch opens again only after energy falls below the maximum.
 * TriggerFrostAura picks the aura prefab by level, then sets the slowing ice buff for lower levels
 * or the freezing buff at the top level. GiveSkill hands an existing copy to FreshLevel, or
 * attaches a new one with its own copy of the prefab array.
 */
using UnityEngine;

/// <summary>
/// 凛风寒意：玩家斩击槽满时自动触发，兼容 UpgradeSkill_Basic 架构
/// </summary>
public class Skill_FrostAura : UpgradeSkill_Basic
{
    // 玩家身上的三个光环预制体 (对应 Lv1, Lv2, Lv3)
    [Header("凛风寒意 - 核心配置")]
    [Tooltip("三个等级对应的玩家自身光环Buff预制体 (Lv1, Lv2, Lv3)")]
    public GameObject[] heroAuraBuffPrefabs = new GameObject[3];
    
    [Tooltip("每个等级对应的范围扩大百分比 {0}")]
    public int[] rangeExpandPercents = new int[] { 0, 50, 50 };
    
    private SlashManager _mng;
    private bool _hasTriggeredThisCharge = false; // 防止一次蓄力多次触发

    // --- UI 逻辑直接沿用基类 ---
    public override string SetContext(int type)
    {
        int tgetLevel = level;
        int strNum = (3000 + skillNum) * 10 + tgetLevel;
        skillContent = GlobalSettings.GamePlaySettings.GetGameString(strNum);
        // The number comes from GetValue on the percent table for this level and type, and fills
        // placeholder {0} of the text.
        int num = GetValue(rangeExpandPercents, tgetLevel, type);
        return string.Format(skillContent, num);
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

    void Awake() { if (pointerSrc) { DataSet(); SetValue(); } }

    void OnEnable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose += GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange += SetValue;
        }
    }

    void OnDisable()
    {
        if (pointerSrc)
        {
            pointerSrc.skillPannelScr.SkillChoose -= GiveSkill;
            GlobalSettings.GamePlaySettings.languageChange -= SetValue;
        }
    }

    // ================= 核心触发逻辑 =================

    private void Update()
    {
        if (bdHero == null) return;
        // The manager is looked up lazily and cached, so a hero without a slash manager at first
        // is picked up on a later frame.
        if (_mng == null) _mng = bdHero.slashManager;
        // While paused nothing changes, so neither a trigger nor an unlock happens until play
        // resumes.
        if (_mng == null || GlobalSettings.GamePlaySettings.isPause) return;

        // 监听玩家斩击槽是否满格
        if (_mng.slashEnergy >= _mng.slashEnergyMax)
        {
            if (!_hasTriggeredThisCharge)
            {
                TriggerFrostAura();
                _hasTriggeredThisCharge = true; // 锁定，直到用掉斩击
            }
        }
        else
        {
            if (_hasTriggeredThisCharge)
            {
                _hasTriggeredThisCharge = false; // 斩击被使用或者被重置，解锁下一次触发
            }
        }
    }

    private void TriggerFrostAura()
    {
        // 安全检查：防止没填预制体报错
        if (level >= heroAuraBuffPrefabs.Length || heroAuraBuffPrefabs[level] == null)
        {
            Debug.LogWarning($"凛风寒意 Lv{level + 1} 的玩家光环Buff预制体缺失！");
            return;
        }

        // 1. 给自己挂上光环 Buff
        Basic_Buff spawnedEffect = CharatorController2D.Battle.GiveBuff(heroAuraBuffPrefabs[level], bdHero, bdHero);
        Buff_FrostAura_Hero heroAura = spawnedEffect.GetComponent<Buff_FrostAura_Hero>();
        
        // 2. 强行下发“怪物身上应该带的冰冻Buff”配置
        if (level < maxLevel - 1) // 前两级 Lv1, Lv2
        {
            heroAura.enemyDebuffPrefab = GlobalSettings.GamePlaySettings.gameProgressScr.iceBuff;
            heroAura.targetBuffID = "FreezeLowSpeedBuff";
        }
        else // 满级 Lv3
        {
            heroAura.enemyDebuffPrefab = GlobalSettings.GamePlaySettings.gameProgressScr.icefrozenBuff;
            heroAura.targetBuffID = "FreezeDebuff";
        }
    }

    // --- 升级挂载逻辑 ---
    public override void GiveSkill()
    {
        Basic_CharactorController tgetH = GetTargetHero();
        UpgradeSkill_Basic existedSkill = CheckSameSkill();

        if (existedSkill != null)
        {
            FreshLevel(existedSkill);
        }
        else
        {
            var myComponent = GiveSkill<Skill_FrostAura>(tgetH);
            // The new array has maxLevel slots filled from this component's array, so the source
            // array needs at least that many entries.
            myComponent.heroAuraBuffPrefabs = new GameObject[maxLevel];
            for (int i = 0; i < maxLevel; i++)
            {
                myComponent.heroAuraBuffPrefabs[i] = this.heroAuraBuffPrefabs[i];
            }
            myComponent.skillElementType = this.skillElementType;
        }

        pointerSrc.skillPannelScr.Go();
    }
}
