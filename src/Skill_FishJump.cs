/*
 * Summons a swarm of projectile fish for an AI caster. DoSkill locks the caster and starts
 * SkillSequence, which plays a preparation clip, then a casting clip and effect, and meanwhile
 * starts SpawnSmallFish. SpawnSmallFish drops fish one at a time from above a point in front of
 * the caster toward random spots around the target, with an optional warning marker at each
 * landing spot. Per-caster state lives in stateMap from cast start until EndSkill or
 * ForceInterrupt removes it. The only difference between the two endings is that a finished cast
 * leaves the caster weak for 5 s and an interrupted one does not.
 */
using CharatorController2D;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;

[CreateAssetMenu(fileName = "NewSkill_FishSwarm", menuName = "自定义技能/鱼群召唤")]
public class Skill_FishJump : SkillBase
{
    [Header("施法动画与特效")]
    [Tooltip("准备动画")]public AnimationClip preparationClip;
    [Tooltip("施法动画")] public AnimationClip castingClip;
    [Tooltip("施法特效")] public GameObject castingEffect;

    [Header("时间")]
    [Tooltip("准备时间")] public float preparationTime = 0.5f;

    [Header("小鱼群参数")] 
    [Tooltip("小鱼预制体")]public GameObject smallFishPrefab;
    [Tooltip("小鱼数量")] public int smallFishCount = 10;
    [Tooltip("生成中心偏移")] public float fishSpawnCenterOffset = 1f;
    [Tooltip("生成半径")] public float fishSpawnAreaRadius = 3f;
    [Tooltip("目标半径")] public float fishTargetAreaRadius = 5f;
    [Tooltip("高度缩放")] [Range(0.1f, 2f)] public float fishProjectileHeightScale = 1f; 
    [Tooltip("抛射速度")] public float fishProjectileSpeed = 6f;
    [Tooltip("生成延迟")] public float fishSpawnDelay = 0.2f;
    [Tooltip("生成间隔")] public float fishSpawnInterval = 0.1f;
    [Tooltip("预警预制体")]public GameObject alertPrefab;
    [Tooltip("预警范围")]public float alertR;

    private const string TRANS_CHILD_NAME = "Trans";
    /// <summary>
    /// Keyed by the caster object, so separate casters using this asset keep separate state.
    /// </summary>
    private Dictionary<GameObject, FishSwarmState> stateMap = new Dictionary<GameObject, FishSwarmState>();

    /// <summary>
    /// Holds everything one cast needs to run and to undo itself: component references, both
    /// coroutine handles, and the stop handler to unsubscribe.
    /// </summary>
    private class FishSwarmState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine mainCoroutine;
        public Coroutine spawnCoroutine;
        public Rigidbody2D rb;
        public System.Action stopHandler;

