/*
 * Fires an instant fan of bullets at the target after a charge. DoSkill locks the caster, hides
 * its weapon root and starts a coroutine that plays the cast animation and sounds and turns toward
 * the target during castDelay. The coroutine then fires the whole sector in one frame if the
 * caster is still alive, in action and targeting, and opens a weak window and a recovery lock.
 * Component references, the coroutine handle and the stop handler are kept per caller in a
 * dictionary. EndSkill, reached from the sequence end or from CancelSkill via stopRightNow,
 * restores movement, the action flag and the weapon root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Boss专用的瞬时扇形散射技能
/// - 一个动画
/// - 一个开火
/// - 瞬间出扇形密集子弹
/// </summary>
[CreateAssetMenu(fileName = "NewSkill_SectorFlame", menuName = "自定义技能/扇形瞬发火焰_最终版")]
public class Skill_SectorFlame : SkillBase
{
    public int bulletCount = 12; // 在扇形范围内生成的子弹总数

    /// <summary>
    /// The bullets span this angle edge to edge, centred on the direction to the target.
    /// </summary>
    public float maxSectorAngle = 90f; // 扇形的总张开角度
    
    [Header("发射参数")]
    public GameObject bulletPrefab;
    public GameObject muzzleFlashPrefab;

    [Header("时间与状态")]
    [Tooltip("蓄力时间")]
    public float castDelay = 1.2f;
    [Tooltip("喷火后的硬直")]
    public float postSkillLockTime = 0.8f;
    [Tooltip("斩杀机会时间")]
    public float weakWindowTime = 2.5f;

    public AnimationClip castClip;
    public AudioClip[] shootAudio;

    /// <summary>
    /// An entry is created on a caller's first DoSkill and reused for later casts until Cleanup
    /// clears the map.
    /// </summary>
    private Dictionary<GameObject, SectorState> _stateMap = new Dictionary<GameObject, SectorState>();

    private class SectorState
    {
        public Coroutine skillCoroutine;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public MonoBehaviour mono;
        public System.Action stopHandler;
    }

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (!_stateMap.TryGetValue(caller, out var state))
        {
            state = new SectorState
            {
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                mono = caller.GetComponent<MonoBehaviour>()
            };
            _stateMap[caller] = state;
        }

        // The cast is refused while the caster is already acting or its AI has no target.
        if (state.basChr == null || state.basChr.isAction || state.aiBasic.target == null) return;
        
        state.basChr.TriggerStopRightNow();
        state.basChr.SetAction(true);
        state.basChr.canMove = false;

        // The weapon root stays hidden for the whole cast; EndSkill turns it back on.
        state.basChr.aniManager.isWeaponRootOpen = false;
        
        state.stopHandler = () => CancelSkill(caller);
        state.basChr.stopRightNow += state.stopHandler;
        state.skillCoroutine = state.mono.StartCoroutine(SectorSequence(state));
    }

    private IEnumerator SectorSequence(SectorState state)
    {
        // --- 1. 准备与动画 ---
        if (castClip != null)
        {
            CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, castClip, state.basChr._animator,0f);
        }
        if (actionAudio) 
        {
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position, 1f);
        }
        // One sound is picked at random when the cast starts, before the charge rather than at the
        // volley; an empty array plays none.
        if (shootAudio.Length > 0)
        {
            AudioManager.Instance.PlaySFXAtPosition(shootAudio[UnityEngine.Random.Range(0, shootAudio.Length)], 
                state.basChr.transform.position, 1f);
        }
        
        // --- 2. 蓄力阶段 ---
        float timer = 0f;
        // The charge is counted in frame time and turns the caster faster than the barrage wind-up
        // does, at a speed of 25.
        while (timer < castDelay)
        {
            if (state.aiBasic.target != null)
            {
                state.basChr.weaponToPos = state.aiBasic.target.transform.position;
                state.basChr.AtkTurningBySpeed(25);
            }
            timer += Time.deltaTime;
            yield return null;
        }

        // --- 3. 发射阶段 (瞬间扇形发射) ---
        if (state.basChr.isAlive && state.basChr.isAction && state.aiBasic.target != null)
        {
            ExecuteInstantFire(state);
        }

        // --- 4. 收尾与弱点 ---
        state.basChr.IntoWeak(weakWindowTime);

        // --- 5. 硬直 ---
        if (postSkillLockTime > 0)
        {
            yield return PausableCoroutine.WaitForSeconds(postSkillLockTime);
        }
        
        EndSkill(state);
    }
    
    /// <summary>
    /// 在扇形范围内一次性生成所有子弹
    /// </summary>
    private void ExecuteInstantFire(SectorState state)
    {
        // 1. 计算基准参数
        Vector3 basePos = state.basChr.transform.position;
        // Aims once at fire time. The caller skips the volley when the target has become null.
        Vector3 targetDir = (state.aiBasic.target.transform.position - basePos).normalized;
        // The aim is taken once, at fire time, from the caster's position, and each bullet's z
        // rotation is built from it.
        float baseAngle = Mathf.Atan2(targetDir.y, targetDir.x) * Mathf.Rad2Deg;

        // 计算起始角度（扇形左侧边缘）
        float startAngle = baseAngle - (maxSectorAngle / 2f);
        
        // 计算每颗子弹的角度间隔
        // 如果只有1颗子弹，间隔为0；否则总角度除以(总数-1)
        float angleStep = (bulletCount > 1) ? maxSectorAngle / (bulletCount - 1) : 0f;

        // 2. 循环生成子弹
        for (int i = 0; i < bulletCount; i++)
        {
            // With 12 bullets over 90°, the step is 90/11 ≈ 8.18°, so bullet 0 flies at base − 45°
            // and bullet 11 at base + 45°.
            float currentAngle = startAngle + (angleStep * i);
            Quaternion rot = Quaternion.Euler(0, 0, currentAngle);

            // 生成枪口特效
            if (muzzleFlashPrefab != null)
            {
                ObjectPoolManager.Instance.GetObject(muzzleFlashPrefab, basePos, rot);
            }

            // 生成子弹
            GameObject bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, basePos, rot);
            // Every bullet is parented under the map's bullet container, so that container must
            // exist when the volley fires.
            bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
            
            // 赋值 Owner
            if (bullet.TryGetComponent<BulletsCreate>(out var b))
            {
                b.ownerBasicChr = state.basChr;
                b.team = state.basChr.team;
            }
        }
        // The camera shakes once per volley, not once per bullet.
        CameraShaker.Instance.Shake(basePos, 0.3f, 10.0f);
    }

    /// <summary>
    /// Reverses DoSkill's locks and weapon-root change and detaches the stop handler.
    /// </summary>
    private void EndSkill(SectorState state)
    {
        if (state.basChr != null)
        {
            state.basChr.SetAction(false);
            state.basChr.canMove = true;
            state.basChr.SetUpZero();
            state.basChr.stopRightNow -= state.stopHandler;
            
            state.basChr.aniManager.isWeaponRootOpen = true;
        }
        state.skillCoroutine = null;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (_stateMap.TryGetValue(caller, out var state))
        {
            // The coroutine is stopped before EndSkill so the sequence cannot later run its own
            // EndSkill.
            if (state.skillCoroutine != null) state.mono.StopCoroutine(state.skillCoroutine);
            EndSkill(state);
        }
    }

    public override void Reset() { Cleanup(); }
    
    public override void Cleanup() { _stateMap.Clear(); }
    
    public override bool IsActive()
    {
        // True while any caller still holds a coroutine handle.
        foreach(var state in _stateMap.Values) if (state.skillCoroutine != null) return true;
        return false;
    }
}
