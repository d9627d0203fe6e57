/*
 * Turns a dropped item into an ammo pickup: while enabled it listens to the drop controller's
 * onGet event, and on pickup it gives ammoValue to the collecting character, plays the pickup
 * sound and adds one to the score.
 */
using UnityEngine;

public class Ammo_Basic : MonoBehaviour
{
    [Tooltip("弹药类型：0-大口径子弹，1-小口径子弹，2-霰弹，3-爆炸弹药，4-液体弹药，5-能量弹药，6-弓箭弹药")]
    public int ammoType;
    [Tooltip("弹药含量，百分比")] public int ammoValue;
    [Tooltip("物品掉落脚本")] public DropItemController dropScr;
    [Tooltip("拾取者脚本预存")] private Basic_CharactorController ctrlScr;
    [Tooltip("拾取音效")] public AudioClip abAudio;
 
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
    private void AmmoAbsorbed()
    {
        ctrlScr = dropScr.ctrlScr;
        // A non-empty result from AddAmmo raises the ammo-gained event. An empty or null result
        // instead gives the collector 0.15 seconds of invincibility.
        if (!string.IsNullOrEmpty(CharatorController2D.Battle.AddAmmo(ammoValue,ctrlScr)))
        {
            GlobalSettings.GamePlaySettings.inGameEvents.CallAmmoGained(ctrlScr);
        }
        else
        {
            ctrlScr.QuickInvicibleForTime(0.15f);
        }
        AudioManager.Instance.PlaySFXAtPosition(abAudio,transform.position, 1f);
        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.score+=1;
    }

}
