/*
 * Looks up localized strings by numeric ID in StreamingAssets Table/GameStrings.json. It picks the
 * Chinese(Simple) or English column from the integer "language" entry that GetSetting reads from
 * Table/GlobalSetting.json. Awake must run first, since it fills settingPath.
 */
using UnityEngine;
using System.IO;
using LitJson;
using System;

public class Baisc_TextBrowser : MonoBehaviour
{
    [Header("基础设定")]
    [Tooltip("设定表")]
    string settingPath;

    [Tooltip("字符表路径")]
    string filePath;

    public string SetText(int ID)//单纯的寻找文本的索引index
    {
        return ReadText(filePath, ID);
    }

    public string ReadText(string path, int ID)
    {
        //判断当前的语言类型
        string jsonPath = Application.streamingAssetsPath;
        string text;
        char sepa = Path.DirectorySeparatorChar;
        string json = File.ReadAllText(jsonPath + sepa + "/Table/GameStrings.json");

        JsonData data = JsonMapper.ToObject(json);

        // The ID as text is the fallback. If no entry's number matches, or the language value is
        // neither 0 nor 1, ID 42 returns "42".
        text = ID.ToString();

        foreach (JsonData p in data)
        {
            if (((int)p["number"]) == ID)
            {

                // GetSetting rereads and parses the settings file on every call, here once for
                // each matching entry.
                if (GetSetting("language") == 0)
                {
                    text = (string)p["Chinese(Simple)"];

                    return text;
                }
                if (GetSetting("language") == 1)
                {
                    text = (string)p["English"];
                    return text;
                }
            }
        }
        return text;
    }

    /// <summary>
    /// 读取设定表 0=中文 1=英语
    /// </summary>
    /// <param name="setting">设定项目</param>
    public int GetSetting(string setting)
{
        string jsonPath = settingPath;
        string json = File.ReadAllText(jsonPath);

        //object JSON read here
        JsonData data = JsonMapper.ToObject(json);

        foreach (JsonData p in data)
        {
            // ToJson keeps the quotes around JSON strings, so trimming them lets both "1" and 1
            // compare and parse alike; a value that is not an integer makes int.Parse throw.
            if (p["setting"].ToJson().Trim('"') == setting)
            {
                return int.Parse(p["value"].ToJson().Trim('"'));
            }
        }
        return -1;
    }

    private void Awake()
    {
        string jsonPath = Application.streamingAssetsPath;
        char sepa = Path.DirectorySeparatorChar;
        filePath = File.ReadAllText(jsonPath + sepa + "/Table/GameStrings.json");
        settingPath = Path.Combine(Application.streamingAssetsPath, "Table/GlobalSetting.json");

    }
}
