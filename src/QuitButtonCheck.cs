/*
 * Each time the object is enabled, shows the text for campID when the chapter manager's goCamp
 * flag is set, and otherwise normalID; without textTr it does nothing.
 */
using UnityEngine;

/// <summary>
/// 【QuitButtonCheck.cs】掛在container上的
/// 根據是否前往營地來顯示對應的字詞
/// </summary>
public class QuitButtonCheck : MonoBehaviour
{
    public LegacyTextTransfer textTr;
    public int normalID;
    public int campID;
    void OnEnable()
    {
        if (textTr == null) return;
        if (GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            textTr.SetTextID(campID);
            return;
        }
        textTr.SetTextID(normalID);
    }
}
