/*
 * Runs a leaping slam for an AI-controlled character as a coroutine on its
 * Basic_CharactorController. DoSkill needs an active caller with a controller, an AIUnit_Basic and
 * a target, then starts JumpSequence and records it by instance ID, allowing one jump per caller
 * at a time. The sequence picks a landing spot near the target, shows a warning and waits out the
 * wind-up. It then moves the caller along an eased path with a sine-shaped height. On landing it
 * deals explosion damage, sprays a ring of bullets and opens a weak window. Its finally block and
 * CancelSkill each restore the controller's state.
 */
using CharatorController2D;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;

[CreateAssetMenuAttribute(fileName = "NewUltimateJump", menuName = "自定义技能/终极跳跃(完整修复版)")]
public class Skill_UltimateJump : SkillBase
{
    [Header("跳跃物理参数")]
    [Tooltip("水平移动速度")] public float horizontalSpeed = 20f; 
    [Tooltip("跳跃最高点高度")] public float maxJumpHeight = 8f; 
    [Tooltip("最短跳跃时间(防止近距离瞬移)")] public float minJumpDuration = 1.2f;
    [Tooltip("落点随机偏移半径")] public float targetRandomRadius = 2f;

    [Header("时间与状态控制")]
    [Tooltip("起跳前摇/预警持续时间")] public float preparationTime = 0.8f; 
    [Tooltip("落地后强制原地发呆的时间")] public float postLandingWait = 0.2f;
    [Tooltip("落地后的虚弱/斩杀机会窗口时长")] public float weakWindowTime = 3.0f; 

    [Header("伤害表现")]
    [Tooltip("全向子弹数量")] public int bulletCount = 16;
    [Tooltip("爆炸半径")] public float explosionRadius = 5f;
    [Tooltip("基础伤害量")] public int damageAmount = 30;
    [Tooltip("落地爆炸特效预制体")] public GameObject explosionPrefab;
    [Tooltip("冲击波子弹预制体")] public GameObject bulletPrefab;
    [Tooltip("落点预警特效")] public GameObject landingWarningPrefab;

