/*
 * Plays game audio through one persistent instance reached via a static field. Music runs on two
 * alternating sources so tracks can crossfade, ambience loops on its own source, 2D clips play as
 * one-shots, and positioned or attached clips are drawn from a queue of deactivated AudioSource
 * objects. Awake builds the sources and the pool, then awaits Addressables loads that fill
 * name-keyed clip dictionaries, so name-based play calls find nothing until that load finishes.
 * Pooled playback goes through PrepareAndPlaySFX, which caps instances per clip, turns down
 * instances started moments earlier and records each start; a coroutine per source later returns
 * it to the queue, while manual-control callers must return theirs themselves. Volume settings
 * become decibel values on named mixer parameters, and OnDestroy releases the Addressables
 * handles.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.Audio; // #新增：用于访问音频混音器
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;
using System.Linq;
using System;

/// <summary>
/// 音频管理器，负责管理游戏中的所有音频播放
/// 包括背景音乐和音效的加载、播放、音量控制等功能
/// 3D音效通过对象池复用AudioSource。
/// #已优化：音效现在根据发生位置进行空间化处理。
/// 使用单例模式确保全局唯一实例
/// </summary>
public class AudioManager : MonoBehaviour
{
    #region 成员字段

    /// <summary>
    /// Set by the first instance to run Awake; any later instance destroys its own GameObject, so
    /// callers reach the first one.
    /// </summary>
    public static AudioManager Instance;

    /// <summary>
    /// Returned by the play methods in place of null when a clip is missing or no source is
    /// available, so callers get a source reference as long as this is assigned in the Inspector.
    /// </summary>
    [Header("Audio Sources")]
    [Tooltip("空白展位音频源")]
    public AudioSource emptySource;

    [SerializeField] private AudioSource bgmSource; // 背景音乐播放器
    [SerializeField] private AudioSource uiSource; // UI音效播放器
    [SerializeField] private AudioSource atmosphereSource; // 环境音效播放器
    /// <summary>
    /// Used by both PlaySFX overloads; Awake points it at the uiSource it creates only when no
    /// uiSource was assigned, otherwise it keeps its Inspector value.
    /// </summary>
    [SerializeField] private AudioSource sfx2DSource; // 新增的2D音效播放器
    /// <summary>
    /// Grows with every pooled source created, including replacements and growth, and only serves
    /// to give each pool object a distinct name.
    /// </summary>
    private int totalPooledSFXCount = 0;

    [Header("音乐组 & 音效组")]
    public GameObject musicRoot;
    /// <summary>
    /// Parent of idle pooled sources; ResetAudioSource moves returned sources back under it. If
    /// left empty, InitializeSFXPool creates one under this object.
    /// </summary>
    public GameObject soundRoot;

    [Header("混音器设置 (Mixer Settings)")]
    // #新增：在这里暴露出所有需要的混音器和混音器组
    [SerializeField] private AudioMixer mainMixer;
    /// <summary>
    /// Default output for pooled sources and the ambience source; ResetAudioSource puts it back on
    /// every returned source, undoing the voice group set by the voice methods.
    /// </summary>
    [SerializeField] private AudioMixerGroup sfxMixerGroup;
    // #核心修改：为每种音频类型分配专属的 Mixer Group
    [SerializeField] private AudioMixerGroup voiceMixerGroup;
    [SerializeField] private AudioMixerGroup musicMixerGroup;
    [SerializeField] private AudioMixerGroup uiMixerGroup;

    // manager of the pooled 3D sound effects
    private Queue<AudioSource> sfxPool;
    /// <summary>
    /// The single music fade in progress, whether fade-in, crossfade or fade-out; PlayBGM and
    /// StopBGM stop it before starting another, and each fade coroutine clears it when it finishes.
    /// </summary>
    private Coroutine currentFadeCoroutine;

    /// <summary>
    /// Set by PlayBGM and cleared by StopBGM; it tracks the requested state rather than the
    /// sources, so it stays true when a non-looping track ends by itself.
    /// </summary>
    private bool isBgmPlaying = false;

    [Header("BGM Sources for Crossfade")]
    [Tooltip("用于BGM交叉淡入淡出的音源A")]
    [SerializeField] private AudioSource bgmSourceA;
    [Tooltip("用于BGM交叉淡入淡出的音源B")]
    [SerializeField] private AudioSource bgmSourceB;
    /// <summary>
    /// Points at bgmSourceA or bgmSourceB. During a crossfade it keeps pointing at the outgoing
    /// source; CrossfadeBGM switches it only after the fade ends.
    /// </summary>
    private AudioSource activeBgmSource; // 当前正在播放的BGM音源

    [Header("Settings")]
    [Range(0, 1)]
    public float bgmVolume = 0.25f; // BGM音量
    [Range(0, 1)]
    public float sfxVolume = 0.8f; // SFX音量
    [Range(0, 1)]
    public float uiVolume = 0.7f; // UI音量

    [Header("3D 音效对象池 (3D SFX Object Pool)")]
    [Tooltip("对象池的大小。如果音效非常密集，可以适当调大。")]
    [SerializeField] private int poolSize = 30;

    [Header("并发控制 (Concurrency Control)")]
    [Tooltip("每种音效允许同时播放的最大实例数")]
    [SerializeField] private int maxInstancesPerClip = 5;

    // 用于跟踪当前正在为每个AudioClip播放的音效实例
    // key: AudioClip (用于播放的资源)
    // value: List of PlayingSFXInstance (所有正在播放的实例)
    private Dictionary<AudioClip, List<PlayingSFXInstance>> playingInstances = new Dictionary<AudioClip, List<PlayingSFXInstance>>();

    /// <summary>
    /// 内部类，用于跟踪单个音效实例的信息
    /// </summary>
    private class PlayingSFXInstance
    {
        /// <summary>
        /// May become null when the pooled object is destroyed; PrepareAndPlaySFX and
        /// ReturnToPoolAfterPlay drop such entries.
        /// </summary>
        public AudioSource Source;
        /// <summary>
        /// Time.unscaledTime at start, read both to pick the oldest instance to evict and to decide
        /// which instances count as recent for ducking.
        /// </summary>
        public float StartTime;
    }

    [Header("动态音量 (Dynamic Volume Control)")]
    [Tooltip("是否启用基于时间的动态音量衰减")]
    [SerializeField] private bool enableTimeBasedDucking = true;
    [Tooltip("定义一个'近期'的时间窗口（秒）。在此窗口内播放的音效会被视为冲突音效。")]
    [SerializeField] private float duckingTimeWindow = 0.2f;
    [Tooltip("每个冲突音效造成的音量衰减系数（0到1）。值越小，衰减越厉害。")]
    [Range(0f, 1f)]
    [SerializeField] private float duckingAttenuationFactor = 0.5f; // 调整为0.5

    [Header("动态音量 (Dynamic Volume Control)")]
    [Tooltip("是否启用动态音量衰减功能来防止爆音")]
    [SerializeField] private bool enableDynamicVolume = true;
    [Tooltip("当同种音效实例超过此数量时，开始激活动态音量衰")]
    [SerializeField] private int dynamicVolumeThreshold = 1;

    // 音频资源字典
    private Dictionary<string, AudioClip> bgmDict = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Filled from the "Sound" label and keyed by clip name; voices, ambience and 2D and 3D effects
    /// are all looked up here by name.
    /// </summary>
    private Dictionary<string, AudioClip> sfxDict = new Dictionary<string, AudioClip>();
    private Dictionary<string, AudioClip> uiDict = new Dictionary<string, AudioClip>();

    // 用于管理每个正在播放的音效源的停止协程
    private Dictionary<AudioSource, Coroutine> activeCoroutines = new Dictionary<AudioSource, Coroutine>();

    // #新增：用于防止对同一个BGM数据重复加载的记录
    private HashSet<string> _preloadedBgmData = new HashSet<string>();

    // #新增：用于跟踪所有通过 Addressables 加载的资源句柄
    private List<AsyncOperationHandle> loadedAssetHandles = new List<AsyncOperationHandle>();

    #endregion

    #region 初始化方法

    /// <summary>
    /// Unity生命周期方法 - 初始化单例
    /// </summary>
    private async void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // A second manager removes its whole GameObject and returns before creating any
            // sources; its OnDestroy then skips releasing handles because Instance is not this
            // object.
            Destroy(gameObject);
            return;
        }

        // #核心修改：在启动时为BGM创建双音源系统
        if (musicRoot != null)
        {
            // The crossfade pair is only built when musicRoot is assigned; sources assigned in the
            // Inspector are kept as they are.
            if (bgmSourceA == null)
            {
                GameObject bgmObjA = new GameObject("BGMSource_A");
                bgmObjA.transform.SetParent(musicRoot.transform);
                bgmSourceA = bgmObjA.AddComponent<AudioSource>();
                bgmSourceA.playOnAwake = false;
                bgmSourceA.priority = 0; // #新增：提高BGM音源优先级，确保它不会被剔除
                
                bgmSourceA.outputAudioMixerGroup = musicMixerGroup; // #核心修改：分配到音乐组
            }
            if (bgmSourceB == null)
            {
                GameObject bgmObjB = new GameObject("BGMSource_B");
                bgmObjB.transform.SetParent(musicRoot.transform);
                bgmSourceB = bgmObjB.AddComponent<AudioSource>();
                bgmSourceB.playOnAwake = false;
                bgmSourceB.priority = 0; // #新增：提高BGM音源优先级，确保它不会被剔除
                
                bgmSourceB.outputAudioMixerGroup = musicMixerGroup; // #核心修改：分配到音乐组
            }
        }
        // Both the hard-start path and crossfades in PlayBGM start from this field, so it has to
        // point at one of the pair before any music call.
        activeBgmSource = bgmSourceA; // 默认从A开始

        // #核心修改：为UI音效创建专属的、全局的AudioSource
        // 这个UISource将被持久保存
        if (uiSource == null)
        {
            // Created only when none is assigned; it is parented to this object and given no mixer
            // group here.
            GameObject uiSourceObject = new GameObject("UISource_Managed");
            uiSourceObject.transform.SetParent(this.transform);
            uiSource = uiSourceObject.AddComponent<AudioSource>();
            uiSource.playOnAwake = false;
            sfx2DSource = uiSource; // #核心修改：将UI音源指定为2D通用音源
        }

        // The pool is built before the await, so clip-based pooled playback works while loading;
        // the name-keyed dictionaries stay empty until the await completes.
        InitializeSFXPool();
        await InitializeAudioDictionariesAsync();
    }

    /// <summary>
    /// #新增：预加载指定的BGM音频数据（LoadAudioData）。
    /// 这会将音频数据从磁盘读入内存，以便在 BGM_Trigger 进入半径时能比立即播放更快地获取数据。
    /// 解决因Addressables导致的 "Failed to obtain loaded AudioClip object" 错误。
    /// </summary>
    /// <param name="bgmNameToPreload">要预加载的BGM的名称 (应与 bgmDict 中的键匹配)</param>
    public void PreloadBGM(string bgmNameToPreload)
    {
        // 检查是否已经执行过字典加载
        if (bgmDict.Count == 0)
        {
            // bgmDict is filled asynchronously from Awake, so an early call only logs and returns
            // without recording the name and can simply be made again later.
            Debug.LogWarning($"[AudioManager Preload] 无法预加载 '{bgmNameToPreload}'：BGM 字典尚未从 Addressables 加载完毕。");
            return;
        }

        // 使用 HashSet 检查是否已预加载，避免重复加载
        if (_preloadedBgmData.Contains(bgmNameToPreload))
        {
            // Names are recorded only once their data was seen as Loaded, so a name whose load was
            // not yet seen as finished is tried again on the next call.
            return;
        }

        if (bgmDict.TryGetValue(bgmNameToPreload, out AudioClip clipData))
        {
            // 使用 LoadState 检查音频数据当前的加载状态
            // LoadState: Unloaded, Loading, Loaded, Failed
            if (clipData.loadState != AudioDataLoadState.Loaded)
            {
                Debug.Log($"[AudioManager Preload] 正在加载 '{bgmNameToPreload}' 的音频数据...");
                // 调用 LoadAudioData() 进行读入
                clipData.LoadAudioData();
                
                // The state is read directly after LoadAudioData; if the clip is still loading at
                // that moment, the error branch runs and the name stays unrecorded.
                if (clipData.loadState == AudioDataLoadState.Loaded)
                {
                    Debug.Log($"[AudioManager Preload] 成功加载 '{bgmNameToPreload}' 的音频数据。");
                    _preloadedBgmData.Add(bgmNameToPreload);
                }
                else
                {
                    Debug.LogError($"[AudioManager Preload] 加载 '{bgmNameToPreload}' 的音频数据失败！");
                }
            }
            else
            {
                _preloadedBgmData.Add(bgmNameToPreload);
            }
        }
        else
        {
            Debug.LogWarning($"[AudioManager Preload] 无法在 BGM 字典中找到名为 '{bgmNameToPreload}' 的音乐。");
        }
    }

    /// <summary>
    /// #修改：使用 Addressables 异步加载所有音频资源。
    /// </summary>
    private async Task InitializeAudioDictionariesAsync()
    {
        // The two label loads run at the same time and each writes only its own dictionary, so the
        // counts logged at the end cover both.
        Debug.Log("[AudioManager] 开始从 Addressables 加载音频...");

        // 使用 Task.WhenAll() 并行加载所有类型的音频
        await Task.WhenAll(
            LoadAudioFromLabelAsync("Music", bgmDict),
            LoadAudioFromLabelAsync("Sound", sfxDict)
        );

        Debug.Log($"[AudioManager] 音频加载完毕! BGM: {bgmDict.Count}, SFX: {sfxDict.Count}, UI: {uiDict.Count}");
    }

    /// <summary>
    /// #新增：从指定的 Addressables 标签加载所有 AudioClip 资源的辅助方法。
    /// </summary>
    /// <param name="label">要加载的 Addressables 资源标签 (例如 "Music")。</param>
    /// <param name="targetDict">用于填充加载到的 AudioClip 的目标字典。</param>
    private async Task LoadAudioFromLabelAsync(string label, Dictionary<string, AudioClip> targetDict)
    {
        // Clearing first means a repeated call replaces the dictionary contents instead of merging
        // into them.
        targetDict.Clear(); // 清空以防重复调用

        var handle = Addressables.LoadAssetsAsync<AudioClip>(label, null);
        // The handle is kept even if the load fails, so OnDestroy can release it either way.
        loadedAssetHandles.Add(handle); // #新增：跟踪加载的句柄
        var result = await handle.Task;

        // On failure the dictionary stays empty and only an error is logged; name-based play calls
        // for that label then warn "not found" or return emptySource.
        if (handle.Status == AsyncOperationStatus.Succeeded && result != null)
        {
            foreach (var clip in result)
            {
                // 使用资源的 name 作为键，这样旧代码可以通过名字找到它
                if (clip != null && !targetDict.ContainsKey(clip.name))
                {
                    // Keys are clip names, so if two clips under one label share a name, the first
                    // one returned wins and the other is dropped.
                    targetDict.Add(clip.name, clip);
                }
            }
        }
        else
        {
            Debug.LogError($"[AudioManager] 加载标签 '{label}' 的音频资源失败!");
        }
        // 加载的句柄会被记录，在 OnDestroy 中统一释放。
    }

    /// <summary>
    /// #新增：在销毁时释放所有加载的 Addressables 资源。
    /// </summary>
    private void OnDestroy()
    {
        // 确保只在 AudioManager 被销毁时（通常是在游戏结束时）释放资源
        if (Instance == this)
        {
            // Only the registered instance releases handles, so a duplicate destroyed in Awake
            // cannot release clips the live manager still uses.
            Debug.Log($"[AudioManager] 准备释放 {loadedAssetHandles.Count} 个 Addressables 资源句柄...");
            foreach (var handle in loadedAssetHandles)
            {
                // IsValid skips handles that are no longer valid, such as ones already released.
                if (handle.IsValid()) // 确保句柄仍然有效
                {
                    // 释放句柄，允许 Addressables 系统卸载资源以回收内存
                    Addressables.Release(handle);
                }
            }
            loadedAssetHandles.Clear();

            // 清理字典中的引用，帮助垃圾回收
            bgmDict.Clear();
            sfxDict.Clear();
            uiDict.Clear();
            Debug.Log("[AudioManager] 所有预加载的 Addressables 资源已释放。");
        }
    }

    /// <summary>
    /// #新增：初始化3D音效对象池
    /// </summary>
    private void InitializeSFXPool()
    {
        // The queue holds idle, deactivated sources: GetPooledSFXSource dequeues and activates
        // one, and InternalReturnSFXToPool resets, deactivates and enqueues it again. There is no
        // upper bound, so sources added when the queue ran dry stay in it.
        sfxPool = new Queue<AudioSource>();

        // soundRoot has to exist before sources are created, because each one is parented to it
        // and later moved back to it on return.
        if (soundRoot == null)
        {
            // 如果没有指定父物体，创建一个新的作为池的容器
            soundRoot = new GameObject("SFX_Pool_Root");
            soundRoot.transform.SetParent(this.transform);
        }

        for (int i = 0; i < poolSize; i++)
        {
            sfxPool.Enqueue(CreatePooledSFXInstance());
        }
    }

    /// <summary>
    /// #新增：创建单个池化的AudioSource实例
    /// </summary>
    private AudioSource CreatePooledSFXInstance()
    {
        // The running counter keeps each pool object's name unique, including sources created
        // later to grow or refill the pool.
        GameObject sfxInstanceObject = new GameObject($"PooledSFX_{totalPooledSFXCount}");
        totalPooledSFXCount++;
        sfxInstanceObject.transform.SetParent(soundRoot.transform);
        AudioSource newSource = sfxInstanceObject.AddComponent<AudioSource>();
        // The tracker gets references back to this manager, the pool root and the source;
        // OnPooledSourceReassigned takes the source it reports.
        PooledAudioSourceTracker tracker = sfxInstanceObject.AddComponent<PooledAudioSourceTracker>();
        tracker.audioManager = this;
        tracker.originalParent = soundRoot.transform;
        tracker.managedSource = newSource;

        // 设置一种默认的3D音效参数
        if (sfxMixerGroup != null) newSource.outputAudioMixerGroup = sfxMixerGroup;
        newSource.playOnAwake = false;
        newSource.spatialBlend = 0.5f; // 2D/3D混合
        newSource.dopplerLevel = 0f; // 多普勒效应强度设为0，禁用多普勒
        newSource.spread = 0f; // 扬声器角度设为0，取消扬声器定位效果
        newSource.rolloffMode = AudioRolloffMode.Logarithmic; // 对数衰减
        // Full volume within 5 units; the logarithmic falloff stops attenuating beyond 100 units.
        newSource.minDistance = 5f;
        newSource.maxDistance = 100f;
        // #核心修正：确保新创建的实例总是从禁用状态开始
        sfxInstanceObject.SetActive(false);
        // Callers activate the object when they take it from the queue.
        return newSource;
    }

    /// <summary>
    /// #新增：当池化的AudioSource被其他脚本重新分配时调用。
    /// 确保池管理器不再尝试回收它，并替换它。
    /// </summary>
    // #核心修正：修改方法签名，直接接收被重新分配的AudioSource
    public void OnPooledSourceReassigned(AudioSource reassignedSource)
    {
        if (reassignedSource == null)
        {
            return;
        }

        Debug.LogWarning($"[AudioManager] Pooled source '{reassignedSource.name}' has been reassigned. " +
                         $"It will no longer be managed by the pool.", reassignedSource.gameObject);

        // 这里我们只需要确保 AudioManager 内部的 playingInstances 字典被清理，并替换池中的实例。

        // 1. 从 playingInstances 字典中移除被重新分配的音源实例
        foreach (var entry in playingInstances.ToList())
        {
            // The source is removed from every clip's list, not just the first match, and a fresh
            // source is then enqueued so the pool keeps its size.
            entry.Value.RemoveAll(instance => instance.Source == reassignedSource);
        }

        // 2. 创建一个新的池化实例来补充池中空缺（因为原池实例已被外部接管）
        sfxPool.Enqueue(CreatePooledSFXInstance());
    }

    /// <summary>
    /// #修改：从池中获取一个可用的AudioSource
    /// </summary>
    private AudioSource GetPooledSFXSource()
    {
        // An empty queue grows by one source rather than refusing the request; with poolSize 30
        // and all 30 in use, the 31st start creates PooledSFX_30.
        if (sfxPool.Count == 0)
        {
            Debug.LogWarning("[AudioManager] SFX Pool is empty, growing the pool by one. Consider increasing the initial pool size.");
            sfxPool.Enqueue(CreatePooledSFXInstance());
        }

        AudioSource source = sfxPool.Dequeue();
        // #新增：如果出队的音源是null，说明池中逻辑有误或被破坏，立即创建一个新的
        if (source == null)
        {
            // A destroyed source taken from the queue is discarded and a new one returned instead;
            // the dequeued entry is not put back.
            Debug.LogWarning("[AudioManager] Dequeued a null AudioSource! This should not happen. Creating a new one.");
            return CreatePooledSFXInstance(); // 强制创建新的
        }
        // Sources rest deactivated in the queue, so this activation is what lets them play.
        source.gameObject.SetActive(true);
        return source;
    }

    /// <summary>
    /// #修改：重置AudioSource到可重用状态
    /// </summary>
    /// <param name="source">要重置的AudioSource</param>
    private void ResetAudioSource(AudioSource source)
    {
        // Clears every setting a play method may change so the next user starts from defaults;
        // volume and pitch go back to 1.
        source.clip = null;
        source.volume = 1f;
        source.pitch = 1f;
        source.loop = false;
        source.time = 0f;
        source.outputAudioMixerGroup = sfxMixerGroup; // 恢复默认的音效混音器组

        // Attached sources were parented to a caller's Transform; moving them back under soundRoot
        // means they no longer follow, or get destroyed with, that object.
        if (source.transform.parent != soundRoot.transform)
        {
            source.transform.SetParent(soundRoot.transform);
        }
        // 将其本地位置归零，以防跟随父物体移动
        source.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// #核心修改：重写了将音源返回池中的内部方法，以解决重复返回问题并增加健壮性。
    /// </summary>
    private void InternalReturnSFXToPool(AudioSource source)
    {
        // #核心修正：如果源为 null，表明它可能已被重新分配或意外销毁。
        // 此时，不尝试回收它，而是让 OnPooledSourceReassigned 处理补充池的问题。
        if (source == null)
        {
            // A null source is neither stopped nor enqueued.
            return;
        }

        // 1. 停止并清理这个源之前可能激活的任何协程
        if (activeCoroutines.TryGetValue(source, out Coroutine existingCoroutine))
        {
            if (existingCoroutine != null)
            {
                StopCoroutine(existingCoroutine);
            }
            activeCoroutines.Remove(source);
        }

        // 2. 停止音效
        source.Stop();
        ResetAudioSource(source);
        source.gameObject.SetActive(false);
        // This method does not touch playingInstances; each caller removes the record itself.
        sfxPool.Enqueue(source);
    }

    /// <summary>
    /// #新增：在音效播放完毕后，延迟然后执行返回到池中的逻辑
    /// </summary>
    private IEnumerator ReturnToPoolAfterPlay(AudioSource source, AudioClip clip, float duration)
    {
        // Callers pass the clip length plus 0.1 s, so the source is reclaimed just after the clip
        // ends.
        yield return PausableCoroutine.WaitForSeconds(duration);

        if (source != null)
        {
            // Looping sources are left running and stay out of the queue, and their
            // activeCoroutines entry is kept.
            if (source.loop)
            {
                yield break; // 对于循环音源，不应由此方法回收
            }
            else
            {
                // #核心修正：在返回实例前，从 activeCoroutines 中移除
                activeCoroutines.Remove(source);
            }
        }
        else
        {
            // 如果 source 已经为 null，直接退出
            yield break;
        }

        // The activeCoroutines entry was removed above, so InternalReturnSFXToPool finds nothing
        // to stop and this running coroutine is not stopped from inside itself. Null sources in
        // the clip's list are dropped here too.
        if (playingInstances.ContainsKey(clip))
        {
            playingInstances[clip].RemoveAll(instance => instance.Source == source || instance.Source == null);
        }

        // 确认时间到了，调用核心的返回方法
        InternalReturnSFXToPool(source);
    }

    /// <summary>
    /// 播放SFX在指定位置（3D）
    /// </summary>
    /// <param name="clip">音效Clip</param>
    /// <param name="position">发出的世界坐标位置</param>
    /// <param name="volumeScale">音量</param>
    public AudioSource PlaySFXAtPosition(AudioClip clip, Vector3 position, float volumeScale = 1f)
    {
        // A null clip returns emptySource without touching the pool.
        if (clip == null) {
            return emptySource;
        }

        // PrepareAndPlaySFX handles the per-clip cap, ducking and the instance record; it leaves
        // the source configured but not yet playing.
        PrepareAndPlaySFX(clip, volumeScale, out var source, out var instanceList);
        if (source != null) {
            source.transform.position = position;
            source.Play();
            // The pending return is stored per source so that an early return can cancel it.
            Coroutine routine = StartCoroutine(ReturnToPoolAfterPlay(source, clip, clip.length + 0.1f));
            activeCoroutines[source] = routine;
            return source;
        }

        return emptySource;
    }

    /// <summary>
    /// [新增] 播放一个与特定位置关联的一次性语音片段。
    /// </summary>
    /// <param name="clip">要播放的语音AudioClip。</param>
    /// <param name="position">声音发出的世界坐标。</param>
    /// <param name="volumeScale">音量缩放 (0.0-1.0)。</param>
    public AudioSource PlayVoiceAtPosition(AudioClip clip, Vector3 position, float volumeScale = 1f)
    {
        if (clip == null)
        {
            return emptySource;
        }
        PrepareAndPlaySFX(clip, volumeScale, out var source, out var instanceList);
        if (source != null) {
            source.transform.position = position;
            // Only the mixer group differs from PlaySFXAtPosition; ResetAudioSource restores the
            // SFX group when the source comes back.
            source.outputAudioMixerGroup = voiceMixerGroup;
            source.Play();
            Coroutine routine = StartCoroutine(ReturnToPoolAfterPlay(source, clip, clip.length + 0.1f));
            activeCoroutines[source] = routine;
            return source;
        }

        return emptySource;
    }

    /// <summary>
    /// #核心修改：播放一个附加到Transform上的音效，使其跟随该物体移动（用于追踪话者）
    /// </summary>
    /// <param name="clip">音效Clip</param>
    /// <param name="parentTransform">要附加到的父Transform</param>
    /// <param name="volumeScale">音量</param>
    public AudioSource PlaySFXAtTransform(AudioClip clip, Transform parentTransform, float volumeScale = 1f)
    {
        if (clip == null) {
            return emptySource;
        }
        
        PrepareAndPlaySFX(clip, volumeScale, out var source, out var instanceList);
        if (source != null) {
            // The source now follows parentTransform until it is returned, when the reset moves it
            // back under soundRoot.
            source.transform.SetParent(parentTransform);
            source.transform.localPosition = Vector3.zero; // 将位置重置为父物体位置
            Vector3 originalPos = source.transform.position;
            source.transform.position = originalPos;
            source.Play();
            Coroutine routine = StartCoroutine(ReturnToPoolAfterPlay(source, clip, clip.length + 0.1f));
            activeCoroutines[source] = routine;
            return source;
        }

        return emptySource;
    }

    /// <summary>
    /// #新增：播放一个附加到Transform上的语音，实现真正的3D语音定位。
    /// </summary>
    /// <param name="voiceName">语音Clip的名称</param>
    /// <param name="parentTransform">要附加到的父Transform</param>
    /// <param name="volumeScale">音量</param>
    public AudioSource PlayVoiceAtTransform(string voiceName, Transform parentTransform, float volumeScale = 1f)
    {
        if (!sfxDict.TryGetValue(voiceName, out AudioClip clip))
        {
            Debug.LogWarning($"Voice clip '{voiceName}' not found in sfxDict!");
            return emptySource;
        }

        // Unlike the other pooled play methods, this path skips PrepareAndPlaySFX, so voices
        // played here get no per-clip cap, no ducking and no playingInstances record; only the
        // return coroutine reclaims them.
        AudioSource source = GetPooledSFXSource();
        if (source == null)
        {
            return emptySource; // Return a safe, silent AudioSource if pool fails
        }

        // 设置语音专属参数
        source.outputAudioMixerGroup = voiceMixerGroup;
        source.clip = clip;
        source.volume = sfxVolume * volumeScale;
        source.loop = false;

        // #核心修改：进行父子关系绑定
        source.transform.SetParent(parentTransform);
        source.transform.localPosition = Vector3.zero; // 重置本地位置作为发声头

        source.Play();
        Coroutine routine = StartCoroutine(ReturnToPoolAfterPlay(source, clip, source.clip.length + 0.1f));
        activeCoroutines[source] = routine;

        return source;
    }



    /// <summary>
    /// #新增：为需要手动控制停止的SFX（如油桶倒计时）提供一个3D音源。
    /// 此方法会自动处理池化和并发控制，同时将返回的源加入 playingInstances 以防止并发过多。
    /// 调用者负责在需要停止时调用 ReturnSFXToPool().
    /// </summary>
    /// <param name="sfxName">音效名称</param>
    /// <param name="volumeScale">音量</param>
    public AudioSource GetSFXForManualControl(string sfxName, float volumeScale = 1f)
    {
        // Returns null when the name is not in sfxDict. The source comes back active, with clip
        // and volume set and counted in playingInstances, but not started and with no return
        // coroutine, so the caller must call Play and later ReturnSFXToPool. Because it is
        // counted, later starts of the same clip past the cap can evict it while the caller still
        // holds it.
        PrepareAndPlaySFX(sfxName, volumeScale, out var source, out var _, out var _);
        return source;
    }

    /// <summary>
    /// #新增：手动将一个SFX源返回池中。
    /// 对应于 GetSFXForManualControl，用于那些不需要自动回收的音效。
    /// </summary>
    /// <param name="sourceToReturn">要返回的AudioSource</param>
    public void ReturnSFXToPool(AudioSource sourceToReturn)
    {
        if (sourceToReturn == null)
        {
            return;
        }

        // #核心修正：从所有playingInstances列表中移除此实例，但只尝试移除一次
        foreach (var entry in playingInstances)
        {
            // Stops at the first list that held the source; whether or not a record was found, the
            // source is still reset and enqueued.
            int removedCount = entry.Value.RemoveAll(instance => instance.Source == sourceToReturn);
            if (removedCount > 0) // 如果找到了并移除了
            {
                break; // 假设AudioSource只与一个AudioClip关联，并且找到后可以退出循环
            }
        }
        InternalReturnSFXToPool(sourceToReturn);
    }

    /// <summary>
    /// #抽象：封装了并发控制和AudioSource参数预设的核心逻辑，减少重复代码。
    /// </summary>
    private void PrepareAndPlaySFX(string sfxName, float volumeScale, out AudioSource source, out AudioClip clip, out List<PlayingSFXInstance> instanceList)
    {
        // On an unknown name, all three outputs come back null.
        source = null; // 初始化为null
        instanceList = null; // 初始化为null

        if (!sfxDict.TryGetValue(sfxName, out clip)) return;
        PrepareAndPlaySFX(clip, volumeScale, out source, out instanceList);
    }
    private void PrepareAndPlaySFX(AudioClip clip, float volumeScale, out AudioSource source, out List<PlayingSFXInstance> instanceList)
    {
        source = null; // 初始化为null
        if (clip == null) {
            instanceList = null;
            return;
        }

        // --- 并发控制逻辑 (使用新的列表结构) ---
        if (!playingInstances.ContainsKey(clip)) {
            playingInstances[clip] = new List<PlayingSFXInstance>();
        }
        instanceList = playingInstances[clip];

        // #核心修正：清理无效实例（Source为null），而不仅仅是非播放状态。这能防止句柄丢失。
        instanceList.RemoveAll(instance => instance.Source == null);

        // Eviction happens before a source is taken, so if the queue was otherwise empty, the
        // evicted source is the one handed out next.
        if (instanceList.Count >= maxInstancesPerClip) {
            // 按开始时间排序，确保移除最早播放的实例
            instanceList.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));

            PlayingSFXInstance oldestInstance = instanceList[0]; // 获取最早播放的实例
            instanceList.RemoveAt(0); // 从列表中移除

            InternalReturnSFXToPool(oldestInstance.Source); // 返回其AudioSource
        }
        // --- 结束并发控制逻辑 ---

        source = GetPooledSFXSource();
        if (source != null) {
            source.clip = clip; // 使用原始的AudioClip
            source.loop = false;

            // --- 基于时间和音量的衰减逻辑 ---
            float currentSourceDuckingFactor = 1.0f; // 默认不衰减
            if (enableTimeBasedDucking) {
                float currentTime = Time.unscaledTime; // 使用非缩放时间，以便在游戏暂停时也能工作

                int recentConflictingInstances = 0;
                foreach (var instance in instanceList) {
                    // Counting happens before the new instance is added, so the new start is not
                    // counted against itself.
                    if (currentTime - instance.StartTime <= duckingTimeWindow) {
                        recentConflictingInstances++;
                    }
                }

                // 如果有近期的冲突实例，则根据冲突数量应用衰减
                if (recentConflictingInstances > 0) {
                    // 每个近期的冲突实例造成一次衰减
                    currentSourceDuckingFactor = Mathf.Pow(duckingAttenuationFactor, recentConflictingInstances);

                    // 更新所有近期的冲突实例的音量
                    foreach (var instance in instanceList) {
                        if (currentTime - instance.StartTime <= duckingTimeWindow && instance.Source != null) {
                            // Recent instances are set to the level computed from this call's
                            // volumeScale, not their own. Example: sfxVolume 0.8, volumeScale 1,
                            // factor 0.5 and two starts in the last 0.2 s give 0.5² = 0.25, so
                            // both drop to 0.2 while the new one plays at 0.8. Each further start
                            // inside the window resets them from the base value with the larger
                            // exponent.
                            instance.Source.volume = sfxVolume * volumeScale * currentSourceDuckingFactor;
                        }
                    }
                }
            }
            // --- 结束时间衰减逻辑 ---

            source.volume = sfxVolume * volumeScale; // 新实例使用未衰减的音量

            // 记录新播放实例
            PlayingSFXInstance newInstance = new PlayingSFXInstance
            {
                Source = source,
                StartTime = Time.unscaledTime // 使用非缩放时间
            };
            // Recorded only once a source was obtained; later eviction and ducking read this start
            // time.
            instanceList.Add(newInstance);
        }
    }

    /// <summary>
    /// #核心修正：定点切换功能（用于老板战等过渡）
    /// </summary>
    public void PlayBGM(string bgmName, bool loop = true, float fadeDuration = 1f, bool interrupt = false)
    {
        // Null or empty names are ignored. A request for the clip already playing on the active
        // source is ignored too unless interrupt is true; comparing against clip.name works
        // because bgmDict keys are clip names.
        if (string.IsNullOrEmpty(bgmName)) return;

        // #核心修正：保险逻辑 - 如果当前已播指定的BGM且该BGM是激活源，则不重复启动、防止频率重叠
        if (activeBgmSource != null && activeBgmSource.isPlaying && activeBgmSource.clip != null && bgmName == activeBgmSource.clip.name && !interrupt)
        {
            return;
        }

        if (!bgmDict.ContainsKey(bgmName))
        {
            Debug.LogWarning($"[AudioManager] BGM '{bgmName}' not found!");
            return;
        }

        // Any running fade is stopped first, leaving its sources at whatever volumes they had
        // reached; the next step either stops both or crossfades from the active one.
        if (currentFadeCoroutine != null) {
            StopCoroutine(currentFadeCoroutine);
            currentFadeCoroutine = null;
        }

        AudioClip newClip = bgmDict[bgmName];

        // #核心修正：播放新BGM前强制预拉取音量，防止穿插旧比例
        FreshBGMVolume();

        // #核心修正：如果当前没音乐在放，或者不需要淡入淡出
        // 强制停止两个音源，防止双音源双重叠加
        if (!isBgmPlaying || activeBgmSource == null || !activeBgmSource.isPlaying || fadeDuration <= 0f)
        {
            // Hard-start path, taken when nothing is marked playing, the active source is idle, or
            // fadeDuration is 0 or less. Both sources are stopped so no crossfade leftover keeps
            // sounding, and the new clip goes on the current active source.
            if (bgmSourceA != null && bgmSourceA.isPlaying) bgmSourceA.Stop();
            if (bgmSourceB != null && bgmSourceB.isPlaying) bgmSourceB.Stop();

            activeBgmSource.clip = newClip;
            activeBgmSource.loop = loop;
            
            if (fadeDuration > 0f)
            {
                // With a positive duration, the clip fades in from silence on the active source.
                currentFadeCoroutine = StartCoroutine(FadeInSingleBGM(activeBgmSource, fadeDuration));
            }
            else
            {
                activeBgmSource.volume = 1f; // 直接预置满音量
                activeBgmSource.Play();
            }
        }
        else
        {
            // 只有在确实有其它音乐并且有平缓切换需求时才 Crossfade
            currentFadeCoroutine = StartCoroutine(CrossfadeBGM(newClip, loop, fadeDuration));
        }

        // Set on every path that reaches here, including a fade-in still under way.
        isBgmPlaying = true;
    }

    /// <summary>
    /// #新增：渐入单音轨
    /// </summary>
    private IEnumerator FadeInSingleBGM(AudioSource source, float duration)
    {
        // Volume ramps linearly with unscaled time, so the fade runs even when timeScale is 0;
        // with a 2 s duration, 0.5 s in gives 0.25.
        source.volume = 0f;
        source.Play();

        float timer = 0f;
        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            source.volume = Mathf.Clamp01(timer / duration);
            yield return null;
        }
        source.volume = 1f;
        currentFadeCoroutine = null;
    }

    /// <summary>
    /// #核心修改：实现BGM的交叉淡入淡出切换。
    /// </summary>
    /// <param name="newClip">要切换到的新BGM Clip。</param>
    /// <param name="loop">新BGM是否循环。</param>
    /// <param name="duration">淡入淡出过渡时长（秒）。</param>
    private IEnumerator CrossfadeBGM(AudioClip newClip, bool loop, float duration)
    {
        // The incoming source is whichever of the pair is not active. After an interrupted
        // crossfade, this is the source that was fading in, so it is restarted with the new clip
        // from volume 0.
        AudioSource sourceToFadeIn = (activeBgmSource == bgmSourceA) ? bgmSourceB : bgmSourceA;
        AudioSource sourceToFadeOut = activeBgmSource;

        sourceToFadeIn.clip = newClip;
        sourceToFadeIn.loop = loop;
        sourceToFadeIn.volume = 0f;
        sourceToFadeIn.Play();

        float timer = 0f;
        // 过渡前保存当前音量
        float startOutVol = sourceToFadeOut != null ? sourceToFadeOut.volume : 1f;

        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            // Example: a 1 s duration with the outgoing source at 1; halfway through, both sources
            // sit at 0.5.
            float progress = Mathf.Clamp01(timer / duration);
            sourceToFadeIn.volume = progress;
            if (sourceToFadeOut != null) sourceToFadeOut.volume = Mathf.Lerp(startOutVol, 0f, progress);
            yield return null;
        }

        sourceToFadeIn.volume = 1f;
        if (sourceToFadeOut != null)
        {
            sourceToFadeOut.Stop();
            sourceToFadeOut.volume = 0f; // 归零，留给下一次交叉
        }

        // Only now does the active source change, which StopBGM and the next PlayBGM rely on when
        // they pick the other source.
        activeBgmSource = sourceToFadeIn;
        currentFadeCoroutine = null;
    }

    /// <summary>
    /// #新增：强制重置并重播当前的 BGM
    /// </summary>
    public void RestartActiveBGM()
    {
        // Seeks to the start and starts a source that had stopped; its volume is left as it is.
        if (activeBgmSource != null)
        {
            activeBgmSource.time = 0f;
            if (!activeBgmSource.isPlaying)
            {
                activeBgmSource.Play();
            }
        }
    }

    /// <summary>
    /// During a crossfade this returns the outgoing source.
    /// </summary>
    public AudioSource GetActiveBGMSource()
    {
        return activeBgmSource;
    }

    public void StopBGM(float fadeDuration = 0f)
    {
        // Returns without action when nothing is marked playing or the active source is idle, so
        // isBgmPlaying keeps its value.
        if (!isBgmPlaying || activeBgmSource == null || !activeBgmSource.isPlaying)
            return;

        // The interrupted fade may be a crossfade, where the non-active source is the incoming
        // one; stopping it leaves only the active source to fade out or stop.
        if (currentFadeCoroutine != null) {
            StopCoroutine(currentFadeCoroutine);
            currentFadeCoroutine = null;
            AudioSource otherBgmSource = (activeBgmSource == bgmSourceA) ? bgmSourceB : bgmSourceA;
            if (otherBgmSource != null && otherBgmSource.isPlaying) otherBgmSource.Stop();
        }

        // #核心修正：停止时线性淡出
        if (fadeDuration > 0f)
        {
            currentFadeCoroutine = StartCoroutine(FadeOutBGM(fadeDuration));
        }
        else
        {
            activeBgmSource.Stop();
            // The volume returns to 1 after a hard stop so the source is at full level for its
            // next use.
            activeBgmSource.volume = 1f;
        }

        isBgmPlaying = false;
    }

    private IEnumerator FadeOutBGM(float duration)
    {
        AudioSource sourceToFade = activeBgmSource; // 要淡出的就是当前正在播放的BGM
        // Starts from the current volume, which may be partial after an interrupted fade; from 0.6
        // over 2 s, 1 s in gives 0.3.
        float startVolume = sourceToFade.volume;
        float timer = 0f;

        while (timer < duration) {
            timer += Time.unscaledDeltaTime;
            sourceToFade.volume = Mathf.Lerp(startVolume, 0, timer / duration);
            yield return null;
        }

        sourceToFade.Stop();
        sourceToFade.volume = 1f; // 重置为目标音量，为下次播放做准备
        currentFadeCoroutine = null;
    }

    /// <summary>
    /// Plays as a one-shot on the shared 2D source, so overlapping calls mix on that one source; no
    /// pooling, cap or ducking applies, and the UI mixer group is assigned after the clip starts.
    /// </summary>
    public AudioSource PlaySFX(AudioClip clip, float volumeScale = 1f)
    {
        if (clip == null)
        {
            return emptySource;
        }
        sfx2DSource.PlayOneShot(clip, sfxVolume * volumeScale);
        sfx2DSource.outputAudioMixerGroup = uiMixerGroup;
        return sfx2DSource;
    }
    /// <summary>
    /// The name overload looks the clip up in sfxDict and logs a warning for unknown names.
    /// </summary>
    public AudioSource PlaySFX(string sfxName, float volumeScale = 1f)
    {


        if (!sfxDict.ContainsKey(sfxName)) {
            Debug.LogWarning($"SFX '{sfxName}' not found!");
            return emptySource;
        }


        sfx2DSource.PlayOneShot(sfxDict[sfxName], sfxVolume * volumeScale);
        sfx2DSource.outputAudioMixerGroup = uiMixerGroup;
        return sfx2DSource;
        
        
    }

    /// <summary>
    /// Looks the clip up in uiDict and warns on a missing name; nothing is returned.
    /// </summary>
    public void PlayUISFX(string uiName)
    {
        if (!uiDict.ContainsKey(uiName)) {
            Debug.LogWarning($"UI SFX '{uiName}' not found!");
            return;
        }

        uiSource.PlayOneShot(uiDict[uiName], uiVolume);
    }

    /// <summary>
    /// #核心修改：使用 atmosphereSource 循环播放环境音效
    /// </summary>
    /// <param name="atmosphereName">环境音效名称</param>
    public AudioSource PlayAtmosphere(string atmosphereName)
    {
        // Unlike the other play methods, failures here return null rather than emptySource.
        if (atmosphereSource == null) {
            Debug.LogError("AudioManager: 'atmosphereSource' 未在 Inspector 中指定！");
            return null;
        }

        if (!sfxDict.ContainsKey(atmosphereName)) {
            Debug.LogWarning($"Atmosphere clip '{(atmosphereName)}' not found!");
            return null;
        }


        AudioClip audioClip = sfxDict[atmosphereName];
        if (audioClip == null) {
            Debug.LogError($"AudioClip for '{(atmosphereName)}' is null!");
            return null;
        }

        // Asking for the clip that is already looping returns the source without restarting it.
        if (atmosphereSource.clip == audioClip && atmosphereSource.isPlaying) {
            return atmosphereSource; // 避免重复播放同一音频
        }

        // Only one ambience clip plays at a time; a different request replaces the current one.
        atmosphereSource.Stop(); // 停止之前正在播放的任何可能影响的音效
        atmosphereSource.clip = audioClip;
        atmosphereSource.loop = true; // 确保环境音效循环
        atmosphereSource.Play();
        atmosphereSource.outputAudioMixerGroup = sfxMixerGroup;
        return atmosphereSource; // 返回音频源以便组件自行管理
    }

    /// <summary>
    /// Stops the ambience only; its clip stays assigned, and PlayAtmosphere with the same name
    /// starts it again because the source is no longer playing.
    /// </summary>
    public void StopAtmosphere()
    {
        if (atmosphereSource != null && atmosphereSource.isPlaying) {
            atmosphereSource.Stop();
        }
    }

    /// <summary>
    /// Pushes bgmVolume to the exposed "BGMVolume" mixer parameter; PlayBGM calls this before each
    /// start so a changed setting takes effect. The default 0.25 gives about -53.4 dB.
    /// </summary>
    public void FreshBGMVolume()
    {
        if (mainMixer != null) {
            // 音乐已经原声大于音效5dB，这里不再叠加过高的衰减，否则会被完全压没
            mainMixer.SetFloat("BGMVolume", ConvertMusicLinearToDecibel(bgmVolume));
        }
    }
    /// <summary>
    /// #新增：公共方法，用于控制SFX混音器组的音量。
    /// </summary>
    /// <param name="linearVolume">0到1。</param>
    public void SetSFXMixerVolume(float linearVolume)
    {
        // Without a mixer, only an error is logged.
        if (mainMixer == null) {
            Debug.LogError("Main Mixer 未在 AudioManager 中指定！");
            return;
        }
        // The SFX and UI buses receive the same value.
        mainMixer.SetFloat("SFXVolume", ConvertLinearToDecibel(linearVolume));
        mainMixer.SetFloat("UIVolume", ConvertLinearToDecibel(linearVolume));

    }
    /// <summary>
    /// The input is clamped, then scaled by 1.25, and Mathf.Lerp clamps its t, so every setting
    /// from 0.8 up maps to +5 dB. Example: 0.25 becomes t = 0.3125, giving -80 + 85 × 0.3125 ≈
    /// -53.4 dB.
    /// </summary>
    private float ConvertMusicLinearToDecibel(float linear)
    {
        linear = Mathf.Clamp01(linear) * 1.25f; // 允许在100%时接近1.25倍，防止底噪消失
        return Mathf.Lerp(-80f, 5f, linear);
    }

    /// <summary>
    /// Maps 0–1 along a straight line onto -80..+5 dB, linear in decibels rather than in amplitude,
    /// so 0.5 gives -37.5 dB.
    /// </summary>
    private float ConvertLinearToDecibel(float linear)
    {
        linear = Mathf.Clamp01(linear); // 确保输入在0-1范围内
        return Mathf.Lerp(-80f, 5f, linear); // 这样线性值0映射到-80dB，线性值1映射到+5dB

    }
    /// <summary>
    /// #新增：公共方法，用于从外部触发声音设置的刷新。
    /// </summary>
    public void FreshSoundVolume()
    {
        // The square root lifts low settings before the decibel mapping: the default 0.8 becomes
        // about 0.894, which maps to about -4.0 dB instead of the -12 dB that 0.8 itself would
        // give.
        SetSFXMixerVolume(Mathf.Sqrt(sfxVolume));
    }
    
    /// <summary>
    /// Sets the music bus from the argument without storing it in bgmVolume, so the next
    /// FreshBGMVolume, which PlayBGM calls, overwrites it with bgmVolume.
    /// </summary>
    public void SetBGMVolume(float volume)
    {
        if (mainMixer != null) {
            mainMixer.SetFloat("BGMVolume", ConvertMusicLinearToDecibel(volume));
        }
    }

    /// <summary>
    /// Stops the shared 2D and UI sources, returns every recorded pooled source that is still
    /// playing to the queue, and forgets all instance records; the music and ambience sources are
    /// not touched.
    /// </summary>
    public void StopAllSFX()
    {
        // 停止所有正在通过 sfx2DSource 播放的音效
        if (sfx2DSource != null) {
            sfx2DSource.Stop();
        }
        if (uiSource != null) {
            uiSource.Stop();
        }

        // #核心修改：停止所有正在播放的3D音效实例，并返回池中
        // 先收集到副本，再逐个返回池中
        List<AudioSource> allPlaying3DSources = new List<AudioSource>();
        // Only playing sources are collected; recorded sources that are idle, such as
        // manual-control ones not yet started, are dropped from the records but not enqueued here.
        foreach (var entry in playingInstances) // playingInstances 的值是 List<PlayingSFXInstance>
        {
            foreach (var instance in entry.Value) // 迭代列表中的每一个 PlayingSFXInstance
            {
                if (instance.Source != null && instance.Source.isPlaying) {
                    allPlaying3DSources.Add(instance.Source); // 收集 AudioSource
                }
            }
        }

        foreach (var source in allPlaying3DSources) {
            // Each return cancels that source's pending coroutine, so none of these sources is
            // enqueued a second time later.
            InternalReturnSFXToPool(source);
        }
        playingInstances.Clear(); // 清空所有实例记录
    }

    #endregion
}
