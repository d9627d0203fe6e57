/*
 * A ScriptableObject skill that has a character wind up facing its target for smashDelay, then
 * sends four lines of ground flames out from its position in a cross: along the target direction,
 * its opposite and both perpendiculars. A bullet follows each flame after bulletSpawnDelay. State
 * is kept per caller in _stateMap. DoSkill locks movement and the weapon root and starts
 * HammerSequence, which starts one SpawnSinglePath coroutine per arm; each arm spawns flames
 * through SpawnFlame and queues DelayedBulletLaunch. EndSkill restores the character after
 * postSkillLockTime, or earlier when CancelSkill runs, including through the stopRightNow event.
 */
using System.Collections;
using System.Collections.Generic;
using CharatorController2D;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenu(fileName = "NewSkill_CrossFlameHammer", menuName = "自定义技能/十字地裂锤")]
public class Skill_CrossFlameHammer : SkillBase
{
    [Header("地裂效果")]
    public GameObject flamePrefab;
    public float maxLength = 10f;
    /// <summary>
    /// Spacing between flames on an arm; SpawnSinglePath places floor(maxLength / lengthInterval)
    /// flames per arm.
    /// </summary>
    public float lengthInterval = 1.2f;
    public float stepDelay = 0.05f;

    [Header("衍生子弹")]
    public GameObject bulletPrefab;
    public float bulletSpawnDelay = 0.3f;
    
    [Header("时间与状态")]
    [Tooltip("砸地前的蓄力瞄准时间")]
    public float smashDelay = 4f;
    [Tooltip("砸地后的硬直")]
    public float postSkillLockTime = 1f;     
    [Tooltip("斩杀机会窗口")]
    public float weakWindowTime = 3f;
    
    public AnimationClip smashClip;
    public AudioClip[] shootAudio;
    
    
    private Dictionary<GameObject, HammerState> _stateMap = new Dictionary<GameObject, HammerState>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        // State is created on the first cast and reused for later casts by the same caller.
        if (!_stateMap.TryGetValue(caller, out var state))
        {
            state = new HammerState { 
                basChr = caller.GetComponent<Basic_CharactorController>(),
                aiBasic = caller.GetComponent<AIUnit_Basic>(),
                mono = caller.GetComponent<MonoBehaviour>()
            };
            _stateMap[caller] = state;
        }

        if (state.basChr == null || state.basChr.isAction || state.aiBasic.target == null) return;

        // 1. 清场与刚性锁定
        state.basChr.TriggerStopRightNow();
        state.basChr.SetAction(true);
        state.aiBasic.isAttack = true;
        state.basChr.canMove = false;
        state.basChr.aniManager.isWeaponRootOpen = false;
        // A new delegate is made for each cast and stored, so EndSkill removes the same one that
        // is added here.
        state.stopHandler = () => CancelSkill(caller);
        state.basChr.stopRightNow += state.stopHandler;

