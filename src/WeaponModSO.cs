/*
 * Asset that defines a weapon mod: compatible weapon types, slot, price, effect groups that pair a
 * condition with actions, script names for custom logic, and localization IDs. IsCompatible treats
 * an empty or null type list as fitting every weapon. GetModFullDescription builds rich text in a
 * fixed order: the compatibility line, the special-logic text, then one line per condition type
 * listing that type's stat changes, each formatted by FormatStatString.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

[CreateAssetMenu(fileName = "NewMod", menuName = "WeaponSystem/WeaponMod")]
public class WeaponModSO : ScriptableObject
{
    [Tooltip("允许安装该模组的武器类型。如果列表为空，则表示全类型通用。")]
    public List<WeaponType> allowedWeaponTypes = new List<WeaponType>();//空为全

    public int overrideFireMode = -1;//-1 为不改变

    [Header("限制条件")]
    public int priority;
    [Header("基础信息")]
    public int modID;
    public string modName;
    public ModSlotType slotType;
    [TextArea]
    public string description;  // 显示在 UI 上的文字
    public Sprite icon;
    public int price;

    [Header("核心配置 (条件+动作组)")]
    public List<ModEffectGroup> effectGroups;

    [Header("特殊逻辑/超限")]
    public bool isOverlimit;
    public GameObject overrideBullet;

    // 用 String 存脚本类名，方便策划配置 (如 "Mod_Lingering", "Mod_SplitShot")
    public List<string> logicScriptNames;

    [Space(10)]
    [Header("本地化设置")]
    [Tooltip("如果是特殊逻辑/特效，填入多语言ID。该内容将排在描述的最前面。")]
    public int logicStringID;

    [Header("音效扩展")]
    public AudioClip[] extraFireSounds;

    // 检查该武器是否可以安装此模组
    public bool IsCompatible(WeaponType weaponType)
    {
        // Null and empty both mean no restriction, so a new asset with its empty default list fits
        // every weapon type.
        if (allowedWeaponTypes == null || allowedWeaponTypes.Count == 0) return true;
        return allowedWeaponTypes.Contains(weaponType);
    }

    //获取自动整理后的描述
    public string GetModFullDescription(bool showCompatibility = true)
    {
        StringBuilder sb = new StringBuilder();

        // 1. 适配机型
        if (showCompatibility && allowedWeaponTypes != null && allowedWeaponTypes.Count > 0)
        {
            // 从 JSON 表格获取"适配机型："头部文案 (ID: 378)
            string headerLabel = GlobalSettings.GamePlaySettings.GetGameString(378);

            // 将类型转换为语言后拼接
            List<string> typeNames = new List<string>();
            foreach (WeaponType type in allowedWeaponTypes)
            {
                int langID = ModLocalization.GetWeaponTypeLocalizationID(type);
                // Types without an ID are left out, so a list of only unmapped types prints the
                // header with nothing after it.
                if (langID > 0)
                {
                    typeNames.Add(GlobalSettings.GamePlaySettings.GetGameString(langID));
                }
            }

            string typeList = string.Join("/", typeNames);
            sb.Append($"<size=20><color=#5A7A9E>{headerLabel}：{typeList}</color></size>");
        }

        // 2. 特殊逻辑/效果描述
        if (logicStringID > 0)
        {
            string logicText = GlobalSettings.GamePlaySettings.GetGameString(logicStringID);
            if (!string.IsNullOrEmpty(logicText))
            {
                // A newline is added only when something is already in the builder, so the text
                // never starts with a blank line.
                if (sb.Length > 0) sb.Append("\n"); // 如果前面有适配机型信息，则在此换行
                sb.Append(logicText);
            }
        }

        // 3. 收集属性修改的文本碎片
        Dictionary<ModConditionType, List<string>> conditionGroups = new Dictionary<ModConditionType, List<string>>();

        foreach (var group in effectGroups)
        {
            if (group == null) continue;

            // 确保该条件类型的列表被初始化
            if (!conditionGroups.ContainsKey(group.condition.type))
            {
                // Groups that share a condition type share one list, so their stats end up on one
                // line under one label.
                conditionGroups[group.condition.type] = new List<string>();
            }

            foreach (var action in group.actions)
            {
                // Only ModifyStats actions add text; other action types and null change lists add
                // nothing.
                if (action.type == ModActionType.ModifyStats && action.statChanges != null)
                {
                    foreach (var stat in action.statChanges)
                    {
                        string str = FormatStatString(stat, action, group.condition);
                        if (!string.IsNullOrEmpty(str))
                        {
                            conditionGroups[group.condition.type].Add(str);
                        }
                    }
                }
            }
        }

        // 按条件枚举顺序输出，后期有新状态就加在后面，方便兼容旧文本
        foreach (ModConditionType condType in conditionGroups.Keys.OrderBy(c => (int)c))
        {
            // Keys are sorted by the enum's integer value, so line order follows the enum and not
            // the asset's group order.
            List<string> parts = conditionGroups[condType];
            // A condition whose groups produced no stat text gets no line at all.
            if (parts.Count == 0) continue;

            // 语句换行
            if (sb.Length > 0) sb.Append("\n");

            string combinedStats = string.Join("，", parts);

            // Constant stats print bare; other conditions put their name first, as
            // "<name>，<stat1>，<stat2>", using the enum name when no ID is mapped.
            if (condType == ModConditionType.Constant)
            {
                sb.Append(combinedStats);
            }
            else
            {
                int condID = ModLocalization.GetConditionID(condType);
                string condName = condID > 0 ? GlobalSettings.GamePlaySettings.GetGameString(condID) : condType.ToString();
                sb.Append($"{condName}，{combinedStats}");
            }
        }

        return sb.ToString();
    }

    // 核心转化逻辑：将属性枚举单一类型转换为【修改文本】
    private string FormatStatString(ModAttrData stat, ModActionConfig action, ModConditionConfig cond)
    {
        // 1. 获取属性名 (ID从114开始)
        int statID = ModLocalization.GetStatID(stat.statType);
        string statNameStr = statID > 0 ? GlobalSettings.GamePlaySettings.GetGameString(statID) : stat.statType.ToString();

        string prefix = "";
        float displayVal = 0f;
        string suffix = "";

        // 2. 数值显示逻辑
        if (stat.isPercent)
        {
            prefix = "×";
            // Percent stats show the resulting multiplier: value 0.15 gives (1 + 0.15) × 100 =
            // 115, shown as ×115%; -0.1 shows ×90%.
            displayVal = (1f + stat.value) * 100f;
            suffix = "%";
        }
        else if (stat.statType == WeaponStatType.strkRt) // 暴击率特例
        {
            // Negative values get no prefix because the number already carries its minus sign.
            prefix = stat.value >= 0 ? "+" : "";
            displayVal = stat.value; // 填10.5即显示10.5，不用0.105
            suffix = "%";
        }
        else if (stat.statType == WeaponStatType.heroSpeedDelta) // 移动速度特例
        {
            prefix = stat.value >= 0 ? "+" : "";
            // Rounded to a whole number and shown without a unit, so 2.6 becomes +3.
            displayVal = Mathf.Round(stat.value);
            suffix = ""; // 约定没有 %
        }
        else if (IsRateStat(stat.statType)) // 其他小数率属性 (攻速、射速、体积等)
        {
            prefix = stat.value >= 0 ? "+" : "";
            // Fractions read as percent: fireSpeed 0.2 shows +20%.
            displayVal = stat.value * 100f;
            suffix = "%"; // 这些属性虽然不勾 isPercent，但应该按 % 显示
        }
        else // 平铺属性 (攻击力、容量、距离)
        {
            prefix = stat.value >= 0 ? "+" : "";
            displayVal = stat.value;
            suffix = "";
        }
        // At most two decimals, with trailing zeros dropped: 115 shows as 115 and 10.5 as 10.5.
        string valStr = displayVal.ToString("0.##");

        // 3. 处理累积条件的上限后缀 (使用ID 192)
        // 比如："命中敌人时：伤害+30%，(最高+30%)"
        if (cond.type == ModConditionType.ShotAccumulation && action.maxValue > 0)
        {
            // Stack count is |maxValue / value| rounded, with a minimum of 1: maxValue 0.2 with
            // value 0.01 gives 20; maxValue 0.02 with value 0.1 gives 0.2, which rounds to 0 and
            // is lifted to 1.
            string maxTemplate = GlobalSettings.GamePlaySettings.GetGameString(192);

            // 动态计算该 Action 需要多少次累积才能吃满（保底1次）
            // 如果最大贡献是0.2，每次给0.01，则计算需要20次
            int maxStacks = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(action.maxValue / stat.value)));

            // 例如ID192格式为 "（最高{0}次）"，则会自动解析
            string accumulationInfo = string.Format(maxTemplate, maxStacks);

            // 返回完整语句：子弹伤害+10%，（最高20次）
            return $"{statNameStr}{prefix}{valStr}{suffix}，{accumulationInfo}";
        }

        // 4. 普通输出 (属性名 + 正负 + 数值 + 单位)
        return $"{statNameStr}{prefix}{valStr}{suffix}";
    }

    /// <summary>
    /// Stats stored as fractions but shown as percent even when isPercent is not ticked; the
    /// remaining stats without special cases print as plain flat numbers.
    /// </summary>
    private bool IsRateStat(WeaponStatType type)
    {
        switch (type)
        {
            case WeaponStatType.fireSpeed:          // 攻速
            case WeaponStatType.bulletSpeedScale:   // 子弹速度
            case WeaponStatType.flyTimeScale:       // 飞行时间
            case WeaponStatType.bulletScale:        // 子弹体积
            case WeaponStatType.pspdRate:           // 穿透后速度加成
            case WeaponStatType.pdamageRate:        // 穿透后伤害加成
            case WeaponStatType.bspdRate:           // 反弹后速度加成
            case WeaponStatType.bdamageRate:        // 反弹后伤害加成
            case WeaponStatType.ApplyBurn:
            case WeaponStatType.ApplyIce:
            case WeaponStatType.ApplyLightning:
            case WeaponStatType.ApplyRadiation:
                return true;
            default:
                return false;
        }
    }
}
