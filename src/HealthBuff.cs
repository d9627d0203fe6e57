/*
 * Heals the target by healthToRestore once; _hasTriggered keeps later reapplications of the same
 * instance from healing again.
 */
using UnityEngine;

public class HealthBuff : Basic_Buff
{
    public int healthToRestore = 1;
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
        if (_hasTriggered) return;

        if (target != null)
        {
            _hasTriggered = true;
            target.healHP(healthToRestore);
        }
    }
}
