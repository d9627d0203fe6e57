/*
 * An AI caster picks a random landing cell near its target, shows a warning there, then leaps to
 * it along an arc and explodes on landing. DoSkill guards re-entry per caster instance ID and
 * starts JumpLifecycleCoroutine on the caster. That coroutine finds the spot with
 * GetValidRandomOffset, waits out the wind-up, then starts JumpToPositionCoroutine and waits for
 * it to finish. Both coroutines are tracked in dictionaries so CancelSkill can stop them.
 * CleanupAfterCancel restores physics, colliders, height and action flags after either a finish or
 * a cancel.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem; // 需要引用Input System
using System.Collections.Generic;
using CharatorController2D;

/// <summary>
/// 跳跃型技能：角色在一定范围内随机寻找目标生成位置进行预摇，预摇结束后会跳跃到制定地点
/// </summary>
[CreateAssetMenu(fileName = "NewSkill", menuName = "自定义技能/跳跃")]
public class Skill_JumpSkill : SkillBase
{
    [Header("跳跃参数")]
    public float randomDistance; // 跳跃的随机距离范围
    [Tooltip("预警范围")]
    public float alertArea = 3.0f;
    /// <summary>
    /// Horizontal speed in units per second. The flight time is the start-to-landing distance
    /// divided by it.
    /// </summary>
    public float jumpSpeed; // 水平移动速度
    /// <summary>
    /// Peak of the sine arc, reached halfway through the flight.
    /// </summary>
    public float maxJumpHeight; // 最大跳跃高度

    [Header("时间")]
    [Tooltip("前摇时间（秒）")]
    public float preparationTime = 1.0f;
    
    // 运行时数据缓存
    // 1. 生命周期协程 Key: CallerInstanceID
    private Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    // 2. Mover 协程 Key: CallerInstanceID
    private Dictionary<int, Coroutine> _activeMoverCoroutines = new Dictionary<int, Coroutine>();

    [Header("动画")]
    [Tooltip("起跳音效")]
    public AudioClip jumpAudio;
    [Tooltip("起跳动画")]
    public AnimationClip preClip;
    [Tooltip("上升动画")]
    public AnimationClip upClip;
    [Tooltip("下降动画")]
    public AnimationClip fallClip;
    [Tooltip("落地音效")]
    public AudioClip downAudio;
    [Tooltip("落地动画")]
    public AnimationClip downClip;

    [Header("特效")]
    [Tooltip("预警特效")]
    public GameObject alertEffect;
    [Tooltip("落地特效")]
    public GameObject downEffect;

    [Header("伤害参数")]
    [Tooltip("爆炸半径 ")]
    public float explosionRadius;
    [Tooltip("伤害量")]
    public int damageAmount;
    [Tooltip("推力")]
    public int forceAmount;

    public override void DoSkill(GameObject caller, InputAction action = null)
    {

        if (caller == null) return;
        if (!caller.activeInHierarchy) return;

        int callerId = caller.GetInstanceID();

        if (_activeCoroutines.ContainsKey(callerId)) return;

        //  获取组件
        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();
        if (basChr == null || aiBasic == null) return;

        if (basChr.isAction || basChr.unoperable > 0) return;
        if (aiBasic.target == null || aiBasic.controllerScript.healthReal <= 0) return;


        // 启动唯一的协程，接管前摇、Mover协程 和 落地动画
        _activeCoroutines[callerId] = null;
        // The null placeholder above blocks re-entry while StartCoroutine runs the lifecycle
        // synchronously to its first yield. If the lifecycle already ended there because no
        // landing cell was found, its finally has removed the key, and the else branch drops the
        // handle.
        Coroutine lifecycleCoroutine = basChr.StartCoroutine(JumpLifecycleCoroutine(caller, basChr, aiBasic));
        if (lifecycleCoroutine != null && _activeCoroutines.ContainsKey(callerId))
        {
            _activeCoroutines[callerId] = lifecycleCoroutine;
        }
        else
        {
            _activeCoroutines.Remove(callerId);
        }
    }

    private IEnumerator JumpLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int callerId = caller.GetInstanceID();

        // --- 1. 初始化状态 ---
        basChr.SetAction(true);
        basChr.canMove = false;
        // Locks the caster for the wind-up plus two seconds, which is 1 + 2 = 3 seconds with the
        // default preparationTime.
        basChr.UnoperableAdd(preparationTime + 2f); 

        // Routes an external stop order to CancelSkill. The callback is removed on a normal
        // landing and again in the finally.
        System.Action stopCallback = () => CancelSkill(caller);
        basChr.stopRightNow += stopCallback;

        if (actionAudio)
        {
            
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position, 1.0f);
        }

        try
        {
            // --- 2. 计算有效落点 ---
            Vector3 targetPos = aiBasic.target.transform.position;
            // GetValidRandomOffset returns zero when it finds no cell or the game is paused. An
            // unchanged target position therefore means there is no landing spot, and the skill
            // ends here.
            Vector3 randomOffset = GetValidRandomOffset(targetPos); 
            Vector3 finalTargetPos = targetPos + randomOffset;

            // 无效位置终止
            if (finalTargetPos == targetPos) yield break; 
    
            GameObject effect = ObjectPoolManager.Instance.GetObject(alertEffect, finalTargetPos, Quaternion.identity);
            if (effect.TryGetComponent<FxLifeTime>(out FxLifeTime fx)){
                fx.FreshArea(alertArea); // 根据范围刷新特效大小
            }

            effect.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);

            Controller2D.QuickChangeAnimation(basChr, preClip, basChr._animator, 0);
            
            // --- 3. 前摇阶段 ---
            yield return PausableCoroutine.WaitForSeconds(preparationTime); 
            // The trigger collider stays off from take-off until landing.
            basChr.trigger2d.enabled = false;

            if (jumpAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(jumpAudio, basChr.transform.position, 3f);
            }

            // --- 4. 启动 Mover 并等待它结束 ---
            Coroutine moverCoroutine = basChr.StartCoroutine(JumpToPositionCoroutine(caller, basChr, aiBasic, finalTargetPos));
            _activeMoverCoroutines[callerId] = moverCoroutine; 
            
            // Yielding the Coroutine handle suspends the lifecycle until the mover returns,
            // including the mover's early exit for jumps shorter than 0.1.
            yield return moverCoroutine; // Mover 跑完，跳跃动作彻底结束

            if (_activeMoverCoroutines.ContainsKey(callerId)) _activeMoverCoroutines.Remove(callerId);

            // Unsubscribing and nulling the callback here turns the removal in the finally into a
            // no-op after a normal landing.
            basChr.stopRightNow -= stopCallback; 
            stopCallback = null;
            basChr.SetAction(false);
            basChr.trigger2d.enabled = true;
            basChr.canMove = true;
            basChr.height = 0;
            basChr.heightVelocity = 0;

            Controller2D.QuickChangeAnimation(basChr, downClip, basChr._animator, 0);
            // Landing puts the caster into a three-second weak state, then the explosion deals
            // damage and knockback around its position.
            basChr.IntoWeak(3f);

            // --- 6. 落地处理 ---
            if (downEffect != null)
            {
                GameObject effects= ObjectPoolManager.Instance.GetObject(downEffect, caller.transform.position, Quaternion.identity);
                effects.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }        

            // 正常落地后，才触发伤害与击退
            Battle.TriggerExplosion(basChr, basChr.team, caller.transform, explosionRadius, damageAmount, forceAmount);
        }
        finally
        {
            Debug.Log("Jump Skill Finished/Interrupted for " + caller.name);
            // CleanupAfterCancel also runs after a normal landing, so physics, colliders and flags
            // are reset here on both completion and abort.
            CleanupAfterCancel(caller, basChr);

            basChr.stopRightNow -= stopCallback;

            if (_activeCoroutines.ContainsKey(callerId)) _activeCoroutines.Remove(callerId);
        }
    }


    private IEnumerator JumpToPositionCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Vector2 targetPosition)
    {
        Vector3 startPos = caller.transform.position;
        float distance = Vector2.Distance(startPos, targetPosition);
        
        // 距离极小时直接结束
        if (distance < 0.1f) yield break; 
        
        // Example: a 6-unit distance at jumpSpeed 3 gives a 2-second flight.
        float duration = distance / jumpSpeed;
        Rigidbody2D rb = basChr.rig2D;
        CapsuleCollider2D col = basChr.collider2d; 
        bool wasKinematic = rb.isKinematic;

        // A kinematic body and a disabled collider let the transform move through obstacles
        // without physics pushing back. The previous kinematic flag is restored at the end.
        rb.isKinematic = true; 
        if (col != null)
        {
            col.enabled = false; 
        }
        
        float timer = 0f;
        bool upPlayed = false;
        bool fallPlayed = false;
        
        while (timer < duration)
        {
            // While the game is paused the loop waits without advancing the timer, so the jump
            // resumes where it stopped.
            if(GlobalSettings.GamePlaySettings.isPause)
            {
                yield return null;
                continue;
            }
            if(caller == null)
            {
                yield break;
            }
            float normalizedTime = timer / duration;

            caller.transform.position = Vector3.Lerp(startPos, targetPosition, normalizedTime);

            // Height follows half a sine wave. It is 0 at the start and end, maxJumpHeight at the
            // midpoint, and about 0.71 of the peak a quarter of the way in.
            float currentHeight = Mathf.Sin(Mathf.PI * normalizedTime) * maxJumpHeight;

            basChr.height = currentHeight;
            basChr.heightVelocity = 0; 

            // The rise clip plays on the first frame, and the fall clip plays once, when the
            // midpoint is passed.
            if (normalizedTime < 0.5f && !upPlayed)
            {
                Controller2D.QuickChangeAnimation(basChr, upClip, basChr._animator, 0);
                upPlayed = true;
            }
            else if (normalizedTime >= 0.5f && !fallPlayed)
            {
                Controller2D.QuickChangeAnimation(basChr, fallClip, basChr._animator, 0);
                fallPlayed = true;
            }
            
            timer += Time.deltaTime;
            yield return null;
        }

        //  确保逻辑落点被设置
        if(caller != null)
        {
            AudioManager.Instance.PlaySFXAtPosition(downAudio, basChr.transform.position, 3f);

            // The last Lerp step stops short of 1, so the position is set exactly to the target
            // here, with the body sprite aligned on x and y.
            caller.transform.position = targetPosition;
            basChr.height = 0;
            basChr.heightVelocity = 0;

            if (basChr.charBody != null)
            {
                basChr.charBody.transform.position = new Vector3(
                    targetPosition.x, 
                    targetPosition.y, 
                    basChr.charBody.transform.position.z
                );
            }
            // The AI's path target is set to the landing spot.
            aiBasic.pathTargetPos = caller.transform.position;
        }

        // --- 恢复物理 ---
        if (rb != null) rb.isKinematic = wasKinematic;
        if (col != null) col.enabled = true;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();
        
        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        if (basChr == null) return; 

        bool cleaned = false;

        // The mover is stopped before the lifecycle that waits on it. Cleanup runs only if either
        // coroutine was tracked for this caster.
        if (_activeMoverCoroutines.TryGetValue(callerId, out Coroutine moverCoro))
        {
            if (moverCoro != null) basChr.StopCoroutine(moverCoro);
            _activeMoverCoroutines.Remove(callerId);
            cleaned = true;
        }
        
        if (_activeCoroutines.TryGetValue(callerId, out Coroutine lifecycleCoro))
        {
            if (lifecycleCoro != null) basChr.StopCoroutine(lifecycleCoro);
            _activeCoroutines.Remove(callerId);
            cleaned = true;
        }

        if (cleaned)
        {
            CleanupAfterCancel(caller, basChr);
        }
    }

    private void CleanupAfterCancel(GameObject caller, Basic_CharactorController basChr)
    {

        if (basChr == null) return;

        Rigidbody2D rb = basChr.rig2D;
        if (rb != null)
        {
            // The body is left dynamic with zero velocity, whatever its state was before the jump.
            rb.isKinematic = false; 
            rb.velocity = Vector2.zero; 
        }

        CapsuleCollider2D col = basChr.collider2d;
        if (col != null)
        {
            col.enabled = true; 
        }

        if (basChr.trigger2d != null)
        {
            basChr.trigger2d.enabled = true;
        }

        basChr.height = 0;
        basChr.heightVelocity = 0;
        if (basChr.charBody != null)
        {
             // Resets the body sprite to its parent's origin.
             basChr.charBody.transform.localPosition = Vector3.zero; 
        }

        basChr.SetAction(false);
        basChr.canMove = true;
        basChr.SetUpZero();
    }

    private Vector3 GetValidRandomOffset(Vector3 targetPosition)
    {
        Vector3 offset;
        int attempts = 0;
        int invalidAreaValue = 0;

        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;
        if (map != null)
        {
            // 如果是这些特定地图，无效区域(不可落地)的值设定为 2
            if (map.mapPlan == "cave" || map.mapPlan == "skybridge" || map.mapPlan == "caveboss")
            {
                // The landing cell must hold this value: 2 on the cave, skybridge and caveboss
                // plans, and 0 on any other map plan.
                invalidAreaValue = 2;
            }
        }

        do
        {
            // Pausing ends the search with a zero offset, which the lifecycle treats as failure.
            if (GlobalSettings.GamePlaySettings.isPause) return Vector3.zero;

            float angle = Random.Range(0f, 360f);
            // Distance is uniform from 0 to randomDistance, so candidates are denser near the
            // target. Up to 100 tries are made.
            float distance = Random.Range(0f, randomDistance);
            offset = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad), 0f) * distance;

            // Converts the candidate to grid indices using cellWidth on both axes. IsValidIndex
            // rejects out-of-range indices before the array is read.
            int checkX = Mathf.FloorToInt((targetPosition + offset).x / GlobalSettings.GamePlaySettings.mapScr.cellWidth);
            int checkY = Mathf.FloorToInt((targetPosition + offset).y / GlobalSettings.GamePlaySettings.mapScr.cellWidth);

            if (IsValidIndex(checkX, checkY) && GlobalSettings.GamePlaySettings.mapScr.mapArray2D[checkX, checkY] == invalidAreaValue)
                return offset;

            attempts++;
        } while (attempts < 100);

        return Vector3.zero;
    }
    private bool IsValidIndex(int x, int y)
    {
        return x >= 0 && x < GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(0) && y >= 0 && y < GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(1);
    }

    public override void Cleanup()
    {
        // Only forgets the tracked runs. Running coroutines and caster state are left as they are.
        _activeCoroutines.Clear();
        _activeMoverCoroutines.Clear();
    }

    public override void Reset()
    {
        Cleanup();
    }

    public override bool IsActive()
    {
        // True while any caller has a run, not just one particular caller.
        return _activeCoroutines.Count > 0;
    }
}
