/*
 * Localizes a legacy UI Text. It picks a font from the current GlobalSettings language and, once a
 * text ID is set, fills in the matching game string. While enabled it refreshes itself on each
 * languageChange. An optional shadowTex is a second LegacyTextTransfer that mirrors the same
 * content without rich-text tags. An ID of -1 means no ID has been set, so only the font is
 * updated.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class LegacyTextTransfer : MonoBehaviour
{
    public bool isTitle;
    [SerializeField] public Text _legacyText;
    [Tooltip("是否自适应文本框大小")]
    public bool _isAdaptive = true;
    [Tooltip("投影关联")]
    public LegacyTextTransfer shadowTex;
    [Tooltip("当前语言")]
    public int _currentLanguage = 2;
    public int _currentID = -1;
    /// <summary>
    /// This is the shadow's anchored position minus this text's, measured once in Awake and
    /// re-applied by FreshShadow. Example: shadow at (2,-2) and text at (0,0) gives (2,-2).
    /// </summary>
    private Vector2 shadowOffSet;
    public RectTransform shadowRect;
    public bool noUpdateFont;
    void Awake()
    {
        _legacyText = GetComponent<Text>();
        if (shadowTex)
        {
            shadowOffSet = shadowTex.GetComponent<RectTransform>().anchoredPosition - GetComponent<RectTransform>().anchoredPosition;
        }
    }

    void OnEnable()
    {
        // Refreshing right after subscribing means text enabled after a language change still
        // shows the current language.
        GlobalSettings.GamePlaySettings.languageChange += RefreshDisplay;
        RefreshDisplay();
    }

    public void FreshShadow(){
        if (shadowTex && _legacyText)
        {
            Text shadowText = shadowTex.GetComponent<Text>();
            if (shadowText != null)
            {
                shadowText.text = _legacyText.text;
            }
            
            
            RectTransform myRect = GetComponent<RectTransform>();
            RectTransform shadowRect = shadowTex.GetComponent<RectTransform>();
            
            if (myRect && shadowRect)
            {
                shadowRect.anchoredPosition = myRect.anchoredPosition + shadowOffSet;
            }
        }
    }
    void OnDisable()
    {
        GlobalSettings.GamePlaySettings.languageChange -= RefreshDisplay;
    }

    public void SetTextID(int newID)
    {
        // Work is skipped for the same ID only while text is present. Empty text forces a reload
        // even when the ID is unchanged.
        if (_currentID == newID && !string.IsNullOrEmpty(_legacyText.text))
        {
            return;
        }
        
        _currentID = newID;
        
        // 同步阴影ID
        if (shadowTex)
        {
            // The shadow's ID is set directly, and its text is filled when this component's
            // UpdateTextContent reaches it.
            shadowTex._currentID = newID;
        }
        
        RefreshDisplay();
    }
    /// <summary>
    /// The shadow first reloads from its own ID and is then overwritten with the tag-stripped
    /// string. The closing RefreshDisplay reloads the string for _currentID when one is set, so str
    /// only remains on this text when _currentID is -1.
    /// </summary>
    public void SetString(string str){
        _legacyText.text = str;
        if (shadowTex)
        {
            if(!noUpdateFont)
                shadowTex.UpdateFont();
            
            shadowTex.UpdateTextContent();
            shadowTex._legacyText.text = StripUnityTags(str);
        }
        RefreshDisplay();
    }
    public void RefreshDisplay()
    {
        // 优先刷新字体
        UpdateFont();
        
        // 仅当设置过ID时刷新文本内容
        if (_currentID == -1)
        {
            return;
        }
        
        UpdateTextContent();
    }

    /// <summary>
    /// Unlike SetString, this skips RefreshDisplay, so the given text stays even when an ID is set.
    /// The shadow gets UpdateFont whatever this component's noUpdateFont is.
    /// </summary>
    public void SetText(string text){
        _legacyText.text = text;
        if(shadowTex){
            shadowTex.UpdateFont();
            shadowTex.UpdateTextContent();
            shadowTex._legacyText.text = StripUnityTags(text);
        }

    }

    public string StripUnityTags(string input)
    {
        // Example: "<b>Hi</b>" becomes "Hi".
        return Regex.Replace(input, @"<[^>]*>", string.Empty); // 移除所有XML标签
    }

    private void UpdateFont()
    {
        _currentLanguage = GlobalSettings.GamePlaySettings.language;
        Font targetFont = null;
        
        // Languages 3 and 6 reuse the EN fonts of case 2. Any other value falls back to the EN
        // body font, even for titles.
        switch (GlobalSettings.GamePlaySettings.language)
        {
            case 0:
                targetFont = isTitle ? 
                    GlobalSettings.GamePlaySettings.legacyFontCNS_Title : 
                    GlobalSettings.GamePlaySettings.legacyFontCNS_Body;
                break;
            case 1:
                targetFont = isTitle ? 
                    GlobalSettings.GamePlaySettings.legacyFontCNT_Title : 
                    GlobalSettings.GamePlaySettings.legacyFontCNT_Body;
                break;
            case 2:
                targetFont = isTitle ? 
                    GlobalSettings.GamePlaySettings.legacyFontEN_Title : 
                    GlobalSettings.GamePlaySettings.legacyFontEN_Body;
                break;
            case 3:
            case 6:
                targetFont = isTitle ? 
                    GlobalSettings.GamePlaySettings.legacyFontEN_Title : 
                    GlobalSettings.GamePlaySettings.legacyFontEN_Body;
                break;
            default:
                targetFont = GlobalSettings.GamePlaySettings.legacyFontEN_Body;
                break;
        }
        
        // If the chosen font is null, the current font is kept.
        if (targetFont != null && !noUpdateFont)
            _legacyText.font = targetFont;
        
        // 动态适应处理
        if (_isAdaptive)
        {
            _legacyText.resizeTextForBestFit = true;
            // Best fit is capped at the current fontSize, so text can only shrink to fit.
            // Mathf.Max keeps the cap at least 1.
            _legacyText.resizeTextMaxSize = Mathf.Max(1, _legacyText.fontSize);
        }
        // Switching the Text off and on marks it dirty, so it rebuilds with the new font and
        // settings.
        _legacyText.enabled = false;
        _legacyText.enabled = true;
    }

    private void UpdateTextContent()
    {
        if (_currentID == -1)
        {
            return;
        }
        
        string content = GlobalSettings.GamePlaySettings.GetGameString(_currentID);
        _legacyText.text = content;
        if (shadowTex)
        {
            // The shadow's font is only refreshed when noUpdateFont is off. Its content is always
            // reloaded from its own _currentID.
            if(!noUpdateFont)
                shadowTex.UpdateFont();
            shadowTex.UpdateTextContent();
        }
    }
}
