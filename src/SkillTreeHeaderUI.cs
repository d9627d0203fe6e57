/*
 * Builds a header whose first line is the room name at titleFontSize, followed by a blank line and
 * a progress line. The progress line is string progressFormatID filled with the category name and
 * a highlighted current/total from GetTypeUnlockProgress(dataTypeName). It refreshes on enable or
 * through RefreshDisplay, and nothing changes while headerText or UnlockDataManager is missing.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkillTreeHeaderUI : MonoBehaviour
{
    [Header("--- UI 引用 ---")]
    public Text headerText;
    [Header("--- 样式配置 ---")]
    public int titleFontSize = 52;
    public string highlightColor = "#00FF00";
    
    [Header("--- 本地化配置 ---")]
    public int roomNameID = 334;
    public int categoryNameID = 356; 
    public int pointsLabelID = 355;  
    public int progressFormatID = 344; 

    [Header("--- 数据配置 ---")]
    public string dataTypeName = "Mutation";

    public void RefreshDisplay()
    {
        if (headerText == null || UnlockDataManager.Instance == null) return;

        // 1. 获取房间名称
        string roomName = GlobalSettings.GamePlaySettings.GetGameString(roomNameID);

        // 2. 构造第一行：房间名
        string titleLine = $"<size={titleFontSize}>{roomName}</size>\n\n";


        // 3. 从中央管理器直接读取预解析好的数字
        var p = UnlockDataManager.Instance.GetTypeUnlockProgress(dataTypeName);
        string categoryNameStr = GlobalSettings.GamePlaySettings.GetGameString(categoryNameID);
        string formattedNum = $"<color={highlightColor}>{p.current}/{p.total}</color>";
        
        // The format receives the category name as {0} and the colored count, e.g.
        // "<color=#00FF00>3/10</color>", as {1}.
        string progressText = string.Format(GlobalSettings.GamePlaySettings.GetGameString(progressFormatID), categoryNameStr, formattedNum);


        // 4. 最终组合：第一行房间名 + 第二行库存进度
        headerText.text = titleLine + progressText; 
    }

    void OnEnable()
    {
        RefreshDisplay();
    }
}
