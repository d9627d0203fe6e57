/*
 * Performs a single aimed shot after a wind-up. DoSkill checks the caller and starts
 * SkillLifecycleCoroutine on its controller, keyed by instance ID. The coroutine re-aims the
 * character on each frame of the preparation time, switches to the casting clip and fires one
 * bullet toward the target as it stands at that moment, then waits out the casting time. Its
 * finally block releases the action state, calls IntoWeak and frees the key, both on completion
 * and when CancelSkill disposes the iterator.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;

[CreateAssetMenuAttribute(fileName = "NewSkill_CastingShot", menuName = "自定义技能/单发施法")]
public class Skill_CastingShot : SkillBase
{
    // 存储所有活跃技能的协程，以Caller的ID为键
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    #region Inspectors

    [Header("子弹设置")]
    [Tooltip("要发射的子弹预制件")]
    public GameObject bulletPrefab;
    [Header("阶段时间设置")]
    [Tooltip("准备阶段的持续时间（秒）")]
    public float preparationTime = 1.0f;
    [Tooltip("施法阶段的持续时间（秒）")]
    public float castingTime = 0.5f;
    
    public AudioClip[] shootAudio;
    [Tooltip("子弹生成位置相对于角色中心的偏移")]
    public Vector2 bulletSpawnOffset;
    [Header("动画")]
    [Tooltip("准备阶段播放的动画")]
    public AnimationClip preparationClip;
    [Tooltip("施法阶段播放的动画")]
    public AnimationClip castingClip;

    #endregion

    /// <summary>
    /// Bundles what SpawnBullet needs: the caster for position, its controller for team and owner,
    /// and the firing direction fixed when casting begins.
    /// </summary>
    private struct SkillState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public Vector2 currentDirection;
    }

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();
        
        // 如果技能已在运行，则无视本次请求
        if (_activeCoroutines.ContainsKey(callerId))
        {
            return;
        }

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();

        if (basChr == null || aiBasic == null) return;

        // 将施法前的检查也移到这里
        if (basChr.isAction || basChr.unoperable > 0f || aiBasic.target == null) 
        {
            return;
        }
        
        // 由角色控制器作为协程的宿主
        IEnumerator routine = SkillLifecycleCoroutine(caller, basChr, aiBasic);
        Coroutine co = basChr.StartCoroutine(routine);
        _activeCoroutines[callerId] = co;
        _activeRoutines[callerId] = routine;
    }

    /// <summary>
    /// 单发施法技能的完整生命周期协程。
    /// </summary>
    private IEnumerator SkillLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        int callerId = caller.GetInstanceID();
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            // 施法者进入技能状态
            basChr.stopRightNow += stopCallback;
            // The lock equals the two phases added together, 1.5 seconds with the defaults.
            basChr.unoperable = preparationTime + castingTime;
            basChr.SetAction(true);

            if (actionAudio)
                AudioManager.Instance.PlaySFXAtPosition(actionAudio, caller.transform.position, 1);

            // 播放准备动画
            if (preparationClip != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, preparationClip, basChr._animator, 2);
            }

            // 等待准备阶段结束
            float timer = 0f;
            while (timer < preparationTime)
            {
                // Re-aims on every frame of the wind-up, so the character keeps facing a moving
                // target until the shot.
                basChr.AtkTurning();
                timer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // 播放施法动画
            if (castingClip != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, castingClip, basChr._animator, 2);
            }

            // 在施法点生成子弹
            if (aiBasic.target != null)
            {
                // 创建一个状态容器来传递信息
                SkillState state = new SkillState
                {
                    caller = caller,
                    basChr = basChr,
                    currentDirection = (aiBasic.target.transform.position - caller.transform.position).normalized
                };
                // The direction is sampled once and never updated, so movement during casting is
                // not followed; a lost target skips the bullet, but the casting wait still runs.
                SpawnBullet(state);
            }

            // 等待施法阶段消耗时间
            timer = 0f;
            // Casting time starts after the shot, so the character stays in its action state for
            // castingTime after firing.
            while (timer < castingTime)
            {
                timer += Time.deltaTime;
                yield return _waitForUnpause;
            }
        }
        finally
        {
            Debug.Log($"[{caller.name}] 执行施法射击技能的 finally 清理块。");

            if (caller != null && basChr != null)
            {
                basChr.SetAction(false);
                // Runs on every exit, including cancellation, so an interrupted cast also ends
                // with IntoWeak(5).
                basChr.IntoWeak(5);
                basChr.stopRightNow -= stopCallback;
            }
            
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
        }
    }

    /// <summary>
    /// 辅助方法：生成子弹实例
    /// </summary>
    private void SpawnBullet(SkillState state)
    {
        if (bulletPrefab == null) return;

        // The offset is added in world space and is not rotated by the aim direction.
        Vector2 spawnPosition = (Vector2)state.caller.transform.position + bulletSpawnOffset;
        GameObject bulletInstance = ObjectPoolManager.Instance.GetObject(bulletPrefab, spawnPosition, Quaternion.identity);

        if (shootAudio.Length > 0)
            AudioManager.Instance.PlaySFXAtPosition(shootAudio[UnityEngine.Random.Range(0, shootAudio.Length)],
                state.caller.transform.position, 1f);

        Vector2 direction = state.currentDirection;
        // Turns the direction into a Z rotation in degrees: (0, 1) gives 90 and (-1, 0) gives 180,
        // so the bullet's right axis points along the shot.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        bulletInstance.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        
        // 设置子弹的阵营信息
        BulletsCreate bulletCreator = bulletInstance.GetComponent<BulletsCreate>();
        // Team and owner are set only when the bullet carries a BulletsCreate component and a
        // controller was passed in.
        if (bulletCreator != null && state.basChr != null)
        {
            bulletCreator.team = state.basChr.team;
            bulletCreator.ownerBasicChr = state.basChr;
        }
    }

    /// <summary>
    /// The stored iterator is disposed even when no controller is found to stop the coroutine, so
    /// the character is still restored.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int callerId = caller.GetInstanceID();

        if (_activeCoroutines.TryGetValue(callerId, out Coroutine co))
        {
            MonoBehaviour mono = caller.GetComponent<Basic_CharactorController>();
            if(mono != null)
            {
                mono.StopCoroutine(co);
            }
            // StopCoroutine skips the finally block; Dispose runs it.
            if (_activeRoutines.TryGetValue(callerId, out IEnumerator routine))
            {
                _activeRoutines.Remove(callerId);
                (routine as System.IDisposable)?.Dispose();
            }
            _activeCoroutines.Remove(callerId);
        }
    }

    /// <summary>
    /// Counts every caller sharing this asset, so it reports whether any of them is casting.
    /// </summary>
    public override bool IsActive() => _activeCoroutines.Count > 0;
    public override void Initialize(GameObject caller) { }
    public override void Cleanup() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
    public override void Reset() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
}
