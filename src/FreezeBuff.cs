/*
 * Freezes the target. On apply it stops the unit and adds a control lock for the duration. Each
 * Tick raises unoperable to at least the remaining freeze time and holds the animator at speed 0.
 * Bosses and heroes get fixed durations, re-evaluated every Tick.
 */
using UnityEngine;

public class FreezeBuff : Basic_Buff
{
    [Header("特殊目标冰冻时间限制")]
    public float bossFreezeTime = 1f;
    public float heroFreezeTime = 1f;

    private void EnforceSpecialDuration()
    {
        if (target == null) return;

        if (target.myUnitType == Basic_CharactorController.unitType.Boss)
        {
            // A boss that is mid-action or attacking is held for only 0.2 seconds; otherwise it is
            // held for bossFreezeTime.
            duration = (target.isAction || (target.aIBasic != null && target.aIBasic.isAttack)) ? 0.2f : bossFreezeTime;
        }
        else if (target.myUnitType == Basic_CharactorController.unitType.Hero)
        {
            duration = heroFreezeTime;
        }
    }

    protected override void OnApply()
    {
        base.OnApply();
        if (target != null)
        {
            target.TriggerStopRightNow();
            EnforceSpecialDuration();
            target.UnoperableAdd(duration);
        }
    }

    public override void Tick(float deltaTime)
    {
        EnforceSpecialDuration();
        base.Tick(deltaTime);

        if (target != null && !IsPendingKill)
        {
            // Example: with duration 1 and currentTime 0.4, unoperable is lifted to 0.6 if it was
            // lower.
            float currentRemaining = this.duration - this.currentTime;

            if (target.unoperable < currentRemaining)
            {
                target.unoperable = currentRemaining;
            }

            if (target._animator != null)
            {
                target._animator.speed = 0f;
            }
        }
    }

    protected override void OnRemove()
    {
        if (target != null)
        {
            // Clears unoperable only when it does not outlast the remaining freeze, so longer stuns from other sources stay.
            if (target.unoperable <= Mathf.Max(0f, this.duration - this.currentTime))
            {
                target.unoperable = 0f;
            }
            if (target._animator != null)
            {
                // Animation speed is restored to 1 whatever it was before the freeze.
                target._animator.speed = 1f;
            }
        }
        base.OnRemove();
    }
}
