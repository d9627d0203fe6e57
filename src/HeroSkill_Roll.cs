/*
 * The roll skill dashes the caster in a chosen direction. DoSkill requires a controller and
 * animator, refuses while dead, paused or slashing, gives the configured buff for canMoveTime, and
 * starts a lifecycle coroutine whose handle is stored per caster instance ID as the recast lock.
 * The coroutine subscribes to stopRightNow and locks movement. It sets velocity along
 * GetRollDirection scaled by rollSpd and the difficulty speed rate, starts SpawnRollVFXCoroutine
 * and waits canMoveTime, then restores movement and zeroes velocity. Its finally block stops the
 * VFX coroutine, unsubscribes and deletes the entry. CancelSkill stops the lifecycle and resets
 * only canMove.
 */
using System.Collections.Generic;
using UnityEngine;
using CharatorController2D;
using System.Collections;

/// <summary>
/// 技能：翻滚
/// </summary>
[CreateAssetMenu(fileName = "NewRollSkill", menuName = "自定义技能/翻滚")]
public class HeroSkill_Roll : SkillBase
{
    /// <summary>
    /// One clip is picked at random each cast. An empty array means no dash sound.
    /// </summary>
    [Header("技能配置")]
    public AudioClip[] dashAudio;
    /// <summary>
    /// Shared by the buff duration, the unoperable time, the roll wait and the dust spawn window.
    /// </summary>
    [Tooltip("移动恢复时间")]
    public float canMoveTime = 0.5f;
    /// <summary>
    /// Velocity magnitude before the difficulty speed rate is applied.
    /// </summary>
    [Tooltip("翻滚速度")]
    public float rollSpd = 5f;
    [Tooltip("翻滚时刚体的阻力")]
    public float rollDrag = 4f;
    /// <summary>
    /// Applied on every successful cast before the coroutine starts.
    /// </summary>
    [Tooltip("移层buff")]
    public GameObject buff;
    /// <summary>
    /// Instantiated repeatedly during the roll rather than taken from the pool.
    /// </summary>
    [Tooltip("移动尘土特效")]
    public GameObject rollVFX;
    [Tooltip("翻滚动画")]
    public AnimationClip rollClip;

    // 使用字典追踪每个激活的协程
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    /// <summary>
    /// A roll that is already running blocks a new one until its entry is removed.
    /// </summary>
    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        // 检查调用者是否有效，或者是否已经有一个生命周期协程在运行
        if (caller == null || _activeCoroutines.ContainsKey(caller.GetInstanceID()))
        {
            return;
        }

        var chrScr = caller.GetComponent<Basic_CharactorController>();
        // The Rigidbody2D may be missing. The coroutine then skips the velocity changes but still
        // runs the rest of the roll.
        var GmRgd = caller.GetComponent<Rigidbody2D>();
        var animator = chrScr?._animator;
        if (chrScr == null || animator == null)
        {
            Debug.LogError($"无法执行翻滚: {caller.name} 缺少 Basic_CharactorController, Rigidbody2D, 或 Animator 组件!");
            return;
        }

        // Rolling is refused during a slash, as well as when dead or paused.
        if (chrScr.healthReal <= 0 || chrScr.isPause || GlobalSettings.GamePlaySettings.isPause || (chrScr.slashManager != null && chrScr.slashManager.isSlash))
        {
            return;
        }

        var rollbuff= Battle.GiveBuff(buff , chrScr , chrScr);
        // The buff duration matches the roll length.
        rollbuff.duration = canMoveTime;

        // 启动一个新的协程来管理整个技能过程。
        Coroutine coroutine = chrScr.StartCoroutine(SkillLifecycleCoroutine(chrScr, GmRgd, animator));

