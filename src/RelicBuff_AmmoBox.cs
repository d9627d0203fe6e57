/*
 * Relic effect that refills weapon ammo each time the map resets. OnApply reads the percent from
 * the first modifier and subscribes to MapResetEvent, and OnRemove unsubscribes.
 */
using UnityEngine;

public class RelicBuff_AmmoBox : Basic_Buff
{
    [Header("旧弹箱配置")]
    [Tooltip("恢复弹药的百分比（0.2表示20%）")]
    public float ammoRestorePercent;

    protected override void OnApply()
    {
        base.OnApply();

        if (Modifiers != null && Modifiers.Length > 0)
        {
            ammoRestorePercent = Modifiers[0].Value;
        }

        if (GlobalSettings.GamePlaySettings.mapScr != null)
        {
            // Removing before adding keeps a single subscription if OnApply runs again.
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
        if (target == null || !target.isAlive) return;

        int count = 1;
        if (target.backPackScr.ownedRelics != null)
        {
             // Scales by how many owned relics carry this fixed ID; count stays 1 only when the
             // list is null.
             count = target.backPackScr.ownedRelics.FindAll(r => r.nameID == 7021).Count;
        }

        float finalPercent = ammoRestorePercent * count;

        for (int i = 0; i < target.weapon_Scr.Length; i++)
        {
            var weapon = target.weapon_Scr[i];
            if (weapon != null && weapon.weaponID > 0)
            {
                // Example: ammoRoom 30, percent 0.2 and two copies give 0.4, so 12 is restored;
                // with 25 already loaded the result is capped at 30.
                int restoreAmount = Mathf.RoundToInt(weapon.Dofire.ammoRoom * finalPercent);
                
                weapon.Dofire.ammoRoomNow = Mathf.Min(weapon.Dofire.ammoRoomNow + restoreAmount, weapon.Dofire.ammoRoom);
            }
        }

        target.FreshUI();

        Debug.Log($"[遗物] 旧弹箱触发：所有武器恢复 {finalPercent * 100}% 弹药");
    }
}
