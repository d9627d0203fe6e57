/*
 * Sets the target's teeter multiplier to its maximum when applied and logs the start and the end.
 * The end log only runs when the apply step found a target, which effectApplied records.
 */
using UnityEngine;

public class WeakDebuff : Basic_Buff
{
    [Header("虚弱独有参数")]
    [Tooltip("受击硬直的伤害比例乘数")]
    public float teeteredMultiplier = 2.0f;

    [Tooltip("移动速度的乘数")]
    public float moveSpeedMultiplier = 0.5f;

    private bool effectApplied = false;

    protected override void OnApply()
    {
        if (target != null)
        {
            target.teeterMultiplier = target.TEETER_MULT_MAX;
            
            effectApplied = true;
            Debug.Log($"{target.name} 被[虚弱]了！移速和硬直受到影响。");
        }
    }

    protected override void OnRemove()
    {
        if (target != null && effectApplied)
        {
            Debug.Log($"{target.name} 的[虚弱]效果已恢复。");
        }
    }
}