        public Vector3 originalTransChildLocalPos;
        public Transform transChild;
        public List<GameObject> activeFish = new List<GameObject>();
    }

    private const string IDLE_ANIMATION_NAME = "Idle";

    public override void Initialize(GameObject caller) { }

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        // A state is made per cast and stored only once the cast starts; EndSkill and
        // ForceInterrupt remove it.
        if (!stateMap.TryGetValue(caller, out FishSwarmState state))
        {
            state = new FishSwarmState
            {
                caller = caller,
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                rb = caller.GetComponent<Rigidbody2D>(),
                transChild = caller.transform.Find(TRANS_CHILD_NAME)
            };
        }

        // A caster that is busy or still locked gets no cast. An existing running state also fails
        // here, because its own cast keeps isAction set.
        if (state.basChr.isAction || state.basChr.unoperable > 0) return;
        stateMap[caller] = state;

        // The stop event from the controller interrupts the cast the same way CancelSkill does.
        state.stopHandler = () =>
        {
            ForceInterrupt(caller);
        };
        state.basChr.stopRightNow += state.stopHandler;

        // The lock covers the whole cast with a 1 s margin. With the defaults and no casting clip
        // it is 0.5 + 0.5 + 0.2 + 10 × 0.1 + 1 = 3.2 s.
        float totalDuration = preparationTime + 
                              (castingClip ? castingClip.length : 0.5f) + 
                              fishSpawnDelay + 
                              smallFishCount * fishSpawnInterval + 
                              1f;

        state.basChr.unoperable = totalDuration;
        state.basChr.SetAction(true);
        state.basChr.canMove = false;

        if (state.rb != null) state.rb.velocity = Vector2.zero;
        // The child's local position is saved so that ResetState can put it back.
        if (state.transChild != null) state.originalTransChildLocalPos = state.transChild.localPosition;

        state.mainCoroutine = state.basChr.StartCoroutine(SkillSequence(state));
    }

    private IEnumerator SkillSequence(FishSwarmState state)
    {
        // Position and rotation are captured once, so all fish use the pose the caster had when
        // the cast began.
        Vector3 casterPos = state.caller.transform.position;
        Quaternion casterRot = state.caller.transform.rotation;

        if (preparationClip != null) 
            CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, preparationClip, state.basChr._animator);
        if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position);

        yield return PausableCoroutine.WaitForSeconds(preparationTime);

        // --- 施法动画 ---
        if (castingClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, castingClip, state.basChr._animator);
        if (castingEffect != null) Destroy(Instantiate(castingEffect, casterPos, casterRot), 3f);

        if (smallFishPrefab != null)
        {
            // Fish spawning runs as its own coroutine, in parallel with the casting-clip wait
            // below.
            state.spawnCoroutine = state.basChr.StartCoroutine(SpawnSmallFish(state, casterPos, casterRot));
        }

        float actualCastTime = castingClip ? castingClip.length : 0.5f;
        yield return PausableCoroutine.WaitForSeconds(actualCastTime);

        // The cast ends only after both the clip time has passed and the spawner has finished; the
        // spawner clears spawnCoroutine when it completes.
        if (state.spawnCoroutine != null) yield return state.spawnCoroutine;
        EndSkill(state.caller);
    }

    private IEnumerator SpawnSmallFish(FishSwarmState state, Vector3 casterPos, Quaternion casterRot)
    {
        if (fishSpawnDelay > 0f)
            yield return PausableCoroutine.WaitForSeconds(fishSpawnDelay);
        var container = GlobalSettings.GamePlaySettings.mapScr?.bullets?.transform;

        // The spawn area is centred fishSpawnCenterOffset units along the caster's rotated right
        // axis.
        Vector3 baseSpawnCenter = casterPos + casterRot * Vector3.right * fishSpawnCenterOffset;

        for (int i = 0; i < smallFishCount; i++)
        {
            // Stops dropping fish as soon as this cast's state has been removed from stateMap.
            if (!stateMap.ContainsKey(state.caller)) yield break;

            // 随机化生成与目标落点
            Vector2 spawnRandOffset = Random.insideUnitCircle * fishSpawnAreaRadius;
            Vector3 finalSpawnPos = baseSpawnCenter + new Vector3(spawnRandOffset.x, spawnRandOffset.y, 0f);

            // Landing spots are centred on the current target if there is one, otherwise 5 units
            // in front of the caster's starting pose.
            Vector3 checkCenter = (state.aiBasic.target != null) ? state.aiBasic.target.transform.position : (casterPos + casterRot * Vector3.right * 5f);
            Vector2 targetRandOffset = Random.insideUnitCircle * fishTargetAreaRadius;
            Vector3 candidatePos = checkCenter + new Vector3(targetRandOffset.x, targetRandOffset.y, 0f);
            Vector3 finalTargetPos = GetValidPositionNearby(candidatePos, 3f);

            // Each fish appears 5 units above its spawn point, and its motion is started from that
            // same raised point.
            GameObject fish = ObjectPoolManager.Instance.GetObject(smallFishPrefab, finalSpawnPos + Vector3.up * 5f, Quaternion.identity);
            if (container)
            {
                fish.transform.SetParent(container);
            }
            
            if (alertPrefab != null)
            {
                GameObject alertPrefabO = ObjectPoolManager.Instance.GetObject(alertPrefab,finalTargetPos,Quaternion.identity);
                alertPrefabO.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
                
                if (alertPrefabO.TryGetComponent(out FxLifeTime al))
                    al.FreshArea(alertR);
            }
            
            
            if (fish.TryGetComponent<ProjectileMotion>(out var mover))
            {
                mover.Initialize(finalSpawnPos + Vector3.up * 5f, finalTargetPos, fishProjectileSpeed, fishProjectileHeightScale);
            }

            // With a zero interval, the loop yields one frame after fish 0, 3, 6 and 9, so ten
            // fish spread over four frames.
            if (fishSpawnInterval > 0f) 
                yield return PausableCoroutine.WaitForSeconds(fishSpawnInterval);
            else if (i % 3 == 0) 
                yield return null; 
        }
        
        state.spawnCoroutine = null;
    }

    /// <summary>
    /// Maps the point to a map grid cell, using cellWidth for both axes. If there is no map or the
    /// point falls outside the grid, the point is returned unchanged. A non-zero cell gets a random
    /// shift of up to 1 unit on x and y, and the result is not checked again.
    /// </summary>
    private Vector3 GetValidPositionNearby(Vector3 pos, float radius)
    {
        MapCreator mapObj = GlobalSettings.GamePlaySettings.mapScr;
        if (mapObj?.mapArray2D == null) return pos;

        int gridX = Mathf.FloorToInt(pos.x / mapObj.cellWidth);
        int gridY = Mathf.FloorToInt(pos.y / mapObj.cellWidth);

        if (gridX < 0 || gridX >= mapObj.mapArray2D.GetLength(0) || gridY < 0 || gridY >= mapObj.mapArray2D.GetLength(1))
            return pos;

        if (mapObj.mapArray2D[gridX, gridY] != 0)
            return pos + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f);
        
        return pos;
    }

    private void EndSkill(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out FishSwarmState state))
        {
            // A completed cast restores control and then leaves the caster weak for 5 s;
            // ForceInterrupt skips the weak state.
            ResetState(state);
            
            // 施法完成后 5 秒弱点光环
            state.basChr.IntoWeak(5f);
            
            stateMap.Remove(caller);
        }
    }

    private void ForceInterrupt(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out FishSwarmState state))
        {
            // Both coroutines are stopped before the reset, so no further fish spawn after an
            // interrupt.
            if (state.mainCoroutine != null) state.basChr.StopCoroutine(state.mainCoroutine);
            if (state.spawnCoroutine != null) state.basChr.StopCoroutine(state.spawnCoroutine);

            ResetState(state);
            stateMap.Remove(caller);
        }
    }

    private void ResetState(FishSwarmState state)
    {
        if (state.basChr != null)
        {
            // Unsubscribing stops a later stopRightNow from calling ForceInterrupt for a cast that
            // has already ended.
            state.basChr.stopRightNow -= state.stopHandler;
            state.basChr.SetAction(false);
            state.basChr.canMove = true;
            state.basChr.unoperable = 0f;
            state.basChr.SetUpZero();

            if (state.basChr._animator != null)
                state.basChr._animator.Play(IDLE_ANIMATION_NAME);
        }

        if (state.transChild != null)
            state.transChild.localPosition = state.originalTransChildLocalPos;
    }

    public override void CancelSkill(GameObject caller) => ForceInterrupt(caller);
    /// <summary>
    /// True while any caster has a cast in progress, not just one particular caster.
    /// </summary>
    public override bool IsActive() => stateMap.Count > 0;
    
    public override void Cleanup()
    {
        // The keys are copied first because ForceInterrupt removes entries from stateMap while the
        // loop runs.
        List<GameObject> keys = new List<GameObject>(stateMap.Keys);
        foreach (GameObject key in keys) ForceInterrupt(key);
        stateMap.Clear();
    }
    
    public override void Reset() => Cleanup();
}
