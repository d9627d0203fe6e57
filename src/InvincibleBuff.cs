/*
 * Makes the target unhittable by clearing canBeHit on apply. It can also clear negative buffs on
 * apply and on reapply. On removal, canBeHit comes back only if no other InvincibleBuff is among
 * the buff manager's active buffs, so overlapping invincibilities do not end each other early.
 */
using UnityEngine;

public class InvincibleBuff : Basic_Buff
{
    [Header("额外功能")]
    [Tooltip("获得无敌时是否清除身上所有的负面Buff")]
    public bool clearNegativeBuffsOnApply = false;


    protected override void OnApply()
    {
        base.OnApply();

        if (target != null)
        {
            if (clearNegativeBuffsOnApply && target.buffManager != null)
            {
                target.buffManager.ClearAllNegativeBuffs();
            }

            target.canBeHit = false;
            Debug.Log($"Buff '{buffId}' applied to {target.name}. Invincible: ON.");
        }
    }

    protected override void OnReapplyEffect()
    {
        base.OnReapplyEffect();

        if (clearNegativeBuffsOnApply && target != null && target.buffManager != null)
        {
            target.buffManager.ClearAllNegativeBuffs();
        }
    }

    protected override void OnRemove()
    {
        if (target != null)
        {
            bool hasOtherInvincibility = false;
            var buffs = target.buffManager.GetActiveBuffs();
            foreach (var b in buffs)
            {
                // This instance is excluded so it does not count as its own overlapping
                // invincibility.
                if (b is InvincibleBuff && b != this)
                {
                    hasOtherInvincibility = true;
                    break;
                }
            }

            if (!hasOtherInvincibility)
            {
                target.canBeHit = true;
                Debug.Log($"{target.name}'s invincibility has worn off.");
            }
        }
    }
}
