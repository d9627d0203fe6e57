/*
 * Drives global slow motion from one scene singleton by writing Time.timeScale and
 * Time.fixedDeltaTime, reached through three static triggers. A timed base scale is the level
 * every other effect returns to. A hit stop drops to 2% speed and then can run fast to make up the
 * lost game time. A hard freeze, single-player only like hit stop, holds near zero until a
 * real-time wake-up moment. The two state flags let each coroutine avoid overwriting a stronger
 * effect, every wait counts real time so near-zero scales cannot stall it, and Update resets
 * everything once the game reports game over.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Negative order runs this Awake ahead of default-order scripts, so Instance is set before their
/// Awake runs.
/// </summary>
[DefaultExecutionOrder(-10)]
public class HitStopController : MonoBehaviour
{
    public static HitStopController Instance { get; private set; }

    [Header("游戏状态依赖")]
    public InGameEvents ingameEvent; // 拖入 InGameEvents 引用
    /// <summary>
    /// Captured before any scaling, because ApplyTimeScale multiplies this value by the current
    /// scale.
    /// </summary>
    private float originalFixedDeltaTime;

    // 基础状态
    private bool isProcessingNormalHitStop = false;
    private bool isHardFreezing = false;
    /// <summary>
    /// Real-time moment the hard freeze ends; 0 when idle, and only pushed later while a freeze
    /// runs.
    /// </summary>
    private float hardFreezeWakeUpTime = 0f;

    // 协程句柄
    private Coroutine activeNormalHitStopCoroutine;
    private Coroutine activeTimeScaleCoroutine;

    // 定格时极小时间值 (0.02f = 2%速度，肉眼可见的极慢动作)
    private const float MIN_TIMESCALE_DURING_FREEZE = 0.02f;

    /// <summary>
    /// Scale that a hit stop or hard freeze returns to when it ends; 1 unless a timed effect is
    /// active.
    /// </summary>
    private float currentBaseTimeScale = 1f;
    private float preSleepTimeScale = 1f;

    void Awake()
    {
        // The first instance becomes the singleton; any later copy destroys its own GameObject.
        if (Instance == null)
        {
            Instance = this;
            originalFixedDeltaTime = Time.fixedDeltaTime;

            // 如果没手动拖，尝试自动从 GamePlaySettings 获取
            if (ingameEvent == null && GlobalSettings.GamePlaySettings.gameProgressScr != null)
            {
                ingameEvent = GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents;
            }
        }
        else
        {
            Destroy(gameObject);
        }
    }

    static bool IsMultiplayer()
    {
        return !GlobalSettings.GamePlaySettings.gameProgressScr.isSinglePlayer;
    }

    void Update()
    {
        // 如果当前有任何时间干预在进行
        if (isHardFreezing || isProcessingNormalHitStop || currentBaseTimeScale != 1.0f)
        {
            // 如果游戏结束了 (isGameOver 为 true)，立刻强行重置为1.0
            if (ingameEvent != null && ingameEvent.isGameOver)
            {
                ForceRestoreTime();
            }
        }
    }

    // -------------------------------------------------------------
    // 静态入口方法
    // -------------------------------------------------------------

    public static void TriggerTimeScaleEffect(float targetScale, float realTimeDuration)
    {
        // 【核心锁】如果实例不存在 OR 游戏已结束 -> 静默拒绝
        if (Instance == null || (Instance.ingameEvent != null && Instance.ingameEvent.isGameOver)) return;

        Instance.StartTimeScaleCoroutine(targetScale, realTimeDuration);
    }

    public static void TriggerTrueSleep(float duration)
    {
        if (IsMultiplayer()) { return; }

        // 【核心锁】
        if (Instance == null || (Instance.ingameEvent != null && Instance.ingameEvent.isGameOver)) return;

        // Overlapping sleeps merge: a 0.5 s sleep at t=10 and a 0.2 s sleep at t=10.1 both end at
        // 10.5, and only the first call starts the routine.
        float newWakeUpTime = Time.realtimeSinceStartup + duration;

        Instance.hardFreezeWakeUpTime = Mathf.Max(Instance.hardFreezeWakeUpTime, newWakeUpTime);

        if (!Instance.isHardFreezing)
        {
            Instance.StartCoroutine(Instance.HardFreezeRoutine());
        }
    }

    public static void TriggerHitStop(float freezeDuration, bool compensateTime = true)
    {
        if (IsMultiplayer()) { return; }

        if (Instance != null)
        {
            // 【核心锁】
            if (Instance.ingameEvent == null || !Instance.ingameEvent.isGameOver)
            {
                Instance.StartHitStopCoroutine(freezeDuration, compensateTime);
            }
        }
    }

    void StartTimeScaleCoroutine(float targetScale, float duration)
    {
        // A new timed scale cancels the old wait, so the earlier effect never resets the base to 1
        // over the new one.
        if (activeTimeScaleCoroutine != null)
        {
            StopCoroutine(activeTimeScaleCoroutine);
        }
        activeTimeScaleCoroutine = StartCoroutine(DoTimeScaleSequence(targetScale, duration));
    }

    IEnumerator DoTimeScaleSequence(float targetScale, float duration)
    {
        currentBaseTimeScale = targetScale;

        // While a hit stop or hard freeze holds time, only the base is stored, and that effect
        // applies it when it ends.
        if (!isProcessingNormalHitStop && !isHardFreezing)
        {
            ApplyTimeScale(currentBaseTimeScale);
        }

        yield return new WaitForSecondsRealtime(duration);

        currentBaseTimeScale = 1.0f;

        if (!isProcessingNormalHitStop && !isHardFreezing)
        {
            ApplyTimeScale(1.0f);
        }
        activeTimeScaleCoroutine = null;
    }

    IEnumerator HardFreezeRoutine()
    {
        isHardFreezing = true;

        // 不使用 0.0f，而是极小值 0.0001f，
        // 让动画和寻路以极慢的速度继续更新，而不是彻底停止。
        preSleepTimeScale = Time.timeScale;
        // Set directly rather than through ApplyTimeScale, so fixedDeltaTime keeps its previous
        // value during the freeze.
        Time.timeScale = 0.0001f;

        // Rechecked every frame against real time, so a later deadline from TriggerTrueSleep
        // extends the wait.
        while (Time.realtimeSinceStartup < hardFreezeWakeUpTime)
        {
            yield return null;
        }



        if (isProcessingNormalHitStop)
        {
            ApplyTimeScale(currentBaseTimeScale);
        }
        else
        {
            ApplyTimeScale(currentBaseTimeScale);
        }

        isHardFreezing = false;
        hardFreezeWakeUpTime = 0f;
    }

    // =============================================================
    // 对内逻辑 (Hit Stop)
    // =============================================================

    void StartHitStopCoroutine(float freezeDuration, bool compensateTime, float customSpeedFactor = -1f)
    {
        // A hard freeze outranks hit stop: requests during it are dropped, not queued.
        if (isHardFreezing) return;

        // A new hit stop replaces a running one and restarts the freeze from the beginning.
        if (isProcessingNormalHitStop && activeNormalHitStopCoroutine != null)
        {
            StopCoroutine(activeNormalHitStopCoroutine);
        }

        float chosenSpeedFactor = -1f;
        if (compensateTime)
        {
            chosenSpeedFactor = customSpeedFactor > 0f ? customSpeedFactor : CalculateSpeedFactor(freezeDuration);
        }

        activeNormalHitStopCoroutine = StartCoroutine(DoHitStopSequence(freezeDuration, compensateTime, chosenSpeedFactor));
    }

    IEnumerator DoHitStopSequence(float freezeDuration, bool compensateTime, float speedFactor)
    {
        isProcessingNormalHitStop = true;

        // 定格时使用 0.02f (2%)，画面以极慢速度继续运动而不是完全静止
        ApplyTimeScale(MIN_TIMESCALE_DURING_FREEZE);

        float elapsed = 0f;
        while (elapsed < freezeDuration)
        {
            // Counted in unscaled time, so the freeze lasts freezeDuration real seconds even at 2%
            // speed.
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        if (compensateTime && speedFactor > 0f)
        {
            // Running at speedFactor for freezeDuration/speedFactor real seconds advances game
            // time by about freezeDuration, e.g. 0.15 s at 3.5x lasts about 0.043 s.
            float comp_duration = freezeDuration / speedFactor;
            if (!isHardFreezing) ApplyTimeScale(speedFactor);

            elapsed = 0f;
            while (elapsed < comp_duration)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // If a hard freeze started meanwhile, that freeze restores the base scale itself.
        if (!isHardFreezing) ApplyTimeScale(currentBaseTimeScale);
        isProcessingNormalHitStop = false;
        activeNormalHitStopCoroutine = null;
    }

    // =============================================================
    // 全局工具方法
    // =============================================================

    void ApplyTimeScale(float scale)
    {
        Time.timeScale = Mathf.Max(0.0001f, scale);
        // Scaling the physics step with timeScale keeps physics steps per real second constant,
        // e.g. 0.02 at scale 0.02 gives 0.0004; the 0.0001 floor keeps the step above zero.
        Time.fixedDeltaTime = originalFixedDeltaTime * Time.timeScale;
    }

    float CalculateSpeedFactor(float duration)
    {
        // Longer freezes get faster catch-up: 0 s gives 2.5x, 0.15 s gives 3.5x, and 0.3 s or more
        // gives 4.5x.
        return Mathf.Lerp(2.5f, 4.5f, Mathf.Clamp01(duration / 0.3f));
    }

    public void ForceRestoreTime()
    {
        // Stopping every coroutine ends all effects without their own restore steps, so the flags
        // and scale are reset by hand below.
        StopAllCoroutines();
        activeTimeScaleCoroutine = null;
        activeNormalHitStopCoroutine = null;

        isProcessingNormalHitStop = false;
        isHardFreezing = false;
        hardFreezeWakeUpTime = 0f;
        currentBaseTimeScale = 1.0f;

        ApplyTimeScale(1.0f);
    }
}
