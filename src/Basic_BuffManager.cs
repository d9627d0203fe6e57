/*
 * Holds a character's stats as designer-set base values, a list of active buff instances, and
 * runtime values that RecalculateAllStats derives by folding every live buff's modifiers onto each
 * base value through CalculateStatValue. Buffs enter through AddBuff and leave through RemoveBuff,
 * RemoveBuffsOfType, ClearAllNegativeBuffs or Reset, each of which recalculates right away. Every
 * recalculation ends by asking each weapon on the character controller to recompute its own stats.
 * Update ticks every buff each frame and drops destroyed entries, while Awake fetches the
 * controller and runs Reset as initialisation. Other scripts read the runtime fields directly.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class Basic_BuffManager : MonoBehaviour
{
    /// <summary>
    /// Controller whose slashManager and weapon_Scr array RecalculateAllStats reads; Awake fills it
    /// from the same GameObject and RecalculateAllStats fetches it again if it is still null.
    /// </summary>
    public Basic_CharactorController baseScr;


    [Header("基础BUFF")]
    [Tooltip("无敌Buff")]
    public GameObject buff;

    #region === 基础数值参数 (在编辑器中调整这些值) ===

    /// <summary>
    /// Each ...Base field is the starting value that CalculateStatValue folds buff modifiers onto;
    /// the result goes to the matching runtime field further down.
    /// </summary>
    [Header("基础数值参数")]
    [Tooltip("生命增加值")]
    public int moreHpBase = 0;
    [Tooltip("护盾增加值")]
    public int moreArmorBase = 0;

    [Tooltip("生命偷取率")][Range(0, 100)]
    public float thiefHpRateBase = 0;
    [Tooltip("生命偷取值")][Range(0, 10)]
    public int thiefHpAmountBase = 0;

    [Tooltip("弹药偷取率")][Range(0, 100)]
    public float thiefAmmoRateBase = 0;
    [Tooltip("弹药偷取值")]
    public int thiefAmmoAmountBase = 0;

    [Tooltip("刀刃衰减率")]
    public float bladeDownRateBase = 1;
    [Tooltip("刀刃获取率")]
    public float bladeGetRateBase;
    [Tooltip("冲击波消耗倍率")]
    public float shockwaveCostBase = 1;
    [Tooltip("处决保留刀刃值")]
    public float slashKeepBladeBase = 0.1f;

    [Tooltip("暴击率")][Range(0, 100)]
    public float strikeRateBase = 0;
    /// <summary>
    /// The floor of 1 is applied only by OnValidate in the editor; values assigned from code are
    /// not clamped.
    /// </summary>
    [Tooltip("暴击倍数 (极重要，最低为1)")]
    public float strikeAmountRateBase = 1.5f;

    [Tooltip("闪避率")][Range(0, 100)]
    public float dodgeTotalRateBase = 0;
    [Tooltip("反弹需要的刀刃")][Range(0, 100)]
    public float chopBeatRateBase = 0;
    [Tooltip("反伤概率")]
    public float backFireRateBase = 0;
    [Tooltip("反伤倍率")]
    public float backFireAmountRateBase = 0;
    [Tooltip("移速增加 (固定值)")]
    public float MoreSpeedBase = 0;

    [Tooltip("幸运值")]
    public float LuckyBase = 0;

    /// <summary>
    /// OnValidate keeps this at or above 0.1 in the editor; of the runtime results only
    /// weaponSpeedRate gets a 0.1 floor during recalculation.
    /// </summary>
    [Tooltip("伤害倍率 (极重要，最低为0.1)")]
    public float atkTotalRateBase = 1;
    [Tooltip("弹药倍率 (极重要，最低为0.1)")]
    public float ammoTotalRateBase = 1;
    [Tooltip("处决掉落弹药倍率")]
    public float excuteDropAmmoRateBase = 1;
    [Tooltip("武器攻速倍率 (极重要，最低为0.1)")]
    public float weaponSpeedRateBase = 1;
    [Tooltip("换弹速度")]
    public float reloadSpeedBase = 1;


    [Tooltip("对精英和BOSS的伤害倍数 (极重要，最低为0.1)")]
    public float ToEliteAtkTotalRateBase = 1;
    [Tooltip("对小怪的伤害倍数 (极重要，最低为0.1)")]
    public float ToSmallAtkTotalRateBase = 1;

    /// <summary>
    /// Listed with the base values, but RecalculateAllStats overwrites it from the SpeedRate
    /// modifiers on a fixed base of 1, so an inspector value lasts only until the first
    /// recalculation.
    /// </summary>
    [Tooltip("移速百分比系数")]
    public float SpeedPercentMultiplier = 1;

    /// <summary>
    /// The inspector default is 0, but ResetBaseStats sets all five attack bases to 1, and Awake
    /// runs it, so 1 is what the game starts with.
    /// </summary>
    [Tooltip("近战伤害点数")]
    public float MeleeAtkBase = 0;
    [Tooltip("枪械伤害点数")]
    public float GunAtkBase = 0;

    [Tooltip("元素伤害点数")]
    public float ElementAtkBase = 0;
    [Tooltip("爆炸伤害点数")]
    public float ExplodeAtkBase = 0;
    [Tooltip("能量伤害点数")]
    public float EnergyAtkBase = 0;


    [Tooltip("近战伤害减免")]
    [Range(0, 100)]
    public float MeleeDefenceBase = 0;
    [Tooltip("枪械伤害减免")]
    [Range(0, 100)]
    public float GunDefenceBase = 0;

    [Tooltip("元素伤害减免")]
    [Range(0, 100)]
    public float ElementDefenceBase = 0;
    [Tooltip("爆炸伤害减免")]
    [Range(0, 100)]
    public float ExplodeDefenceBase = 0;
    [Tooltip("能量伤害减免")]
    [Range(0, 100)]
    public float EnergyDefenceBase = 0;

    [Tooltip("小招冷却倍速")]
    public float Skill1CdSpeedRateBase = 0;
    [Tooltip("小招冷却倍速")]
    public float Skill2CdSpeedRateBase = 0;

    [Tooltip("火焰施加概率")]
    public float AtkBurnRateBase = 0;
    [Tooltip("冰冻施加概率")]
    public float AtkIceRateBase = 0;
    [Tooltip("闪电施加概率")]
    public float AtkLightRateBase = 0;
    [Tooltip("辐射施加概率")]
    public float AtkNucRateBase = 0;

    [Tooltip("处决回血概率")]
    public float ExcuteHealRateBase = 1;

    [Tooltip("斩杀判定距离增加")]
    public float MoreExcuteRangeBase = 0;
    [Tooltip("斩杀冲刺速度增加")]
    public float MoreExcuteSpeedBase = 0;
    [Tooltip("连斩距离增加")]
    public float MoreAddExcuteRangeBase = 0;

    [Header("吸附属性")]
    [Tooltip("基础吸附半径")]
    public float PickupRadiusBase = 5f;

    [Tooltip("基础护盾每秒恢复量")]
    public float ShieldRegenSpeedBase = 1f;

    #endregion

    #region === 运行时数值 (供外部脚本读取) ===
    
    [Header("运行时数值 (仅供调试查看)")]
    public int moreHp;
    public int moreArmor;
    [Range(0, 100)] public float thiefHpRate;
    public int thiefHpAmount;
    [Range(0, 100)] public float thiefAmmoRate;
    public int thiefAmmoAmount;
    public float bladeDownRate;
    public float bladeGetRate;
    public float shockwaveCost;
    public float slashKeepBlade;
    [Range(0, 100)] public float strikeRate;
    public float strikeAmountRate;
    public float atkTotalRate;
    public float ammoTotalRate;
    public float excuteDropAmmoRate;
    public float reloadSpeed;
    public float dodgeTotalRate;
    public float chopBeatRate;
    [Range(0, 100)]public float backFireRate;
    public float backFireAmountRate;
    public float weaponSpeedRate;
    /// <summary>
    /// Bonus over the neutral factor of 1, e.g. a ToEliteAtkTotalRate of 1.25 gives 0.25.
    /// </summary>
    public float toEliteAtkMr;
    public float ToSamllAtkMr;
    public float MoreSpeed;
    public float Lucky;
    public float MeleeAtk;
    public float GunAtk;
    public float ElementAtk;
    public float ExplodeAtk;
    public float EnergyAtk;
    
    [Range(0,100)] public float MeleeDefence;
    [Range(0,100)] public float GunDefence;
    [Range(0,100)] public float ElementDefence;
    [Range(0,100)] public float ExplodeDefence;
    [Range(0,100)] public float EnergyDefence;
    
    public float Skill1CdSpeedRate;
    public float Skill2CdSpeedRate;
    
    public float AtkBurnRate;
    public float AtkIceRate;
    public float AtkLightRate;
    public float AtkNucRate;
    
    public float ToEliteAtkTotalRate = 1;
    public float ToSmallAtkTotalRate = 1;
    
    public float ExcuteHealRate = 1;
    
    public float MoreExcuteRange;
    /// <summary>
    /// The Real... values are updated only while the controller has a slashManager; otherwise they
    /// keep whatever they held before.
    /// </summary>
    public float RealExcuteRange;
    public float MoreExcuteSpeed;
    public float RealExcuteSpeed;
    
    public float MoreAddExcuteRange;
    public float RealAddExcuteRange;

    [Header("吸附运行时数值")]
    public float PickupRadius;
    [Tooltip("当前护盾每秒恢复量")]
    public float ShieldRegenSpeed;

    [Tooltip("挂载的升级技能")]
    public List<UpgradeSkill_Basic> upSkills;

    #endregion

    #region === 核心机制 ===

    // 列表，用于存储所有当前活跃的Buff实例
    public List<Basic_Buff> _activeBuffs = new List<Basic_Buff>();

    #endregion

    #region === Unity 生命周期方法 ===

    /// <summary>
    /// Unity calls this in the editor when inspector values change; it clamps only the base values,
    /// so runtime fields and values set from code are unaffected.
    /// </summary>
    private void OnValidate()
    {
        // 当在编辑器里修改基础值时，确保没有负数
        atkTotalRateBase = Mathf.Max(0.1f, atkTotalRateBase);
        ammoTotalRateBase = Mathf.Max(0.1f, ammoTotalRateBase);
        weaponSpeedRateBase = Mathf.Max(0.1f, weaponSpeedRateBase);
        ToEliteAtkTotalRateBase = Mathf.Max(0.1f, ToEliteAtkTotalRateBase);
        ToSmallAtkTotalRateBase = Mathf.Max(0.1f, ToSmallAtkTotalRateBase);
        strikeAmountRateBase = Mathf.Max(1f, strikeAmountRateBase);
        
        // 防止防御为负
        MeleeDefenceBase = Mathf.Clamp(MeleeDefenceBase, 0f, 100f);
        GunDefenceBase = Mathf.Clamp(GunDefenceBase, 0f, 100f);
        ElementDefenceBase = Mathf.Clamp(ElementDefenceBase, 0f, 100f);
        ExplodeDefenceBase = Mathf.Clamp(ExplodeDefenceBase, 0f, 100f);
        
        thiefHpRateBase = Mathf.Clamp(thiefHpRateBase, 0f, 100f);
        thiefAmmoRateBase = Mathf.Clamp(thiefAmmoRateBase, 0f, 100f);
        strikeRateBase = Mathf.Clamp(strikeRateBase, 0f, 100f);
        dodgeTotalRateBase = Mathf.Clamp(dodgeTotalRateBase, 0f, 100f);
        chopBeatRateBase = Mathf.Clamp(chopBeatRateBase, 0f, 100f);
        backFireRateBase = Mathf.Clamp(backFireRateBase, 0f, 100f);

        // 吸附属性保护，防止负数
        PickupRadiusBase = Mathf.Max(0f, PickupRadiusBase);
        ShieldRegenSpeedBase = Mathf.Max(0f, ShieldRegenSpeedBase);
    }

    
    
        
    /// <summary>
    /// (数值重置) 重置所有基础数值为0 (或1)。
    /// 这个方法不会移除Buff，因为移除逻辑由Reset()方法统一处理。
    /// </summary>
    public void ResetBaseStats()
    {
        // Because Awake calls Reset, which calls this, the values assigned here replace inspector
        // settings of these fields at startup.
        moreHpBase = 0;
        moreArmorBase = 0;
        thiefHpRateBase = 0;
        thiefHpAmountBase = 0;
        thiefAmmoRateBase = 0;
        thiefAmmoAmountBase = 0;
        strikeRateBase = 0;
        dodgeTotalRateBase = 0;
        chopBeatRateBase = 0;
        backFireRateBase = 0;
        backFireAmountRateBase = 0;
        MoreSpeedBase = 0;

        reloadSpeedBase = 1;
        LuckyBase = 0;

        MeleeAtkBase      = 1;
        GunAtkBase        = 1;
        ElementAtkBase    = 1;
        ExplodeAtkBase    = 1;
        EnergyAtkBase     = 1;

        MeleeDefenceBase   = 0;
        GunDefenceBase     = 0;
        ElementDefenceBase = 0;
        ExplodeDefenceBase = 0;
        EnergyDefenceBase  = 0;

        Skill1CdSpeedRateBase = 0;
        Skill2CdSpeedRateBase = 0;
        AtkBurnRateBase = 0;
        AtkIceRateBase = 0;
        AtkLightRateBase = 0;
        AtkNucRateBase = 0;
        MoreExcuteRangeBase = 0;
        MoreExcuteSpeedBase = 0;
        MoreAddExcuteRangeBase = 0;
        atkTotalRateBase = 1;
        ammoTotalRateBase = 1;
        excuteDropAmmoRateBase = 1;
        weaponSpeedRateBase = 1;
        ToEliteAtkTotalRateBase = 1;
        ToSmallAtkTotalRateBase = 1;
        ExcuteHealRateBase = 1;
        strikeAmountRateBase = 1.5f; // Reset to a common starting crit multiplier
        bladeGetRateBase = 1;
        bladeDownRateBase = 1;
        shockwaveCostBase = 1;
        slashKeepBladeBase = 0.1f;

        PickupRadiusBase = 20f; // 重置时恢复默认值

        ShieldRegenSpeedBase = 1f;
        
        SpeedPercentMultiplier = 1f;

        // When called from Reset this first pass still sees the old buffs, since they are ended
        // only afterwards; Reset recalculates again at its end.
        RecalculateAllStats(); // 使用新的全局重算方法
    }


    private void Awake()
    {
        // Must run before Reset, because RecalculateAllStats dereferences baseScr.slashManager.
        baseScr = GetComponent<Basic_CharactorController>();
        Reset(); // 使用Reset作为初始化
    }

    /// <summary>
    /// 彻底重置Buff和数值系统。
    /// </summary>
    public void Reset(bool onDeath = false)
    {
        // With onDeath false every non-null buff is force-ended; with onDeath true only buffs
        // whose allowedTargetState is AliveOnly are ended, so other buffs survive the character's
        // death.
        ResetBaseStats();
        for (int i = _activeBuffs.Count - 1; i >= 0; i--)
        {
            if (_activeBuffs[i] != null)
            {
                if (!onDeath || _activeBuffs[i].allowedTargetState == Basic_Buff.TargetStateCondition.AliveOnly)
                {
                    _activeBuffs[i].ForceEnd();
                }
            }
        }
        // Drops null entries and those flagged IsPendingKill; buffs spared on death stay in the
        // list and count in the final recalculation.
        _activeBuffs.RemoveAll(b => b == null || b.IsPendingKill);

        // 清理并销毁所有的升级技能
        if (!onDeath)
        {
            for (int i = 0; i < upSkills.Count; i++)
            {
                if (upSkills[i] != null)
                {
                    // Unity's Destroy takes effect later in the frame, but the list is cleared
                    // immediately so no stale references remain in it.
                    Destroy(upSkills[i]);
                }
            }
            upSkills.Clear();
        }
        
        // Final pass reflects the new base values plus any buffs that survived.
        RecalculateAllStats();
    }
        
    /// <summary>
    /// 移除所有指定类型的Buff，并强制结束它们。
    /// </summary>
    /// <typeparam name="T">要移除的Buff的类型 (必须是Basic_Buff的子类)。</typeparam>
    public void RemoveBuffsOfType<T>() where T : Basic_Buff
    {
        // Tracks whether anything matched, so several removals cost one recalculation and no match
        // costs none.
        bool needsRecalculate = false;
        
        // 1. 从后向前遍历，方便安全地移除元素
        for (int i = _activeBuffs.Count - 1; i >= 0; i--)
        {
            // 2. 使用'as'运算符安全地检查Buff是否是我们要找的类型T
            T buffToRemove = _activeBuffs[i] as T;

            // 3. 如果转换成功 (说明类型匹配)
            if (buffToRemove != null)
            {
                // 从列表中移除
                _activeBuffs.RemoveAt(i);
                
                // 强制结束
                buffToRemove.ForceEnd();
                needsRecalculate = true;
                // The 'as' cast also matches subclasses of T, so removing a base buff type removes
                // its derived types too.
                Debug.Log($"已移除一个类型为 {typeof(T).Name} 的Buff: {buffToRemove.name}");
            }
        }

        // 4. 如果在循环中至少移除了一个Buff，才执行一次重算
        if (needsRecalculate)
        {
            RecalculateAllStats();
        }
    }

   
    /// <summary>
    /// Runs backwards so RemoveAt does not shift entries still to be visited; ticking alone does
    /// not recalculate stats.
    /// </summary>
    private void Update()
    {
        // 每帧更新所有活跃的Buff
        for (int i = _activeBuffs.Count - 1; i >= 0; i--)
        {
            if (_activeBuffs[i] != null)
            {
                _activeBuffs[i].Tick(Time.deltaTime);
            }
            else // 清理掉已经被Destroy但还留在列表里的空引用
            {
                // Destroyed Unity objects compare equal to null, so buffs destroyed elsewhere are
                // pruned here.
                _activeBuffs.RemoveAt(i);
            }
        }
    }
    
    #endregion

    #region === 公共接口 (供上层逻辑调用) ===

    /// <summary>
    /// 添加一个Buff实例到管理器中。由Basic_Buff在Start时自动调用。
    /// </summary>
    public void AddBuff(Basic_Buff buff)
    {
        // A buff already in the list is ignored and causes no recalculation.
        if (!_activeBuffs.Contains(buff))
        {
            _activeBuffs.Add(buff);
            RecalculateAllStats(); // 新Buff加入，立即重算数值
        }
    }

    /// <summary>
    /// 从管理器中移除一个Buff实例。
    /// </summary>
    public void RemoveBuff(Basic_Buff buff)
    {
        // Null or unknown buffs are a no-op; the entry leaves the list before ForceEnd, so the
        // recalculation no longer counts it.
        if (buff != null && _activeBuffs.Contains(buff))
        {
            _activeBuffs.Remove(buff);
            buff.ForceEnd(); // 确保它干净地结束
            RecalculateAllStats(); // Buff移除，立即重算数值
        }
    }
    
    /// <summary>
    /// (调用示例) 获取所有活跃Buff的列表，以供其他系统（如UI）查询。
    /// </summary>
    public IReadOnlyList<Basic_Buff> GetActiveBuffs()
    {
        // Returns the live list itself behind a read-only interface, so callers see later
        // additions and removals.
        return _activeBuffs;
    }
    
    /// <summary>
    /// (调用示例) 通过名字查找一个特定的Buff实例。
    /// </summary>
    public Basic_Buff FindBuff(string buffName)
    {
        // Prefix match on the Unity object name, so a name such as a prefab's also finds an
        // instance whose name carries a suffix; returns the first match in list order, or null.
        return _activeBuffs.Find(b => b != null && b.name.StartsWith(buffName));
    }
    
    #endregion
    
    #region === 内部逻辑 ===

    /// <summary>
    /// (核心方法 v3) 重新计算所有角色属性。
    /// </summary>
    public void RecalculateAllStats()
    {
        // 确保 baseScr 已经正确赋值
        if (baseScr == null)
        {
            baseScr = GetComponent<Basic_CharactorController>();
        }

        // --- 遍历所有需要计算的属性 ---
    
        // 1. 重算生命/护盾
        moreHp = (int)CalculateStatValue(StatType.MoreHp, moreHpBase);
        moreArmor = (int)CalculateStatValue(StatType.MoreArmor, moreArmorBase);
    
        // 2. 重算吸血吸蓝
        thiefHpRate = CalculateStatValue(StatType.ThiefHpRate, thiefHpRateBase);
        thiefHpAmount = (int)CalculateStatValue(StatType.ThiefHpAmount, thiefHpAmountBase);
    
        // 3. 重算伤害、弹药、攻速等
        atkTotalRate = CalculateStatValue(StatType.AtkTotalRate, atkTotalRateBase);
        ammoTotalRate = CalculateStatValue(StatType.AmmoTotalRate, ammoTotalRateBase);
        excuteDropAmmoRate = CalculateStatValue(StatType.ExcuteDropAmmoRate, excuteDropAmmoRateBase);
    
        dodgeTotalRate = CalculateStatValue(StatType.DodgeTotalRate, dodgeTotalRateBase);
        chopBeatRate = CalculateStatValue(StatType.ChopBeatRate, chopBeatRateBase);
    
        // 4. 重算刀刃、冲击波等
        thiefAmmoRate = CalculateStatValue(StatType.ThiefAmmoRate, thiefAmmoRateBase);
        thiefAmmoAmount = (int)CalculateStatValue(StatType.ThiefAmmoAmount, thiefAmmoAmountBase);
        bladeGetRate = CalculateStatValue(StatType.BladeGetRate, bladeGetRateBase);

        reloadSpeed = CalculateStatValue(StatType.ReloadSpeed, reloadSpeedBase);

        bladeDownRate = CalculateStatValue(StatType.BladeDownRate, bladeDownRateBase);
        shockwaveCost = CalculateStatValue(StatType.ShockwaveCost, shockwaveCostBase);
        slashKeepBlade = CalculateStatValue(StatType.SlashKeepBlade, slashKeepBladeBase);

        // 5. 重算暴击
        strikeRate = CalculateStatValue(StatType.StrikeRate, strikeRateBase);
        strikeAmountRate = CalculateStatValue(StatType.StrikeAmountRate, strikeAmountRateBase);

        // 反伤属性
        backFireRate = CalculateStatValue(StatType.BackFireRate, backFireRateBase);
        backFireAmountRate = CalculateStatValue(StatType.BackFireAmountRate, backFireAmountRateBase);

        // 计算武器速度倍率
        weaponSpeedRate = CalculateStatValue(StatType.WeaponSpeedRate, weaponSpeedRateBase);
        
        // Floor keeps the weapon speed factor positive even when buffs drive it down, e.g. a
        // PercentMultiply of 0 would otherwise give 0.
        if (weaponSpeedRate < 0.1f) {
            weaponSpeedRate = 0.1f;
        }

        ToEliteAtkTotalRate = CalculateStatValue(StatType.ToEliteAtkTotalRate, ToEliteAtkTotalRateBase);
        ToSmallAtkTotalRate = CalculateStatValue(StatType.ToSmallAtkTotalRate, ToSmallAtkTotalRateBase);

        MoreSpeed = CalculateStatValue(StatType.MoreSpeed, MoreSpeedBase);

        // 计算百分比速度叠加，并防止变成负数
        SpeedPercentMultiplier = CalculateStatValue(StatType.SpeedRate, 1f);
        if (SpeedPercentMultiplier < 0f) SpeedPercentMultiplier = 0f;

        Lucky = CalculateStatValue(StatType.Lucky, LuckyBase);

        MeleeAtk = CalculateStatValue(StatType.MeleeAtk, MeleeAtkBase);
        GunAtk = CalculateStatValue(StatType.GunAtk, GunAtkBase);
        ElementAtk = CalculateStatValue(StatType.ElementAtk, ElementAtkBase);
        ExplodeAtk = CalculateStatValue(StatType.ExplodeAtk, ExplodeAtkBase);
        EnergyAtk = CalculateStatValue(StatType.EnergyAtk, EnergyAtkBase);
        
        MeleeDefence = CalculateStatValue(StatType.MeleeDefence, MeleeDefenceBase);
        GunDefence = CalculateStatValue(StatType.GunDefence, GunDefenceBase);
        ElementDefence = CalculateStatValue(StatType.ElementDefence, ElementDefenceBase);
        ExplodeDefence = CalculateStatValue(StatType.ExplodeDefence, ExplodeDefenceBase);
        EnergyDefence = CalculateStatValue(StatType.EnergyDefence, EnergyDefenceBase);

        Skill1CdSpeedRate = CalculateStatValue(StatType.Skill1CdSpeedRate, Skill1CdSpeedRateBase);
        Skill2CdSpeedRate = CalculateStatValue(StatType.Skill2CdSpeedRate, Skill2CdSpeedRateBase);
        
        AtkBurnRate = CalculateStatValue(StatType.AtkBurnRate, AtkBurnRateBase);
        AtkIceRate = CalculateStatValue(StatType.AtkIceRate, AtkIceRateBase);
        AtkLightRate = CalculateStatValue(StatType.AtkLightRate, AtkLightRateBase);
        AtkNucRate = CalculateStatValue(StatType.AtkNucRate, AtkNucRateBase);

        ExcuteHealRate = CalculateStatValue(StatType.ExcuteHealRate, ExcuteHealRateBase);
        

        MoreExcuteRange = CalculateStatValue(StatType.MoreExcuteRange, MoreExcuteRangeBase);
        MoreExcuteSpeed = CalculateStatValue(StatType.MoreExcuteSpeed, MoreExcuteSpeedBase);
        MoreAddExcuteRange = CalculateStatValue(StatType.MoreAddExcuteRange, MoreAddExcuteRangeBase);
        
        toEliteAtkMr = ToEliteAtkTotalRate - 1;
        ToSamllAtkMr = ToSmallAtkTotalRate - 1;

        // Each bonus scales the slash manager's own value by (1 + bonus), e.g. R of 3 with
        // MoreExcuteRange 0.5 gives 4.5.
        if (baseScr.slashManager)
        {
            RealExcuteRange = baseScr.slashManager.R * (MoreExcuteRange + 1);
            RealExcuteSpeed = baseScr.slashManager.spd * (MoreExcuteSpeed + 1);
            RealAddExcuteRange = baseScr.slashManager.quickSlashArea * (MoreAddExcuteRange + 1);
        }




        // 1. 计算运行时数值
        ShieldRegenSpeed = CalculateStatValue(StatType.ShieldRegenSpeed, ShieldRegenSpeedBase);
        PickupRadius = CalculateStatValue(StatType.PickupRadius, PickupRadiusBase);

        // ✅ 在所有属性计算完成后，通知武器系统重算
        // 我们遍历玩家持有的所有武器，并调用它们的重算方法
        if (baseScr != null && baseScr.weapon_Scr != null)
        {
            for (int i = 0; i < baseScr.weapon_Scr.Length; i++)
            {
                if (baseScr.weapon_Scr[i] != null)
                {
                    baseScr.weapon_Scr[i].RecalculateAllWeaponStats();
                }
            }
        }
    }

    /// <summary>
    /// (V5-简化版) 计算单个属性的最终值。
    /// 存在赋值类Buff时，数值最大的赋值直接生效。
    /// </summary>
    private float CalculateStatValue(StatType statType, float baseValue)
    {
        // 声明最终的计算因子
        float totalFlatAdd = 0f;
        // PercentAdd values are summed in percent units, while PercentMultiply values are raw
        // factors multiplied together; with base 10, FlatAdd 5, PercentAdd 20 and 30, and
        // PercentMultiply 1.5, the result is (10 + 5) × 1.5 × 1.5 = 33.75.
        float totalPercentAdd = 0f;
        float totalPercentMultiply = 1f;
        float? assignedValue = null; // 使用可空类型来标记是否存在赋值类Buff

        // 1. 遍历收集所有Buff的同类型效果
        foreach (Basic_Buff buff in _activeBuffs)
        {
            // Buffs flagged IsPendingKill stop counting at once, even before they leave the list.
            if (buff == null || buff.IsPendingKill) continue;

            foreach (StatModifier mod in buff.Modifiers)
            {
                // 只关心此次计算目标类型的属性
                if (mod.TargetStat != statType) continue;

                switch (mod.Type)
                {
                    case ModifierType.FlatAdd:
                        totalFlatAdd += mod.Value;
                        break;
                    case ModifierType.PercentAdd:
                        totalPercentAdd += mod.Value / 100f;
                        break;
                    case ModifierType.PercentMultiply:
                        // A factor of 0 zeroes the stat regardless of every other modifier.
                        totalPercentMultiply *= mod.Value;
                        break;
                    // Assignment ignores the base value and every other modifier; with assignments
                    // of 0.5 and 2 the stat becomes 2, even if that is higher than the normal
                    // result would have been.
                    case ModifierType.Assignment:
                        // 如果本次循环中尚未找到赋值源，或者当前Buff的赋值更大，
                        // 则采纳当前Buff的赋值。
                        // 这样就保证了在有多个赋值buff时，数值最大的那个生效。
                        if (!assignedValue.HasValue || mod.Value > assignedValue.Value)
                        {
                            assignedValue = mod.Value;
                        }
                        break;
                }
            }
        }

        // 2. 根据是否有赋值类buff来决定最终计算方式
        if (assignedValue.HasValue)
        {
            // 如果存在赋值类Buff，最大的那个获胜，直接返回，忽略所有其他计算
            return assignedValue.Value;
        }
        else
        {
            // 否则，按照标准流程计算
            // (基础值 + 加算值) * (1 + 百分比加算值) * (百分比乘算值)
            float finalValue = (baseValue + totalFlatAdd) * (1f + totalPercentAdd) * totalPercentMultiply;
            return finalValue;
        }
    }
    
    /// <summary>
    /// Unlike RemoveBuff, this leaves the ended entries in _activeBuffs, so the recalculation still
    /// counts any that are neither null nor IsPendingKill by then.
    /// </summary>
    public void ClearAllNegativeBuffs()
    {
        for (int i = _activeBuffs.Count - 1; i >= 0; i--)
        {
            if (_activeBuffs[i] != null && _activeBuffs[i].isNegative)
            {
                _activeBuffs[i].ForceEnd();
            }
        }
        // Recalculates even when no negative buff was found.
        RecalculateAllStats(); // 重新计算，因为负面buff消失了
    }

    #endregion
}
