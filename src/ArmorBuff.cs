/*
 * One-shot buff that adds armorToRestore armor to the target when applied and then ends itself
 * straight away through OnEnd.
 */
using UnityEngine;

public class ArmorBuff : Basic_Buff
{
    [Tooltip("增加的护盾值")]public int armorToRestore = 1;

    private bool _hasTriggered = false;

    protected override void OnApply()
    {
        base.OnApply();
        TriggerEffect();
    }

    protected override void OnReapplyEffect()
    {
        TriggerEffect();
    }

    private void TriggerEffect()
    {
        // Keeps the armor from being added twice before the object is actually destroyed.
        if (_hasTriggered) return;

        if (target != null)
        {
            _hasTriggered = true;
            target.AddArmor(this.armorToRestore);

            // Zero duration marks the buff as finished; OnEnd unregisters it and destroys the
            // object.
            duration = 0.0f;
            OnEnd();
        }
    }
}
