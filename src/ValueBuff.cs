using UnityEngine;

/// <summary>
/// A standard, empty buff.
/// </summary>
public class ValueBuff : Basic_Buff
{
    protected override void OnApply()
    {
    }

    protected override void OnRemove()
    {
    }
}