        // 将这个新启动的协程注册到我们的字典中，以便可以随时中断它
        _activeCoroutines[caller.GetInstanceID()] = coroutine;
    }

    /// <summary>
    /// StartCoroutine runs this up to the wait before DoSkill records the handle, so motion,
    /// animation and sound begin immediately.
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(Basic_CharactorController chrScr, Rigidbody2D rb, Animator animator)
    {
        int callerId = chrScr.gameObject.GetInstanceID();
        System.Action stopCallback = null;

        // 定义回调：当角色被打断时执行
        stopCallback = () =>
        {
            if (chrScr != null)
            {
                chrScr.stopRightNow -= stopCallback;
            }
            CancelSkill(chrScr.gameObject);
        };

        // Declared outside try so the finally block can stop the dust loop on any exit.
        Coroutine vfxCoroutine = null;

        try
        {
            // Subscribing inside try means finally always unsubscribes.
            chrScr.stopRightNow += stopCallback;

            // 1. 初始化状态
            chrScr.canMove = false;
            chrScr.SetAction(isDo: true);
            // Unoperable time equal to the roll length keeps input locked for the whole dash.
            chrScr.UnoperableAdd(canMoveTime);

            // --- 修改点：调用公共方法 (PlaySFXAtPosition) ---
            if (actionAudio)
            {
                var as1 = AudioManager.Instance.PlaySFXAtPosition(actionAudio, chrScr.transform.position);
                // The sound is parented only when both it and the character still exist.
                if (as1 != null && chrScr != null)
                {
                    as1.transform.SetParent(chrScr.transform);
                }
            }

            // 2. 计算方向并施加运动
            Vector2 rollDirection = GetRollDirection(chrScr);
            // With direction (0.6, 0.8), rollSpd 5 and speed rate 1, velocity becomes (3, 4).
            if (rb != null)
            {
                // 统一使用 rollSpd 配置，并乘以全局速度倍率
                rb.velocity = rollDirection * rollSpd * GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.unitSpeedRate;
            }

            // 3. 播放动画
            if (rollClip != null && animator != null)
            {
                Controller2D.QuickChangeAnimation(chrScr, rollClip, animator, 0);
            }

            // 4. 启动特效和音效循环
            vfxCoroutine = chrScr.StartCoroutine(SpawnRollVFXCoroutine(chrScr));

            // --- 修改点：调用公共方法 (PlaySFXAtPosition) ---
            if (dashAudio.Length > 0)
            {
                // Random.Range with ints excludes the upper bound, so the index runs from 0 to
                // Length − 1.
                AudioManager.Instance.PlaySFXAtPosition(dashAudio[Random.Range(0, dashAudio.Length)], chrScr.transform.position);
            }

            // 5. 等待翻滚持续时间
            yield return PausableCoroutine.WaitForSeconds(canMoveTime);

            // 6. 成功完成后恢复状态
            if (chrScr != null)
            {
                // Only a roll that runs to completion resets the action flag and zeroes velocity
                // here. A cancelled roll resets only canMove.
                chrScr.canMove = true;
                chrScr.SetAction(isDo: false);
                if (rb != null) rb.velocity = Vector2.zero;
            }
        }
        finally
        {
            // 确保协程无论如何都会停止并清理引用
            if (vfxCoroutine != null && chrScr != null)
            {
                // Stopping the dust loop here ends spawns even when the roll ends early.
                chrScr.StopCoroutine(vfxCoroutine);
            }
            if (chrScr != null && stopCallback != null)
            {
                // The callback may already have unsubscribed itself. Removing it a second time
                // does no harm.
                chrScr.stopRightNow -= stopCallback;
            }
            if (_activeCoroutines.ContainsKey(callerId))
            {
                // Removing the entry releases the recast lock.
                _activeCoroutines.Remove(callerId);
            }
        }
    }

    /// <summary>
    /// Spawns one dust object every 0.1 s of pausable time until canMoveTime has been counted. With
    /// canMoveTime 0.5 that is about five spawns.
    /// </summary>
    private IEnumerator SpawnRollVFXCoroutine(Basic_CharactorController chrScr)
    {
        if (rollVFX == null) yield break;
        float elapsedTime = 0f;
        float interval = 0.1f;

        while (elapsedTime < canMoveTime)
        {
            // Stops spawning if the character is destroyed mid-roll.
            if (chrScr == null) yield break;

            // 实例化特效
            GameObject vfxInstance = Instantiate(rollVFX, chrScr.transform.position, Quaternion.identity);

            // 将特效附加到游戏地图场景中
            if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
            {
                // Dust is parented to the map's VFX container when there is one, so it stays where
                // it spawned instead of following the hero.
                vfxInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }

            // While moving, dust faces opposite to moveX: moveX 1 gives scale −1. When idle it
            // uses the character's own x scale.
            float vfxDirection = (chrScr.MoveOption.moveX != 0) ?
                -chrScr.MoveOption.moveX :
                chrScr.transform.localScale.x;

            vfxInstance.transform.localScale = new Vector2(vfxDirection, 1f);

            elapsedTime += interval;
            yield return PausableCoroutine.WaitForSeconds(interval);
        }
    }

    /// <summary>
    /// Tries three sources in order and returns the first direction that is not zero.
    /// </summary>
    private Vector2 GetRollDirection(Basic_CharactorController chrScr)
    {
        // Movement input, normalized: input (1, 1) becomes about (0.707, 0.707).
        Vector2 direction = new Vector2(chrScr.MoveOption.moveX, chrScr.MoveOption.moveY).normalized;

        if (direction == Vector2.zero)
        {
            var weaponPos = chrScr.weaponToPos;
            // With no input the roll goes toward weaponToPos.
            direction = (weaponPos - (Vector2)chrScr.transform.position).normalized;
        }

        if (direction == Vector2.zero)
        {
            // As a last resort the roll goes along the facing taken from localScale.x: 1 gives
            // right, −1 gives left.
            direction = Vector2.right * chrScr.transform.localScale.x;
        }

        return direction;
    }

    #region 代理功能实现

    /// <summary>
    /// Forwards to Cleanup.
    /// </summary>
    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// Forgets all handles without stopping coroutines. A running roll still removes its own entry
    /// in finally.
    /// </summary>
    public override void Cleanup()
    {
        // 清理所有协程记录
        _activeCoroutines.Clear();
    }

    /// <summary>
    /// True from DoSkill until the coroutine's finally or CancelSkill removes the entry.
    /// </summary>
    public override bool IsActive(GameObject caller)
    {
        if (caller == null) return false;
        return _activeCoroutines.ContainsKey(caller.GetInstanceID());
    }

    /// <summary>
    /// Does nothing for a caster with no registered roll.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine coroutine))
        {
            var chrScr = caller.GetComponent<Basic_CharactorController>();
            // StopCoroutine is called only on an active, enabled controller that started the roll.
            if (chrScr != null && chrScr.isActiveAndEnabled)
            {
                // 停止协程
                chrScr.StopCoroutine(coroutine);
            }

            if (chrScr != null)
            {
                // Only movement is restored here. The action flag and velocity are left as the
                // roll set them.
                chrScr.canMove = true;
            }

            // 从字典中移除
            _activeCoroutines.Remove(callerId);
        }
    }
    #endregion
}
