/*
 * A ScriptableObject skill in which a caster with a target plays a cast animation, then, after
 * commandDelay, orders the other living enemies on the map to turn on that target and attack,
 * spreading the orders over frames. Coroutines and the stopRightNow callback are tracked per
 * caller by instance ID. An entry in _activeCoroutines also marks the caller as busy, so DoSkill
 * refuses a second run. CommandSequence keeps the caster locked for wholeTime and resets it in its
 * finally block, while CancelSkill stops the coroutines through the controller and repeats that
 * reset.
 */
using CharatorController2D;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem; // 必须引用

[CreateAssetMenu(fileName = "NewCommandAttack", menuName = "自定义技能/全军突击_修复版")]
public class Skill_CommandAttack : SkillBase
{
    [Header("表现设置")]
    public AnimationClip castClip;
    public AudioClip orderAudio;
    public GameObject commandFx;

    [Header("指挥参数")]
    [Tooltip("动画播放多久后下达第一个命令")]
    public float commandDelay = 0.5f;
    /// <summary>
    /// Batch size. Example: 7 valid enemies at 3 per frame are ordered over three frames (3, 3, 1).
    /// A value of 0 or less still yields after each unit, the same as 1.
    /// </summary>
    [Tooltip("每帧命令多少个怪物攻击")]
    public int unitsPerFrame = 1;
    /// <summary>
    /// Measured from the cast, so the wait after the order is wholeTime minus commandDelay.
    /// </summary>
    [Tooltip("技能总硬直时间")]
    public float wholeTime = 1.5f;

    /// <summary>
    /// Holds the main sequence and, once started, the order routine, so CancelSkill can stop both.
    /// </summary>
    private readonly Dictionary<int, List<Coroutine>> _activeCoroutines = 
        new Dictionary<int, List<Coroutine>>();
    private readonly Dictionary<int, System.Action> _stopCallbacks =
        new Dictionary<int, System.Action>();
    
    public override void DoSkill(GameObject caller,InputAction action = null)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        if (_activeCoroutines.ContainsKey(id)) return;
        if (!caller.TryGetComponent(out Basic_CharactorController basChr)) return;
        if (!caller.TryGetComponent(out AIUnit_Basic aiBasic)) return;
        if (basChr.isAction || basChr.unoperable > 0f || aiBasic.target == null) return;

