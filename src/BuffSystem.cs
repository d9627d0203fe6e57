/*
 * Defines buffs. BuffData is an asset holding a name, icon, duration, stacking rules and stat
 * modifiers. ActiveBuff is one running copy with a countdown, a stack count and the source object.
 * Tick is fed frame time to count down.
 */
using UnityEngine;

public class ActiveBuff
{
    public BuffData Data { get; private set; }
    public float TimeRemaining { get; set; } // 剩余时间
    public int Stacks { get; set; }
    public GameObject Source { get; private set; }

    public ActiveBuff(BuffData data, GameObject source)
    {
        Data = data;
        // A new copy starts with the full duration and one stack.
        TimeRemaining = data.Duration;
        Stacks = 1;
        Source = source;
    }

    public void Tick(float deltaTime)
    {
        if (Data.Duration > 0) // 只有有时限的buff扣时间
            TimeRemaining -= deltaTime;
    }

    /// <summary>
    /// Duration must be positive to finish. A duration of 0 or less is never counted down and never
    /// finishes, so the buff is permanent.
    /// </summary>
    public bool IsFinished => TimeRemaining <= 0 && Data.Duration > 0;
}

[System.Serializable]
public class StatModifier
{
    public StatType TargetStat;     // 哪个属性
    public ModifierType Type;       // 加法还是乘法
    public float Value;             // 数值
}

[CreateAssetMenu(fileName = "New Buff", menuName = "Game/Buff")]
public class BuffData : ScriptableObject
{
    public string BuffName;
    public Sprite Icon;
    public float Duration; // 持续时间，0为永久
    public bool IsStackable = false; // 是否可叠加 
    public int MaxStacks;       // 最大层数 
    public StatModifier[] Modifiers; // 包含的数值变化数组
}
