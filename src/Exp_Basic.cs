/*
 * Turns a picked-up drop into experience. When dropScr raises onGet, the handler plays a sound,
 * adds expValue to the collector's growth, raises the score by one and refreshes the level UI.
 */
using UnityEngine;

public class Exp_Basic : MonoBehaviour
{
    [Tooltip("弹药含量")]
    public int expValue;
    [Tooltip("物品掉落脚本")]
    public DropItemController dropScr;
    [Tooltip("拾取者脚本预存")]
    Basic_CharactorController ctrlScr;
    //--------------------音效-------------
    [Tooltip("拾取音效")]
    public AudioClip abAudio;
    void OnEnable()
    {
        if (dropScr != null)
        {
            dropScr.onGet += AmmoAbsorbed;
        }
    }
    void OnDisable()
    {
        if (dropScr != null)
        {
            dropScr.onGet -= AmmoAbsorbed;
        }
    }
    /// <summary>
    /// 经验被吸取后的行为
    /// </summary>
    void AmmoAbsorbed()
    {
        AudioManager.Instance.PlaySFXAtPosition(abAudio, transform.position, 1f);
        ctrlScr = dropScr.ctrlScr;
        ctrlScr.heroGrowthScr.AddExp(expValue);
        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.score++;
        // Unsubscribing here means a second onGet before disable adds nothing. The later removal
        // in OnDisable is then a no-op.
        dropScr.onGet -= AmmoAbsorbed;
        ctrlScr.playerUIManager.FreshLevelUI();
    }

}
