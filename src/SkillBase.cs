/*
 * Abstract ScriptableObject base for skills. Subclasses must implement DoSkill and Reset, and may
 * override the cancel, cleanup and activity hooks, which by default do nothing or report inactive.
 * It also holds UI, audio, level and per-level cooldown data.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public abstract class SkillBase : ScriptableObject
{
    [HideInInspector] public GameObject self;
    [HideInInspector] public MonoBehaviour monoBehaviour;

    [Header("UI关联")]
    [Tooltip("技能字符串ID")] public int nameID;
    [Tooltip("技能图标")] public Sprite icon;
    [HideInInspector][Tooltip("刷新图形")] public Image cdUi;
    [HideInInspector][Tooltip("当前技能CD")] public float cdTimeNow;

    [Tooltip("施法音效")] public AudioClip actionAudio;
    public bool isAudioLoop;

    [Header("基础数值")]
    [Tooltip("技能等级")] public int level;
    [Tooltip("技能CD")] public float[] cdTime;

    public abstract void DoSkill(GameObject caller, InputAction action = null);
    public abstract void Reset();

    public void SetSelf(GameObject caller) { self = caller; }
    public virtual void Initialize(GameObject caller) { }

    public virtual void CancelSkill(GameObject caller) { }
    public virtual bool IsActive(GameObject caller) => false;
    public virtual void Cleanup() { }

    /// <summary>
    /// Overload without a caller. Some subclasses override it to report whether any caller is
    /// currently running the skill.
    /// </summary>
    public virtual bool IsActive() => false;
}
