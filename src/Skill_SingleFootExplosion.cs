/*
 * Spawns one explosion object near a character's feet partway through a fixed-length action, with
 * the character locked for the whole action. DoSkill locks the character, subscribes a cancel
 * handler to stopRightNow and starts SkillSequence on the character. That coroutine plays the
 * clip, waits explosionSpawnDelay, calls SpawnExplosion, waits out the rest of totalDuration and
 * then calls Finish. Finish and CancelSkill both release the character, unsubscribe the handler
 * and remove the caller's state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSkill_FootExplosion", menuName = "自定义技能/脚下爆炸")]
public class Skill_SingleFootExplosion : SkillBase
{
    [Header("动画设置")]
    [Tooltip("执行技能时播放的动画")]
    public AnimationClip skillClip;
    [Tooltip("动画播放层级")]
    public int animationLayer = 0;

    [Header("时间设置")]
    [Tooltip("技能总持续时间（角色被锁定的总时间）")]
    public float totalDuration = 2f;
    [Tooltip("爆炸物体产生的时间点（从技能开始计算的延迟）")]
    public float explosionSpawnDelay = 0.8f;

    [Header("爆炸设置")]
    [Tooltip("爆炸特效/物体预制体")]
    public GameObject explosionPrefab;
    [Tooltip("2D偏移量：X为正表示角色正前方距离，Y为上下高度微调")]
    public Vector2 offset = Vector2.zero;

    /// <summary>
    /// Holds the coroutine handle and the delegate instance, so that a cancel can stop the right
    /// coroutine and unsubscribe the same handler.
    /// </summary>
    private class FootExplosionState
    {
        public Coroutine coroutine;
        public System.Action stopHandler;
    }

    private Dictionary<GameObject, FootExplosionState> _activeStates = new Dictionary<GameObject, FootExplosionState>();

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (caller == null) return;
        var basChr = caller.GetComponent<Basic_CharactorController>();
        // An ongoing action or a remaining lock blocks the cast, including this skill's own lock.
        if (basChr == null || basChr.isAction || basChr.unoperable > 0f) return;

        if (!_activeStates.ContainsKey(caller))
        {
            _activeStates[caller] = new FootExplosionState();
        }

        basChr.SetAction(true);
        basChr.canMove = false;
        // The lock spans the whole skill; Finish or CancelSkill set it back to 0.
        basChr.unoperable = totalDuration;

        _activeStates[caller].stopHandler = () => CancelSkill(caller);
        basChr.stopRightNow += _activeStates[caller].stopHandler;

        _activeStates[caller].coroutine = basChr.StartCoroutine(SkillSequence(caller, basChr));
    }

    private IEnumerator SkillSequence(GameObject caller, Basic_CharactorController basChr)
    {
        if (skillClip != null)
            CharatorController2D.Controller2D.QuickChangeAnimation(basChr, skillClip, basChr._animator, 0f, animationLayer);

        yield return PausableCoroutine.WaitForSeconds(explosionSpawnDelay);

        SpawnExplosion(caller);

        // Example: totalDuration 2 and explosionSpawnDelay 0.8 leave 1.2 s. If the delay is at
        // least the total, Finish runs right after the spawn.
        float remainingTime = totalDuration - explosionSpawnDelay;
        if (remainingTime > 0f)
        {
            yield return PausableCoroutine.WaitForSeconds(remainingTime);
        }

        Finish(caller);
    }

    private void SpawnExplosion(GameObject caller)
    {
        if (explosionPrefab == null) return;

        // A negative x scale counts as facing +x. With offset (1.5, 0.2), the explosion lands 1.5
        // units toward +x in that case and 1.5 toward −x otherwise; y is unchanged.
        float dirX = caller.transform.localScale.x < 0f ? 1f : -1f;

        Vector3 spawnPos = caller.transform.position + new Vector3(offset.x * dirX, offset.y, 0f);
        GameObject exp = Instantiate(explosionPrefab, spawnPos, Quaternion.identity);

        // The caster becomes the owner only when the prefab carries that component.
        if (exp.TryGetComponent<Basic_OwnerCreate>(out var creator))
        {
            creator.owner = caller.GetComponent<Basic_CharactorController>();
        }

        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.bullets != null)
        {
            exp.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        }
    }

    /// <summary>
    /// Performs the same release as CancelSkill, minus stopping the coroutine, since it is called
    /// from inside that coroutine.
    /// </summary>
    private void Finish(GameObject caller)
    {
        if (caller == null) return;

        if (_activeStates.TryGetValue(caller, out var state))
        {
            var basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null)
            {
                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.unoperable = 0f;
                if (state.stopHandler != null)
                {
                    basChr.stopRightNow -= state.stopHandler;
                }
            }
            _activeStates.Remove(caller);
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;

        if (_activeStates.TryGetValue(caller, out var state))
        {
            var basChr = caller.GetComponent<Basic_CharactorController>();
            if (basChr != null)
            {
                if (state.coroutine != null)
                {
                    basChr.StopCoroutine(state.coroutine);
                }

                basChr.SetAction(false);
                basChr.canMove = true;
                basChr.unoperable = 0f;

                if (state.stopHandler != null)
                {
                    basChr.stopRightNow -= state.stopHandler;
                }
            }
            _activeStates.Remove(caller);
        }
    }

    public override void Initialize(GameObject caller) { }

    public override void Cleanup()
    {
        // The keys are copied first because CancelSkill removes entries while the loop runs.
        var keys = new List<GameObject>(_activeStates.Keys);
        foreach (var key in keys)
        {
            CancelSkill(key);
        }
    }

    public override bool IsActive() => _activeStates.Count > 0;
    public override void Reset() => Cleanup();
}
