/*
 * Saves the language picked in a dropdown into a JSON settings table under StreamingAssets, then
 * raises a static language-change event for listeners. WriteSetting reads the whole table, sets
 * "value" on each entry whose "setting" matches, and rewrites the file. settingPath is assigned
 * only in Start, so writes before Start have no path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TextGlobalSetting : MonoBehaviour
{
    [Header("全局设定表")]
    [Tooltip("设定表")] 
    private string settingPath;
    [Header("文字")] 
    [Tooltip("中文字体")] 
    public TMP_FontAsset fontCNSp; //添加中文字体资源
    [Tooltip("英文字体")] 
    public TMP_FontAsset fontEN; 
    [Tooltip("语言设置")]
    public TMP_Dropdown languageSet;
    [Header("组")] 
    [Tooltip("文字组")] 
    public List<GameObject> textGroup;
    
    public static event Action event_LanguageChange;
    public void WriteSetting(string setting,int value)
    {
        JsonData jsonData = JsonMapper.ToObject(File.ReadAllText(settingPath));
        foreach (JsonData item in jsonData)
        {
            if (item["setting"].ToJson().Trim('\"') == setting)//这一步用于去掉""
            {
                item["value"] = value;
                // The file is rewritten once per matching entry, so duplicate setting names each
                // cause a write.
                string jsonstr = JsonMapper.ToJson(jsonData);
                File.WriteAllText(settingPath, jsonstr);
            }
        }
    }
    public void ChangeSetting()
    {
        int idx = languageSet.value;
        WriteSetting("language",idx);
        event_LanguageChange?.Invoke();
    }
    void Start()
    {
        settingPath = Path.Combine(Application.streamingAssetsPath,  "Table/GlobalSetting.json");
    }
}
