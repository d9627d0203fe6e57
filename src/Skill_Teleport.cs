/*
 * Teleports an AI character next to its target in timed stages. It picks a landing cell from the
 * map grid, shows a warning marker there, turns invisible and unhittable, moves, reappears facing
 * the target and holds a short recovery. Initialize creates the per-caller state in stateMap and
 * records the caller's canBeHit and layer once so they can be restored. DoSkill locks the
 * character and starts TeleportSequence on a MonoBehaviour of the caller. The sequence ends
 * through EndSkill, while CancelSkill and the character's stopRightNow delegate both go to
 * ForceInterrupt, and entries stay in the map after a cast, so IsActive looks for a running
 * coroutine instead of counting entries.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;

[CreateAssetMenu(fileName = "NewSkill_Teleport", menuName = "自定义技能/瞬移(带目的地预警)")]
public class Skill_Teleport : SkillBase
{
    [Header("动画")]
    public AnimationClip preparationClip;    // 准备瞬移的动画，可为素材隐身动作，也可为蓄势动作
    public AnimationClip reappearClip;       // 出现时动画

    [Header("特效")]
    public GameObject alertEffect;          // 落点预警特效（地面指示圈）
    public GameObject vanishEffect;         // 消失特效（角色爆炸飞色等）
    public GameObject reappearEffect;       // 出现特效（角色回在地上抖动等）

    [Header("时间参数")]
    public float alertDuration = 0.5f;      // 固定预警时间
    public float preparationTime = 0.3f;    // 用动画进行预备状态的时间轴
    public float vanishDuration = 0.3f;     // 消失动画持续时间
    public float postTeleportStun = 0.2f;   // 瞬移后摇时间（出现位置硬直）

    [Header("空间参数")]
    public float behindOffset = 1.5f;       // 瞬移到玩家身后的偏移量
    public float validPosSearchRadius = 3f; // 落点有效搜索半径（瞬移安全点搜索）
    public float alertRadius = 1.5f;        // 预警范围（落点影响半径，带扩展的圆圈表示落点区域）

    private Dictionary<GameObject, TeleportState> stateMap = new Dictionary<GameObject, TeleportState>();

    /// <summary>
    /// Per-caller cache. The original canBeHit and layer are captured only when the entry is first
    /// created, and every later cast reuses them until Cleanup clears the map.
    /// </summary>
    private class TeleportState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine skillCoroutine;
        public System.Action stopHandler;
        /// <summary>
        /// A coroutine has to be stopped on the same behaviour that started it, so that behaviour
        /// is kept here.
        /// </summary>
        public MonoBehaviour monoBehaviourContext;

        public bool originalCanBeHit;          // 原始可被击中状态
        public int originalLayer;               // 原始图层
        public bool hasSavedOriginalState;      // 是否已保存初始状态
    }

    // 初始化时保存角色的初始状态
    public override void Initialize(GameObject caller)
    {
        // 确保状态字典中有此角色的状态数据
        if (!stateMap.ContainsKey(caller))
        {
            // Runs only for callers without an entry; monoBehaviourContext is whichever
            // MonoBehaviour GetComponent returns first on the caller.
            TeleportState state = new TeleportState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                monoBehaviourContext = caller.GetComponent<MonoBehaviour>()
            };

            // 保存此角色的初始可被击中状态和图层
            if (state.basChr != null)
            {
                // With no controller on the caller nothing is recorded and hasSavedOriginalState
                // stays false, so RestoreCharacterState later skips every restoring step.
                state.originalCanBeHit = state.basChr.canBeHit;
                state.originalLayer = caller.layer;
                state.hasSavedOriginalState = true;
            }

            stateMap.Add(caller, state);
        }
    }

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // 保证角色状态数据在技能使用之前已初始化
        if (!stateMap.TryGetValue(caller, out TeleportState state))
        {
            Initialize(caller);  // 如果状态不存在，先初始化
            state = stateMap[caller]; // 再重新获取状态
        }

        var basChr = state.basChr;
        // A cast is refused while the character is acting or still has a positive unoperable
        // timer, which this method itself sets further down.
        if (basChr.isAction || basChr.unoperable > 0) return;

        var aiBasic = state.aiBasic;
        if (aiBasic.target == null)
        {
            return;
        }

        // Any coroutine still referenced for this caller is stopped before the new one replaces
        // the reference.
        if (state.skillCoroutine != null)
        {
            state.monoBehaviourContext.StopCoroutine(state.skillCoroutine);
        }

        // The delegate is kept so that EndSkill or ForceInterrupt can remove this same instance.
        state.stopHandler = () => ForceInterrupt(caller);
        basChr.stopRightNow += state.stopHandler;
        // 技能需要进入动作锁定状态，故至少瞬移持续浮现时扰停，以防玩家自行操作导致和地图判定或碰撞异常相关的bug
        basChr.unoperable = alertDuration + vanishDuration + postTeleportStun + 0.2f;

        // The unoperable value set just above covers the three waits plus 0.2 s: with defaults,
        // 0.5 + 0.3 + 0.2 + 0.2 = 1.2 s. RestoreCharacterState sets it back to 0 when the cast
        // ends or is interrupted.
        basChr.SetAction(true);
        basChr.canMove = false;
        state.skillCoroutine = state.monoBehaviourContext.StartCoroutine(TeleportSequence(state));
    }

    private IEnumerator TeleportSequence(TeleportState state)
    {
        var caster = state.basChr;
        // The target and the landing point are fixed when the sequence starts, so the marker and
        // the arrival spot stay put even if the target moves during the waits.
        var target = state.aiBasic.target;

        Vector3 casterPos = state.caller.transform.position;
        // Without a target the caster lands where it stands. Otherwise the point is shifted by
        // behindOffset along the sign of the target's x scale and then snapped to a grid cell: a
        // target at x = 4 with positive scale gives x = 5.5 with defaults, before snapping.
        Vector3 landingPos = casterPos;

        // 计算落点位置
        if (target != null)
        {
            // 获取玩家朝向（正前方为1），用以计算跟随朝向，朝向是翻转后的scale值
            float playerFacingDir = target.transform.localScale.x > 0 ? 1f : -1f;

            // 计算玩家身后的位置
            Vector3 playerBackPos = targetPosWithOffset(target.transform.position, playerFacingDir);

            // 找到最近的有效位置（这将作为瞬移的落点位置）
            landingPos = GetValidPositionNearby(playerBackPos, validPosSearchRadius);
        }
        if (preparationClip != null)
        {
            // 角色准备瞬移动作播放（如蓄势的动力咒术）
            Controller2D.QuickChangeAnimation(caster, preparationClip, caster._animator);
        }

        // 预警特效
        if (alertEffect != null)
        {
            // The marker lives for alertDuration + vanishDuration, which lasts until the caster
            // arrives, and FreshArea is given alertRadius.
            var alertFx = ObjectPoolManager.Instance.GetObject(alertEffect, landingPos, Quaternion.identity).GetComponent<FxLifeTime>();
            if (alertFx != null)
            {
                alertFx.lifeTime = alertDuration + vanishDuration; // 预警时间+消失时间
                alertFx.FreshArea(alertRadius);
            }
        }

        // 等待预警时间
        yield return PausableCoroutine.WaitForSeconds(alertDuration);

        // --- 消失阶段 ---
        caster.canBeHit = false;
        // 设置角色图层为 "Ignore Raycast"，忽略射线检测
        state.caller.layer = LayerMask.NameToLayer("Ignore Raycast");

        // While hidden, the caster cannot be hit and sits on the built-in Ignore Raycast layer;
        // RestoreCharacterState puts both back from the values saved in Initialize.
        if (vanishEffect != null)
        {
            ObjectPoolManager.Instance.GetObject(vanishEffect, state.caller.transform.position, Quaternion.identity);
        }

        // 隐藏角色
        if (caster.aniCharactor != null)
        {
            // Only aniCharactor is deactivated here; the caller object that hosts the coroutine is
            // left as it is.
            caster.aniCharactor.SetActive(false);
        }

        yield return PausableCoroutine.WaitForSeconds(vanishDuration);

        // --- 瞬移 ---
        state.caller.transform.position = landingPos;

        // 立即面朝目标
        if (target != null) caster.ForceChangeXScale(target.transform.position);

        // 显示角色
        if (caster.aniCharactor != null)
        {
            caster.aniCharactor.SetActive(true);
        }

        // 出现特效
        if (reappearEffect != null)
        {
            ObjectPoolManager.Instance.GetObject(reappearEffect, state.caller.transform.position, Quaternion.identity);
        }

        if (reappearClip != null)
        {
            Controller2D.QuickChangeAnimation(caster, reappearClip, caster._animator);
        }

        // --- 瞬移后摇（出现硬直） ---
        yield return PausableCoroutine.WaitForSeconds(postTeleportStun);

        // --- 技能结束 ---
        EndSkill(state);
    }

    // 根据单向面向获取角色背后x轴偏移位置
    private Vector3 targetPosWithOffset(Vector3 targetPos, float xDir)
    {
        return targetPos + new Vector3(xDir * behindOffset, 0, 0);
    }

    /// <summary>
    /// Normal end of the sequence: the same steps as ForceInterrupt except stopping the coroutine,
    /// since this is called from within it.
    /// </summary>
    private void EndSkill(TeleportState state)
    {
        // 恢复角色状态
        RestoreCharacterState(state);

        if (state.stopHandler != null)
        {
            state.basChr.stopRightNow -= state.stopHandler;
            state.stopHandler = null;
        }
        state.skillCoroutine = null;
    }

    /// <summary>
    /// Every step depends on hasSavedOriginalState, so a caller that had no controller at
    /// Initialize gets nothing back. Playing "Idle" needs an animator state with that name.
    /// </summary>
    private void RestoreCharacterState(TeleportState state)
    {
        // 确保角色状态被正确恢复
        if (state.basChr != null && state.hasSavedOriginalState)
        {
            // 恢复角色的可打击状态
            state.basChr.canBeHit = state.originalCanBeHit;

            // 恢复角色的图层
            state.caller.layer = state.originalLayer;

            // 恢复角色的操作权限
            state.basChr.SetAction(false);
            state.basChr.canMove = true;
            state.basChr.unoperable = 0;

            // 确保角色的显示和动画状态正常
            if (state.basChr.aniCharactor != null)
            {
                state.basChr.aniCharactor.SetActive(true);
            }

            // 重置速度或其他位移属性
            state.basChr.SetUpZero();

            if (state.basChr._animator != null)
            {
                // 强制播放待机动画确保状态同步
                state.basChr._animator.Play("Idle");
            }
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        ForceInterrupt(caller);
    }

    /// <summary>
    /// Does nothing for a caller without an entry. The position only changes after the vanish wait,
    /// so an interruption before then leaves the caster where it started, made visible again.
    /// </summary>
    private void ForceInterrupt(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out var state))
        {
            if (state.skillCoroutine != null)
            {
                state.monoBehaviourContext.StopCoroutine(state.skillCoroutine);
            }

            RestoreCharacterState(state);

            if (state.stopHandler != null)
            {
                state.basChr.stopRightNow -= state.stopHandler;
                state.stopHandler = null;
            }
            state.skillCoroutine = null;
        }
    }

    /// <summary>
    /// 寻找离期望位置最近的有效位置（地图上可通过的位置）
    /// </summary>
    private Vector3 GetValidPositionNearby(Vector3 desiredPosition, float searchRadius)
    {
        // 检查地图是否有效
        if (GlobalSettings.GamePlaySettings.mapScr?.mapArray2D == null || GlobalSettings.GamePlaySettings.mapScr.cellWidth <= 0)
        {
            // Without a map array, or with a non-positive cell width, the point is used without
            // snapping.
            return desiredPosition;
        }

        // 转换期望位置到网格坐标
        float cellWidth = GlobalSettings.GamePlaySettings.mapScr.cellWidth;
        // A cell index is floor(world / cellWidth) on each axis, so cell 0 starts at world 0, and
        // results are cell centres. With cellWidth 1, a desired (3.7, 2.2) maps to cell (3, 2)
        // and, if that cell holds 0, returns (3.5, 2.5, z).
        int centerX = Mathf.FloorToInt(desiredPosition.x / cellWidth);
        int centerY = Mathf.FloorToInt(desiredPosition.y / cellWidth);

        // 首先检查期望位置是否有效（在地图范围内且是可通过的）
        if (IsValidGridIndex(centerX, centerY) &&
            GlobalSettings.GamePlaySettings.mapScr.mapArray2D[centerX, centerY] == 0) // 0 表示可通过
        {
            return new Vector3(
                (centerX + 0.5f) * cellWidth,
                (centerY + 0.5f) * cellWidth,
                desiredPosition.z);
        }

        // 如果期望位置无效，在搜索半径内寻找最近的有效位置
        int maxRadius = Mathf.CeilToInt(searchRadius / cellWidth);

        // Rings grow one cell at a time up to ceil(searchRadius / cellWidth): radius 3 gives 3
        // rings with width 1 and 2 rings with width 2. Only the border of each square ring is
        // tested, x then y from the low corner, and the first 0 cell wins, so the pick is nearest
        // by ring, not by exact distance. If no ring has one, the raw desired point comes back
        // even when its cell is blocked or off the map.
        for (int radius = 1; radius <= maxRadius; radius++)
        {
            // 检查当前半径上的所有位置
            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    // 只检查当前半径边框上的位置，避免重复检查
                    if (Mathf.Abs(x) == radius || Mathf.Abs(y) == radius)
                    {
                        int checkX = centerX + x;
                        int checkY = centerY + y;

                        // 检查位置是否有效
                        if (IsValidGridIndex(checkX, checkY) &&
                            GlobalSettings.GamePlaySettings.mapScr.mapArray2D[checkX, checkY] == 0) // 0 表示可通过
                        {
                            return new Vector3(
                                (checkX + 0.5f) * cellWidth,
                                (checkY + 0.5f) * cellWidth,
                                desiredPosition.z);
                        }
                    }
                }
            }
        }

        // 如果找不到有效位置，返回原始位置（避免瞬移失败）
        return desiredPosition;
    }

    /// <summary>
    /// 检查网格坐标是否在地图范围内
    /// </summary>
    private bool IsValidGridIndex(int x, int y)
    {
        // The first array dimension is x and the second y, matching mapArray2D[x, y] above;
        // negative indices from points left of or below world 0 fail here.
        return x >= 0 && x < GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(0) &&
               y >= 0 && y < GlobalSettings.GamePlaySettings.mapScr.mapArray2D.GetLength(1);
    }
    /// <summary>
    /// Keys are copied before each caller is interrupted. Clear then also drops the saved original
    /// states, so the next cast reads canBeHit and layer again in Initialize.
    /// </summary>
    public override void Cleanup()
    {
        // 确保安全地恢复所有角色的操作状态
        var keys = new List<GameObject>(stateMap.Keys);
        foreach (var caller in keys)
        {
            ForceInterrupt(caller);
        }
        stateMap.Clear();
    }

    public override bool IsActive()
    {
        // 检查状态字典中是否有正在运行的技能
        foreach (var state in stateMap.Values)
        {
            // Entries outlive their casts, so only a non-null coroutine reference counts as
            // running; EndSkill and ForceInterrupt set it back to null.
            if (state.skillCoroutine != null)
                return true;
        }
        return false;
    }

    public override void Reset()
    {
        // 重置技能状态到初始状态，以便重新使用
        Cleanup();
    }
}
