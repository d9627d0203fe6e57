/*
 * Stuns units that are not bosses by stopping them and adding the buff duration to their control
 * lock, both on apply and on each reapply. On first apply it can also play the hit clip. On
 * removal, a target at 0 health or below gets SetUpZero.
 */
using UnityEngine;

public class ImpactStunBuff : Basic_Buff
{
    [Header("冲击表现")]
    [Tooltip("是否在施加硬直时播放目标的“踉跄(Teeter)”动画")]
    public bool playTeeterAnimation = true;

    protected override void OnApply()
    {
        base.OnApply();

        if (target == null) return;

        float stunDuration = this.duration;

        if (target.myUnitType != Basic_CharactorController.unitType.Boss)
        {
            target.TriggerStopRightNow();

            target.UnoperableAdd(stunDuration);

            if (playTeeterAnimation && target.aniManager != null && target.aniManager.hittedClip != null)
            {
                var hittedClip = target.aniManager.hittedClip;
                if (hittedClip != null)
                {
                    CharatorController2D.Controller2D.QuickChangeAnimation(target, hittedClip, target._animator, 2f, 0);
                }
            }
        }
    }

    protected override void OnReapplyEffect()
    {
        // Each reapply adds another full duration through UnoperableAdd but does not replay the
        // animation.
        if (target == null) return;

        float stunDuration = this.duration;

        if (target.myUnitType != Basic_CharactorController.unitType.Boss)
        {
            target.TriggerStopRightNow();
            target.UnoperableAdd(stunDuration);
        }
    }

    protected override void OnRemove()
    {
        base.OnRemove();

        if (target != null && target.healthReal <= 0)
        {
            target.SetUpZero();
        }
    }
}
