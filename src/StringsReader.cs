/*
 * Looks up integer settings and localized strings in JSON tables under StreamingAssets with
 * LitJson, reading the files again on every call. Awake must run before either lookup, because it
 * sets settingPath. ReadString calls GetSetting to pick the language column.
 */
using LitJson;
using System;
using System.IO;
using UnityEngine;

public class StringsReader : MonoBehaviour
{

    [Header("基础设定")]
    [Tooltip("设定表")]
    private string settingPath;
    [Tooltip("字符表路径")]
    private string filePath;
    private void Awake()
    {
        filePath = File.ReadAllText(Application.streamingAssetsPath + Path.DirectorySeparatorChar + "/Table/GameStrings.json");
        settingPath = System.IO.Path.Combine(Application.streamingAssetsPath, "Table/GlobalSetting.json");
    }

    #region 接口方法
    /// <summary>
    /// 用名称来获得设定
    /// </summary>
    /// <param name="setting"></param>
    /// <returns></returns>
    public int GetSetting(string setting)
    {
        string read = File.ReadAllText(settingPath);
        JsonData json = JsonMapper.ToObject(read);
        foreach(JsonData j in json) 
        {
            // ToJson returns string values in quotes, and Trim removes them; for example,
            // "value":"1" becomes 1, and int.Parse throws if the value is not an integer.
            if(j["setting"].ToJson().Trim('"') == setting) 
            {
                return int.Parse(j["value"].ToJson().Trim('"'));
            }
        }
        // -1 marks a missing setting, which ReadString then treats as an unknown language.
        return -1;
    }
    /// <summary>
    /// 用特定数字来获得语言
    /// </summary>
    /// <param name="ID"></param>
    /// <returns></returns>
    public string ReadString(int ID)
    {
        //处理json
        var str = File.ReadAllText(Application.streamingAssetsPath + Path.DirectorySeparatorChar + "/Table/GameStrings.json");
        JsonData json = JsonMapper.ToObject(str);
        foreach (JsonData j in json) //遍历编号，如果是目标编号，那么拿出文本
        {
            int val = int.Parse(j["number"].ToJson().Trim('"'));
            int lan = GetSetting("language");
            // ID -1 never matches, and a language other than 0 or 1 returns nothing, so both cases
            // fall through to null.
            if (val == ID && ID != -1)
            {
                if (lan == 0)
                {
                    return (string)j["Chinese(Simple)"];
                }
                else if (lan == 1)
                {
                    return (string)j["English"];
                }
            }
        }
        return null;
    }
    #endregion
}
