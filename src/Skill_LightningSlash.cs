/*
 * Makes a character charge while facing its AI target, then dash in a zig-zag series of segments,
 * firing its active weapon at the start of each one. DoSkill checks the caller's components and
 * state, then starts LightningLifecycleCoroutine on the character controller. The run is tracked
 * in two dictionaries keyed by the caller's instance ID, so one asset can serve several callers
 * but each caller only one run at a time. The coroutine hooks CancelSkill to stopRightNow. Its
 * finally block zeroes velocity, releases the action state and removes both dictionary entries,
 * whether the run ends normally, breaks early or is disposed by CancelSkill.
 */
using CharatorController2D;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewLightningSlash", menuName = "自定义技能/闪电斩(直接攻击版)")]
public class Skill_LightningSlash : SkillBase
{
    [Header("攻击段数")]
    public int attackCount = 3;

    [Header("时间参数")]
    public float preparationTime = 0.5f;
    public float dashSegmentDuration = 0.1f;
    public float pauseBetweenDashes = 0.05f;

    [Header("移动参数")]
    public float dashSpeed = 35f;
    [Tooltip("闪电转角的偏移角度")]
    public float zigZagAngle = 45f;

    public AudioClip[] slashAudio;

    [Header("动画设置")]
    public AnimationClip DashPre;
    public AnimationClip Dashing;
    public AnimationClip DashEnd;
    public int animationLayer;

    /// <summary>
    /// Coroutine handle per caller; CancelSkill passes it to StopCoroutine, and its presence blocks
    /// a second DoSkill for that caller.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    /// <summary>
    /// The running iterator per caller, kept so CancelSkill can Dispose it and make the coroutine's
    /// finally block run after stopping it.
    /// </summary>
    private readonly Dictionary<int, IEnumerator> _activeRoutines = new Dictionary<int, IEnumerator>();
    /// <summary>
    /// One shared instance yielded every frame by every caller's loops, instead of a new object per
    /// yield.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;

        int id = caller.GetInstanceID();
        // A caller whose run is still recorded is ignored rather than restarted.
        if (_activeCoroutines.ContainsKey(id)) return;

        var basChr = caller.GetComponent<Basic_CharactorController>();
        var aiBasic = caller.GetComponent<AIUnit_Basic>();
        var rb = caller.GetComponent<Rigidbody2D>();
        if (basChr == null || aiBasic == null || rb == null) return;

        // The skill needs a free, operable character with a live target; otherwise nothing starts
        // and nothing is recorded.
        if (basChr.isAction || basChr.unoperable > 0f || aiBasic.target == null) return;

