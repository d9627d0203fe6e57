/*
 * Writes one stat line for the first player's hero into the Text on the same object: a localized
 * name followed by values formatted with valueFormat. Each DataSource names one of four hero
 * components and a dot-separated path of fields or properties, read by reflection. Numeric results
 * become float and are scaled before being passed as the matching {n} argument. The line refreshes
 * on enable or when UpdateStatDisplay is called, with no per-frame refresh here. Lookup problems
 * appear as bracketed marker text in the line rather than as exceptions.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class StatDisplayAdvanced : MonoBehaviour
{
    [Header("文本基础配置")]    
    [Tooltip("属性名称对应的多语言文本 ID。")]
    public int statNameID;
    [Tooltip("全局乘数：勾选后，所有获取到的数值都会额外乘以 100 (常用于将 0.1 转换为 10%)。")]
    public bool needMulti100 = false;

    [Tooltip("数值部分的格式化字符串。{0}代表第一个数据源...\n示例: ': {0}/{1}' 或 ': {0:F0}%'")]
    public string valueFormat = ": {0}";

    [Header("数据源详情配置")]
    [Tooltip("按顺序定义占位符 {0}, {1} 等需要的数据来源。")]
    public List<DataSource> dataSources = new List<DataSource>();

    private Text displayText;
    
    // 静态复用的 StringBuilder 防止 GC
    private static StringBuilder sb = new StringBuilder(128);

    public enum ComponentType
    {
        CharactorController,
        BuffManager,
        HeroGrowth,
        SlashManager
    }
    [System.Serializable]
    public class DataSource
    {
        [Tooltip("数据所在的组件来源")]
        public ComponentType componentSource = ComponentType.CharactorController;
        [Tooltip("变量路径 (支持点号访问，如 'MoveOption.moveSpeed')")]
        public string fieldName;
        [Tooltip("该数据源独立的乘数系数 (默认为 1)。")]
        public float valueMultiplier = 1.0f;
    }


    void Awake()
    {
        displayText = GetComponent<Text>();
        if (displayText == null)
        {
            Debug.LogError($"[StatDisplay] 对象 '{gameObject.name}' 缺失 Text 组件！", this);
            enabled = false;
        }
    }

    void OnEnable()
    {
        // 面板一打开，立刻刷新一次当前存档的真实数值
        UpdateStatDisplay();
    }

    /// <summary>
    /// 执行实时数据获取并刷新 UI 显示
    /// </summary>
    public void UpdateStatDisplay()
    {
        // Also covers outside calls after Awake found no Text.
        if (displayText == null) return;

        Basic_CharactorController controller = null;

        // 尝试从全局管理器中获取第一玩家的控制器
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.hero1Scr != null)
        {
            controller = GlobalSettings.GamePlaySettings.mapScr.hero1Scr;
        }

        if (controller == null)
        {
            // With no hero, the line is blanked rather than left showing old values.
            displayText.text = "";
            return;
        }

        // 1. 准备参数数组 (根据配置的数据源数量预留空间)
        object[] currentArgs = new object[dataSources.Count];

        for (int i = 0; i < dataSources.Count; i++)
        {
            DataSource data = dataSources[i];
            
            // 获取原始数据
            Component targetComp = GetTargetComponent(controller, data.componentSource);
            // A null component or empty path gives "[Null]", which is passed on as text.
            object rawValue = GetValueFromPath(targetComp, data.fieldName);

            // 处理数值：如果是数字类型，应用 单项乘数 和 全局乘数
            if (IsNumeric(rawValue))
            {
                // Convert.ToSingle narrows double, long and decimal values to float, so very large
                // or very precise values lose precision.
                float val = System.Convert.ToSingle(rawValue); // 统一转为 float 处理缩放
                
                // 应用数据源自己的单独乘数
                val *= data.valueMultiplier; 
                
                // 最后应用全局 100 倍处理 (如果有勾选)
                if (needMulti100)
                {
                    // Example: moveSpeed 0.15 with multiplier 1 and needMulti100 gives 15, which
                    // ": {0:F0}%" shows as ": 15%".
                    val *= 100f;
                }

                currentArgs[i] = val;
            }
            else
            {
                // 非数字类型直接传递 (例如字符串)
                currentArgs[i] = rawValue;
            }
        }

        // 2. 重置并重用 StringBuilder
        sb.Clear();
        
        // 3. 追加固定的前缀文本 (如: "攻击力")
        sb.Append(GlobalSettings.GamePlaySettings.GetGameString(statNameID)); 

        // 4. 格式化数值部分
        try 
        {
            // 使用 string.Format 处理具体的数字显示格式
            // 这会生成类似 ": 150" 或 ": 15.5% / 20.0%" 的字符串
            string formattedValue = string.Format(valueFormat, currentArgs);
            // A format such as ": {0}/{1}" with only one data source throws FormatException,
            // caught below.
            sb.Append(formattedValue);
        }
        catch (System.Exception ex)
        {
            // The name part stays in the line; only the values are replaced by the marker.
            sb.Append(" [Format Error]");
            Debug.LogWarning($"[StatDisplay] 格式化错误: {ex.Message}");
        }
        
        // 5. 将结果赋值给 Text 组件
        displayText.text = sb.ToString();
    }

    // 辅助方法：根据枚举映射到具体的 Component 对象
    private Component GetTargetComponent(Basic_CharactorController controller, ComponentType type)
    {
        switch (type)
        {
            // Each enum value maps to the controller itself or to one of its component fields; a
            // null field gives null here and "[Null]" later.
            case ComponentType.CharactorController: return controller;
            case ComponentType.BuffManager:         return controller.buffManager;
            case ComponentType.HeroGrowth:          return controller.heroGrowthScr;
            case ComponentType.SlashManager:        return controller.slashManager;
            default:                                return null;
        }
    }

    /// <summary>
    /// 通过反射获取多层级变量值 (支持 'A.B.C' 格式的路径)
    /// </summary>
    private object GetValueFromPath(object startObject, string path)
    {
        if (startObject == null || string.IsNullOrEmpty(path)) return "[Null]";

        object currentObj = startObject;
        // Example: "MoveOption.moveSpeed" reads the field or property MoveOption on the component,
        // then moveSpeed on that result.
        string[] parts = path.Split('.');

        foreach (string part in parts)
        {
            // A null intermediate value stops the walk.
            if (currentObj == null) return "[Path Break]";

            System.Type type = currentObj.GetType();
            
            // 尝试查找属性或字段 (支持 Public 和 NonPublic)
            FieldInfo field = type.GetField(part, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (field != null)
            {
                currentObj = field.GetValue(currentObj);
                continue;
            }

            PropertyInfo prop = type.GetProperty(part, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null)
            {
                currentObj = prop.GetValue(currentObj);
                continue;
            }

            // 如果在这一层既没找到字段也没找到属性
            return $"[Missing:{part}]";
        }

        // The final value may be null, which string.Format prints as empty.
        return currentObj;
    }

    // 简单的类型检测
    private bool IsNumeric(object obj)
    {
        if (obj == null) return false;
        // Values of any other type, such as bool or string, are passed through unscaled.
        return obj is sbyte || obj is byte || obj is short || obj is ushort ||
               obj is int || obj is uint || obj is long || obj is ulong ||
               obj is float || obj is double || obj is decimal;
    }
}
