/*
 * Adds coinValue to the collecting character's backpack when its DropItemController raises onGet,
 * then refreshes the coin UI and plays the pickup sound.
 */
using TMPro;
using UnityEngine;
public class Coin_Basic : MonoBehaviour
{
    [Tooltip("这枚/堆金币的价值")]
    public int coinValue = 1;
    [Tooltip("物品掉落脚本")]
    public DropItemController dropScr;
    [Tooltip("拾取音效")]
    public AudioClip abAudio;
    void OnEnable()
    {
        if (dropScr != null)
            dropScr.onGet += CoinAbsorbed;
    }

    void OnDisable()
    {
        if (dropScr != null)
            dropScr.onGet -= CoinAbsorbed;
    }
    private void CoinAbsorbed()
    {
        Basic_CharactorController get = dropScr.ctrlScr;
        // A pickup with no controller or no backpack adds nothing and plays no sound.
        if (get == null) return;
        if (get.backPackScr != null)
        {
            get.backPackScr.coin += coinValue;
            if (get.playerUIManager != null)
            {
                get.playerUIManager.FreshCoinUI();
            }

            if (abAudio != null)
                AudioManager.Instance.PlaySFXAtPosition(abAudio, this.transform.position);
        }

    }
}
