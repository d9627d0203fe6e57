/*
 * Maps mod condition types, weapon types and weapon stats to numeric game-text IDs, which callers
 * pass to the game's string lookup when building mod descriptions. Every mapping returns 0 for an
 * enum value it has no case for, and callers treat 0 as "no ID": the weapon-type list skips it,
 * while condition and stat names fall back to the enum's own name.
 */
using UnityEngine;

/// <summary>
/// 武器模组系统专属的本地化属性和状态文本ID定义
/// </summary>
public static class ModLocalization
{
    /// <summary>
    /// Text for this ID is used as a string.Format template whose {0} slot is filled with a number;
    /// the description builder looks up ID 192 by its literal value.
    /// </summary>
    public const int ID_MAX_VALUE_HINT = 192;//第一个空位填数值，比如 (最高+30%)、(最高10s)
    public const int ID_BUFF_PREFIX = 3001;

    /// <summary>
    /// 动作状态类型 ➔ 游戏内本地化ID
    /// </summary>
    public static int GetConditionID(ModConditionType type)
    {
        // Constant has no case here and so yields 0; the description builder prints Constant
        // groups without a condition label, so it never asks for that ID.
        switch (type)
        {
            case ModConditionType.WhileFiring: return 103;           // "射击中"
            case ModConditionType.OnEquipped: return 102;            // "装备时"
            case ModConditionType.OnHitEnemy: return 108;            // "命中敌人时"
            case ModConditionType.OnAmmoEmpty: return 104;           // "弹匣为空时"
            case ModConditionType.ShotAccumulation: return 107;      // "每次命中"
            case ModConditionType.WhileIdle: return 105;             // "未射击时"
            case ModConditionType.WhileMoving: return 106;           // "水平移动时"
            default: return 0;
        }
    }

    /// <summary>
    /// 武器专属类型分支 ➔ 游戏内本地化ID
    /// </summary>
    public static int GetWeaponTypeLocalizationID(WeaponType type)
    {
        switch (type)
        {
            case WeaponType.Pistol:         return 379;//"手枪"
            case WeaponType.PrecisionRifle: return 380;//"精密步枪"
            case WeaponType.Shotgun:        return 381;//"霰弹枪"
            case WeaponType.Repeater:       return 382;//"连发步枪"
            case WeaponType.SMG:            return 383;//"冲锋枪"
            case WeaponType.MachineGun:     return 384;//"机枪"
            case WeaponType.Elemental:      return 385;//"元素"
            case WeaponType.Energy:         return 386;//"能量武器"
            case WeaponType.Explosive:      return 387;//"爆裂武器"
            case WeaponType.Melee:          return 388;//"近战武器"
            // A 0 here makes the compatibility line leave this weapon type out rather than print a
            // blank entry.
            default:                        return 0;
        }
    }

    /// <summary>
    /// 属性 ➔ 游戏内本地化ID
    /// </summary>
    public static int GetStatID(WeaponStatType type)
    {
        switch (type)
        {
            // IDs are not one run: bulletScale and the after-penetrate and after-bounce rates sit
            // in a later block, and the elemental apply chances sit in another.
            case WeaponStatType.atkDelta: return 114;//"基础攻击力"
            case WeaponStatType.ammoDelta: return 115;//"弹匣容量"
            case WeaponStatType.rangeDelta: return 116;//"射程距离"
            case WeaponStatType.fireSpeed: return 117;//"攻速"

            case WeaponStatType.strkRt: return 118;//"暴击率"
            case WeaponStatType.strkAmt: return 119;//"暴击伤害"

            case WeaponStatType.bounceTime: return 120;//"弹射"
            case WeaponStatType.penetrateTime: return 121;//"穿透"

            case WeaponStatType.bulletSpeedScale: return 122;//"子弹速度"
            case WeaponStatType.flyTimeScale: return 123;//"子弹飞行时间"
            case WeaponStatType.bulletScale: return 186;//"子弹体积"

            case WeaponStatType.pspdRate: return 187;//"穿透后子弹速度"
            case WeaponStatType.pdamageRate: return 188;//"穿透后子弹伤害"
            case WeaponStatType.bspdRate: return 189;//"弹射后子弹速度"
            case WeaponStatType.bdamageRate: return 190;//"弹射后子弹伤害"

            case WeaponStatType.bltBeatBack: return 124;//"子弹击退力"
            case WeaponStatType.heroSpeedDelta: return 125;//"移动速度"
            case WeaponStatType.heroBack: return 126;//"受击反弹"

            case WeaponStatType.smlDmg: return 127;
            case WeaponStatType.eltDmg: return 128;//"元素伤害加成"

            case WeaponStatType.ApplyBurn: return 171;//"灼烧概率"
            case WeaponStatType.ApplyIce: return 172;//"冰冻概率"
            case WeaponStatType.ApplyLightning: return 173;//"感电概率"
            case WeaponStatType.ApplyRadiation: return 174;//"辐射概率"

            // Unmapped stats return 0, so the description shows the raw enum name instead.
            default: return 0;
        }
    }
}
