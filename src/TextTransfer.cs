/*
 * Fills a TextMeshPro label with the game string for _currentID. It refills the label whenever
 * GamePlaySettings raises languageChange while the object is enabled. SetTextID changes the ID and
 * refreshes, and an ID of -1 leaves the label as it is.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextTransfer : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _uiText;

    # region 字符索引

    /// <summary>
    /// Holds -1 until an ID is set; while it stays -1, no lookup is made.
    /// </summary>
    public int _currentID = -1;

    #endregion

    #region 生命周期

    /// <summary>
    /// Awake runs before the first OnEnable, so _uiText is assigned before the first refresh.
    /// </summary>
    private void Awake() => _uiText = GetComponent<TextMeshProUGUI>();

    private void OnEnable()
    {
        GlobalSettings.GamePlaySettings.languageChange += RefreshDisplay;
        UpdateFont();
        UpdateTextContent(true);
    }

    private void OnDisable()
    {
        GlobalSettings.GamePlaySettings.languageChange -= RefreshDisplay;
    }

    #endregion

    #region 刷新模块

    /// <summary>
    /// 设置需要转换的文本ID
    /// </summary>
    /// <param name="newID">新文本的ID</param>
    public void SetTextID(int newID)
    {
        // 避免重复刷新
        if (_currentID == newID) return;

        _currentID = newID;
        RefreshDisplay();
    }
    private void RefreshDisplay()
    {
        UpdateFont();
        UpdateTextContent(true);
    }

    private void UpdateFont()
    {
    }

    /// <summary>
    /// 根据ID和语言设置刷新文本
    /// </summary>
    /// <param name="forceUpdate">是否强制更新</param>
    private void UpdateTextContent(bool forceUpdate)
    {
        if (_currentID == -1) return;

        // The lookup is repeated on every refresh, so a language change gives the string for the
        // new language.
        string textToDisplay = GlobalSettings.GamePlaySettings.GetGameString(_currentID);
        _uiText.SetText(textToDisplay);
    }
    #endregion
}
