/*
 * Base component for timed effects attached to a character. Initialize settles stacking against
 * the buffs already registered with the target's buff manager, then either parents, registers and
 * applies the new instance or destroys it. Each frame, Tick advances currentTime, starts the
 * fade-out fadeOutLeadTime before the end and calls OnEnd, which unregisters the buff, calls
 * OnRemove and destroys it. ForceEnd and OnDestroy are the other exits, and the isEnding and
 * IsPendingKill flags keep removal from running twice. Derived buffs hook in through OnApply,
 * OnReapplyEffect, OnRemove and UpdateInternalValues.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public abstract class Basic_Buff : MonoBehaviour
{
    /// <summary>
    /// Chooses what happens when a buff with the same id is already active on the target; see
    /// HandleStacking.
    /// </summary>
    public enum StackingBehavior
    {
        Unique,
        Independent,
        Stackable
    }

    public enum StackingValueMode
    {
        KeepExisting,    
        KeepNew,         
        KeepMax,         
        KeepMin          
    }
    public enum TargetStateCondition
    {
        AliveOnly, // 仅在存活时生效（默认）
        DeadOnly,  // 仅在死亡时生效（用于尸体Buff）
        Both       // 无论生死都生效
    }

    [Header("识别ID")]
    public string buffId;
    /// <summary>
    /// Hash of buffId used to match instances of the same buff, so two prefabs stack together only
    /// when their ids are equal.
    /// </summary>
    private int _buffIdHash;

    [Header("Buff性质")]
    [Tooltip("如果是负面Buff（Debuff），请勾选此项")]
    public bool isNegative = false;

    [Header("作用目标状态设置")]
    [Tooltip("允许作用的目标状态：AliveOnly(仅存活), DeadOnly(仅死亡), Both(都可以)")]
    public TargetStateCondition allowedTargetState = TargetStateCondition.AliveOnly;

    [Header("音效设置")]
    public AudioClip buffAudioClip;
    /// <summary>
    /// Only looping clips are kept in activeAudioSource, so fade-out and removal can stop them;
    /// one-shot clips play to their end.
    /// </summary>
    public bool isAudioLooping = false;
    public bool isAudioTransLock = true;
    private AudioSource activeAudioSource;
    private Coroutine audioFadeCoroutine;
    [Header("通用设置")]
    public float duration = 5f;
    /// <summary>
    /// Lead time before the end at which OnFadeOutStart runs; also the wait between ForceEnd and
    /// destruction.
    /// </summary>
    public float fadeOutLeadTime = 0.5f;
    public Transform root;
    [Header("堆叠与数值设置")]
    public StackingBehavior stackingBehavior;

    [Header("重复施加逻辑")]
    public StackingValueMode valueMode = StackingValueMode.KeepMax;

    public StatModifier[] Modifiers;

    /// <summary>
    /// Stackable only: once this many live instances exist, new applications are discarded and only
    /// refresh the existing stacks.
    /// </summary>
    [Min(1)] public int MaxStacks = 5;
    public bool RefreshDurationOnStack = true;

    [Header("视觉表现优化")]
    [Tooltip("勾选时：目标身上永远只显示一个特效实例，但每次施加新Buff会重置特效播放。不勾选：每个Buff实例都会显示自己的特效。")]
    public bool onlyShowFirstFX = true;

    [Header("连携Buff设置")]
    public bool applySynergyBuff;
    public GameObject synergyBuffPrefab;

    /// <summary>
    /// Stackable only: the count includes the new application, so a value of 3 gives the synergy
    /// buff on the third stack.
    /// </summary>
    [Min(2)] public int synergyStackThreshold = 3;
    private int _synergyBuffIdHash;

    protected Basic_CharactorController target;
    protected Basic_BuffManager buffManager;
    protected Basic_CharactorController owner;

    /// <summary>
    /// Set by ForceEnd; such buffs are skipped when stacks are counted and ignored by Tick and
    /// RefreshDuration.
    /// </summary>
    public bool IsPendingKill { get; private set; } = false;

    public float currentTime;
    private bool isFadingOut = false;
    private bool isEnding = false;
    [Header("时间判定变量")]
    public float realTime;
    public float checkt;

    protected virtual void Awake()
    {
        // Without an explicit id, every instance of one prefab shares the prefab's name, because
        // Unity appends "(Clone)" to instantiated objects.
        if (string.IsNullOrEmpty(buffId))
            buffId = gameObject.name.Replace("(Clone)", "");

        _buffIdHash = buffId.GetHashCode();
        _cachedParticles = GetComponentsInChildren<ParticleSystem>();

        // Resolves the synergy buff's id hash the same way, so the target can be searched for it
        // without instantiating the prefab.
        if (applySynergyBuff && synergyBuffPrefab != null)
        {
            var synBuff = synergyBuffPrefab.GetComponent<Basic_Buff>();
            if (synBuff != null)
            {
                string sId = string.IsNullOrEmpty(synBuff.buffId) ? synergyBuffPrefab.name : synBuff.buffId;
                _synergyBuffIdHash = sId.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Shows the root again, clears and replays every cached particle system, and restarts the
    /// current layer-0 animator state from its beginning unless that state loops.
    /// </summary>
    public virtual void RestartFX()
    {
        if (root != null) root.gameObject.SetActive(true);

        if (_cachedParticles != null)
        {
            for (int i = 0; i < _cachedParticles.Length; i++)
            {
                var p = _cachedParticles[i];
                if (p != null) { p.Clear(); p.Play(); }
            }
        }

        var anim = GetComponentInChildren<Animator>();
        if (anim != null)
        {
            var state = anim.GetCurrentAnimatorStateInfo(0);
            if (!state.loop) anim.Play(state.fullPathHash, -1, 0f);
        }
    }

    /// <summary>
    /// Raises modifiers to the supplied values by index and never lowers them; extra entries on
    /// either side are ignored. Example: Modifiers [2, 5] with values [3, 1, 9] become [3, 5].
    /// </summary>
    public virtual void ApplyDynamicValues(float[] values)
    {
        if (values == null || Modifiers == null) return;
        for (int i = 0; i < Mathf.Min(values.Length, Modifiers.Length); i++)
        {
            Modifiers[i].Value = Mathf.Max(Modifiers[i].Value, values[i]);
        }
    }

    /// <summary>
    /// The target counts as alive while healthReal is above zero.
    /// </summary>
    protected bool IsTargetStatusValid()
    {
        if (target == null) return false;

        bool isTargetAlive = (target.healthReal > 0);

        switch (allowedTargetState)
        {
            case TargetStateCondition.AliveOnly:
                return isTargetAlive;
            case TargetStateCondition.DeadOnly:
                return !isTargetAlive;
            case TargetStateCondition.Both:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// owner, target and buffManager must be set before HandleStacking, which reads the target's
    /// active buffs. If that merges this application into an existing buff, this object is
    /// destroyed and nothing else runs.
    /// </summary>
    public virtual void Initialize(Basic_CharactorController targetToAffect, Basic_CharactorController myOwner)
    {
        owner = myOwner;
        target = targetToAffect;
        buffManager = targetToAffect.buffManager;

        if (HandleStacking()) 
        {
            Destroy(gameObject);
            return;
        }

        // Parenting comes before SetPos because SetPos places the buff at its parent's position.
        var body = targetToAffect.charBody.transform;
        transform.SetParent(body);
        // The buff is registered before OnApply, so a buff that ends itself right away (such as
        // ArmorBuff) can be removed by OnEnd.
        buffManager.AddBuff(this);
        SetPos(targetToAffect);
        currentTime = 0;
        isFadingOut = false; isEnding = false;
        OnApply();
    }

    /// <summary>
    /// Returns true when the new application must be discarded because existing buffs absorbed it.
    /// It first counts the live instances with the same id hash and takes the earliest one in the
    /// manager's list as first.
    /// </summary>
    private bool HandleStacking()
    {
        var activeBuffs = buffManager.GetActiveBuffs();
        int count = 0; Basic_Buff first = null;

        for (int i = 0; i < activeBuffs.Count; i++)
        {
            var b = activeBuffs[i];
            if (b != null && !b.IsPendingKill && b._buffIdHash == this._buffIdHash)
            {
                if (first == null) first = b;
                count++;
            }
        }

        switch (stackingBehavior)
        {
            // The existing buff keeps the longer duration and merges each modifier pair by the new
            // buff's valueMode. Example: 5 s and 8 s give 8 s; with KeepMax, values 10 and 15 give
            // 15.
            case StackingBehavior.Unique:
                if (first != null)
                {
                    first.duration = Mathf.Max(first.duration, this.duration);

                    if (Modifiers != null && first.Modifiers != null)
                    {
                        int count_Modifier = Mathf.Min(Modifiers.Length, first.Modifiers.Length);

                        for (int i = 0; i < count_Modifier; i++)
                        {
                            first.Modifiers[i].Value = CalculateValueByMode(first.Modifiers[i].Value, this.Modifiers[i].Value, this.valueMode);
                        }
                    }
                        // Lets derived buffs copy their own non-modifier fields from the new
                        // application before the refresh.
                        first.UpdateInternalValues(this);
                    first.RefreshDuration();
                    first.RestartFX();
                    first.OnReapplyEffect();
                    if (first.buffManager != null)
                    {
                        first.buffManager.RecalculateAllStats();
                    }

                    return true;
                }
                break;

            // The new instance is always kept, but the first instance replays its visuals and
            // audio and reacts to the reapplication.
            case StackingBehavior.Independent:
                if (count > 0)
                {
                    // Hiding this root and clearing this clip means only the first instance shows
                    // effects, and this instance's OnApply plays no sound.
                    if (onlyShowFirstFX)
                    {
                        if (root != null) root.gameObject.SetActive(false);

                        first.RestartFX();
                        buffAudioClip = null;
                    }

                    first.OnReapplyEffect();
                    first.PlayBuffAudio();
                }
                break;

            // The synergy check counts the new application as count + 1 and runs before the
            // MaxStacks test, so even an application discarded at the cap can trigger it.
            case StackingBehavior.Stackable:
                if (applySynergyBuff)
                    CheckAndApplySynergyBuffOptimized(count + 1);

                if (first != null)
                {
                    if (onlyShowFirstFX)
                    {
                        if (root != null) root.gameObject.SetActive(false);
                        first.RestartFX();
                        buffAudioClip = null;
                    }

                    // Example: with MaxStacks 5, five live stacks keep five and only refresh them,
                    // while three live stacks let this one become the fourth.
                    if (count >= MaxStacks)
                    {
                        // RefreshDuration skips instances that are ending or pending kill.
                        if (RefreshDurationOnStack)
                            for (int i = 0; i < activeBuffs.Count; i++)
                                if (activeBuffs[i] != null && activeBuffs[i]._buffIdHash == this._buffIdHash)
                                    activeBuffs[i].RefreshDuration();

                        first.OnReapplyEffect();
                        return true;
                    }
                    else
                    {
                        if (RefreshDurationOnStack)
                            for (int i = 0; i < activeBuffs.Count; i++)
                                if (activeBuffs[i] != null && activeBuffs[i]._buffIdHash == this._buffIdHash)
                                    activeBuffs[i].RefreshDuration();
                        return false;
                    }
                }
                else return false; 
        }
        return false;
    }

 
    /// <summary>
    /// Picks the merged value for a Unique reapplication; an unknown mode keeps the old value.
    /// </summary>
    protected float CalculateValueByMode(float oldVal, float newVal, StackingValueMode mode)
    {
        switch (mode)
        {
            case StackingValueMode.KeepExisting:
                return oldVal;

            case StackingValueMode.KeepNew:
                return newVal;

            case StackingValueMode.KeepMax:
                return Mathf.Max(oldVal, newVal);

            case StackingValueMode.KeepMin:
                return Mathf.Min(oldVal, newVal);

            default:
                return oldVal;
        }
    }

    protected virtual void UpdateInternalValues(Basic_Buff newBuff)
    {
        // 基类不做任何事情
        // 派生类可以覆盖这个方法来更新自己的内部变量，比如force, force_Spd
    }

    /// <summary>
    /// Gives synergyBuffPrefab from the owner to the target once the potential count reaches the
    /// threshold. It is skipped if a live synergy buff is already on the target, so further stacks
    /// do not give it again.
    /// </summary>
    private void CheckAndApplySynergyBuffOptimized(int potentialCount)
    {
        if (potentialCount < synergyStackThreshold || synergyBuffPrefab == null || !applySynergyBuff) return;

        var activeBuffs = buffManager.GetActiveBuffs();

        for (int i = 0; i < activeBuffs.Count; i++)
        {
            var b = activeBuffs[i];
            if (b != null && !b.IsPendingKill && b._buffIdHash == this._synergyBuffIdHash)
            {
                return;
            }
        }

        CharatorController2D.Battle.GiveBuff(synergyBuffPrefab, owner, target);
    }

    /// <summary>
    /// realTime advances before the pause check, so it also counts paused time.
    /// </summary>
    public virtual void Tick(float deltaTime)
    {
        realTime += deltaTime;
        if (GlobalSettings.GamePlaySettings.isPause || IsPendingKill || isEnding) return;


        // An AliveOnly buff on a dead target fades and ends at once; DeadOnly and Both buffs keep
        // counting.
        if (target != null && target.healthReal <= 0)
        {
            if (allowedTargetState == TargetStateCondition.AliveOnly)
            {
                isEnding = true;
                OnFadeOutStart();
                OnEnd();
                return;
            }
        }

        // Exactly -1 keeps the buff from timing out; it can still end on death or by a direct
        // call.
        if (duration == -1f) return;
        currentTime += deltaTime;
        // Example: duration 5 and fadeOutLeadTime 0.5 start the fade at 4.5 s and end at 5 s.
        // isEnding is set before OnEnd, so later Ticks and OnDestroy don't repeat the removal.
        if (!isFadingOut && currentTime >= (duration - fadeOutLeadTime)) { isFadingOut = true; OnFadeOutStart(); }
        if (currentTime >= duration && !isEnding) { isEnding = true; OnEnd(); }
    }
    /// <summary>
    /// The base apply only plays the buff clip.
    /// </summary>
    protected virtual void OnApply() {
            PlayBuffAudio();
    }

    protected virtual void OnRemove() { 
    }
    protected virtual void OnReapplyEffect() { 
    }

    /// <summary>
    /// Unregisters the buff and runs OnRemove immediately, then lets the fade play for
    /// fadeOutLeadTime before destroying the object. Inactive objects can't run coroutines, so they
    /// are destroyed at once. Repeated calls do nothing.
    /// </summary>
    public void ForceEnd()
    {
        if (IsPendingKill || isEnding) return;
        IsPendingKill = true;
        isEnding = true;
        if (target != null && buffManager != null)
        {
            buffManager.RemoveBuff(this);
        }
        OnRemove();

        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(VisualDestructionSequence());
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private IEnumerator VisualDestructionSequence()
    {
        OnFadeOutStart();

        yield return PausableCoroutine.WaitForSeconds(fadeOutLeadTime);
        Destroy(gameObject);
    }
    /// <summary>
    /// Restarts the countdown and shows the root again after a fade. Ending or pending-kill buffs
    /// are left untouched, so they can't be revived.
    /// </summary>
    public void RefreshDuration()
    {
        if (isEnding || IsPendingKill) return;

        currentTime = 0f;
        realTime = 0f;
        isFadingOut = false;

        if (root != null) root.gameObject.SetActive(true);
    }
   
    /// <summary>
    /// Stops new emission but lets live particles finish, hides the root and fades looping audio
    /// over fadeOutLeadTime.
    /// </summary>
    protected virtual void OnFadeOutStart() {
        if (_cachedParticles != null)
        {
            for (int i = 0; i < _cachedParticles.Length; i++)
            {
                var p = _cachedParticles[i];
                if (p != null) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        if (root != null) root.gameObject.SetActive(false);
        StopBuffAudio(true);
    }
    /// <summary>
    /// Looping audio stops without a fade. OnRemove runs only when there was a target and a manager
    /// to unregister from.
    /// </summary>
    protected virtual void OnEnd()
    {
        StopBuffAudio(false);
        if (target != null && buffManager != null)
        {
            buffManager.RemoveBuff(this);
            OnRemove();
        }
        Destroy(gameObject);
    }
    /// <summary>
    /// Handles destruction that bypassed OnEnd and ForceEnd, for example when the target's body is
    /// destroyed together with the buff parented to it. It unregisters and calls OnRemove only if
    /// the buff is still listed, so OnRemove never runs twice.
    /// </summary>
    protected virtual void OnDestroy()
    {
        StopBuffAudio(false);
        if (target != null && !isEnding && buffManager != null)
        {
            var buffs = buffManager.GetActiveBuffs();
            bool stillInList = false;

            for (int i = 0; i < buffs.Count; i++)
                if (buffs[i] == this) { stillInList = true; break; }

            if (stillInList)
            {
                buffManager.RemoveBuff(this);
                OnRemove();
            }
        }
    }
    private ParticleSystem[] _cachedParticles;


    /// <summary>
    /// If the returned pooled source carries a PooledAudioSourceTracker, parenting it here is the
    /// change that tracker reports.
    /// </summary>
    private void PlayBuffAudio()
    {
        if (buffAudioClip == null || AudioManager.Instance == null) return;

        AudioSource playedSource = AudioManager.Instance.PlaySFXAtPosition(buffAudioClip, transform.position);
        if (playedSource != null)
        {
            playedSource.loop = isAudioLooping;
            if (isAudioTransLock)
            {
                playedSource.gameObject.transform.SetParent(transform);
            }
            if (isAudioLooping)
            {
                activeAudioSource = playedSource;
            }
        }
    }

    /// <summary>
    /// When a fade is requested and the lead time is positive, any running fade is restarted;
    /// otherwise a playing looping source stops at once.
    /// </summary>
    private void StopBuffAudio(bool fade)
    {
        if (activeAudioSource != null && activeAudioSource.isPlaying)
        {
            if (fade && fadeOutLeadTime > 0f)
            {
                if (audioFadeCoroutine != null) StopCoroutine(audioFadeCoroutine);
                audioFadeCoroutine = StartCoroutine(FadeOutAudio(fadeOutLeadTime));
            }
            else
            {
                activeAudioSource.Stop();
            }
        }
    }

    /// <summary>
    /// Lowers the volume linearly toward zero over fadeDuration of scaled time and then stops the
    /// source. Example: a start volume of 1.0 over 0.5 s gives 0.5 at 0.25 s.
    /// </summary>
    private IEnumerator FadeOutAudio(float fadeDuration)
    {
        if (activeAudioSource == null) yield break;

        float startVolume = activeAudioSource.volume;
        float timer = 0f;

        while (timer < fadeDuration)
        {
            if (activeAudioSource == null) yield break;

            activeAudioSource.volume = Mathf.Lerp(startVolume, 0f, timer / fadeDuration);
            timer += Time.deltaTime; 
            yield return null;
        }

        if (activeAudioSource != null)
        {
            activeAudioSource.Stop();
        }
    }

    /// <summary>
    /// Moves the buff to its parent's position and scales the root to 1.1 times the target
    /// collider's width. Example: extents.x 0.5 gives a width of 1 and a scale of 1.1.
    /// </summary>
    protected void SetPos(Basic_CharactorController currentTarget)
    {
        if (root == null) return;

        transform.position = transform.parent != null ? transform.parent.position : currentTarget.transform.position;

        if (currentTarget.collider2d != null)
        {
            float width = currentTarget.collider2d.bounds.extents.x * 2.0f;
            root.localScale = new Vector3(width * 1.1f, width *1.1f, 1f);
            if (width > 2f)
                Debug.Log($"Buff物体: {gameObject.name} | 最终缩放: {root.localScale} | 目标: {currentTarget.name}");
        }
    }
}
