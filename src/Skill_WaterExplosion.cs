/*
 * Runs a water-explosion attack for any number of casters from one shared asset, keeping each
 * caster's runtime data in a dictionary keyed by caster. DoSkill locks the caster's controller and
 * starts SkillSequence on the caster's own MonoBehaviour. The sequence plays the preparation and
 * casting animations, fires outward radial waves and then paired points on two circles, weakens
 * the caster and plays the closing animation before EndSkill releases it. Each point passes a map
 * check, shows a warning and detonates warningTime later after a second check. Interrupts stop the
 * sequence, restore the controller and drop the caster's entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewSkill_WaterExplosion", menuName = "自定义技能/水爆")]
public class Skill_WaterExplosion : SkillBase
{
    [Header("动画设置")]
    [Tooltip("准备施法动画")]
    public AnimationClip preparationClip;
    [Tooltip("施法动画")]
    public AnimationClip castingClip;
    [Tooltip("施法结束动画")]
    public AnimationClip endClip;

    [Header("爆炸特效")]
    [Tooltip("爆炸特效预制体")]
    public GameObject explosionPrefab;
    [Tooltip("预警出现到爆炸发生的提前时间（秒）。")]
    public float warningTime = 0.5f;

    [Header("预警设置")]
    [Tooltip("预警特效的预制体（例如一个红圈）。")]
    public GameObject warningPrefab;
    [Tooltip("预警半径")]
    public float warningR = 1.5f;

    [Header("放射爆炸参数")]
    [Tooltip("轨迹数量")]
    public int radialPaths = 8;
    [Tooltip("每条轨迹的爆炸数量")]
    public int explosionsPerPath = 4;
    [Tooltip("爆炸点间隔距离")]
    public float radialExplosionInterval = 1.5f;
    [Tooltip("爆炸点间隔时间")]
    public float radialExplosionDelay = 0.1f;

    [Header("双线圈爆炸参数")]
    [Tooltip("每条线的爆炸数量")]
    public int explosionsPerLine = 5;
    [Tooltip("爆炸点间隔时间")]
    public float lineExplosionDelay = 0.15f;
    [Tooltip("随机线生成前的等待时间")]
    public float waitBeforeRandomLines = 0.5f;
    [Tooltip("内圈起点范围半径")]
    public float lineStartRadius = 3f;
    [Tooltip("外圈线终点范围半径")]
    public float lineEndRadius = 8f;

    [Header("结束参数")]
    [Tooltip("施法结束前的等待时间")]
    public float waitBeforeEnd = 1f;

    [Header("地面检测")]
    [Tooltip("是否允许在平台上触发爆炸")]
    public bool allowOnPlatform = true;

    /// <summary>
    /// One entry per caster, because the asset is shared and cannot hold per-caster data in its own
    /// fields. Entries are added by Initialize or DoSkill and removed only by ForceInterrupt; a
    /// normal finish keeps them.
    /// </summary>
    private Dictionary<GameObject, WaterExplosionState> stateMap =
        new Dictionary<GameObject, WaterExplosionState>();

    public override void Initialize(GameObject caller)
    {
        if (!stateMap.ContainsKey(caller))
        {
            stateMap[caller] = CreateState(caller);
        }
    }

    /// <summary>
    /// Coroutines run on whichever MonoBehaviour GetComponent returns first on the caster, so
    /// disabling that component or object stops them. centerPoint is the caster's live transform,
    /// so each wave is centred wherever the caster stands at that moment.
    /// </summary>
    private WaterExplosionState CreateState(GameObject caller)
    {
        return new WaterExplosionState
        {
            basChr = caller.GetComponent<Basic_CharactorController>(),
            aiBasic = caller.GetComponent<AIUnit_Basic>(),
            caller = caller,
            monoBehaviour = caller.GetComponent<MonoBehaviour>(),
            centerPoint = caller.transform
        };
    }

    private bool IsPositionValid(Vector3 worldPos)
    {
        // Map code 0 is always accepted, and code 2 only when allowOnPlatform is set; any other
        // code rejects the point.
        var posType = CharatorController2D.Battle.myMapBasicFunc(worldPos);
        if (posType == 0) return true;
        if (allowOnPlatform && posType == 2) return true;
        return false;
    }

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // Casters never passed to Initialize get their state created here on first use.
        if (!stateMap.TryGetValue(caller, out WaterExplosionState state))
        {
            state = CreateState(caller);
            stateMap.Add(caller, state);
        }

        // A missing controller, an action already running or a positive unoperable lock makes the
        // call do nothing.
        if (state.basChr == null || state.basChr.isAction || state.basChr.unoperable > 0)
        {
            return;
        }

        // Without a MonoBehaviour to host the coroutine, nothing is locked or started.
        if (state.monoBehaviour != null)
        {
            state.basChr.SetAction(true);
            state.basChr.canMove = false;
            state.basChr.unoperable = 10;

            // The lambda is stored so that the same delegate can later be removed from
            // stopRightNow; a stop request from the controller then runs ForceInterrupt for this
            // caster.
            state.stopHandler = () => ForceInterrupt(caller);
            state.basChr.stopRightNow += state.stopHandler;

            state.skillCoroutine = state.monoBehaviour.StartCoroutine(
                SkillSequence(state));
        }
    }

    private System.Collections.IEnumerator SkillSequence(WaterExplosionState state)
    {
        // 准备阶段
        CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, preparationClip,
            state.basChr._animator, 0, 0);
        // Each animated phase waits for its clip's length before moving on, so the clips must be
        // assigned.
        yield return PausableCoroutine.WaitForSeconds(preparationClip.length);

        // The action sound plays only if one is assigned, at the moment casting begins.
        if (actionAudio)
        {
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position);
        }
        
        // 施法阶段
        CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, castingClip,
            state.basChr._animator, 0, 0);

        // 第一阶段：放射状爆炸
        yield return RadialExplosions(state);

        // 第二阶段：双线圈随机爆炸
        yield return PausableCoroutine.WaitForSeconds(waitBeforeRandomLines);
        // With the default fields, the radial phase takes 4 waves × 0.1 s, followed by a 0.5 s
        // pause and then 5 steps × 0.15 s here. The last detonations land warningTime after their
        // warnings, because each one runs in its own coroutine.
        yield return CircleExplosions(state);

        // 施法结束
        state.basChr.IntoWeak(5);
        yield return PausableCoroutine.WaitForSeconds(waitBeforeEnd);

        CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, endClip,
            state.basChr._animator, 0, 0);
        yield return PausableCoroutine.WaitForSeconds(endClip.length);

        // Only a sequence that reaches this point releases the controller through EndSkill;
        // interrupted ones go through ForceInterrupt instead.
        EndSkill(state);
    }

    private System.Collections.IEnumerator RadialExplosions(WaterExplosionState state)
    {
        // The default of 8 paths gives 45° steps: 0°, 45°, and so on up to 315°.
        float angleStep = 360f / radialPaths;
        List<Vector2> directions = new List<Vector2>();

        for (int i = 0; i < radialPaths; i++)
        {
            float angle = i * angleStep;
            float angleRad = angle * Mathf.Deg2Rad;
            directions.Add(new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)).normalized);
        }

        // Wave k places one point on every path at distance k × radialExplosionInterval, so the
        // defaults give rings at 1.5, 3, 4.5 and 6 units, one wave per radialExplosionDelay.
        for (int explosionIndex = 1; explosionIndex <= explosionsPerPath; explosionIndex++)
        {
            for (int i = 0; i < radialPaths; i++)
            {
                Vector3 explosionPos = state.centerPoint.position +
                                       (Vector3)(directions[i] * (explosionIndex * radialExplosionInterval));

                // Rejected points are skipped, with no warning and no replacement.
                if (IsPositionValid(explosionPos))
                {
                    CreateExplosionWithWarning(state, explosionPos);
                }
            }

            yield return PausableCoroutine.WaitForSeconds(radialExplosionDelay);
        }
    }

    private System.Collections.IEnumerator CircleExplosions(WaterExplosionState state)
    {
        float angleStep = 360f / explosionsPerLine;
        // A random start angle rotates the pattern on each cast.
        float startAngle = Random.Range(0f, 360f);

        for (int i = 0; i < explosionsPerLine; i++)
        {
            // Outer points on lineEndRadius advance counter-clockwise and inner points on
            // lineStartRadius advance clockwise from the same start. With 5 per line (a 72° step)
            // and a start of 10°, step 1 puts the outer point at 82° and the inner one at -62°.
            float angle1 = startAngle + i * angleStep;
            Vector3 line1EndPos = state.centerPoint.position +
                                  Quaternion.Euler(0, 0, angle1) * Vector3.right * lineEndRadius;

            if (IsPositionValid(line1EndPos))
            {
                CreateExplosionWithWarning(state, line1EndPos);
            }

            float angle2 = startAngle - i * angleStep;
            Vector3 line2StartPos = state.centerPoint.position +
                                    Quaternion.Euler(0, 0, angle2) * Vector3.right * lineStartRadius;

            if (IsPositionValid(line2StartPos))
            {
                CreateExplosionWithWarning(state, line2StartPos);
            }

            yield return PausableCoroutine.WaitForSeconds(lineExplosionDelay);
        }
    }

    private void CreateExplosionWithWarning(WaterExplosionState state, Vector3 position)
    {
        // Without a warning prefab no warning is shown, but the explosion still waits warningTime.
        if (warningPrefab != null)
        {
            GameObject warningInstance = ObjectPoolManager.Instance.GetObject(warningPrefab, position,
                Quaternion.identity);
            // Pooled warnings are reparented under the map's VFX object.
            warningInstance.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            var fx = warningInstance.GetComponent<FxLifeTime>();

            // FxLifeTime, when present, gets the warning duration and radius; otherwise the
            // instance is destroyed after warningTime.
            if (fx != null)
            {
                fx.lifeTime = warningTime;
                fx.FreshArea(warningR);
            }
            else
            {
                Destroy(warningInstance, warningTime);
            }
        }

        // Detonation runs as its own coroutine on the caster's MonoBehaviour, so the sequence
        // keeps placing further points without waiting.
        state.monoBehaviour.StartCoroutine(
            CreateDelayedExplosion(state, position, warningTime));
    }

    private System.Collections.IEnumerator CreateDelayedExplosion(
        WaterExplosionState state, Vector3 position, float delay)
    {
        yield return PausableCoroutine.WaitForSeconds(delay);

        // The point is checked again at detonation, so one that the map lookup now rejects is
        // dropped.
        if (IsPositionValid(position))
        {
            CreateExplosion(state, position);
        }
    }

    private void CreateExplosion(WaterExplosionState state, Vector3 position)
    {
        if (explosionPrefab == null) return;

        var ex = Instantiate(explosionPrefab, position, Quaternion.identity);
        
        // Explosions that carry Basic_OwnerCreate are tagged with the caster's controller as their
        // owner.
        if (ex.TryGetComponent<Basic_OwnerCreate>(out var bS))
        {
            bS.owner = state.basChr;
        }

        if (GlobalSettings.GamePlaySettings.mapScr != null &&
            GlobalSettings.GamePlaySettings.mapScr.bullets != null)
        {
            ex.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }

        // Tracked for CleanupExplosions. Each is destroyed after 2 s anyway, and destroyed entries
        // compare equal to null and are skipped there.
        state.activeExplosions.Add(ex);
        Destroy(ex, 2);
    }

    /// <summary>
    /// Normal completion: unlocks action and movement, calls SetUpZero and detaches the stop
    /// handler, but keeps the caster's entry so the next DoSkill reuses it.
    /// </summary>
    private void EndSkill(WaterExplosionState state)
    {
        if (state.basChr != null)
        {
            state.basChr.SetAction(false);
            state.basChr.canMove = true;
            state.basChr.SetUpZero();
        }

        if (state.stopHandler != null)
        {
            state.basChr.stopRightNow -= state.stopHandler;
            state.stopHandler = null;
        }

        state.skillCoroutine = null;
    }

    /// <summary>
    /// Stops the sequence, returns the controller to idle, detaches the handler, destroys tracked
    /// explosions and removes the caster's entry. A caster with no entry is ignored, so repeated
    /// calls do nothing further.
    /// </summary>
    public void ForceInterrupt(GameObject caller)
    {
        if (stateMap.TryGetValue(caller, out WaterExplosionState state))
        {
            if (state.skillCoroutine != null && state.monoBehaviour != null)
            {
                state.monoBehaviour.StopCoroutine(state.skillCoroutine);
            }

            if (state.basChr != null)
            {
                state.basChr.SetAction(false);
                state.basChr.canMove = true;
                state.basChr.SetUpZero();

                if (state.basChr._animator)
                {
                    // Playing Idle replaces whichever phase animation was running when the skill
                    // stopped.
                    state.basChr._animator.Play("Idle");
                }
            }

            if (state.stopHandler != null)
            {
                state.basChr.stopRightNow -= state.stopHandler;
                state.stopHandler = null;
            }

            CleanupExplosions(state);
            stateMap.Remove(caller);
        }
    }

    private void CleanupExplosions(WaterExplosionState state)
    {
        foreach (var explosion in state.activeExplosions)
        {
            if (explosion != null)
            {
                Destroy(explosion);
            }
        }

        state.activeExplosions.Clear();
    }

    public override void CancelSkill(GameObject caller)
    {
        ForceInterrupt(caller);
    }

    public override void Cleanup()
    {
        // Keys are copied first because ForceInterrupt removes entries, and removing from a
        // dictionary while enumerating it would throw.
        foreach (var caller in new List<GameObject>(stateMap.Keys))
        {
            ForceInterrupt(caller);
        }

        stateMap.Clear();
    }

    /// <summary>
    /// True while any caster's sequence is running; EndSkill clears skillCoroutine, and
    /// ForceInterrupt removes the entry.
    /// </summary>
    public override bool IsActive()
    {
        foreach (var state in stateMap.Values)
        {
            if (state.skillCoroutine != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reset interrupts every caster of this asset, not just one; HeroSkillManager.InitializeSkills
    /// calls it for each slot.
    /// </summary>
    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// Per-caster runtime data; activeExplosions is cleared only by CleanupExplosions.
    /// </summary>
    private class WaterExplosionState
    {
        public GameObject caller;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public Coroutine skillCoroutine;
        public System.Action stopHandler;
        public MonoBehaviour monoBehaviour;
        public Transform centerPoint;
        public List<GameObject> activeExplosions = new List<GameObject>();
    }
}
