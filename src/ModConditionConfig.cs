/*
 * Serializable trigger for an effect group: condition type, duration, integer parameter.
 */
using UnityEngine;

[System.Serializable]
public class ModConditionConfig
{
    public ModConditionType type;
    public float duration;
    public int intParam;//不用具体看是哪种动作
}
