/*
 * Relic effect that heals the hero each time the map resets. The amount is read from the first
 * modifier and scaled by how many copies are owned.
 */
using UnityEngine;

public class RelicBuff_MeatCan : Basic_Buff
{
    [Header("肉罐头配置")]
    [Tooltip("每次进关卡恢复的血量（会读取 Modifiers[0].Value）")]
    public int healAmount;

    protected override void OnApply()
    {
        base.OnApply();

        if (Modifiers != null && Modifiers.Length > 0)
        {
            // Rounded to the nearest integer, so 2.6 becomes 3.
            healAmount = Mathf.RoundToInt(Modifiers[0].Value);
        }

        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            // Removing then adding keeps exactly one subscription.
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
        if (target != null && target.isAlive)
        {
            int count = 1;
            if (target.backPackScr.ownedRelics != null)
            {
                count = target.backPackScr.ownedRelics.FindAll(r => r.nameID == 7020).Count;
            }

            // Max(1, count) heals at least once even when no owned relic matches the ID; two
            // copies at 3 heal 6.
            target.healHP(healAmount * Mathf.Max(1, count));
            Debug.Log($"[遗物] 肉罐头触发：回复 {healAmount * count} HP");
        }
    }
}
