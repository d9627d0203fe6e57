/*
 * Time-stop skill: a cast action-locks the caster and gives an invincibility buff lasting
 * stopDuration plus one second, then plays the animation, text and sound. After castLockDuration,
 * it calls DoBulletTime with timeScaleAmount and stopDuration and waits stopDuration in real time.
 * That wait uses WaitForSecondsRealtime, which ignores Time.timeScale, so slowed time does not
 * stretch it. Coroutines are tracked per caster instance ID in _activeCoroutines. The finally
 * block clears the action flag, removes the buff if one was given, and drops the entry.
 */
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using GlobalSettings;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewTimeStopSkill", menuName = "自定义技能/英雄-时空律动")]
public class HeroSkill_TimeStop : SkillBase
{
    [Header("时间停止配置")]
    public float stopDuration = 5f;               // 时间停止持续时间
    /// <summary>
    /// Passed to DoBulletTime as the slowed time rate.
    /// </summary>
    public float timeScaleAmount = 0.01f;          // 时间速度倍率
    /// <summary>
    /// Used both as the unoperable time and as the wait before time stops.
    /// </summary>
    public float castLockDuration = 0.3f;          // 施法锁

    // 缓存激活的协程，防止重复触发
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    [Header("增益配置")]
    public GameObject invincibleBuffPrefab;        // 无敌Buff预制体

    [Header("视觉与音效")]
    public AnimationClip castAnimation;             // 施法动画
    public AudioClip timeStopSFX;                   // 时间停止音效

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // IsActive blocks a second cast while this caster's run is tracked.
        if (caller == null || IsActive(caller)) return;

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        if (chrScr == null || chrScr.healthReal <= 0 || chrScr.isPause) return;
        
        // 检查进攻方team
        if (chrScr.team != 1) Debug.LogWarning("TimeStop 技能施放者 team 不是 1，可能导致自身也被减速！");

        // The coroutine runs on the character, keyed by the caster's instance ID.
        var coroutine = chrScr.StartCoroutine(TimeStopSequence(chrScr));
        _activeCoroutines[caller.GetInstanceID()] = coroutine;
    }

    /// <summary>
    /// 核心协程
    /// </summary>
    private IEnumerator TimeStopSequence(Basic_CharactorController chrScr)
    {
        // The ID is cached so the finally block can remove the entry without touching the
        // character.
        int callerId = chrScr.gameObject.GetInstanceID();
        Basic_Buff invincBuff = null;

        try
        {
            chrScr.SetAction(true);
            // UnoperableAdd receives the same value as the wait below, so control returns around
            // when time stops.
            chrScr.UnoperableAdd(castLockDuration);

            // --- 视觉表现 ---
            if (castAnimation != null)
            {
                Controller2D.QuickChangeAnimation(chrScr, castAnimation, chrScr._animator, 2f);
            }

            GamePlaySettings.inGameEvents.inGameUI.FlowText(
                GamePlaySettings.inGameEvents.inGameUI.slowText,
                chrScr.gameObject,
                Color.red,
                GamePlaySettings.GetGameString(nameID),
                35
            );

            // --- 获得无敌Buff ---
            if (invincibleBuffPrefab != null)
            {
                invincBuff = Battle.GiveBuff(invincibleBuffPrefab, chrScr, chrScr);
                if (invincBuff != null)
                {
                    // With the default of 5 s, the buff lasts 6 s, one second longer than the
                    // real-time wait.
                    invincBuff.duration = stopDuration+1f;
                }
            }

            // --- 播放音效 ---
            if (timeStopSFX != null)
            {
                AudioManager.Instance.PlaySFXAtPosition(timeStopSFX, chrScr.transform.position);
            }

            // --- 4. 施法前摇 ---
            yield return PausableCoroutine.WaitForSeconds(castLockDuration);
            // The action flag is released before time stops, so the caster can act during the
            // stop.
            chrScr.SetAction(false);

            // --- 触发时间停止 ---
            GamePlaySettings.inGameEvents.DoBulletTime(timeScaleAmount, stopDuration);

            // 协程等待
            yield return new WaitForSecondsRealtime(stopDuration);
            
        }
        // 技能协程结束时执行的恢复逻辑
        finally
        {
            // 确保角色状态恢复
            if (chrScr != null)
            {
                // The action flag is cleared again in case the run ended before the earlier
                // release.
                chrScr.SetAction(false);
                // 移除无敌Buff
                if (invincBuff != null)
                {
                    // The buff is removed at the end of the wait, before its own extra second
                    // would run out.
                    chrScr.buffManager.RemoveBuff(invincBuff);
                }
            }
            
            // 清理协程记录
            _activeCoroutines.Remove(callerId);
        }
    }

    /// <summary>
    /// 外部中断
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        // Does nothing unless this caster has a tracked run.
        if (caller == null) return;
        
        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out Coroutine routine))
        {
            // 尝试停止角色拥有的协程（如果是挂在角色身上的）
            var owner = caller.GetComponent<Basic_CharactorController>();
            // The coroutine is stopped on the character that started it, and the action lock is
            // released here. The buff is not restored here.
            if (owner != null)
            {
                owner.StopCoroutine(routine);
                owner.SetAction(false);
            }
            
            // 从列表移除
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// 检查技能是否正在运行
    /// </summary>
    public override bool IsActive(GameObject caller)
    {
        // Reports true from DoSkill until the finally block or CancelSkill removes the entry.
        return caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());
    }

    public override void Reset()
    {
        // Clears the tracking table only; running coroutines keep going.
        _activeCoroutines.Clear();
    }

}