        // Created before StartCoroutine so the caller counts as busy from the start.
        // StartCoroutine runs the sequence up to its first wait before returning, and the handle
        // is added afterward.
        _activeCoroutines[id] = new List<Coroutine>();
        // Hosted on the controller, which is why CancelSkill stops them through that component.
        Coroutine coroutine = basChr.StartCoroutine(CommandSequence(caller, basChr, aiBasic));
        _activeCoroutines[id].Add(coroutine);
    }

    private System.Collections.IEnumerator CommandSequence(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();
        // Kept in one variable so the finally block and CancelSkill remove the exact delegate that
        // was added.
        System.Action stopCallback = () => CancelSkill(caller);

        // StopCoroutine skips the finally; CancelSkill repeats its reset and removes the entry.
        try
        {
            basChr.SetAction(true);
            basChr.unoperable = wholeTime;
            basChr.stopRightNow += stopCallback;
            _stopCallbacks[id] = stopCallback;

            if (castClip != null)
            {
                Controller2D.QuickChangeAnimation(basChr, castClip, basChr._animator, 0f, 0);
            }

            if (actionAudio)
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

            yield return PausableCoroutine.WaitForSeconds(commandDelay);

            // Runs on its own and is given the target as it is at this moment, so the caster's
            // later wait does not hold up the orders.
            Coroutine orderRoutine = basChr.StartCoroutine(StaggeredOrderRoutine(caller, aiBasic.target));
            if (_activeCoroutines.ContainsKey(id))
            {
                _activeCoroutines[id].Add(orderRoutine);
            }

            // Example: 1.5 - 0.5 leaves a 1.0 second wait. If commandDelay is at least wholeTime,
            // no second wait happens.
            float remainingTime = wholeTime - commandDelay;
            if (remainingTime > 0)
            {
                yield return PausableCoroutine.WaitForSeconds(remainingTime);
            }
        }
        finally
        {
            if (basChr != null)
            {
                basChr.stopRightNow -= stopCallback;
                basChr.SetAction(false);
                basChr.SetUpZero();
                basChr.IntoWeak(3f);
            }
            _stopCallbacks.Remove(id);
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// Copies the enemy list to an array first, so changes to the live list during the frame yields
    /// do not affect the loop. The target position is read once, so every unit aims where the
    /// target stood when the orders began.
    /// </summary>
    private System.Collections.IEnumerator StaggeredOrderRoutine(GameObject bossObj, GameObject bossTarget)
    {
        if (bossTarget == null) yield break;

        if (orderAudio != null)
            AudioManager.Instance.PlaySFXAtPosition(orderAudio, bossObj.transform.position);
        
        if (commandFx != null)
        {
            ObjectPoolManager.Instance.GetObject(commandFx, bossObj.transform.position, Quaternion.identity);
        }

        var enemyList = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.inGameEnemy;
        GameObject[] enemySnapshot = enemyList.ToArray();
        int enemyCount = enemySnapshot.Length;
        Vector3 targetPos = bossTarget.transform.position;
        
        int processedInThisFrame = 0;

        for (int i = 0; i < enemyCount; i++)
        {
            GameObject enemyObj = enemySnapshot[i];
            
            // 基础有效性检查
            if (enemyObj == null || enemyObj == bossObj || !enemyObj.activeInHierarchy) 
                continue;
            
            if (!enemyObj.TryGetComponent(out AIUnit_Basic aiBasic)) 
                continue;
            if (!enemyObj.TryGetComponent(out Basic_CharactorController basChr)) 
                continue;

            // 状态重置及越界保护
            if (aiBasic.basicWp == null || aiBasic.basicWp.Length == 0) 
                continue;
            if (aiBasic.basicWp[0] == null) 
                continue;
            if (!basChr.isAlive) 
                continue;

            // 设置状态强制攻击
            aiBasic.target = bossTarget;
            aiBasic.preTarget = bossTarget;
            aiBasic.firstState = 3;
            aiBasic.targetInSight = true;
            aiBasic.attackStatePermit = true;
            aiBasic.wait = false;

            // 清除僵直状态
            basChr.unoperable = 0f;
            
            // 武器重置
            if (aiBasic.basicWp != null)
            {
                foreach (var wp in aiBasic.basicWp)
                {
                    if (wp != null)
                    {
                        // A zero cooldown and a full magazine let the ordered attack fire at once.
                        wp.Dofire.FireCD = 0f;
                        wp.Dofire.ammoRoomNow = wp.Dofire.ammoRoom;
                    }
                }
            }

            // 转向并攻击
            basChr.weaponToPos = targetPos;
            basChr.AllTurn();
            aiBasic.DoAttack(false);

            // 分帧处理批次数量限制
            if (++processedInThisFrame >= unitsPerFrame)
            {
                // After each full batch the count restarts and the routine waits one frame.
                processedInThisFrame = 0;
                yield return null;
            }
        }
    }

    /// <summary>
    /// Works only while the caller has a tracked entry. Stopping through StopCoroutine skips the
    /// sequence's finally, so the unsubscribe and controller reset are done here before both
    /// dictionaries drop the ID.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;

        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out var list))
        {
            // Coroutines were started on the controller, so they are stopped through it.
            var mono = caller.GetComponent<Basic_CharactorController>();
            if (mono != null)
            {
                foreach (var co in list)
                {
                    if (co != null) mono.StopCoroutine(co);
                }
                if (_stopCallbacks.TryGetValue(id, out var stopCallback))
                    mono.stopRightNow -= stopCallback;
                mono.SetAction(false);
                mono.SetUpZero();
                mono.IntoWeak(3f);
            }
            _stopCallbacks.Remove(id);
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// Forgets all tracked runs, so DoSkill can start again for any caller. Coroutines that are
    /// still running are not stopped here.
    /// </summary>
    public override void Cleanup()
    {
        _activeCoroutines.Clear();
    }
    
    public override void Reset()
    {
        Cleanup();
    }
    
    public override bool IsActive()
    {
        return _activeCoroutines.Count > 0;
    }
}
