/*
 * Moves an AI caster toward its target in a chain of short teleports, showing each landing point
 * first with a pooled warning effect. DoSkill checks the caster and target, builds a BlinkState,
 * and runs BlinkSequence as a coroutine on the caster. The run is keyed by the caster's instance
 * ID in _activeSkills, so each caster can have only one run at a time. Landing points come from
 * CalculateWaypoints, which snaps each point to a free grid cell through GetValidPositionNearby
 * and IsSafe. The finally block, CancelSkill and Cleanup all release warnings through ClearAlerts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Linq;
using CharatorController2D;

[CreateAssetMenu(fileName = "NewInfernalShadowBlink_V2", menuName = "自定义技能/分段瞬移(带落点预警)")]
public class Skill_InfernalShadowBlink_V2 : SkillBase
{
    [Header("传送参数")]
    public int teleportCount = 5;           // 分成几段传送
    public float alertDuration = 0.3f;      // 刷新完毕后的最终确认前摇时间
    public float spawnInterval = 0.05f;     // 预警阵列刷新的间隔
    public float postBlinkPause = 0.1f;     // 落地后的硬直间隔
    /// <summary>
    /// Subtracted from the caster-to-target distance, so before grid snapping the last landing
    /// point falls short of the target by this much.
    /// </summary>
    public float stopDistance = 2f;       // 距目标停止距离
    /// <summary>
    /// Passed to GetValidPositionNearby, which divides it by the cell width to get how many rings
    /// of cells to search around a blocked point.
    /// </summary>
    public float validPosSearchRadius = 2.5f;

    public AudioClip[] moveAudio;

    [Header("表现与组件")]
    public GameObject alertEffectPrefab;    
    public GameObject firePrefab;           
    public GameObject speedBuffPrefab;      
    public AnimationClip teleportClip;      
    public AnimationClip prepClip;

    // ------------------ 运行时数据结构 ------------------
    private class BlinkState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Basic_CharactorController targetBas;
        
        public Coroutine skillCoroutine;
        
        // 存储具体实例
        public List<GameObject> spawnedAlerts = new List<GameObject>(); 
    }

    /// <summary>
    /// Holds one entry per caster instance ID while its sequence runs. DoSkill uses it to refuse
    /// re-entry, and IsActive reads it.
    /// </summary>
    private Dictionary<int, BlinkState> _activeSkills = new Dictionary<int, BlinkState>();

    // ------------------ 公开 ------------------
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        if (_activeSkills.ContainsKey(id)) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        AIUnit_Basic aiBasic = caller.GetComponent<AIUnit_Basic>();

        if (basChr == null || aiBasic == null || aiBasic.target == null) return;
        if (basChr.isAction || basChr.unoperable > 0f) return;

        Basic_CharactorController targetBas = aiBasic.target.GetComponent<Basic_CharactorController>();
        if (targetBas != null && !targetBas.isAlive) return;

        BlinkState state = new BlinkState
        {
            caller = caller,
            basChr = basChr,
            aiBasic = aiBasic,
            targetBas = targetBas
        };

        // The entry is stored right after the start. The sequence reaches its 0.2 second wait
        // before it can reach the finally that removes the entry.
        state.skillCoroutine = basChr.StartCoroutine(BlinkSequence(state));
        _activeSkills[id] = state;
    }

    private IEnumerator BlinkSequence(BlinkState state)
    {
        int id = state.caller.GetInstanceID();
        Basic_CharactorController caster = state.basChr;
        
        // Subscribing CancelSkill to stopRightNow lets an external stop order end the skill. The
        // same delegate instance is kept so the finally can unsubscribe it.
        System.Action stopHandler = () => CancelSkill(state.caller);
        caster.stopRightNow += stopHandler;

        try
        {
            caster.SetAction(true); 
            caster.canMove = false;
            // Locks the caster for the spawn, confirm and hop times plus one spare second. With
            // the defaults this is 0.05*5 + 0.3 + 0.1*5 + 1 = 2.05 seconds.
            caster.unoperable = spawnInterval * teleportCount + alertDuration + postBlinkPause * teleportCount + 1f; 

            if (prepClip)
            {
                Controller2D.QuickChangeAnimation(caster, prepClip, caster._animator, 0);
            }
            yield return PausableCoroutine.WaitForSeconds(0.2f);
            
            List<Vector3> waypoints = CalculateWaypoints(state);

            // 1. 循环生成预警特效
            int i = 0;
            // Every warning is laid down before any teleport. The loop aborts as soon as the
            // caster or target becomes invalid, and the finally then recycles whatever was
            // spawned.
            while (i < waypoints.Count)
            {
                if (!IsConditionValid(state))
                {
                    yield break; 
                }

                Vector3 logicPos = waypoints[i];
                // The z value is the y coordinate minus 0.1, so the warning's depth follows its
                // vertical position on the map.
                Vector3 visualPos = new Vector3(logicPos.x, logicPos.y, logicPos.y - 0.1f); 
                
                if (alertEffectPrefab != null)
                {
                    GameObject alert = ObjectPoolManager.Instance.GetObject(alertEffectPrefab, visualPos, Quaternion.identity);
                    if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                    {
                        alert.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                    }
                    if (alert.TryGetComponent<FxLifeTime>(out FxLifeTime alertLife))
                    {
                        // Gives the warning a ten-second lifetime, longer than the default 2.05
                        // second chain. RecycleSingleAlert or ClearAlerts return it to the pool
                        // before then.
                        alertLife.lifeTime = 10f;
                        alertLife.InitOwner(caster);
                        alertLife.FreshArea(2f); 
                    }
                    state.spawnedAlerts.Add(alert); // 存储具体对象
                }

                yield return PausableCoroutine.WaitForSeconds(spawnInterval);
                i++; 
            }

            if (!IsConditionValid(state))
            {
                yield break;
            }

            yield return PausableCoroutine.WaitForSeconds(alertDuration);

            // 3. 开始逐一传送，并同步移除每个特效
            i = 0;
            while (i < waypoints.Count)
            {
                // Checked before each hop. The recycle call below relies on warnings having been
                // added in waypoint order, and it does nothing when no alert prefab is set,
                // because the list then stays empty.
                if (!IsConditionValid(state))
                {
                    yield break;
                }

                // 传送到某处前，立刻释放这个特效
                RecycleSingleAlert(state, i);

                Vector3 targetPos = waypoints[i];
                Vector3 originPos = state.caller.transform.position;

                if (firePrefab != null)
                {
                    GameObject fire = ObjectPoolManager.Instance.GetObject(firePrefab, originPos, Quaternion.identity);
                    if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
                    {
                        fire.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                    }

                    if (fire.TryGetComponent<Basic_OwnerCreate>(out Basic_OwnerCreate ownerCreate))
                    {
                        ownerCreate.SetOwner(caster);
                    }
                }
                
                state.caller.transform.position = targetPos;
                if (moveAudio != null && moveAudio.Length > 0)
                {
                    AudioManager.Instance.PlaySFXAtPosition(moveAudio[UnityEngine.Random.Range(0, moveAudio.Length)], state.caller.transform.position, 1.0f);
                }    
                
                if (state.aiBasic.target != null)
                {
                    caster.ForceChangeXScale(state.aiBasic.target.transform.position);
                }    
                if (teleportClip)
                {
                    Controller2D.QuickChangeAnimation(caster, teleportClip, caster._animator, 0);
                };
                if (actionAudio)
                {
                    AudioManager.Instance.PlaySFXAtPosition(actionAudio, targetPos, 1.0f);
                }
                
                yield return PausableCoroutine.WaitForSeconds(postBlinkPause);
                i++; 
            }

            // 4. 获得速度 Buff
            if (speedBuffPrefab != null && caster.isAlive)
            {
                // Only reached when every hop has completed, because any yield break skips the
                // buff.
                Battle.GiveBuff(speedBuffPrefab, caster, caster, new float[] { 50f });
            }
        }
        finally
        {
            // Runs on normal completion and on every yield break. It restores movement, releases
            // the lock through SetUpZero, returns any warnings still out, and frees the caster to
            // cast again.
            if (caster != null)
            {
                caster.stopRightNow -= stopHandler;
                caster.SetAction(false); 
                caster.canMove = true;
                caster.SetUpZero();
            }

            ClearAlerts(state);
            _activeSkills.Remove(id);
        }
    }

    // ------------------ 条件检查 ------------------
    private bool IsConditionValid(BlinkState state)
    {
        // Any false here aborts BlinkSequence: the caster is gone or dead, there is no AI target,
        // the target is marked dead, or the target object is inactive.
        if (state.caller == null || state.basChr == null || !state.basChr.isAlive) return false;
        if (state.aiBasic == null || state.aiBasic.target == null) return false;
        if (state.targetBas != null && !state.targetBas.isAlive) return false;
        if (!state.aiBasic.target.activeInHierarchy) return false;
        return true;
    }

    // ------------------ 单体特效回收 ------------------
    private void RecycleSingleAlert(BlinkState state, int index)
    {
        // An index past the end means no warning exists for this hop, as happens when
        // alertEffectPrefab is null.
        if (state.spawnedAlerts != null && index < state.spawnedAlerts.Count)
        {
            GameObject alert = state.spawnedAlerts[index];
            if (alert != null && alert.activeSelf && alertEffectPrefab != null)
            {
                ObjectPoolManager.Instance.ReturnObject(alert, alertEffectPrefab);
            }
            state.spawnedAlerts[index] = null; // 防止后续重复回收
        }
    }

    private void ClearAlerts(BlinkState state)
    {
        if (state == null || state.spawnedAlerts == null) return;

        // 统一清场时遍历回收
        for (int i = 0; i < state.spawnedAlerts.Count; i++)
        {
            GameObject alert = state.spawnedAlerts[i];
            if (alert != null && alert.activeSelf && alertEffectPrefab != null)
            {
                ObjectPoolManager.Instance.ReturnObject(alert, alertEffectPrefab);
            }
        }
        state.spawnedAlerts.Clear();
    }

    // ------------------ 路线与坐标计算 ------------------
    private List<Vector3> CalculateWaypoints(BlinkState state)
    {
        List<Vector3> waypoints = new List<Vector3>();
        // Without a target the list stays empty, so BlinkSequence spawns nothing and then stops at
        // its next validity check.
        if (state.aiBasic.target == null) return waypoints;

        Vector3 callerPos = state.caller.transform.position;
        Vector3 targetPos = state.aiBasic.target.transform.position;
        
        Vector3 diff = targetPos - callerPos;
        // 计算可传送的总距离
        float maxTeleDistance = Mathf.Max(0f, diff.magnitude - stopDistance);
        
        // Example: caster at (0,0), target at (12,0), stopDistance 2 and teleportCount 5 give 10
        // units to cover, with raw points at x = 2, 4, 6, 8 and 10. When the caster is closer than
        // stopDistance, every raw point is its own position.
        Vector3 dir = diff.normalized;

        // 平均分段
        for (int i = 1; i <= teleportCount; i++)
        {
            // i starts at 1, so the first point is one step away and the last point is at the full
            // distance. A teleportCount of 0 gives an empty list.
            float progress = (float)i / teleportCount;
            
            // 2. 基于 maxTeleDistance 进行平均递进
            Vector3 desiredPos = callerPos + dir * (maxTeleDistance * progress);
            
            // 3. 防止传送到障碍物内
            Vector3 safePos = GetValidPositionNearby(desiredPos, validPosSearchRadius);
            
            waypoints.Add(safePos);
        }

        return waypoints;
    }

    private Vector3 GetValidPositionNearby(Vector3 desiredPosition, float radius)
    {
        if (GlobalSettings.GamePlaySettings.mapScr?.mapArray2D == null) return desiredPosition;

        float scX = GlobalSettings.GamePlaySettings.mapScr.cellWidth;
        
        // Both axes divide by cellWidth, so cells are treated as square. A free center cell is
        // returned as its cell center, keeping the original z.
        int centerX = Mathf.FloorToInt(desiredPosition.x / scX);
        int centerY = Mathf.FloorToInt(desiredPosition.y / scX);

        if (IsSafe(centerX, centerY)) 
            return new Vector3((centerX + 0.5f) * scX, (centerY + 0.5f) * scX, desiredPosition.z);

        // Searches square rings outward. With cellWidth 1 and radius 2.5, maxRing is 3, and ring 1
        // covers the 8 cells around the center.
        int maxRing = Mathf.CeilToInt(radius / scX);
        for (int ring = 1; ring <= maxRing; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            {
                for (int dy = -ring; dy <= ring; dy++)
                {
                    // Skips inner cells that smaller rings already checked. Because dx and dy
                    // start at -ring, the lowest-left free cell on a ring is chosen.
                    if (Mathf.Abs(dx) != ring && Mathf.Abs(dy) != ring) continue; 
                    
                    int checkX = centerX + dx;
                    int checkY = centerY + dy;

                    if (IsSafe(checkX, checkY))
                    {
                        return new Vector3((checkX + 0.5f) * scX, (checkY + 0.5f) * scX, desiredPosition.z);
                    }
                }
            }
        }
        
        // If no free cell lies within the rings, the unsnapped point is returned even though its
        // own cell is blocked.
        return desiredPosition; 
    }

    private bool IsSafe(int x, int y)
    {
        int[,] map = GlobalSettings.GamePlaySettings.mapScr.mapArray2D;
        // Cells outside the grid count as blocked, and only a cell value of 0 counts as free.
        if (x < 0 || x >= map.GetLength(0) || y < 0 || y >= map.GetLength(1))
        {
            return false;
        }
        return map[x, y] == 0; 
    }

    // ------------------ 取消 / 清理 ------------------
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        // Unknown callers are ignored. A tracked caller has its warnings returned and its movement
        // and lock restored before its coroutine is stopped.
        if (_activeSkills.TryGetValue(id, out var state))
        {
            ClearAlerts(state);

            if (state.basChr != null)
            {
                state.basChr.SetAction(false); 
                state.basChr.canMove = true;
                state.basChr.SetUpZero();

                if (state.skillCoroutine != null)
                {
                    state.basChr.StopCoroutine(state.skillCoroutine);
                }
            }

            _activeSkills.Remove(id);
        }
    }

    public override void Cleanup()
    {
        // Returns every caster's warnings to the pool and forgets all runs, without changing the
        // casters themselves.
        foreach (var kvp in _activeSkills)
            ClearAlerts(kvp.Value);
        
        _activeSkills.Clear();
    }

    public override void Reset() => Cleanup();
    public override bool IsActive(GameObject caller) => caller != null && _activeSkills.ContainsKey(caller.GetInstanceID());
}
