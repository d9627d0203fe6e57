using System.Collections.Generic;
using UnityEngine;
using Steamworks;

/// <summary>
/// MOD逻辑接口
/// 所有复杂的、有状态的MOD（如连击、回血）必须实现此接口。
/// </summary>
public interface IWeaponModLogic
{
    /// <summary>
    /// MOD被安装时调用
    /// </summary>
    void OnInstall(Basic_Weapon weapon);

    /// <summary>
    /// MOD被卸载时调用 (替换或卸载装备)
    /// </summary>
    void OnUninstall(Basic_Weapon weapon);
}
/// <summary>
/// 可刷新UI的统一接口
/// 任何UI元素(脚本)需要在数据改变时刷新，都应实现此接口
/// </summary>
public interface IRefreshableUI
{
    /// <summary>
    /// 刷新UI表现 (例如：更新文本、图标、颜色)
    /// </summary>
    void RefreshUI();
}
/// <summary>
/// 固定值覆盖规则
/// </summary>
public enum FixedOverrideRule
{
    KeepMax,    // 保持最大值
    KeepMin,    // 保持最小值
    /// <summary>
    /// Latest and initial are ordered by when each MOD was created.
    /// </summary>
    KeepLatest, // 保持最新的 (最晚创建的MOD)
    KeepInitial // 保持最早 (第一个创建的MOD)
}
public enum ActionSpawnPosition
{
    WeaponMuzzle,  // 枪口/刀尖 (例如: 子弹，攻击特效)
    PlayerCenter   // 玩家/武器中心 (例如: 射击特效，光环)
}
[System.Serializable]
public struct ElementBuff
{
    [UnityEngine.Tooltip("火焰buff")]
    public float burnRate;
    [UnityEngine.Tooltip("冰冻buff")]
    public float iceRate;
    [UnityEngine.Tooltip("闪电buff")]
    public float lightRate;
    [UnityEngine.Tooltip("辐射buff")]
    public float nucRate;
}
/// <summary>
/// 动作的类型枚举
/// </summary>
public enum ModActionType
{
    ModifyStats = 1,    // 属性修改 (文本)
    ExtraBullet = 2,    // 额外发射
    MuzzleVFX = 3,      // 命令型特效 (枪口)
    PlayerVFX = 4,      // 命令型特效 (玩家/武器)
    HitVFX = 5,         // 命令型特效 (击中)
    BuffToPlayer = 6,   // 施加Buff (自己)
    BuffToTarget = 7,   // 施加Buff (目标)
    OverrideBullet = 8, // 属性修饰
    CustomLogic = 9     // 自定义复杂逻辑
}



/// <summary>
/// 统一的属性修饰器类型
/// </summary>
public enum ModifierType
{
    /// <summary>
    /// The numbers are set explicitly, so the order in which members are written does not matter.
    /// </summary>
    FlatAdd = 0,        // 附加 / 基础加算
    PercentAdd = 1,     // 附加百分比 / 独立乘算
    PercentMultiply = 2, // 乘数 / 倍率乘算
    Assignment = 3      // 固定值 (覆盖)
}
/// <summary>
/// The numbers are assigned out of declaration order. WhileIdle is 7 and WhileMoving is 8, so the
/// order of the members is not the order of their values.
/// </summary>
public enum ModConditionType
{
    Constant = 1,       // 常驻 (被动)
    WhileFiring = 2,    // 射击时 (开火时)
    WhileIdle = 7,      // 静止时
    WhileMoving = 8,    // 移动时
    OnEquipped = 3,     // 装备时 (MOD激活时)
    OnHitEnemy = 4,     // 命中敌人时
    OnAmmoEmpty = 5,    // 弹药耗尽时
    ShotAccumulation = 6 // 射击计数达标
}

