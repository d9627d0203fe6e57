/*
 * Serializable stat modifier holding a target stat, a modifier type and a value; the copy
 * constructor duplicates all three.
 */
using UnityEngine;

[System.Serializable]
public class WeaponStatModifier
{
    public WeaponStatType TargetStat;
    public ModifierType Type;
    public float Value;

    public WeaponStatModifier() { }
    
    public WeaponStatModifier(WeaponStatModifier source)
    {
        TargetStat = source.TargetStat;
        Type = source.Type;
        Value = source.Value;
    }
}
