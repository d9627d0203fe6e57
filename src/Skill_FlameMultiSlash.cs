/*
 * Runs a timed three-strike combo for an AI-driven character: two dashes toward the target that
 * each end in a fan of bullets, then a full ring of bullets, a weak state and a recovery lock.
 * DoSkill checks that the caller has the controller, AI and Rigidbody2D components, then starts
 * TimelineSequence on the controller and stores the coroutine handle in a per-caller dictionary,
 * which blocks re-casting until the entry is removed. The sequence waits for absolute times
 * measured from its own start and calls PerformDash and the two fire methods at each mark. Its
 * finally block hands the reset to CleanupState. CancelSkill can end the sequence early, either
 * when called directly or through the stopRightNow event that the sequence subscribes to.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections; // 引用顶层标准协程命名空间
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewFlameSlash_Timed", menuName = "自定义技能/火焰连斩(音效与后摇增强版)")]
public class Skill_FlameMultiSlash : SkillBase
{
    // ==========================================
    // 全局时间轴设定
    // ==========================================
    [Header("1. 时间轴配置(基于60帧)")]
    [Tooltip("第一段冲刺开始时间")]
    public float time_Dash1Start = 0.66f;

    /// <summary>
    /// All three start times count from the moment the sequence begins, not from the end of the
    /// previous phase, so dash time comes out of the next wait. With the defaults the first dash
    /// ends near 0.78 s, which leaves about 0.80 s of aiming before the second dash at 1.58 s.
    /// </summary>
    [Tooltip("第二段冲刺开始时间")]
    public float time_Dash2Start = 1.58f;

    /// <summary>
    /// With the defaults the second dash ends near 1.70 s, so the character holds for about 1.3 s
    /// before the burst. If this time has already passed when the dash ends, the wait loop never
    /// yields and the burst fires in that same frame.
    /// </summary>
    [Tooltip("爆发开始时间")]
    public float time_Burst = 3.00f;

    [Tooltip("爆发后的收招硬直(秒)")]
    public float postBurstLockTime = 1.0f;

    [Header("2. 位移与伤害参数")]
    public float dashSpeed = 35f;
    public float dashDuration = 0.12f;
    /// <summary>
    /// Bullets spread evenly across sectorAngle, including both edges: 10 bullets over 60 degrees
    /// are 6.67 degrees apart. A count of 1 gives a single bullet at the base angle minus half the
    /// sector, and a count of 0 fires nothing.
    /// </summary>
    public int sectorBulletCount = 10;
    public float sectorAngle = 60f;
    /// <summary>
    /// Ring spacing is 360 / burstBulletCount, so 32 bullets sit 11.25 degrees apart, starting at a
    /// rotation of 0 degrees.
    /// </summary>
    public int burstBulletCount = 32;
    public float weakWindowTime = 3f;

    [Header("3. 音效配置")]
    public AudioClip dashSFX;   // 冲刺音效
    public AudioClip slashSFX;  // 挥砍音效
    public AudioClip burstSFX;  // 爆发音效(建议使用一个热烈的音效)

    [Header("4. 表现预制体")]
    public GameObject sectorBulletPrefab;
    public GameObject burstBulletPrefab;
    public AnimationClip comboAnim;

    /// <summary>
    /// Keyed by the caller's instance ID, so one skill asset can run for several characters at
    /// once. An entry exists from DoSkill until the finally block or CancelSkill removes it, and
    /// while it exists that caller cannot cast again.
    /// </summary>
    private readonly Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // Inactive objects are rejected because Unity cannot start a coroutine on a component
        // whose GameObject is inactive.
        if (caller == null || !caller.activeInHierarchy) return;

        int callerId = caller.GetInstanceID();
        if (_activeCoroutines.ContainsKey(callerId)) return;
        // All three components are required; if one is missing, the cast does nothing and no entry
        // is recorded.
        if (!caller.TryGetComponent(out Basic_CharactorController basChr)) return;
        if (!caller.TryGetComponent(out AIUnit_Basic aiBasic)) return;
        if (!caller.TryGetComponent(out Rigidbody2D rb)) return;

        // The coroutine runs on the character's controller, not on this asset. Its lifetime is
        // tied to that character, and CancelSkill must stop it through the same controller.
        Coroutine newCoroutine = basChr.StartCoroutine(TimelineSequence(caller, basChr, aiBasic, rb));
        _activeCoroutines[callerId] = newCoroutine;
    }

    private IEnumerator TimelineSequence(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb)
    {
        // Captured up front because the finally block needs the ID to remove the dictionary entry.
        int id = caller.GetInstanceID();
        // 定义打断监听器
        System.Action stopCallback = () => CancelSkill(caller);

        // 以 Unity.Time.time 为基准探测时间流逝，在 Time.timeScale = 0 时自动停止计时器
        float skillStartTime = Time.time;

        try
        {
            // The handler is kept in stopCallback so that CleanupState can later remove this exact
            // delegate instance.
            basChr.stopRightNow += stopCallback;
            basChr.TriggerStopRightNow();

            // These four settings lock the character for the whole combo. CleanupState (for a
            // living character) and CancelSkill set each of them back.
            basChr.SetAction(true);
            aiBasic.isAttack = true;
            basChr.canMove = false;
            basChr.aniManager.isWeaponRootOpen = false;

            if (comboAnim != null)
            {
                CharatorController2D.Controller2D.QuickChangeAnimation(basChr, comboAnim, basChr._animator, speed: 0f);
            }

            // 播放技能触发音效
            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);

            // --- 阶段 1: 冲刺挥砍 1 ---
            while (Time.time - skillStartTime < time_Dash1Start)
            {
                // Aim keeps tracking the target during the wait, but PerformDash fixes its own
                // direction once, at the start of the dash.
                UpdateLookAt(basChr, aiBasic);
                yield return null;
            }

            if (dashSFX) AudioManager.Instance.PlaySFXAtPosition(dashSFX, caller.transform.position);
            // Yielding an IEnumerator runs PerformDash as a nested coroutine, so the slash below
            // waits until the dash finishes or exits early.
            yield return PerformDash(caller, basChr, aiBasic, rb, dashSpeed, dashDuration);

            if (slashSFX) AudioManager.Instance.PlaySFXAtPosition(slashSFX, caller.transform.position);
            ExecuteSectorFire(basChr, aiBasic);
            // Sound and shake play even when there is no target; only the dash and the bullet fan
            // are skipped in that case.
            CameraShaker.Instance.Shake(caller.transform.position, 0.2f, 8f);

            // --- 阶段 2: 冲刺挥砍 2 ---
            while (Time.time - skillStartTime < time_Dash2Start)
            {
                UpdateLookAt(basChr, aiBasic);
                yield return null;
            }

            if (dashSFX) AudioManager.Instance.PlaySFXAtPosition(dashSFX, caller.transform.position);
            yield return PerformDash(caller, basChr, aiBasic, rb, dashSpeed, dashDuration);

            if (slashSFX) AudioManager.Instance.PlaySFXAtPosition(slashSFX, caller.transform.position);
            ExecuteSectorFire(basChr, aiBasic);
            CameraShaker.Instance.Shake(caller.transform.position, 0.2f, 10f);

            // --- 阶段 3: 360度爆发大招 ---
            while (Time.time - skillStartTime < time_Burst)
            {
                // UpdateLookAt is not called here, so the character keeps the facing it had after
                // the second dash until the burst.
                yield return null;
            }

            if (burstSFX) AudioManager.Instance.PlaySFXAtPosition(burstSFX, caller.transform.position, 1.2f); // 爆发略微增大音量
            Execute360Fire(basChr);
            CameraShaker.Instance.Shake(caller.transform.position, 0.5f, 20f);

            basChr.IntoWeak(weakWindowTime);

            // --- 阶段 4: 爆发后的收招延时 ---
            if (postBurstLockTime > 0f)
            {
                // A zero or negative lock time skips this wait, so cleanup runs in the same frame
                // as the burst.
                yield return PausableCoroutine.WaitForSeconds(postBurstLockTime);
            }
        }
        finally
        {
            // Runs when the sequence completes or leaves early through yield break. The entry is
            // removed after the reset, which lets the same caller cast again.
            CleanupState(basChr, aiBasic, rb, stopCallback);
            _activeCoroutines.Remove(id);
        }
    }

    /// <summary>
    /// Moves the caster in a straight line toward where the target stood when the dash began.
    /// Velocity is rewritten every frame so the path stays straight; 35 units/s for 0.12 s covers
    /// about 4.2 units.
    /// </summary>
    private IEnumerator PerformDash(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb, float speed, float duration)
    {
        // With no target the dash is skipped entirely, and the sequence goes straight on to the
        // slash.
        if (aiBasic.target == null) yield break;

        Vector2 lockedTargetPos = aiBasic.target.transform.position;
        Vector2 dashDir = (lockedTargetPos - (Vector2)caller.transform.position).normalized;

        basChr.weaponToPos = lockedTargetPos;
        basChr.AllTurn();

        float timer = 0f;
        while (timer < duration)
        {
            // Ends the dash early if the character dies or is no longer in an action.
            if (!basChr.isAlive || !basChr.isAction) yield break;
            rb.velocity = dashDir * speed;
            timer += Time.deltaTime;
            yield return null;
        }
        rb.velocity = Vector2.zero;
    }

    /// <summary>
    /// Re-aims on every waiting frame, but stops once the action flag is off.
    /// </summary>
    private void UpdateLookAt(Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        if (aiBasic.target != null && basChr.isAction)
        {
            basChr.weaponToPos = aiBasic.target.transform.position;
            basChr.AllTurn();
        }
    }

    /// <summary>
    /// Fires a fan centred on the direction to the target. For example, a target straight above
    /// gives a baseAngle of 90, so with a 60 degree sector the bullets span 60 to 120 degrees.
    /// </summary>
    private void ExecuteSectorFire(Basic_CharactorController basChr, AIUnit_Basic aiBasic)
    {
        if (sectorBulletPrefab == null || aiBasic.target == null) return;

        Vector3 spawnPos = basChr.transform.position;
        Vector3 targetDir = (aiBasic.target.transform.position - spawnPos).normalized;
        float baseAngle = Mathf.Atan2(targetDir.y, targetDir.x) * Mathf.Rad2Deg;

        float startAngle = baseAngle - (sectorAngle * 0.5f);
        // Dividing by count minus one puts the first and last bullets exactly on the sector edges;
        // the guard avoids a division by zero when only one bullet is fired.
        float angleStep = (sectorBulletCount > 1) ? (sectorAngle / (sectorBulletCount - 1)) : 0f;

        for (int i = 0; i < sectorBulletCount; i++)
        {
            // Each bullet's Z rotation is its firing angle, stepping counterclockwise from
            // startAngle.
            Quaternion rot = Quaternion.Euler(0, 0, startAngle + (angleStep * i));
            // 使用 ObjectPoolManager 获取子弹
            GameObject newBullet = ObjectPoolManager.Instance.GetObject(sectorBulletPrefab, spawnPos, rot);
            // 归档到当前地图的 bullets 大类中
            newBullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);



            // Bullets with a BulletsCreate component get this caster as owner and take on its
            // team.
            if (newBullet.TryGetComponent(out BulletsCreate bulletBase))
            {
                bulletBase.ownerBasicChr = basChr;
                bulletBase.team = basChr.team;
            }
        }
    }

    /// <summary>
    /// Fires a full ring around the caster's position and needs no target.
    /// </summary>
    private void Execute360Fire(Basic_CharactorController basChr)
    {
        if (burstBulletPrefab == null) return;

        Vector3 spawnPos = basChr.transform.position;
        // When burstBulletCount is 0, this float division yields infinity and the loop runs zero
        // times, so nothing fires.
        float angleStep = 360f / burstBulletCount;

        for (int i = 0; i < burstBulletCount; i++)
        {
            Quaternion rot = Quaternion.Euler(0, 0, i * angleStep);
            // 同样接入对象池管理
            GameObject newBullet = ObjectPoolManager.Instance.GetObject(burstBulletPrefab, spawnPos, rot);
            
            // 归档到当前地图的 bullets 大类中
            newBullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);

            if (newBullet.TryGetComponent(out BulletsCreate bulletBase))
            {
                bulletBase.ownerBasicChr = basChr;
                bulletBase.team = basChr.team;
            }
        }
    }

    /// <summary>
    /// Shared end-of-skill reset. The handler is detached whenever the controller still exists, but
    /// the movement and action settings are restored only for a living character. Velocity is
    /// zeroed whenever the Rigidbody2D still exists.
    /// </summary>
    private void CleanupState(Basic_CharactorController basChr, AIUnit_Basic aiBasic, Rigidbody2D rb, System.Action stopCallback)
    {
        if (basChr != null)
        {
            basChr.stopRightNow -= stopCallback;

            if (basChr.isAlive)
            {
                basChr.SetAction(false);
                aiBasic.isAttack = false;
                basChr.canMove = true;
                basChr.aniManager.isWeaponRootOpen = true;
                basChr.SetUpZero();
            }
        }

        if (rb != null)
        {
            rb.velocity = Vector2.zero;
        }
    }

    /// <summary>
    /// Stops the caller's running sequence through the controller that started it and drops the
    /// entry. It then resets the character's state directly whether or not a sequence was found.
    /// </summary>
    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;

        int callerId = caller.GetInstanceID();

        if (_activeCoroutines.TryGetValue(callerId, out Coroutine coroutine))
        {
            // 直接调用宿主组件的 StopCoroutine
            caller.GetComponent<Basic_CharactorController>().StopCoroutine(coroutine);
            _activeCoroutines.Remove(callerId);
        }

        // 补充手动强制状态锚定，防止协程在挂起点被外部强行杀死时跳过 finally 块
        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        // This reset reads the Rigidbody2D and AI component from the controller's own fields, not
        // from the references the sequence captured.
        if (basChr)
        {
            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.aniManager.isWeaponRootOpen = true;
            if (basChr.rig2D) basChr.rig2D.velocity = Vector2.zero;
            if (basChr.aIBasic) basChr.aIBasic.isAttack = false;
            basChr.SetUpZero();
        }
    }

    /// <summary>
    /// Forgets every tracked caller without stopping their coroutines; afterwards IsActive reports
    /// false and each caller may cast again.
    /// </summary>
    public override void Cleanup()
    {
        _activeCoroutines.Clear();
    }

    public override void Reset()
    {
        Cleanup();
    }

    /// <summary>
    /// True while any caller has a sequence in progress, not just one particular caller.
    /// </summary>
    public override bool IsActive()
    {
        return _activeCoroutines.Count > 0;
    }
}
