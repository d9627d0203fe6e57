/*
 * Runs a push-and-fire attack: an AI character walks toward its target for a fixed time, turning
 * and firing melee bullets at intervals. It then stops, becomes weak and waits out a lock period.
 * Per-caller components are cached in _stateMap on the first cast and reused after that. DoSkill
 * locks the character, hooks CancelSkill to stopRightNow, and starts PushFireSequence on a
 * MonoBehaviour of the caller. That sequence finishes with EndSkill; CancelSkill stops the
 * coroutine and calls EndSkill as well, so both paths restore movement, action state and the
 * weapon-root flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewPushFireSkill", menuName = "自定义技能/推进射击(移动+转向+射击+虚弱)")]
public class Skill_PushFireSkill : SkillBase
{
    [Header("时间参数")]
    [Tooltip("推进持续总时长")]
    public float duration = 4f;
    [Tooltip("子弹发射间隔")]
    public float fireInterval = 0.2f;
    [Tooltip("结束后摇/硬直时长")]
    public float postSkillLockTime = 1f;
    [Tooltip("斩杀机会窗口时长(虚弱)")]
    public float weakWindowTime = 3f;

    [Header("移动与转向参数")]
    [Tooltip("推进的速度")]
    public float moveSpeed = 3f;
    [Tooltip("转向玩家的速度")]
    public float turnSpeed = 40f;      // 绑定 TurnToWardToTargetSpeed

    [Header("表现配置")]
    [Tooltip("施法/推进动画")]
    public AnimationClip pushClip;
    [Tooltip("近战子弹预制体")]
    public GameObject meleeBulletPrefab;  
    [Tooltip("单发音效")]
    public AudioClip fireAudio;

    private class SkillState
    {
        public Coroutine coroutine;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Rigidbody2D rb;
        public System.Action stopHandler;
        public MonoBehaviour mono;
    }

    /// <summary>
    /// Entries are removed only by Cleanup or Reset, so components fetched on a caller's first cast
    /// are reused for all later casts.
    /// </summary>
    private Dictionary<GameObject, SkillState> _stateMap = new();
    
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        if (!_stateMap.TryGetValue(caller, out var state))
        {
            // The coroutine runs on a MonoBehaviour fetched from the caller and must later be
            // stopped through that same component.
            state = new SkillState 
            { 
                basChr = caller.GetComponent<Basic_CharactorController>(), 
                aiBasic = caller.GetComponent<AIUnit_Basic>(), 
                rb = caller.GetComponent<Basic_CharactorController>()?.rig2D, 
                mono = caller.GetComponent<MonoBehaviour>() 
            };
            _stateMap[caller] = state;
        }

        if (state.basChr == null || state.basChr.isAction || state.aiBasic.target == null) return;

        // This fires before the handler below is added, so it notifies any current listeners
        // without cancelling this new cast.
        state.basChr.TriggerStopRightNow();
        state.basChr.SetAction(true);
        state.basChr.canMove = false; 
        // With the defaults this is 4 + 1 = 5 s, covering both the push and the lock period.
        state.aiBasic.keepFireTime = duration + postSkillLockTime;
        
        // 关闭武器根节点动画
        if (state.basChr.aniManager != null) state.basChr.aniManager.isWeaponRootOpen = false;

        // Each cast stores a new lambda; EndSkill unsubscribes whichever one is stored at that
        // point.
        state.stopHandler = () => CancelSkill(caller);
        state.basChr.stopRightNow += state.stopHandler;
        state.coroutine = state.mono.StartCoroutine(PushFireSequence(state, caller));
    }

    private IEnumerator PushFireSequence(SkillState state, GameObject caller)
    {
        if (pushClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, pushClip, state.basChr._animator, 0f, 0);
        // 播放技能施放瞬间的定位音效
        if (actionAudio) { // actionAudio 定义在 SkillBase 中
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position);
        }

        float timer = 0f;
        float fireTimer = 0f;

        while (timer < duration)
        {
            // The loop also stops if anything else clears isAction before the duration ends.
            if (state.basChr == null || !state.basChr.isAlive || !state.basChr.isAction || state.aiBasic.target == null) break;

            // 转向玩家（武器和身体朝向）
            state.basChr.weaponToPos = state.aiBasic.target.transform.position;
            state.basChr.AtkTurningBySpeed(turnSpeed);

            // 追踪玩家移动视线方向 并推进移动
            Vector2 moveDir = (state.aiBasic.target.transform.position - caller.transform.position).normalized;
            if (state.rb != null)
            {
                state.rb.velocity = moveDir * moveSpeed;
            }

            // 间隔发射近战子弹
            fireTimer += Time.deltaTime;
            // Resetting fireTimer to zero drops any overshoot, so shots are spaced by the interval
            // rounded up to whole frames.
            if (fireTimer >= fireInterval)
            {
                ShootMeleeBullet(state);
                fireTimer = 0f;
            }

            timer += Time.deltaTime;
            yield return null;
        }

        // 阶段 2: 停止移动
        if (state.rb != null) state.rb.velocity = Vector2.zero;
        
        // The weak window starts as movement stops and overlaps the lock wait below.
        state.basChr.IntoWeak(weakWindowTime);

        // 处理最后的后摇冷却时间
        if (postSkillLockTime > 0f)
        {
            yield return PausableCoroutine.WaitForSeconds(postSkillLockTime);
        }

        EndSkill(caller);
    }

    private void ShootMeleeBullet(SkillState state)
    {
        if (meleeBulletPrefab == null) return;
        
        Basic_Weapon runWep = state.basChr.weapon_Scr != null && state.basChr.weapon_Scr.Length > 0 
            ? state.basChr.weapon_Scr[state.basChr.weapon_Active] 
            : null;
        
        if (runWep == null) return;

        runWep.Dofire.CreateTheBullet(runWep.gameObject, 5f, meleeBulletPrefab, true, true, true, false);

        if (fireAudio != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(fireAudio, state.basChr.transform.position);
        }
    }

    private void EndSkill(GameObject caller)
    {
        // Running it again repeats the resets, and removing a delegate that is not subscribed has
        // no effect.
        if (_stateMap.TryGetValue(caller, out var state))
        {
            if (state.basChr != null)
            {
                state.basChr.SetAction(false);
                state.basChr.canMove = true;
                state.basChr.SetUpZero();
                state.basChr.stopRightNow -= state.stopHandler;
                if (state.basChr.aniManager != null) state.basChr.aniManager.isWeaponRootOpen = true;
                state.aiBasic.isAttack = false;
                state.aiBasic.keepFireTime = 0f;
                if (state.rb != null) state.rb.velocity = Vector2.zero;
            }
            // Clearing the handle is what makes IsActive report this caller as idle.
            state.coroutine = null;
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (_stateMap.TryGetValue(caller, out var state))
        {
            // A stopped sequence never reaches its weak window or lock wait, so a cancelled cast
            // skips IntoWeak.
            if (state.coroutine != null) state.mono.StopCoroutine(state.coroutine);
            EndSkill(caller);
        }
    }

    public override void Reset() => Cleanup();
    public override void Cleanup() => _stateMap.Clear();

    public override bool IsActive()
    {
        // Returns true as soon as any cached caller still holds a coroutine handle.
        foreach (var data in _stateMap.Values)
        {
            if (data.coroutine != null) return true;
        }
        return false;
    }
}
