/*
 * Runs a charged, pendulum-swept burst of shots for an AI-controlled character: a short aimed
 * charge, then bullets whose angles swing around the live direction to the target while the body
 * walks toward it, then a recovery pause. DoSkill checks the caller, builds a per-caller
 * SkillState and starts SkillLifecycle as a coroutine on the character's controller. The state is
 * stored in _stateMap under the caller GameObject, so one asset can drive several characters at
 * once. Teardown goes through CleanupState, reached from the coroutine's finally block when it
 * finishes or throws, or from CancelSkill, which the character's stopRightNow delegate also
 * reaches through the stored handler. CleanupState unsubscribes that handler, restores movement
 * and AI flags and removes the map entry, and IsActive reads that map.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;

[CreateAssetMenu(fileName = "NewSweepingBurstSkill", menuName = "自定义技能/钟摆式扫射(移动跟踪+强制转向)")]
public class Skill_SweepingBurstShot : SkillBase
{
    [Header("动画配置")]
    [Tooltip("技能动画")] public AnimationClip castClip;
    [Tooltip("武器动画")] public AnimationClip weaponClip;

    [Header("子弹与表现")]
    [Tooltip("发射的子弹预制体")] public GameObject bulletPrefab;
    [Tooltip("蓄力期间显示的特效")] public GameObject chargeEffectPrefab;
    [Tooltip("每次开火时的枪口闪光")] public GameObject muzzleFlashPrefab;
    [Tooltip("是否隐藏武器节点")] public bool hideWeaponRoot;

    [Header("音效配置")]
    [Tooltip("蓄力开始音效")] public AudioClip chargeStartAudio;
    [Tooltip("单发开火音效")] public AudioClip fireAudio;

    [Header("时间与频率")]
    [Tooltip("蓄力时间")] public float chargeTime = 0.8f;
    [Tooltip("发射子弹的总数")] public int fireCount = 20;
    [Tooltip("子弹之间的发射间隔")] public float fireInterval = 0.08f; 
    [Tooltip("发射结束后的后摇/硬直时间")] public float endLagTime = 0.5f;
    [Tooltip("期间转向灵敏度")] public float turnSpeed = 1000f;

    [Header("移动与扫射参数")]
    [Tooltip("扫射的总摆动幅度(度)")] public float sweepAngleRange = 60f;
    [Tooltip("钟摆晃动的频率")] public float sweepFrequency = 1.5f; // 晃动的频率（快慢）
    [Tooltip("期间向目标移动的速度")] public float moveSpeed = 3f;   // 射击时边走边射的速度

    /// <summary>
    /// One yield instruction is created once and reused by every frame wait of every running cast.
    /// </summary>
    private static readonly WaitForUnpause _waitForUnpause = new WaitForUnpause();
    /// <summary>
    /// Holds one entry per caller while its cast runs; because the map lives on the asset, all
    /// characters using this asset share it.
    /// </summary>
    private readonly Dictionary<GameObject, SkillState> _stateMap = new Dictionary<GameObject, SkillState>();

    /// <summary>
    /// Per-cast data that cancelling needs: the coroutine to stop, the charge effect to destroy,
    /// and the exact delegate instance to remove from stopRightNow.
    /// </summary>
    private class SkillState
    {
        public Coroutine coroutine;
        public GameObject chargeEffect;
        public System.Action stopHandler;
    }

    /// <summary>
    /// Returns silently unless the caller has both a controller and an AI unit, is alive, is not
    /// already acting, has a weapon at index weapon_Active of weapon_Scr and has a target.
    /// </summary>
    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null || !caller.TryGetComponent(out Basic_CharactorController basChr) ||
            !caller.TryGetComponent(out AIUnit_Basic aiBasic) ||
            basChr.isAction || !basChr.isAlive)
            return;

        var weapon = (basChr.weapon_Scr != null && basChr.weapon_Scr.Length > 0) ? basChr.weapon_Scr[basChr.weapon_Active] : null;
        if (weapon == null || aiBasic.target == null)
            return;

        var state = new SkillState();
        // The lambda is created once and kept so the same instance can later be removed with -=; a
        // newly built lambda would not match it.
        state.stopHandler = () => CancelSkill(caller); // 动态任务取消，比如受伤打断就结束该技能

        // The coroutine runs on the character's controller, which is why CancelSkill stops it
        // through that same component.
        state.coroutine = basChr.StartCoroutine(SkillLifecycle(caller, basChr, aiBasic, weapon, state));
        _stateMap[caller] = state;
    }

    private IEnumerator SkillLifecycle(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, Basic_Weapon weapon, SkillState state)
    {
        var rb = basChr.rig2D; // 提前缓存
        
        // Whether the loops finish, break early or throw, the finally block weakens the character
        // and runs CleanupState.
        try
        {
            basChr.stopRightNow += state.stopHandler;
            basChr.SetAction(true);
            // From here the body moves only through rig2D.velocity, with canMove held false until
            // cleanup. keepFireTime, set next, covers the whole cast plus 0.2 s: with defaults 0.8
            // + 20 × 0.08 + 0.5 + 0.2 = 3.1 s.
            basChr.canMove = false;

            // 计算子弹发射的总时间
            float fireDuration = fireCount * fireInterval;
            // 告诉AI组件：我还要一直保持当前技能状态！（移动 + 转向目标）
            aiBasic.keepFireTime = chargeTime + fireDuration + endLagTime + 0.2f;

            if (hideWeaponRoot && basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = false;
            if (castClip != null) Controller2D.QuickChangeAnimation(basChr, castClip, basChr._animator);
            if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position, 1f);

            // 1. 蓄力阶段
            if (chargeEffectPrefab != null && weapon.firePos != null)
            {
                state.chargeEffect = Object.Instantiate(chargeEffectPrefab, weapon.firePos.transform.position, weapon.firePos.transform.rotation);
                // With the weapon root hidden, the effect follows the character visual, turned
                // 180° about Z, instead of the muzzle.
                state.chargeEffect.transform.SetParent(hideWeaponRoot ? basChr.aniCharactor.transform : weapon.firePos.transform);
                if (hideWeaponRoot) state.chargeEffect.transform.localRotation = Quaternion.Euler(0, 0, 180);
            }

            if (chargeStartAudio != null)
                AudioManager.Instance.PlaySFXAtPosition(chargeStartAudio, caller.transform.position, 1f);

            // 蓄力时尝试静静待在原地，强制瞄准玩家
            float chargeTimer = 0;
            // Aims straight at the live target each frame; time is summed from Time.deltaTime, so
            // the phase can run past chargeTime by up to one frame.
            while (chargeTimer < chargeTime)
            {
                if (aiBasic.target != null) UpdateWeaponRotation(basChr, weapon, aiBasic.target.transform.position);
                chargeTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }
            // Destroyed here on the normal path; CleanupState destroys it as well if the cast ends
            // while it still exists.
            if (state.chargeEffect != null) Object.Destroy(state.chargeEffect);

            // 2. 移动扫射阶段（边走边射 + 钟摆）
            for (int i = 0; i < fireCount; i++)
            {
                // Death or loss of the target ends the volley early and drops straight into the
                // recovery phase.
                if (!basChr.isAlive || aiBasic.target == null) break;

                // 计算指向目标当前的基础朝向
                Vector2 dirToTarget = ((Vector2)aiBasic.target.transform.position - (Vector2)caller.transform.position).normalized;
                float baseAngle = Mathf.Atan2(dirToTarget.y, dirToTarget.x) * Mathf.Rad2Deg;

                // 计算钟摆偏移角度： sin() 使得角度呈现正弦波规律起伏
                float sweepOffset = Mathf.Sin((float)i / (fireCount > 1 ? fireCount - 1 : 1) * Mathf.PI * 2f * sweepFrequency) * (sweepAngleRange * 0.5f);
                float currentFireAngle = baseAngle + sweepOffset;

                // 根据修正后的扫射角度，创建 虚拟瞄准方向（武器TMP依赖该方向计算真实瞄准点）
                Vector3 fireDir = new Vector3(
                    Mathf.Cos(currentFireAngle * Mathf.Deg2Rad),
                    Mathf.Sin(currentFireAngle * Mathf.Deg2Rad),
                    0
                );
                // A point 10 units out along the swept direction lets the turning calls, which
                // take a position, point at the swept angle rather than at the target.
                Vector3 virtualTargetPos = caller.transform.position + fireDir * 10f; // 放在10米外创造一个虚拟靶子

                // 发射全程持续朝着「真实玩家方向(中心点)」移动同时 缓慢转动TMP
                if (rb != null) rb.velocity = dirToTarget * moveSpeed;

                // 先转向/发射
                UpdateWeaponRotation(basChr, weapon, virtualTargetPos);
                // The bullet's rotation comes from the angle itself, so its heading does not
                // depend on how far the weapon has turned yet.
                FireBullet(basChr, weapon, currentFireAngle);

                if (muzzleFlashPrefab != null && weapon.firePos != null)
                    ObjectPoolManager.Instance.GetObject(muzzleFlashPrefab, weapon.firePos.transform.position, weapon.firePos.transform.rotation);
                if (fireAudio != null) AudioManager.Instance.PlaySFXAtPosition(fireAudio, caller.transform.position, 1f);

                // 发射间隔（边走边射）
                float intervalTimer = 0;
                // Between shots the velocity is re-aimed at the target every frame. If the target
                // is gone, the last velocity is kept, and the weapon keeps being pushed toward the
                // same virtual point.
                while (intervalTimer < fireInterval)
                {
                    // 若瞄准的敌人死亡而缺失，就隐性按最后位置继续直走扫射
                    if (aiBasic.target != null) rb.velocity = ((Vector2)aiBasic.target.transform.position - (Vector2)caller.transform.position).normalized * moveSpeed;

                    UpdateWeaponRotation(basChr, weapon, virtualTargetPos); // 维持该扫射角度持续强制瞄具转动表现为抖动感
                    intervalTimer += Time.deltaTime;
                    yield return _waitForUnpause;
                }
            }

            // 3. 收尾后摇（边射完立刻停止移动，杀个回马枪后摇）
            if (rb != null) rb.velocity = Vector2.zero; 
            
            float lagTimer = 0;
            while (lagTimer < endLagTime)
            {
                if (aiBasic.target != null) UpdateWeaponRotation(basChr, weapon, aiBasic.target.transform.position); 
                lagTimer += Time.deltaTime;
                yield return _waitForUnpause;
            }
        }
        finally
        {
            // The 1.5 s weak state is applied before CleanupState on each pass through the finally
            // block.
            if (basChr != null) basChr.IntoWeak(1.5f);
            CleanupState(caller, basChr, aiBasic, state);
        }
    }

    /// <summary>
    /// Points both the character's attack facing, at turnSpeed, and the weapon at the given
    /// position; each phase calls it once per frame.
    /// </summary>
    private void UpdateWeaponRotation(Basic_CharactorController basChr, Basic_Weapon weapon, Vector3 targetPos)
    {
        basChr.weaponToPos = targetPos;
        basChr.AtkTurningBySpeed(turnSpeed);
        weapon.Turning(targetPos, true, true, true);
    }

    private void FireBullet(Basic_CharactorController basChr, Basic_Weapon weapon, float angle)
    {
        if (bulletPrefab == null) return;

        Vector3 spawnPos = weapon.firePos != null ? weapon.firePos.transform.position : basChr.transform.position;
        Quaternion fireRot = Quaternion.Euler(0, 0, angle);

        // Each pooled bullet takes its team, damage, scale, weapon and owner from the caster and
        // its current weapon at the moment of firing.
        var bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, spawnPos, fireRot).GetComponent<BulletsCreate>();
        if (bullet != null)
        {
            bullet.team = basChr.team;
            bullet.Damage = weapon.Dofire.Damage;
            bullet.weaponScr = weapon;
            bullet.ownerBasicChr = basChr;
            bullet.scale = weapon.Dofire.bulletScale;
        }

        // A set weaponClip is replayed from its start on layer 0 by state name, so the weapon
        // animator needs a state with that name; otherwise the weapon's own fire animation plays.
        if (weaponClip != null && weapon.weaponAnimator != null) weapon.weaponAnimator.Play(weaponClip.name, 0, 0f);
        else weapon.Dofire.PlayFireAnima();

        // Rotating Vector3.right by the fire rotation gives the shot's unit direction, so the
        // camera shake follows the swept angle.
        Vector3 shootDirection = fireRot * Vector3.right;
        weapon.Dofire.CameraShake(shootDirection, weapon.Dofire.ShockDr, weapon.Dofire.ShockDis);
    }

    /// <summary>
    /// Can run more than once for the same state: removing a delegate that is no longer subscribed
    /// changes nothing, and removing a missing key is a no-op.
    /// </summary>
    private void CleanupState(GameObject caller, Basic_CharactorController basChr, AIUnit_Basic aiBasic, SkillState state)
    {
        if (basChr != null)
        {
            basChr.stopRightNow -= state.stopHandler;
            basChr.SetAction(false);
            basChr.canMove = true;
            basChr.SetUpZero();
            if (hideWeaponRoot && basChr.aniManager != null) basChr.aniManager.isWeaponRootOpen = true;
            if (basChr.rig2D != null) basChr.rig2D.velocity = Vector2.zero;
        }
        if (aiBasic != null)
        {
            aiBasic.keepFireTime = 0f;
            aiBasic.isAttack = false;
        }
        if (state.chargeEffect != null) Object.Destroy(state.chargeEffect);
        _stateMap.Remove(caller);
    }

    public override void CancelSkill(GameObject caller)
    {
        if (caller == null) return;
        if (_stateMap.TryGetValue(caller, out var state))
        {
            if (state.coroutine != null)
            {
                var mono = caller.GetComponent<Basic_CharactorController>();
                if (mono != null) mono.StopCoroutine(state.coroutine);
            }
            // CleanupState is called directly once the coroutine is stopped, so flags are restored
            // and the entry removed at once.
            CleanupState(caller, caller.GetComponent<Basic_CharactorController>(), caller.GetComponent<AIUnit_Basic>(), state);
        }
    }

    public override void Cleanup()
    {
        // Keys are copied first because each CancelSkill removes its entry from _stateMap during
        // the loop.
        foreach (var caller in new List<GameObject>(_stateMap.Keys)) CancelSkill(caller);
        _stateMap.Clear();
    }

    public override void Reset()
    {
        Cleanup();
    }

    public override bool IsActive()
    {
        // True while any caller has an entry; CleanupState removes entries, so a finished cast no
        // longer counts.
        return _stateMap.Count > 0;
    }
}