        IEnumerator routine = LightningLifecycleCoroutine(caller, basChr, aiBasic, rb);
        _activeRoutines[id] = routine;
        Coroutine c = basChr.StartCoroutine(routine);
        _activeCoroutines[id] = c;
    }

    private IEnumerator LightningLifecycleCoroutine(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        int callerId = caller.GetInstanceID();
        System.Action stopCallback = () => CancelSkill(caller);

        try
        {
            basChr.stopRightNow += stopCallback;
            basChr.SetAction(true);
            // Locks input for the whole sequence plus half a second; with the defaults, 0.5 + (0.1
            // + 0.05) * 3 + 0.5 = 1.45 s.
            basChr.unoperable = preparationTime + (dashSegmentDuration + pauseBetweenDashes) * attackCount + 0.5f;

            // 1. 蓄力阶段：持续朝向目标
            Controller2D.QuickChangeAnimation(basChr, DashPre, basChr._animator, 0, animationLayer);

            float prepTimer = 0f;
            // Re-aims at the target every frame of the charge, so the facing follows a moving
            // target.
            while (prepTimer < preparationTime)
            {
                if (aiBasic.target != null)
                {
                    basChr.weaponToPos = aiBasic.target.transform.position;
                    basChr.AllTurn();
                }
                prepTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }

            // Losing the target during the charge ends the skill here; the finally block still
            // restores the character.
            if (aiBasic.target == null) yield break;

            // 2. 计算每一段冲刺的方向（最后一段直指目标）
            Vector2 baseDir = (aiBasic.target.transform.position - caller.transform.position).normalized;
            // If caller and target share a position, the normalized difference is zero; the
            // fallback picks left for a positive x scale and right otherwise.
            if (baseDir == Vector2.zero)
            {
                baseDir = caller.transform.localScale.x > 0f ? Vector2.left : Vector2.right;
            }

            Vector2[] dashDirections = new Vector2[attackCount];
            // Offsets are taken from baseDir each time, not added up; with 3 attacks and 45°, the
            // angles are -45°, +45°, then 0° on the last segment, which points straight at the
            // target. With 0 attacks the array is empty and no dash runs.
            for (int k = 0; k < attackCount; k++)
            {
                if (k == attackCount - 1)
                {
                    dashDirections[k] = baseDir;
                }
                else
                {
                    float offsetAngle = k % 2 == 0 ? -zigZagAngle : zigZagAngle;
                    dashDirections[k] = RotateVector(baseDir, offsetAngle);
                }
            }

            // 3. 逐段冲刺并攻击
            for (int i = 0; i < attackCount; i++)
            {
                Vector2 currentDashDir = dashDirections[i];

                if (Dashing)
                    Controller2D.QuickChangeAnimation(basChr, Dashing, basChr._animator, 0, animationLayer);

                if (slashAudio != null && slashAudio.Length > 0)
                    AudioManager.Instance.PlaySFXAtPosition(slashAudio[Random.Range(0, slashAudio.Length)], caller.transform.position);

                // Aims at a point 10 units along the dash so AllTurn faces the dash direction.
                // ExecuteWeaponAttackDirectly then re-aims weaponToPos at the target if one
                // exists.
                basChr.weaponToPos = (Vector2)caller.transform.position + currentDashDir * 10f;
                basChr.AllTurn();

                ExecuteWeaponAttackDirectly(basChr, aiBasic);

                float dashTimer = 0f;
                while (dashTimer < dashSegmentDuration)
                {
                    // Velocity is reapplied every frame of the segment and zeroed afterwards, so
                    // each segment covers about dashSpeed * dashSegmentDuration (35 * 0.1 = 3.5
                    // units by default).
                    rb.velocity = currentDashDir * dashSpeed;
                    dashTimer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
                rb.velocity = Vector2.zero;

                // No pause follows the last segment.
                if (pauseBetweenDashes > 0f && i < attackCount - 1)
                {
                    yield return PausableCoroutine.WaitForSeconds(pauseBetweenDashes);
                }
            }

            if (DashEnd)
                Controller2D.QuickChangeAnimation(basChr, DashEnd, basChr._animator, 0, animationLayer);

            // Short hold on the end animation before the finally block hands control back.
            yield return PausableCoroutine.WaitForSeconds(0.2f);
        }
        finally
        {
            // The caller may have been destroyed during the run, so each component is checked
            // before it is restored.
            if (caller != null)
            {
                if (rb != null)
                {
                    rb.velocity = Vector2.zero;
                }

                if (basChr != null)
                {
                    basChr.SetAction(false);
                    basChr.SetUpZero();
                    basChr.stopRightNow -= stopCallback;
                }
            }

            // Removing both entries here lets DoSkill accept this caller again.
            if (_activeCoroutines.ContainsKey(callerId))
            {
                _activeCoroutines.Remove(callerId);
            }
            _activeRoutines.Remove(callerId);
        }
    }

    private void ExecuteWeaponAttackDirectly(Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        // Fires only through an existing active weapon index; a missing weapon array or an index
        // past its end skips the attack.
        if (basChr.weapon_Scr == null || basChr.weapon_Active >= basChr.weapon_Scr.Length) return;

        Basic_Weapon weapon = basChr.weapon_Scr[basChr.weapon_Active];
        if (weapon == null || !weapon.gameObject.activeInHierarchy) return;

        if (aiBasic.target != null)
        {
            basChr.weaponToPos = aiBasic.target.transform.position;
            weapon.Turning(basChr.weaponToPos, true, true, true);
        }

        // 跳过武器冷却，直接开火
        weapon.Dofire.FireCD = 0f;
        // Spawns the shot from the weapon object using the weapon's own FireRandomRange spread.
        weapon.Dofire.CreateBullet(weapon.gameObject, weapon.Dofire.FireRandomRange);

        if (actionAudio)
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

        weapon.DeliverOnFireTrigger();
    }

    private Vector2 RotateVector(Vector2 v, float degrees)
    {
        float rad = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rad);
        float sin = Mathf.Sin(rad);
        // Standard 2D rotation, counterclockwise for positive degrees; for example (1, 0) by 45°
        // gives (0.707, 0.707). The result is renormalized.
        return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos).normalized;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();
        // Only a recorded run is cancelled. StopCoroutine is skipped on an inactive controller,
        // and disposing the iterator then runs the finally block, which restores the character.
        if (_activeCoroutines.TryGetValue(id, out var c))
        {
            var mono = caller.GetComponent<Basic_CharactorController>();
            if (mono != null && mono.isActiveAndEnabled)
            {
                mono.StopCoroutine(c);
            }
            if (_activeRoutines.TryGetValue(id, out var routine))
            {
                _activeRoutines.Remove(id);
                (routine as System.IDisposable)?.Dispose();
            }
            _activeCoroutines.Remove(id);
        }
    }

    public override void Initialize(GameObject caller) {}
    public override void Cleanup() { _activeCoroutines.Clear(); }
    /// <summary>
    /// True while any caller has a run recorded.
    /// </summary>
    public override bool IsActive() { return _activeCoroutines.Count > 0; }
    public override void Reset() { _activeCoroutines.Clear(); }
}
