/*
 * Relic effect that pays interest on the hero's coins whenever the map resets and shows the gain
 * as floating text. It reads the rate from the first modifier, subscribes in OnApply and
 * unsubscribes in OnRemove.
 */
using UnityEngine;

public class RelicBuff_InvestmentAgreement : Basic_Buff
{
    [Header("投资人协议配置")]
    [Tooltip("利息百分比（0.05表示5%）")]
    public float interestPercent;

    protected override void OnApply()
    {
        base.OnApply();

        if (Modifiers != null && Modifiers.Length > 0)
        {
            interestPercent = Modifiers[0].Value;
        }

        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            // Removing first keeps one subscription when OnApply runs again.
            GlobalSettings.GamePlaySettings.mapScr.MapResetEvent -= OnNewLevelStarted;
            GlobalSettings.GamePlaySettings.mapScr.MapResetEvent += OnNewLevelStarted;
        }
    }

    protected override void OnRemove()
    {
        base.OnRemove();
        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            GlobalSettings.GamePlaySettings.mapScr.MapResetEvent -= OnNewLevelStarted;
        }
    }

    private void OnNewLevelStarted()
    {
        if (target == null || !target.isAlive || target.backPackScr == null) return;

        int count = 1;
        if (target.backPackScr.ownedRelics != null)
        {
             // The rate is multiplied by the number of owned relics with this fixed ID; count
             // stays 1 only when the list is null.
             count = target.backPackScr.ownedRelics.FindAll(r => r.nameID == 7037).Count;
        }

        // Example: 130 coins at 0.05 with one copy gives 6.5, floored to 6; any result under 1,
        // including one from 0 coins, pays 1.
        float interest = (target.backPackScr.coin) * (interestPercent * count);
        int goldAdd = Mathf.Max(1, Mathf.FloorToInt(interest));

        target.backPackScr.coin += goldAdd;

        string goldTxt = GlobalSettings.GamePlaySettings.GetGameString(28); // GOLD

        GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText,
            target.gameObject, new Color(0,1f,0), $"+{goldAdd} {goldTxt} (利息)", 35);

        target.FreshUI();

        Debug.Log($"[遗物] 投资人协议触发：获得 {interestPercent * 100}% 利息，共计 {goldAdd} 金币");
    }
}
