/*
 * Runs a hammer smash for an AI caster. After a long aiming phase the direction is locked, and a
 * line of flames is laid toward the target, each flame followed by a bullet after a short delay.
 * DoSkill interrupts whatever the caster was doing, locks it, and runs HammerSequence on the
 * caster's first MonoBehaviour. HammerSequence shakes the camera, opens a weak window and starts
 * the flame path, then calls EndSkill after the post-smash lock. The flame path stops once
 * isAction is false, so EndSkill or CancelSkill also ends it.
 */
using System.Collections;
using CharatorController2D;
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "NewSkill_FlameHammer", menuName = "自定义技能/火焰地裂锤_碰撞截止版")]
public class Skill_FlameHammer : SkillBase
{
    [Header("时间与状态")]
    [Tooltip("砸地前的蓄力瞄准时间")] 
    public float smashDelay = 4.0f; 
    [Tooltip("砸地后的硬直(Boss原地不动的时间)")] 
    public float postSkillLockTime = 1.0f; 
    [Tooltip("斩杀机会持续时间(虚弱圆圈显示时间)")] 
    public float weakWindowTime = 3.0f; 

    [Header("地裂效果")]
    public GameObject flamePrefab;       
    public float maxLength = 15.0f;      
    public float lengthInterval = 1.2f;  
    public float stepDelay = 0.05f;      

    [Header("衍生子弹")]
    public GameObject bulletPrefab;
    public float bulletSpawnDelay = 0.3f;
    public AudioClip[] shootAudio;
    public AnimationClip smashClip;

    /// <summary>
    /// A state is made on a caster's first use and kept afterwards. A null skillCoroutine marks it
    /// as idle.
    /// </summary>
    private Dictionary<GameObject, HammerState> _stateMap = new Dictionary<GameObject, HammerState>();

    private class HammerState
    {
        public Coroutine skillCoroutine;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public MonoBehaviour mono;
        public System.Action stopHandler;
    }

    public override void DoSkill(GameObject caller, UnityEngine.InputSystem.InputAction action = null)
    {
        if (!_stateMap.TryGetValue(caller, out HammerState state))
        {
            state = new HammerState 
            { 
                basChr = caller.GetComponent<Basic_CharactorController>(), 
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                mono = caller.GetComponent<MonoBehaviour>()
            };
            _stateMap[caller] = state;
        }

        // An already acting caster, a missing controller or a missing target means no cast.
        if (state.basChr == null || state.basChr.isAction || state.aiBasic.target == null) return;

        // 强行打断当前动作
        state.basChr.TriggerStopRightNow();
        state.basChr.SetAction(true);
        state.aiBasic.isAttack = true;
        state.basChr.canMove = false;
        state.basChr.aniManager.isWeaponRootOpen = false;

        // 绑定安全退出
        state.stopHandler = () => CancelSkill(caller);
        state.basChr.stopRightNow += state.stopHandler;

        state.skillCoroutine = state.mono.StartCoroutine(HammerSequence(state));
    }

    private IEnumerator HammerSequence(HammerState state)
    {
        if (smashClip != null) CharatorController2D.Controller2D.QuickChangeAnimation(state.basChr, smashClip, state.basChr._animator);
        if (actionAudio) AudioManager.Instance.PlaySFXAtPosition(actionAudio, state.basChr.transform.position);
        if (shootAudio.Length > 0) AudioManager.Instance.PlaySFXAtPosition(shootAudio[Random.Range(0, shootAudio.Length)], state.basChr.transform.position);

        // 瞄准锁定阶段
        float timer = 0f;
        // For smashDelay seconds the caster keeps turning toward the target, which stays tracked
        // each frame.
        while (timer < smashDelay)
        {
            if (state.aiBasic.target != null)
            { 
                state.basChr.weaponToPos = state.aiBasic.target.transform.position;
                state.basChr.AtkTurningBySpeed(20f); 
            }
            timer += Time.deltaTime;
            yield return null;
        }

        // If the target is lost or something else cleared the action flag during aiming, the skill
        // ends without a smash.
        if (state.aiBasic.target == null || !state.basChr.isAction) 
        {
            EndSkill(state);
            yield break;
        }

        // 锁定最终方向
        Vector3 startPos = state.basChr.transform.position;
        // The path direction is fixed here, from the caster's current position to where the target
        // stands now.
        Vector3 directionToTarget = (state.aiBasic.target.transform.position - startPos).normalized;
        
        float zAngle = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg;
        Quaternion spawnRotation = Quaternion.Euler(0, 0, zAngle);

        // 砸地震动
        CameraShaker.Instance.Shake(startPos, 0.5f, 15f, 0f);

        // 生成裂缝路径
        state.mono.StartCoroutine(SpawnFlamePath(state, startPos, directionToTarget, spawnRotation));

        // 开启斩杀虚弱窗口
        state.basChr.IntoWeak(weakWindowTime);

        // 【完成锁】
        if (postSkillLockTime > 0) yield return PausableCoroutine.WaitForSeconds(postSkillLockTime);

        EndSkill(state);
    }

