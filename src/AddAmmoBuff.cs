/*
 * Restores ammo to the buff target on the first application and on every reapplication. It then
 * shows the message returned by AddAmmo as yellow floating text on the target.
 */
using UnityEngine;

public class AddAmmoBuff : Basic_Buff
{
    [Header("设置")]
    [Tooltip("弹药值%")]public  int ammoRestore = 5;
    [Tooltip("金币值")]public  int coinRestore = 1;


    /// <summary>
    /// Overrides without calling base.OnApply, so the buff clip is not played for this buff.
    /// </summary>
    protected override void OnApply()
    {
        TriggerEffect();
    }

    protected override void OnReapplyEffect()
    {
        TriggerEffect();
    }

    private void TriggerEffect()
    {
        if (target != null)
        {
            var msg=CharatorController2D.Battle.AddAmmo(this.ammoRestore, target);
         GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.FlowText(GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.slowText, target.gameObject, Color.yellow, msg);
        }
    }

    protected override void OnRemove()
    {
     
    }
}