/// <summary>
/// 技能配置
/// </summary>
[System.Serializable]
public struct SkillConfig
{
    public SkillBase skill;  // 技能本体
    public float cooldown;   // 技能冷却
    /// <summary>
    /// Weights run from 1 to 100, so a skill can never have a weight of 0.
    /// </summary>
    [UnityEngine.Range(1, 100)]
    public int weight;       // 释放权重，冷却结束后按权重释放
    [UnityEngine.Tooltip("该技能所属的AI阶段")]
    public int state;

    [UnityEngine.Space]
    public List<ConditionType> conditions;
    public ConditionParams conditionParams;
}
/// <summary>
/// MOD插槽类型
/// </summary>
public enum ModSlotType
{
    Stats = 0,      // 常规 (提高自身属性，常驻MOD)
    Ammo = 1,       // 弹药 (情况打击MOD)
    Bullet = 2,     // 子弹 (添加攻击属性)
    Mechanism = 3,  // 机制 （自身的技能效果）
    Tactical = 4,   // 战术 （装备时满足条件触发效果）
    Elemental = 5,  // 元素 （枪械带有会命中时触发的元素效果）
    Overlimit = 6   // 超限 （超限按钮，主动触发效果）
}
[System.Serializable]
public struct CampBuildingConfig
{
    [Tooltip("对应 MapGenerationManager 中 KeyPoint 的索引")]
    public int keyPointIndex;
    [Tooltip("建筑预制体 (建议是基于 Chest 改的)")]
    public UnityEngine.GameObject buildingPrefab;
}
/// <summary>
/// 定义终极强化PerkItem可以拥有的条件类型
/// </summary>
public enum BuffActivationCondition
{
    // === 基础状态 ===
    Permanent,               // 永久生效。
    OnFire,                  // 开火时生效。
    OnOutOfAmmo,             // 弹药为0时生效。
    OnHitEnemy,              // 命中敌人时生效。
    OnHitWall,               // 武器不具备模组时命中墙壁生效。
    OnKillEnemy,
    OnNthConsecutiveShot,    // 第N发子弹连击。
    WhileStanding,           // 玩家处于静止状态时生效。
        
    WhileMoving,             // 玩家处于移动状态时生效。

    // === 数值联动 (高级!) ===
    ScaleWithPlayerLevel,    // 伤害提升随玩家等级增强。(每5级+1，5 * (Lv/5))
    ScaleWithPlayerHealth,   // 术器提升随玩家血量增加 (每25额外生命值+1，(25+5)+5 = 35)
    ScaleWithPlayerBlade,    // 术器提升随玩家刀量试值 (每25额外刀量+1，80%刀量为5点，6 * (刀/25))
}
#region 成就系统 ID 映射
/// <summary>
/// 成就 ID 枚举
/// 对应 Steamworks 后台的成就标识符
/// 这里的成员名称应与 Steam 后台的 API Name 保持一致 (例如 "ACH_WIN_ONE_GAME")
/// </summary>
public enum AchievementID
{
    ACH_1,
    ACH_2,
    ACH_3,
    ACH_4,
    ACH_5,
    ACH_6,
    ACH_7,
    ACH_8,
    ACH_9,
    ACH_10,
    ACH_11,
    ACH_12,
    ACH_13,
    ACH_14,
    ACH_15,
    ACH_16,
    ACH_17,
    ACH_18,
    ACH_19,
    ACH_20,
    ACH_21,
    ACH_22,
    ACH_23,
    ACH_24,
    ACH_25,
    ACH_26,
    ACH_27,
    ACH_28,
    ACH_29,
    ACH_30,
    ACH_31,
    ACH_32,
    ACH_33,
    ACH_34


}
/// <summary>
/// 定义终极强化芯片的稀有度
/// </summary>
public enum ItemRarity
{
    Common,    // 普通 (绿色)
    Uncommon,  // 不普通 (蓝色)
    Rare,      // 稀有 (紫色)
    Epic,      // 史诗 (橙色)
    Legendary,  // 传说 (彩色闪光)
}
#endregion