    private IEnumerator SpawnFlamePath(HammerState state, Vector3 origin, Vector3 forward, Quaternion rotation)
    {
        // With the defaults, floor(15 / 1.2) = 12 flames are placed at distances 1.5, 2.7 and so
        // on up to 14.7 from the origin, 0.05 s apart.
        int count = Mathf.FloorToInt(maxLength / lengthInterval);

        for (int i = 0; i < count; i++)
        {
            // EndSkill clears isAction, so the path stops once the skill ends. With the defaults
            // the 0.6 s path finishes inside the 1 s post-smash lock.
            if (state.basChr == null || !state.basChr.isAction) break;

            Vector3 targetPos = origin + forward * (i * lengthInterval + 1.5f);
            // The path ends at the first point whose terrain code is not 0 or 2, and no flames are
            // placed beyond it.
            if (!IsPositionValid(targetPos)) break; // 生成前碰撞检测

            // 生成火焰
            SpawnFlame(state, targetPos);

            // 衍生子弹
            if (bulletPrefab != null)
            {
                // Each flame starts its own delayed bullet. These coroutines are not tracked, so
                // they still fire after a cancel while the caster is alive.
                state.mono.StartCoroutine(DelayedBulletLaunch(state, targetPos, rotation));
            }

            yield return PausableCoroutine.WaitForSeconds(stepDelay);
        }
    }

    private void SpawnFlame(HammerState state, Vector3 pos)
    {
        if (flamePrefab == null) return;
        GameObject flame = ObjectPoolManager.Instance.GetObject(flamePrefab, pos, Quaternion.identity);

        if (flame != null)
        {
            // 注入归属权
            if (flame.TryGetComponent<Basic_OwnerCreate>(out var fb))
            {
                fb.owner = state.basChr;
            }
            flame.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
    }

    private IEnumerator DelayedBulletLaunch(HammerState state, Vector3 pos, Quaternion rotation)
    {
        yield return PausableCoroutine.WaitForSeconds(bulletSpawnDelay);

        if (state.basChr == null || !state.basChr.isAlive) yield break;

        // The bullet uses the locked path rotation, so each one faces along the crack.
        GameObject bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, pos, rotation);
        bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        if (bullet.TryGetComponent<BulletsCreate>(out var b))
        {
            b.ownerBasicChr = state.basChr;
            b.team = state.basChr.team;
            b.Damage = 1;
        }
    }

    private bool IsPositionValid(Vector3 pos)
    {
        int terrainType = CharatorController2D.Battle.myMapBasicFunc(pos);
        return terrainType == 0 || terrainType == 2;
    }

    /// <summary>
    /// Gives control back to the caster, unhooks the stop handler and reopens the weapon root.
    /// Clearing skillCoroutine makes IsActive treat this state as idle.
    /// </summary>
    private void EndSkill(HammerState state)
    {
        if (state.basChr != null)
        {
            state.basChr.SetAction(false);
            state.aiBasic.isAttack = false;
            state.basChr.canMove = true;
            state.basChr.SetUpZero();
            state.basChr.stopRightNow -= state.stopHandler;
            state.basChr.aniManager.isWeaponRootOpen = true;
        }
        state.skillCoroutine = null;
    }

    public override void CancelSkill(GameObject caller)
    {
        if (_stateMap.TryGetValue(caller, out HammerState state))
        {
            // Only the main sequence is stopped here. The flame path stops by itself on its next
            // step, because EndSkill clears isAction.
            if (state.skillCoroutine != null) state.mono.StopCoroutine(state.skillCoroutine);
            EndSkill(state);
        }
    }

    public override void Reset() => Cleanup();
    public override void Cleanup() => _stateMap.Clear();
    /// <summary>
    /// True while any caster's hammer sequence is still running.
    /// </summary>
    public override bool IsActive()
    {
        foreach (var state in _stateMap.Values)
            if (state.skillCoroutine != null) return true;
        return false;
    }
}
