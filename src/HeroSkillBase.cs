/*
 * Abstract ScriptableObject base for a hero skill, holding its owner, cooldown image, level,
 * per-level cooldown array and remaining cooldown; subclasses implement DoSkill.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public abstract class HeroSkillBase : ScriptableObject
{
    public GameObject self;
    [Header("UI关联")] [Tooltip("刷新图形")]
    public Image cdUi;
    [Header("基础数值")]
    [Tooltip("技能等级")]
    public int level;
    [Tooltip("技能CD")]
    public float[] cdTime;
    public float cdTimeNow;

    public MonoBehaviour monoBehaviour;
    public abstract void DoSkill(GameObject caller);
}
