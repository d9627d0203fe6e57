/*
 * Runs a timed bullet barrage for an AI-driven character. DoSkill checks and locks the caster,
 * then starts a coroutine on it. The coroutine turns the caster toward the target during a
 * wind-up, spawns bullets either all in one frame or one per interval, opens a weak window, waits
 * out a recovery lock and releases the caster. Component references, the running coroutine and the
 * stop handler are kept separately for each caller in a dictionary. EndSkill undoes the locks and
 * is reached either at the end of the sequence or through CancelSkill, which the character's
 * stopRightNow event invokes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewSkill_RandomBarrage", menuName = "自定义技能/持续随机弹幕 (增强版)")]
public class Skill_RandomBarrage : SkillBase
{
    [Header("角度配置")]
    [Tooltip("角度范围 (X为起始值，Y为结束值)。如需360度，设为0-360")]
    public Vector2 angleRange = new Vector2(60f, 120f);
    [Tooltip("是否相对于目标方向旋转？")]
    public bool relativeToTarget = true;

    [Header("发射模式")]
    [Tooltip("是否随机角度？勾选则在范围内随机，不勾选则按顺序均匀分布")]
    public bool isRandom = true;
    [Tooltip("子弹总数。在'非随机'模式或'瞬间发射'时有效")]
    public int bulletCount = 20;
    
    [Header("时间参数")]
    [Tooltip("开始喷发前的延迟")]
    public float preCastDelay = 1f;
    [Tooltip("喷发持续总时长")]
    public float barrageDuration = 4f;
    [Tooltip("每颗子弹产生的时间间隔。若设为0，则瞬间发射所有子弹")]
    public float spawnInterval = 0.1f;
    [Tooltip("结束后摇/硬直")]
    public float postSkillLockTime = 1f;
    [Tooltip("斩杀机会窗口时长")]
    public float weakWindowTime = 3f;

    [Header("空间参数")]

    [Tooltip("子弹产生位置的偏移范围")]
    public Vector2 spawnOffset = new Vector2(0f, 0f);
    
    [Header("表现配置")]
    [Tooltip("施法动画")]
    public AnimationClip castClip;
    [Tooltip("子弹预制体")]
    public GameObject bulletPrefab;
    [Tooltip("产生子弹时的特效(可选)")]
    public GameObject spawnFxPrefab;
    public AudioClip shootAudio;

    /// <summary>
    /// An entry is created on a caller's first DoSkill and kept across casts, so its component
    /// lookups are reused until Cleanup clears the map.
    /// </summary>
    private Dictionary<GameObject, BarrageState> _stateMap = new Dictionary<GameObject, BarrageState>();

    private class BarrageState
    {
        public Coroutine skillCoroutine;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public MonoBehaviour mono;
        public System.Action stopHandler;
    }

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (!_stateMap.TryGetValue(caller, out var state))
        {
            state = new BarrageState
            {
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                mono = caller.GetComponent<MonoBehaviour>()
            };
            _stateMap[caller] = state;
        }

        // The cast is refused while the caster is already in an action or its AI has no target;
        // the cached entry stays either way.
        if (state.basChr == null || state.basChr.isAction || state.aiBasic.target == null)
        {
            return;
        }
        
        state.basChr.TriggerStopRightNow();
        state.basChr.SetAction(true);
        state.aiBasic.isAttack = true;
        state.basChr.canMove = false;

        // With the defaults the AI keeps firing for 1 + 4 + 1 = 6 s; with spawnInterval 0 the
        // barrage phase counts as zero, giving 1 + 0 + 1 = 2 s.
        float effectDuration = preCastDelay + (spawnInterval <= 0 ? 0 : barrageDuration) + postSkillLockTime;
        state.aiBasic.keepFireTime = effectDuration;

        // The handler is attached after the stop call above, so if that call raises stopRightNow
        // it does not cancel the cast being started.
        state.stopHandler = () => CancelSkill(caller);
        state.basChr.stopRightNow += state.stopHandler;
        state.skillCoroutine = state.mono.StartCoroutine(SkillSequence(state));
    }

    private IEnumerator SkillSequence(BarrageState state)
    {
        if (castClip != null)
        {
            CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, castClip, state.basChr._animator, 0f);
        }
        if (actionAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position, 1f);
        }

        float timer = 0f;
        // The wind-up is counted in frame time; while a target exists the caster keeps turning
        // toward it, otherwise the last aim position stays.
        while (timer < preCastDelay)
        {
            if (state.aiBasic.target != null)
            {
                state.basChr.weaponToPos = state.aiBasic.target.transform.position;
                state.basChr.AtkTurningBySpeed(10);
            }
            timer += Time.deltaTime;
            yield return null;
        }

        // A non-positive interval fires bulletCount bullets in one frame; in interval mode
        // bulletCount only shapes the even spread, not how many are fired.
        if (spawnInterval <= 0)
        {
            for (int i = 0; i < bulletCount; i++)
            {
                ExecuteSpawn(state, i);
            }
        }
        else
        {
            float barrageTimer = 0f;
            int spawnedSoFar = 0;
            // The shot count comes from duration over interval: 4 s at 0.1 s gives about 40 shots,
            // the first one at once with no wait.
            while (barrageTimer < barrageDuration)
            {
                // The loop stops early when the caster has left its action state or died, and the
                // weak window and recovery lock below still follow.
                if (!state.basChr.isAction || !state.basChr.isAlive)
                {
                    break;
                }

                ExecuteSpawn(state, spawnedSoFar);
                
                spawnedSoFar++;
                barrageTimer += spawnInterval;
                
                yield return PausableCoroutine.WaitForSeconds(spawnInterval);
            }
        }

        // The weak window opens whether the barrage ran in full or broke off.
        state.basChr.IntoWeak(weakWindowTime);

        if (postSkillLockTime > 0)
        {
            yield return PausableCoroutine.WaitForSeconds(postSkillLockTime);
        }
        
        EndSkill(state);
    }
    
    private void ExecuteSpawn(BarrageState state, int index)
    {
        if (bulletPrefab == null) return;

        Vector3 spawnPos = state.basChr.transform.position + new Vector3(spawnOffset.x, spawnOffset.y, 0f);

        float baseAngle = 0f;
        // When aiming at the target, the base angle is the world direction from caster to target;
        // otherwise it is the caster's own z rotation.
        if (relativeToTarget && state.aiBasic.target != null)
        {
            Vector2 dir = (Vector2)(state.aiBasic.target.transform.position - state.basChr.transform.position);
            baseAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        }
        else
        {
            baseAngle = state.basChr.transform.eulerAngles.z;
        }

        float angleOffset = 0f;
        if (isRandom)
        {
            angleOffset = UnityEngine.Random.Range(angleRange.x, angleRange.y);
        }
        else if (bulletCount > 1)
        {
            // The index wraps with bulletCount, so continuous firing sweeps X to Y repeatedly:
            // with 20 bullets over 60–120, index 0 gives 60°, 19 gives 120° and 20 gives 60°
            // again, in steps of 60/19 ≈ 3.16°.
            float t = (float)(index % bulletCount) / (bulletCount - 1);
            angleOffset = Mathf.Lerp(angleRange.x, angleRange.y, t);
        }
        else
        {
            // A single bullet in even mode uses the start of the range.
            angleOffset = angleRange.x;
        }
        
        float finalAngle = baseAngle + angleOffset;
        Quaternion rotation = Quaternion.Euler(0, 0, finalAngle);

        AudioManager.Instance.PlaySFXAtPosition(shootAudio, state.basChr.transform.position, 1f);
        GameObject bulletGo = ObjectPoolManager.Instance.GetObject(bulletPrefab, spawnPos, rotation);
        // The bullet is parented under the map's bullet container only when that container exists;
        // otherwise it keeps the pool's placement.
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.bullets != null) 
        { 
            bulletGo.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform); 
        }

        if (spawnFxPrefab != null)
        {
            ObjectPoolManager.Instance.GetObject(spawnFxPrefab, spawnPos, rotation);
        }

        // Owner and team go to whichever of the two bullet components the object has, checking
        // BulletsCreate first.
        if (bulletGo.TryGetComponent<BulletsCreate>(out var b)) 
        { 
            b.ownerBasicChr = state.basChr; 
            b.team = state.basChr.team; 
        }
        else if (bulletGo.TryGetComponent<Bullet_Basic>(out var b2))
        { 
            b2.ownerBasicChr = state.basChr; 
            b2.team = state.basChr.team; 
        }
    }

    /// <summary>
    /// Undoes every flag DoSkill set and removes the stop handler; it needs only the cached state,
    /// so both the normal end and a cancel can call it.
    /// </summary>
    private void EndSkill(BarrageState state)
    {
        if (state.basChr != null)
        {
            state.basChr.SetAction(false);
            state.aiBasic.isAttack = false;
            state.aiBasic.keepFireTime = 0;
            state.basChr.canMove = true;
            state.basChr.SetUpZero();
            state.basChr.stopRightNow -= state.stopHandler;
        }
        // Clearing the handle is what makes IsActive stop counting this caller.
        state.skillCoroutine = null;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (_stateMap.TryGetValue(caller, out var state))
        {
            if (state.skillCoroutine != null)
            {
                // The coroutine is stopped first so the sequence cannot reach EndSkill again
                // later.
                state.mono.StopCoroutine(state.skillCoroutine);
            }
            EndSkill(state);
        }
    }
    
    public override void Reset()
    {
        Cleanup();
    }

    public override void Cleanup()
    {
        // Every cached caller state is forgotten; the next DoSkill rebuilds it from the caller's
        // components.
        _stateMap.Clear();
    }

    public override bool IsActive()
    {
        // Reports true while any caller still holds a coroutine handle.
        foreach (var state in _stateMap.Values)
        {
            if (state.skillCoroutine != null) return true;
        }
        return false;
    }
}
