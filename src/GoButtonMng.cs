/*
 * Chooses the text ID shown on the go button, 6 in single player or once player 2 has a hero and
 * 44 while multiplayer still lacks one, then refreshes the display.
 */
using UnityEngine;

public class GoButtonMng : MonoBehaviour
{
    public LegacyTextTransfer textTrf;
    public void SetString()
    {
        if(GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer == true)
        {
            textTrf._currentID = 6;
        }
        else
        {
            if(GlobalSettings.GamePlaySettings.gameProgressScr.selectHeroP2 == null)
            {
                textTrf._currentID = 44;
            }
            else
            {
                textTrf._currentID = 6;
            }
        }
        textTrf.RefreshDisplay();
    }
}
