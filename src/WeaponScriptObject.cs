/*
 * Holds one weapon's stats, prefabs, sounds, animation clips and mods as an editor asset, and can
 * overwrite its plain values from a JSON weapon table. readWeaponSheet parses the table, takes the
 * first row whose id matches, and for each key finds the public instance field of the same name by
 * reflection. ReadValue turns each cell into a boxed int, long, double, bool or string, and the
 * field's type then picks the conversion. Only enum, int, float, bool and string fields are
 * written, so sprites, prefabs, clips and arrays keep their editor values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using LitJson;
using UnityEngine;

/// <summary>
/// 武器数据资产：Basic_Weapon.ActiveWeapon 把这些值写入 Dofire，其余界面、商店、箱子只读它们。
/// </summary>
[CreateAssetMenu(fileName = "NewWeapon", menuName = "WeaponSystem/Weapon")]
public class WeaponScriptObject : ScriptableObject
{
    [Header("基础信息")]
    [Tooltip("武器ID")] public int id;
    [Tooltip("武器类型")] public WeaponType type;
    [Tooltip("武器图片")] public Sprite weaponSprite;
    [Tooltip("弹药显示图片（0为空弹）")] public Sprite[] weaponSpriteAnim;

    [Header("预制体")]
    [Tooltip("子弹")] public GameObject bullet;
    [Tooltip("火花")] public GameObject gunFire;
    [Tooltip("弹壳")] public GameObject shell;
    [Tooltip("蓄力特效")] public GameObject chargeEf;
    [Tooltip("蓄力完成特效")] public GameObject OKchargeEf;
    [Tooltip("附加BUFF")] public GameObject addBuff;
    [Tooltip("独立创建")] public GameObject createPrefab;
    [Tooltip("特殊子弹")] public GameObject specialBullet;

    [Header("开火")]
    [Tooltip("开火类型：1单发，2连发，3爆炸开火，4近战，5加特林式，6蓄力式，7左轮式")] public int fireMode;
    [Tooltip("弹药类型：0-大口径子弹，1-小口径子弹，2-霰弹，3-爆炸弹药，4-液体弹药，5-能量弹药，6-弓箭弹药")] public int ammoType;
    [Tooltip("镜头瞄准偏移")] public int deltaDis;
    [Tooltip("纵向偏移")] public float delYDis;
    [Tooltip("弹药消耗")] public int ammoCost;
    [Tooltip("弹容量")] public int ammoRoom;
    [Tooltip("可以换弹")] public bool canReload;
    [Tooltip("换弹时间")] public float reloadTime;
    [Tooltip("充能时间")] public float chargeTime;
    [Tooltip("最小蓄力时间")] public float minChargeTime;
    [Tooltip("冷却时间")] public float fireCDMx;
    [Tooltip("爆炸开火次数")] public int burstCount;
    [Tooltip("爆炸开火冷却")] public float burstCDMx;
    [Tooltip("随机偏移角度最大值")] public float fireRandomRange;
    [Tooltip("每次发射子弹数（显示用）")] public int multibullets;
    [Tooltip("回退角度")] public float shockDr;
    [Tooltip("回退距离")] public float shockDis;

    [Header("伤害")]
    [Tooltip("伤害类型")] public DamageType damageType;
    [Tooltip("伤害")] public int bulletDamage;
    [Tooltip("特殊攻击力")] public int specialDamage;
    [Tooltip("暴击率")] public float strkRt;
    [Tooltip("暴击倍数")] public float strkAmt;
    [Tooltip("小怪伤害加成")] public float smlDmg;
    [Tooltip("精英伤害加成")] public float eltDmg;
    [Tooltip("火力值")] public float fireValue;
    [Tooltip("目标保护恢复")] public float enemyPretect;
    [Tooltip("元素BUFF")] public ElementBuff elementBuff;

    [Header("子弹")]
    [Tooltip("穿透次数")] public int penetrateTime;
    [Tooltip("反弹次数")] public int bounceTime;
    [Tooltip("子弹飞行时间缩放")] public float flyTimeScale;
    [Tooltip("子弹速度缩放")] public float bulletSpeedScale;
    [Tooltip("子弹击退力度")] public float bltBeatBack;
    [Tooltip("穿透速度衰减")] public float PspdRate;
    [Tooltip("穿透伤害衰减")] public float PdamageRate;
    [Tooltip("弹跳速度衰减")] public float BspdRate;
    [Tooltip("弹跳伤害衰减")] public float BdamageRate;

    [Header("修正")]
    [Tooltip("攻击力增加")] public int atkDelta;
    [Tooltip("弹容量增加")] public int ammoDelta;
    [Tooltip("散布修改")] public float rangeDelta;
    [Tooltip("射速修改")] public float fireSpeed;
    [Tooltip("角色移速修改")] public float heroSpeedDelta;
    [Tooltip("角色开火后退")] public float heroBack;

    [Header("声音")]
    [Tooltip("开火音效")] public AudioClip[] fireAudio;
    [Tooltip("蓄力开始音效")] public AudioClip chargeStartAudio;
    [Tooltip("充能结束音效")] public AudioClip chargeEndAudio;

    [Header("动画")]
    [Tooltip("站立开火动画")] public AnimationClip standFireClip;
    [Tooltip("移动开火动画")] public AnimationClip moveFireClip;
    [Tooltip("待机动画")] public AnimationClip idleClip;
    [Tooltip("蓄力动画")] public AnimationClip chargeClip;
    [Tooltip("装填动画")] public AnimationClip reloadClip;

    [Header("模组")]
    [Tooltip("固有模组")] public WeaponModSO[] intrinsicMods;
    [Tooltip("初始插槽模组（最多4个）")] public WeaponModSO[] initialMods;

    /// <summary>
    /// Overwrites this asset's values with its row in the weapon table
    /// (GamePlaySettings.weaponPath, Table/WeaponSetting.json): an array of objects whose "id"
    /// matches this id, every other key naming a number, bool, text or enum field. Without the
    /// file, or without a row for this id, the asset keeps its own values.
    /// </summary>
    public void readWeaponSheet()
    {
        string path = GlobalSettings.GamePlaySettings.weaponPath;
        if (!File.Exists(path)) return;

        JsonData table = JsonMapper.ToObject(File.ReadAllText(path));
        // A table whose root is an object or a single value, not an array, is left unused and
        // nothing changes.
        if (!table.IsArray) return;

        foreach (JsonData row in table)
        {
            // Comparing the ids as text lets the table store the id as a number or as a string:
            // both 7 and "7" become "7" and match id 7.
            if (!row.IsObject || !row.ContainsKey("id") || ReadValue(row["id"]).ToString() != id.ToString()) continue;

            foreach (string key in row.Keys)
            {
                // GetField is case-sensitive here, so a key such as "ID", or one naming a private
                // field, finds nothing and is skipped. The "id" key also passes through and writes
                // back the same id.
                FieldInfo field = GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance);
                object value = ReadValue(row[key]);
                // Null cells, arrays and nested objects come back from ReadValue as null and leave
                // the field unchanged.
                if (field == null || value == null) continue;

                Type t = field.FieldType;
                // A string goes through Enum.Parse by member name, and a number goes through
                // Enum.ToObject by value. Other supported types use Convert.ChangeType with the
                // invariant culture, so a JSON double 1.5 becomes 1.5f and an int 3 becomes 3f in
                // a float field.
                if (t.IsEnum)
                    field.SetValue(this, value is string s ? Enum.Parse(t, s) : Enum.ToObject(t, Convert.ToInt32(value)));
                else if (t == typeof(int) || t == typeof(float) || t == typeof(bool) || t == typeof(string))
                    field.SetValue(this, Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
            }
            // Only the first matching row is applied; later rows with the same id are never read.
            return;
        }
    }

    /// <summary>
    /// Unwraps a JSON leaf into a boxed value, keeping the number kind that LitJson parsed; the
    /// caller then narrows it to the field's type.
    /// </summary>
    private static object ReadValue(JsonData v)
    {
        if (v == null) return null;
        // IsInt is tested before IsLong, so a small whole number returns as int and only values
        // beyond int range return as long.
        if (v.IsInt) return (int)v;
        if (v.IsLong) return (long)v;
        if (v.IsDouble) return (double)v;
        if (v.IsBoolean) return (bool)v;
        if (v.IsString) return (string)v;
        return null;
    }
}
