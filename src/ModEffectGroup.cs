using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ModEffectGroup
{
    /// <summary>
    /// This is an editor label only; the description builder never reads it.
    /// </summary>
    public string groupName; // 方便策划在编辑器里看：如 "Logic_1"

    // 逻辑判断 (本组逻辑的入口)
    public ModConditionConfig condition;

    // 本组内的效果集合 (支持一个逻辑开启后做多件事)
    public List<ModActionConfig> actions;
}