    [Header("表现配置")]
    [Tooltip("起跳准备动画")] public AnimationClip preClip;
    [Tooltip("浮空/上升下降动画")] public AnimationClip airClip;
    [Tooltip("落地重击动画")] public AnimationClip landingClip;
    [Tooltip("起跳音效")] public AudioClip jumpSFX;
    [Tooltip("落地音效")] public AudioClip landSFX;

    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// Keeps each caller's stopRightNow delegate so that CancelSkill, running outside the
    /// coroutine, can unsubscribe that exact instance.
    /// </summary>
    private readonly Dictionary<int, System.Action> _stopCallbacks = new Dictionary<int, System.Action>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // Unity cannot start a coroutine on an inactive object, so inactive callers are rejected
        // before anything is changed.
        if (caller == null || !caller.activeInHierarchy) return;

        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(callerId)) return;

        if (!caller.TryGetComponent<Basic_CharactorController>(out var basChr)) return;
        if (!caller.TryGetComponent<AIUnit_Basic>(out var aiBasic)) return;
        if (aiBasic.target == null) return;

        Coroutine coroutine = basChr.StartCoroutine(JumpSequence(caller, basChr, aiBasic));
        _activeCoroutines[callerId] = coroutine;
    }

    private IEnumerator JumpSequence(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int id = caller.GetInstanceID();
        
        System.Action stopCallback = () => CancelSkill(caller);
        _stopCallbacks[id] = stopCallback;

        try
        {
            #region 1. 技能初始化
            basChr.stopRightNow += stopCallback;
            basChr.TriggerStopRightNow();
            

            // 开启霸体
            basChr.SetAction(true);
            basChr.canMove = false;
            basChr.aniManager.isWeaponRootOpen = false;
            #endregion

            #region 2. 计算落点
            Vector3 targetPos = aiBasic.target.transform.position;
            // insideUnitCircle gives a point within radius 1, so with targetRandomRadius 2 the
            // landing spot lies up to 2 units from the target in x and y, keeping the target's z.
            Vector2 randomOffset = Random.insideUnitCircle * targetRandomRadius;
            var finalLandingPos = new Vector3(targetPos.x + randomOffset.x, targetPos.y + randomOffset.y, targetPos.z);
            
            basChr.ForceChangeXScale(finalLandingPos);

            float distance = Vector2.Distance(caller.transform.position, finalLandingPos);
            // Flight time is distance over horizontalSpeed, floored at minJumpDuration: 30 units
            // at speed 20 gives 1.5 s, while 10 units gives 0.5 s and is raised to 1.2 s.
            float jumpDuration = Mathf.Max(distance / horizontalSpeed, minJumpDuration);
            #endregion

            #region 3. 预警与蓄力
            // 落点预警
            if (landingWarningPrefab != null)
            {
                GameObject warning = ObjectPoolManager.Instance.GetObject(landingWarningPrefab, finalLandingPos, Quaternion.identity);
                if (warning.TryGetComponent<FxLifeTime>(out var scr))
                {
                    // The warning lives through wind-up and flight, for example 0.8 + 1.5 = 2.3 s,
                    // so it lasts until about the moment of landing, and it is sized to the
                    // explosion radius.
                    scr.lifeTime = preparationTime + jumpDuration;
                    scr.FreshArea(explosionRadius);
                }
                warning.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }

            // 播放蓄力动画
            if (preClip != null)
            {
                Controller2D.QuickChangeAnimation(basChr, preClip, basChr._animator, 0, 0);
                
            }

            if (actionAudio)
            {
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
            }

            yield return PausableCoroutine.WaitForSeconds(preparationTime);
            #endregion

            #region 4. 跳跃过程
            // [保险] 如果蓄力期间死了，直接中断
            if (!basChr.isAlive || !basChr.isAction) yield break;

            Vector3 startPos = caller.transform.position;
            float timer = 0f;

            if (jumpSFX) AudioManager.Instance.PlaySFXAtPosition(jumpSFX, startPos);


            // The trigger stays off for the whole flight. It is switched back on at landing, in
            // finally for a living caller, or in CancelSkill.
            basChr.trigger2d.enabled = false; // 关闭碰撞

            while (timer < jumpDuration)
            {
                if (!basChr.isAlive) yield break; // 中途死亡截断 

                float t = timer / jumpDuration;
                // Horizontal progress uses SmoothStep, so movement starts and ends slowly, while
                // the height below uses the raw t.
                float smoothT = Mathf.SmoothStep(0f, 1f, t);

                // 水平移动
                caller.transform.position = Vector3.Lerp(startPos, finalLandingPos, smoothT);
                
                // 垂直抛物线
                float currentHeight = Mathf.Sin(t * Mathf.PI) * maxJumpHeight;
                // Height goes to the controller, not the transform. sin(t·π)·maxJumpHeight is 0 at
                // both ends, about 5.66 at t = 0.25 and 8 at t = 0.5, and heightVelocity is held
                // at zero throughout.
                basChr.height = currentHeight;
                basChr.heightVelocity = 0f;

                // 空中动画
                if (t > 0.05f && airClip != null)
                {
                    // Switching only when the clip differs starts the air animation once, after
                    // the first 5% of the flight, instead of restarting it every frame.
                    if (basChr.currentAnimationClip != airClip)
                    {
                         Controller2D.QuickChangeAnimation(basChr, airClip, basChr._animator, 0, 0);
                    }
                }

                // The timer uses plain deltaTime with yield null, so the loop can end with t just
                // under 1 and the caller short of the landing point, which the snap after the loop
                // corrects.
                timer += Time.deltaTime;
                yield return null;
            }
            #endregion

            #region 5. 落地与判定
            // 强制定位
            caller.transform.position = finalLandingPos;
            basChr.height = 0f;
            basChr.trigger2d.enabled = true;

            CameraShaker.Instance.Shake(finalLandingPos, 0.5f, 20f);
            if (landSFX) AudioManager.Instance.PlaySFXAtPosition(landSFX, finalLandingPos, 1.2f);
            

            // 落地重击动画
            if (landingClip != null)
            {
                Controller2D.QuickChangeAnimation(basChr, landingClip, basChr._animator, 0, 0);
                
            }


            // 6.产生冲击效果及判定
            #region 爆炸冲击效果

            // A. 视觉特效
            if (explosionPrefab != null)
            {
                GameObject exp = ObjectPoolManager.Instance.GetObject(explosionPrefab, finalLandingPos, Quaternion.identity);
                if (exp.TryGetComponent<Basic_OwnerCreate>(out var component))
                {
                    component.owner = basChr;
                }
            }
            

            // B. 物理伤害判定
            CharatorController2D.Battle.TriggerExplosion(
                basChr,
                basChr.team,
                caller.transform,
                explosionRadius,
                damageAmount,
                800,
                null,
                true,
                true,
                DamageType.Melee,
                ElementType.Normal,
                false
            );

            // C. 全向弹幕
            if (bulletPrefab != null && bulletCount > 0)
            {
                // 计算每颗子弹之间的角度间隔 (例如8颗弹=45度)
                float angleStep = 360f / bulletCount;

                // 发射 bulletCount 颗弹丸 (比如 16 颗)
                for (int i = 0; i < bulletCount; i++)
                {
                    // 算出每颗子弹的朝向角度
                    Quaternion rotation = Quaternion.Euler(0, 0, i * angleStep);

                    // 从缓存池拿子弹
                    var bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, finalLandingPos, rotation);

                    // 挂载到子弹层级下
                    bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

                    // 绑定主人
                    if (bullet.TryGetComponent<BulletsCreate>(out var component))
                    {
                        // Each bullet fetched from the pool gets this caster as owner and team.
                        // Rotations are 360/bulletCount apart, so 16 bullets sit 22.5° apart, from
                        // 0° to 337.5°.
                        component.ownerBasicChr = basChr;  // 确保子弹有 owner
                        component.team = basChr.team;
                    }
                }
            }

            #endregion
            #endregion

            #region 6. 结算与虚弱
            // The weak window starts at impact, before postLandingWait, so with defaults the
            // caster is weak for 3 s while the controller is released after 0.2 s.
            basChr.IntoWeak(weakWindowTime);
            if (postLandingWait > 0) yield return PausableCoroutine.WaitForSeconds(postLandingWait);
            #endregion
        }	
        finally
        {
            #region 7. 绝对安全的收尾
            // 无论技能是正常结束、被斩杀打断(OnDestroy)、还是出错(Error)
            // 这个块内的代码都会执行；只有 CancelSkill 的 StopCoroutine 会跳过它，所以 CancelSkill 自己解绑并恢复 canMove。

            // 确保 basChr 引用有效且 GameObject 未被销毁
        if (basChr != null)
        {
            // Removes the same delegate instance that was added, so the stopRightNow subscription
            // does not outlive the jump.
            basChr.stopRightNow -= stopCallback;
            
            // 只在对象存活时恢复状态（避免恢复不必要）
            if (basChr.isAlive)
            {
                // A caller that died mid-jump skips this block and keeps its action flag, height
                // and trigger state as they were.
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.height = 0f;
                basChr.trigger2d.enabled = true;
                basChr.aniManager.isWeaponRootOpen = true;
                basChr.SetUpZero();
            }
        }
        
        // Map entries are dropped even when basChr is gone, so a later DoSkill for the same
        // instance ID is not blocked.
        _activeCoroutines.Remove(id);
        _stopCallbacks.Remove(id);
            #endregion
        }
    }

    /// <summary>
    /// Works in two stages: a running jump is stopped and unhooked, then the controller is reset
    /// whether or not a jump was found, for example on a caller that never started one.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        

        // 1. 停止协程
        if (_activeCoroutines.TryGetValue(id, out Coroutine coroutine))
        {
            var owner = caller.GetComponent<Basic_CharactorController>();
            // 只有在对象还激活时才尝试 StopCoroutine，防止报错
            if (caller.activeInHierarchy && owner)
            {
                owner.StopCoroutine(coroutine);
            }
            if (owner)
            {
                // The delegate is looked up in _stopCallbacks because only that stored instance
                // matches the one added in JumpSequence.
                if (_stopCallbacks.TryGetValue(id, out var cb)) owner.stopRightNow -= cb;
                if (owner.isAlive) owner.canMove = true;
            }
            _stopCallbacks.Remove(id);
            _activeCoroutines.Remove(id);
        }

        // 2. 强制清理状态 (即使对象失活，我们也尝试重置逻辑状态，以防对象被池化回收后状态残留)
        // 如果对象被销毁(Destroy)，GetComponent 会返回 null，或者 object 判等为 null
        var basChr = caller.GetComponent<Basic_CharactorController>();
        if (basChr)
        {
            // 对象还在，正常清理
            basChr.SetAction(false);
            basChr.height = 0f;
            basChr.trigger2d.enabled = true;
            basChr.aniManager.isWeaponRootOpen = true;
            basChr.SetUpZero();
            // Also clears the AI's isAttack flag, which the finally block does not touch.
            if (basChr.aIBasic) basChr.aIBasic.isAttack = false;
        }
    }

    public override void Cleanup() { _activeCoroutines.Clear(); }
    /// <summary>
    /// Reset delegates to Cleanup; IsActive is true while any caller of this asset has a jump
    /// recorded.
    /// </summary>
    public override void Reset() { Cleanup(); }
    public override bool IsActive() { return _activeCoroutines.Count > 0; }
}