        state.skillCoroutine = state.mono.StartCoroutine(HammerSequence(state));
    }

    private IEnumerator HammerSequence(HammerState state)
    {
        state.basChr.aniManager.isWeaponRootOpen = false;
        
        // 2. 蓄力阶段：播放蓄力/抬锤动画
        if (smashClip != null)
        {
	        Controller2D.QuickChangeAnimation(state.basChr, smashClip, state.basChr._animator,0, 0);
        }
        
        if (shootAudio.Length > 0)
            AudioManager.Instance.PlaySFXAtPosition(shootAudio[Random.Range(0, shootAudio.Length)],
                state.basChr.transform.position);
        
        if(actionAudio)
            AudioManager.Instance.PlaySFXAtPosition(actionAudio,state.basChr.transform.position);

        float timer = 0f;
        // The character is turned toward the target every frame during the wind-up; timing uses
        // Time.deltaTime per frame.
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

        // 3. 砸地判定（锁定砸下瞬间的方向）
        if (state.aiBasic.target == null || !state.basChr.isAction) {EndSkill(state); yield break;}

        // The direction is fixed at the moment of the smash and is not updated afterwards.
        Vector3 origin = state.basChr.transform.position;
        Vector3 hitDir = (state.aiBasic.target.transform.position - origin).normalized;
        // Rotates hitDir 90 degrees counterclockwise; for example, (1,0) gives (0,1).
        Vector3 perpDir = new Vector3(-hitDir.y, hitDir.x, 0).normalized;

        // 砸地震动
        CameraShaker.Instance.Shake(origin, 0.5f, 15f, 0f);

        // These arm coroutines are not stored, so CancelSkill cannot stop them directly; each arm
        // instead ends at its next step once isAction is false.
        state.mono.StartCoroutine(SpawnSinglePath(state, origin, hitDir));       
        state.mono.StartCoroutine(SpawnSinglePath(state, origin, -hitDir));      
        state.mono.StartCoroutine(SpawnSinglePath(state, origin, perpDir));      
        state.mono.StartCoroutine(SpawnSinglePath(state, origin, -perpDir));     

        // 4. 砸地后的窗口期
        state.basChr.IntoWeak(weakWindowTime);
        
        if (postSkillLockTime > 0f)
        {
            yield return PausableCoroutine.WaitForSeconds(postSkillLockTime);
        }

        EndSkill(state);
    }

    private IEnumerator SpawnSinglePath(HammerState state, Vector3 origin, Vector3 direction)
    {
        state.basChr.aniManager.isWeaponRootOpen = false;
        // Example: maxLength 10 and lengthInterval 1.2 give 8 flames, at 1.2, 2.4 and so on up to
        // 9.6.
        int count = Mathf.FloorToInt(maxLength / lengthInterval);
        
        // 计算子弹的旋转角度（让子弹朝向方向飞行）
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        Quaternion bulletRotation = Quaternion.Euler(0, 0, angle);

        // Starting at 1 leaves no flame on the origin itself.
        for (int i = 1; i <= count; i++)
        {
            if (state.basChr == null || !state.basChr.isAction) break;

            Vector3 pos = origin + direction * (i * lengthInterval);
            
            // The arm stops at the first position that Battle.myMapBasicFunc does not score as 0
            // or 2, so no flames appear beyond it.
            if (!IsPositionValid(pos)) break;

            // 1. 生成地裂特效
            SpawnFlame(state, pos);

            // 2. 延迟发射子弹（传入预计算的旋转角度）
            if (bulletPrefab != null)
            {
                // Started on the host rather than chained, so the arm keeps advancing while
                // bullets wait.
                state.mono.StartCoroutine(DelayedBulletLaunch(state, pos, bulletRotation));
            }

            yield return PausableCoroutine.WaitForSeconds(stepDelay);
        }
    }

    private void SpawnFlame(HammerState state, Vector3 pos)
    {
        if (flamePrefab == null) return;
        GameObject go = ObjectPoolManager.Instance.GetObject(flamePrefab, pos, Quaternion.identity);
        if (go != null)
        {
            if (go.TryGetComponent(out Basic_OwnerCreate creater))
                creater.owner = state.basChr;
            go.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }
    }

    private IEnumerator DelayedBulletLaunch(HammerState state, Vector3 pos, Quaternion rotation)
    {
        yield return PausableCoroutine.WaitForSeconds(bulletSpawnDelay);
        // Only checks that the owner is alive, so bullets already queued still fire after the
        // skill ends or is cancelled.
        if (state.basChr == null || !state.basChr.isAlive) yield break;
        
        GameObject bullet = ObjectPoolManager.Instance.GetObject(bulletPrefab, pos, rotation);
        bullet.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        
        if (bullet.TryGetComponent(out BulletsCreate bulletScr))
        {
            bulletScr.ownerBasicChr = state.basChr;
            bulletScr.team = state.basChr.team;
            // Bullet damage is fixed at 1 here, whatever the prefab holds.
            bulletScr.Damage = 1;
        }
    }

    private bool IsPositionValid(Vector3 pos)
    {
        int result = Battle.myMapBasicFunc((Vector2)pos);
        return result == 0 || result == 2;
    }

    /// <summary>
    /// Reverses DoSkill's locks and unsubscribes the stop handler; the normal finish, the early
    /// abort and CancelSkill all end here.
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
        if (_stateMap.TryGetValue(caller, out var state))
        {
            // Stops only the main sequence; the arms end through their isAction check.
            if (state.skillCoroutine != null) state.mono.StopCoroutine(state.skillCoroutine);
            EndSkill(state);
        }
    }
    
    public override void Reset() => Cleanup();
    /// <summary>
    /// Drops all state without stopping or restoring any caller.
    /// </summary>
    public override void Cleanup() => _stateMap.Clear();
    public override bool IsActive() {
        foreach (var s in _stateMap.Values) if (s.skillCoroutine != null) return true;
        return false;
    }

    private class HammerState
    {
        public Coroutine skillCoroutine;
        public Basic_CharactorController basChr;
        public AIUnit_Basic aiBasic;
        public MonoBehaviour mono;
        public System.Action stopHandler;
    }
}
