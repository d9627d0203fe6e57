/*
 * A ScriptableObject skill that makes an AI-driven character dash in one direction toward its
 * target and fire pooled bullets at set moments during the dash. Runtime data is kept per caller
 * in a dictionary, so one asset can serve many characters at once. DoSkill checks the caller's
 * controller, locks it and starts PerformComboSlash on a MonoBehaviour of the caller. That
 * coroutine sets the velocity on each physics step and calls CheckAndSpawnBullets, which calls
 * SpawnBullet when a spawn time has passed. A run ends in CancelComboSlash, reached when the
 * coroutine finishes, through the controller's stopRightNow event, or through CancelSkill and
 * Cleanup.
 */
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewComboSlashSkill", menuName = "自定义技能/连砍")]
public class Skill_ComboSlash : SkillBase
{
    [Header("时间参数")]
    [Tooltip("技能总持续时间（秒）")]
    public float totalDuration = 2.0f; // 总持续时间（动画+冲刺）
    
    [Header("动画设置")]
    [Tooltip("连斩动画")]
    public AnimationClip comboSlashAnimation; // 连砍动画
    
    [Tooltip("挥刀音效")]
    public AudioClip slashAudio; // 挥刀音效
    
    [Header("移动参数")]
    [Tooltip("冲刺速度")]
    public float dashSpeed = 8.0f; // 冲刺速度
    
    [Header("子弹生成")]
    [Tooltip("子弹预制体")]
    public GameObject bulletPrefab; // 子弹预制体
    [Tooltip("子弹生成位置偏移")]
    public Vector2 bulletSpawnOffset = new Vector2(0, 0.5f); // 子弹生成位置偏移
    [Tooltip("子弹在冲刺方向上的偏移距离（米）")]
    public float bulletForwardOffset = 1.0f; // 子弹在冲刺方向上的偏移距离
    /// <summary>
    /// Compared against seconds since the dash began. Each value fires once per run because the
    /// value itself is marked as spawned, so duplicate entries give only one bullet, and a time
    /// past totalDuration is not reached before the dash loop ends.
    /// </summary>
    [Tooltip("子弹生成时间点（相对技能开始时间）")]
    public float[] bulletSpawnTimes = new float[] { 0.5f, 1.0f, 1.5f }; // 子弹生成时间点
    
    // 用于为每个调用者（caller）存储独立的运行时状态
    private Dictionary<GameObject, ComboSlashState> stateMap = new Dictionary<GameObject, ComboSlashState>();
    
    // 技能运行时状态
    private class ComboSlashState
    {
        /// <summary>
        /// Kept so the bullet and cancel paths can reach the caller's transform and components from
        /// the state alone.
        /// </summary>
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine comboSlashCoroutine; // 持续移动协程
        /// <summary>
        /// Normalized, so the dash speed does not depend on distance; it is a zero vector when
        /// caller and target share a position. It is re-aimed at each bullet spawn.
        /// </summary>
        public Vector2 targetDirection; // 目标方向（在技能开始时确定）
        public Rigidbody2D rb; // 刚体引用
        /// <summary>
        /// Adds fixedDeltaTime once per physics step and is reset to zero at the start of each run.
        /// </summary>
        public float timer; // 计时器
        /// <summary>
        /// Cleared at the start of each run so every spawn time can fire again.
        /// </summary>
        public HashSet<float> spawnedBulletTimes = new HashSet<float>(); // 已生成的子弹时间点
        /// <summary>
        /// Created once and then reused, so the remove-then-add in DoSkill always handles the same
        /// delegate and the event holds it at most once.
        /// </summary>
        public System.Action stopHandler; // 停止事件回调
    }
    
