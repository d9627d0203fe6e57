/*
 * Drives an AI character through a zigzag approach that ends in a straight lunge at its target.
 * DoSkill checks the caller's components and state, starts WolfAssaultRoutine on the character's
 * controller, and stores both the Coroutine and its IEnumerator under the caller's instance ID.
 * The routine locks the character and shows a short preparation pose. It then dashes in segments
 * that veer to alternating sides of the target direction, pauses, and lunges. While it runs,
 * CancelSkill is subscribed to the character's stopRightNow event, and the finally block releases
 * the locks and removes the caller's entries.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewSnowWolfAssault", menuName = "自定义技能/雪狼-Z形突袭(带随机时间)")]
public class Skill_SnowWolfAssault : SkillBase
{
    [Header("Z形走位参数")]
    public int zigzagSegments = 4;      // 折线段数
    public float zigzagAngle = 45f;     // 基础偏转角度
    public float angleRandomness = 15f; // 角度随机偏移量
    public float zigzagSpeed = 25f;     // 冲刺时的高速度
    
    [Tooltip("每段Z形持续时间的随机最小值")]
    public float minSegmentDuration = 0.08f; // 最短时间，让走位更伏诡
    [Tooltip("每段Z形持续时间的随机最大值")]
    public float maxSegmentDuration = 0.22f; // 最长时间，增加距离拉开感

    [Header("终结扑杀参数")]
    public float lungeSpeed = 40f;      // 扑向玩家的极速
    public float lungeDuration = 0.25f; // 扑杀持续时间
    public float pauseBeforeLunge = 0.1f; // 起跳前的静止卡顿

    public AudioClip[] dashAudio;

    [Header("表现与组件")]
    public AnimationClip prepClip;
    public AnimationClip dashClip;
    public AnimationClip lungeClip;
    public int animationLayer ;



    /// <summary>
    /// Keyed by caller instance ID, so one asset can run the assault for several callers at once;
    /// an entry here makes DoSkill ignore further calls from that caller.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// The iterator is kept so CancelSkill can Dispose it, which makes C# run the routine's pending
    /// finally block even though the coroutine was stopped from outside.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    /// <summary>
    /// One static instance is reused for every per-frame yield of every caller, so no new yield
    /// object is allocated each frame.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(id)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();
        var rb = caller.GetComponent<Rigidbody2D>();

        // A current target is required up front because the first segment's direction is computed
        // from it.
        if (basChr == null || aiBasic == null || rb == null || aiBasic.target == null) return;
        // A character already in an action, or with a positive unoperable value, is treated as
        // busy and the skill does not start.
        if (basChr.isAction || basChr.unoperable > 0f) return;

        IEnumerator routine = WolfAssaultRoutine(caller, basChr, aiBasic, rb);
        Coroutine coroutine = basChr.StartCoroutine(routine);
        _activeCoroutines[id] = coroutine;
        _activeRoutines[id] = routine;
    }

    private IEnumerator WolfAssaultRoutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        int id = caller.GetInstanceID();
        // The lambda is created once and stored so the same delegate instance can be unsubscribed
        // from stopRightNow in the finally block.
        System.Action stopCallback = () => { CancelSkill(caller); };

        try
        {
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);
            basChr.canMove = false;
            // Lock time is sized from the worst case: with defaults 0.22 × 4 + 0.25 + 0.5 = 1.63
            // s, and the 0.5 s margin covers the 0.2 s preparation wait plus the 0.1 s pause.
            basChr.unoperable = (maxSegmentDuration * zigzagSegments) + lungeDuration + 0.5f;

            // 1. 准备动作
            if (prepClip) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, prepClip, basChr._animator, 0f,animationLayer);
            if (aiBasic.target != null) basChr.ForceChangeXScale(aiBasic.target.transform.position);
            yield return PausableCoroutine.WaitForSeconds(0.2f);

            // The starting side is random, and it flips after every segment so consecutive
            // segments veer to opposite sides.
            float currentSide = Random.value > 0.5f ? 1f : -1f;
            
            // 播放起步音效（选一个代表动作开始的音效，比如攻击或起步音）
            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, caller.transform.position, 2f);

            // 2. Z形折线行进
            for (int i = 0; i < zigzagSegments; i++)
            {
                // Leaving with yield break still runs the finally block, so losing the target or
                // dying mid-zigzag releases the character.
                if (aiBasic.target == null || !basChr.isAlive) yield break;

                // The direction is recomputed from current positions at the start of each segment,
                // so the zigzag keeps homing on a moving target.
                Vector2 toTarget = (aiBasic.target.transform.position - caller.transform.position).normalized;
                
                float randomAdjustment = Random.Range(-angleRandomness, angleRandomness);
                // With defaults (45° ± 15°) each segment turns between 30° and 60° away from the
                // target direction, counter-clockwise when currentSide is 1 and clockwise when it
                // is -1.
                float currentAngle = (zigzagAngle + randomAdjustment) * currentSide;
                Vector2 moveDir = RotateVector(toTarget, currentAngle);

                // 每段移动前，在随机区间内抽取一个本次的持续时间
                float currentSegmentDuration = Random.Range(minSegmentDuration, maxSegmentDuration);

                basChr.ForceChangeXScale(aiBasic.target.transform.position);
                if (dashClip) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, dashClip, basChr._animator, 0f,animationLayer);
                
                // The integer overload of Random.Range excludes its upper bound, so every clip
                // index from 0 to Length - 1 can be picked.
                if (dashAudio.Length > 0) AudioManager.Instance.PlaySFXAtPosition(dashAudio[Random.Range(0, dashAudio.Length)], basChr.transform.position);

                // Velocity is reasserted every frame so outside forces can't bend the segment; at
                // speed 25 a segment of 0.08–0.22 s covers about 2 to 5.5 units.
                float timer = 0f;
                // 使用刚刚随机生成的 currentSegmentDuration 进行判定
                while (timer < currentSegmentDuration)
                {
                    rb.velocity = moveDir * zigzagSpeed;
                    timer += Time.deltaTime;
                    yield return _waitForUnpause;
                }

                currentSide *= -1f;
                rb.velocity = Vector2.zero;
            }

            // 3. 审判卡顿
            rb.velocity = Vector2.zero;
            if (aiBasic.target != null) basChr.ForceChangeXScale(aiBasic.target.transform.position);
            // The lunge direction below is taken after this pause, so it aims at where the target
            // is when the pause ends.
            yield return PausableCoroutine.WaitForSeconds(pauseBeforeLunge);

            // 4. 终结扑杀
            if (aiBasic.target != null && basChr.isAlive)
            {
                // Unlike the zigzag, this direction is fixed once and the lunge does not track the
                // target while it flies.
                Vector2 lungeDir = (aiBasic.target.transform.position - caller.transform.position).normalized;
                if (lungeClip) CharatorController2D.Controller2D.QuickChangeAnimation(basChr, lungeClip, basChr._animator, 0f,animationLayer);

                float timer = 0f;
                while (timer < lungeDuration)
                {
                    rb.velocity = lungeDir * lungeSpeed;
                    timer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
            }
        }
        finally
        {
            // Runs on normal end, on yield break and when CancelSkill disposes the routine, and
            // releases every lock taken at the start.
            if (caller != null)
            {
                rb.velocity = Vector2.zero;
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.stopRightNow -= stopCallback;
                basChr.SetUpZero();
            }
            // These removals sit outside the caller null check, so a destroyed caller still frees
            // its slot and can be tracked again later.
            _activeCoroutines.Remove(id);
            _activeRoutines.Remove(id);
        }
    }

    /// <summary>
    /// Standard 2D rotation, where positive degrees turn counter-clockwise; for example, (1, 0)
    /// rotated by 90 gives (0, 1). The result is re-normalized.
    /// </summary>
    private Vector2 RotateVector(Vector2 v, float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        float sin = Mathf.Sin(radians);
        float cos = Mathf.Cos(radians);
        return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos).normalized;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller != null && _activeCoroutines.TryGetValue(caller.GetInstanceID(), out Coroutine coroutine))
        {
            MonoBehaviour runner = caller.GetComponent<Basic_CharactorController>();
            if (runner != null && runner.isActiveAndEnabled) runner.StopCoroutine(coroutine);
            // Disposing the iterator runs WolfAssaultRoutine's finally block, which restores the
            // character and removes both dictionary entries; the Remove below then finds nothing
            // left to remove.
            if (_activeRoutines.TryGetValue(caller.GetInstanceID(), out IEnumerator routine)) ((System.IDisposable)routine).Dispose();
            _activeCoroutines.Remove(caller.GetInstanceID());
        }
    }

    /// <summary>
    /// Only forgets the tracked entries; running routines are not stopped and characters are not
    /// restored here.
    /// </summary>
    public override void Cleanup() { _activeCoroutines.Clear(); _activeRoutines.Clear(); }
    public override void Reset() { Cleanup(); }
    /// <summary>
    /// Answers per caller, true from DoSkill until the routine's finally or CancelSkill removes the
    /// entry.
    /// </summary>
    public override bool IsActive(GameObject caller) => caller != null && _activeCoroutines.ContainsKey(caller.GetInstanceID());
}