    /// <summary>
    /// Builds state only on the first call for a caller. The rigidbody comes from the controller's
    /// rig2D, so it stays null when no controller is present.
    /// </summary>
    public override void Initialize(GameObject caller)
    {
        if (!stateMap.ContainsKey(caller))
        {
            var state = new ComboSlashState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>()
            };
            
            if (state.basChr != null)
            {
                state.rb = state.basChr.rig2D;
            }
            
            stateMap[caller] = state;
        }
    }
    
    /// <summary>
    /// Creates the state itself when none exists, so calling Initialize first is not required. It
    /// runs only if the caller has both components and a rigidbody, is not mid-action and has no
    /// unoperable time left.
    /// </summary>
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // 获取或创建该 caller 的状态
        if (!stateMap.TryGetValue(caller, out var state))
        {
            state = new ComboSlashState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                rb = caller.GetComponent<Basic_CharactorController>()?.rig2D
            };
            stateMap.Add(caller, state);
        }
        
        if (state.basChr == null || state.aiBasic == null) return;
        if (state.basChr.isAction) return;
        if (state.basChr.unoperable > 0) return;
        if (state.rb == null) return;
        
        // 订阅停止事件
        if (state.basChr != null)
        {
            // Removing before adding keeps repeated casts from stacking the handler on
            // stopRightNow.
            if (state.stopHandler == null) state.stopHandler = () => StopComboSlash(caller);
            state.basChr.stopRightNow -= state.stopHandler;
            state.basChr.stopRightNow += state.stopHandler;
        }
        // 获取玩家目标
        if (state.aiBasic != null && state.aiBasic.target != null)
        {
            // Together with SetAction(true), this makes the guards above reject a new cast while
            // this one is running.
            state.basChr.unoperable = totalDuration;
            // 获取 MonoBehaviour（协程需要挂在 MonoBehaviour 上）
            var mono = caller.GetComponent<MonoBehaviour>();
            // The first MonoBehaviour found on the caller hosts the coroutine; CancelComboSlash
            // looks it up the same way to stop it.
            if (mono != null)
            {
                // 记录目标方向（在技能开始时确定，移动过程中保持不变）
                state.aiBasic.pathTargetPos = state.aiBasic.target.transform.position;
                state.basChr.ForceChangeXScale(state.aiBasic.target.transform.position);
                // Example: caller at (0,0) and target at (3,4) give (0.6,0.8); with dashSpeed 8
                // the velocity is (4.8,6.4).
                state.targetDirection = (state.aiBasic.target.transform.position - caller.transform.position)
                    .normalized;
                state.timer = 0f;
                state.spawnedBulletTimes.Clear();
                
                // 设置动作状态
                state.basChr.SetAction(true);
                state.comboSlashCoroutine = mono.StartCoroutine(PerformComboSlash(state));
            }
            else
            {
                Debug.LogError(caller.name + " 上未找到 MonoBehaviour 组件");
            }
        }
    }
    
    /// <summary>
    /// Runs one loop pass per physics step until timer reaches totalDuration, then stops the body,
    /// releases the controller and hands off to CancelComboSlash.
    /// </summary>
    private IEnumerator PerformComboSlash(ComboSlashState state)
    {
        CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr,
            comboSlashAnimation,
            state.basChr._animator, 0, 0);
        
        float startTime = Time.time;
        
        // 持续移动阶段
        while (state.timer < totalDuration)
        {
            // With a fixedDeltaTime of 0.02 and totalDuration 2, the loop runs about 100 times.
            state.timer += Time.fixedDeltaTime;
            
            // 持续移动
            state.rb.velocity = state.targetDirection * dashSpeed;
            
            // 检查并生成子弹
            CheckAndSpawnBullets(state, startTime);
            
            // Waiting for the fixed update means the velocity is set again on every physics step,
            // so other forces cannot steer the dash.
            yield return new WaitForFixedUpdate();
        }
        
        // 停止移动
        state.rb.velocity = Vector2.zero;
        state.basChr.IntoWeak(5f);
        
        if (state.basChr != null)
        {
            state.basChr.stopRightNow -= state.stopHandler;
            state.basChr.SetAction(false);
        }
        
        state.basChr.IntoWeak(5f);

        // Nulling comboSlashCoroutine here is what makes IsActive report false after a normal
        // finish.
        CancelComboSlash(state);
    }
    
    private void CheckAndSpawnBullets(ComboSlashState state, float startTime)
    {
        if (bulletPrefab == null) return;
        
        // Example: at 1.02 s with times {0.5, 1.0, 1.5}, where 0.5 is already marked, 1.0 fires
        // now and 1.5 waits.
        float currentTime = Time.time - startTime;
        
        foreach (float spawnTime in bulletSpawnTimes)
        {
            // 如果当前时间达到生成时间，且该时间点未生成过子弹
            if (currentTime >= spawnTime && !state.spawnedBulletTimes.Contains(spawnTime))
            {
                // 如果目标存在，实时更新方向
                if (state.aiBasic.target != null)
                {
                    // Re-aiming here also turns the dash, because the physics loop reads the same
                    // targetDirection.
                    state.targetDirection = (state.aiBasic.target.transform.position - state.caller.transform.position).normalized;
                    state.basChr.ForceChangeXScale(state.aiBasic.target.transform.position);
                }
                
                // 播放挥刀音效（每次生成子弹时播放）
                if(actionAudio)
                    AudioManager.Instance.PlaySFXAtPosition(actionAudio,state.basChr.transform.position);
                
                // 按当前方向生成子弹
                SpawnBullet(state);
                
                // 标记该时间点已生成子弹
                state.spawnedBulletTimes.Add(spawnTime);
            }
        }
    }
    
    private void SpawnBullet(ComboSlashState state)
    {
        // Position is the caller plus bulletSpawnOffset plus the direction times
        // bulletForwardOffset. Example: caller (2,0), offset (0,0.5), direction (1,0) and forward
        // 1 give (3,0.5).
        if (bulletPrefab == null) return;
        
        
        // 计算子弹生成位置（在冲刺方向前方，并加上基础偏移）
        Vector2 bulletSpawnPos = (Vector2)state.caller.transform.position + bulletSpawnOffset 
            + state.targetDirection * bulletForwardOffset;
        
        // 从对象池获取子弹
        GameObject bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, bulletSpawnPos, Quaternion.identity);
        
        // 设置子弹方向
        Vector2 direction = state.targetDirection;
        // Direction (0,1) gives 90 degrees, so the bullet's local x axis points along its flight.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        bullet.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        
        // 设置子弹队伍和发射者（用于正确的碰撞检测）
        BulletsCreate bulletsCreate = bullet.GetComponent<BulletsCreate>();
        if (bulletsCreate != null && state.basChr != null)
        {
            bulletsCreate.team = state.basChr.team;
            bulletsCreate.ownerBasicChr = state.basChr;
        }
        
        // 设置子弹速度（如果子弹有 Rigidbody2D）
        Rigidbody2D bulletRb = bullet.GetComponent<Rigidbody2D>();
        if (bulletRb != null)
        {
            // Bullets fly at a fixed 10 units per second along the aim, whatever dashSpeed is.
            bulletRb.velocity = direction * 10f; // 子弹飞行速度
        }
        
        AudioManager.Instance.PlaySFXAtPosition(slashAudio, state.caller.gameObject.transform.position,3);
        
    }
    
    /// <summary>
    /// Target of the stopRightNow subscription; it ends the run of the caller it was created for.
    /// </summary>
    private void StopComboSlash(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out var state))
        {
            CancelComboSlash(state);
        }
    }
    
    /// <summary>
    /// Can run more than once for the same state: the coroutine reference is nulled, and the other
    /// steps only zero values and remove the handler.
    /// </summary>
    private void CancelComboSlash(ComboSlashState state)
    {
        if (state.comboSlashCoroutine != null)
        {
            var mono = state.caller.GetComponent<MonoBehaviour>();
            // StopCoroutine is called only while the host is active and enabled; the reference is
            // cleared either way.
            if (mono != null && mono.isActiveAndEnabled)
            {
                mono.StopCoroutine(state.comboSlashCoroutine);
            }
            state.comboSlashCoroutine = null;
        }
        
        if (state.rb != null)
        {
            state.rb.velocity = Vector2.zero;
        }
        
        if (state.basChr != null)
        {
            state.basChr.SetAction(false);
        }
        
        if (state.basChr != null)
        {
            state.basChr.stopRightNow -= state.stopHandler;
        }
    }
    
    public override void CancelSkill(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out var state))
        {
            CancelComboSlash(state);
        }
    }
    
    /// <summary>
    /// Cancels every caller whose GameObject still exists (a destroyed one compares equal to null),
    /// then forgets all callers.
    /// </summary>
    public override void Cleanup()
    {
        // 清理所有状态
        foreach (var state in stateMap.Values)
        {
            if (state.caller != null)
            {
                CancelSkill(state.caller);
            }
        }
        stateMap.Clear();
    }
    
    /// <summary>
    /// True while any caller still holds a coroutine reference.
    /// </summary>
    public override bool IsActive()
    {
        // 检查是否有任何协程正在运行
        foreach (var state in stateMap.Values)
        {
            if (state.comboSlashCoroutine != null)
            {
                return true;
            }
        }
        return false;
    }
    
    public override void Reset()
    {
        Cleanup();
    }
}
