/*
 * Charges the character, plays a swing and spawns one pooled wave bullet aimed at weaponToPos.
 * DoSkill starts SkillSequence on the character controller and records the coroutine per caller
 * instance ID, which blocks overlapping runs for that caller. Each run's stop callback is also
 * stored by ID, so CancelSkill can unsubscribe it after StopCoroutine. CancelSkill then resets the
 * action and movement flags itself instead of relying on the coroutine's finally block.
 */
using CharatorController2D;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

[CreateAssetMenuAttribute(fileName = "NewLobsterSkill", menuName = "自定义技能/龙虾巨螯波")]
public class Skill_LobsterPincerWave : SkillBase
{
    [Header("时间参数")]
    [Tooltip("蓄力时间")]
    public float preparationTime = 0.6f;
    [Tooltip("攻击动作总时间")]
    public float attackDuration = 0.4f;
    [Tooltip("子弹产生的延迟（动画挥出那一刻）")]
    public float bulletSpawnDelay = 0.1f;

    [Header("动画与音效")]
    public AnimationClip PreparationAnim;
    public AnimationClip AttackAnim;
    public AudioClip chargeAudio;
    public AudioClip attackAudio;

    [Header("子弹设置")]
    public GameObject waveBulletPrefab;
    [Tooltip("子弹生成的高度偏移（脚下稍微往上一点点）")]
    public float spawnHeightOffset = 0.2f;

    // 存储活动协程
    private Dictionary<int, Coroutine> _activeCoroutines = new Dictionary<int, Coroutine>();
    // 存储每个调用者的停止回调
    private Dictionary<int, System.Action> _stopCallbacks = new Dictionary<int, System.Action>();

    public override void DoSkill(GameObject caller, InputAction action = null)
    {
        if (caller == null) return;
        int id = caller.GetInstanceID();

        // A caller with a recorded run is ignored.
        if (_activeCoroutines.ContainsKey(id)) return;

        Basic_CharactorController basChr = caller.GetComponent<Basic_CharactorController>();
        // The character must be alive, not already acting and not locked out.
        if (basChr == null || !basChr.isAlive || basChr.isAction || basChr.unoperable > 0f)
        {
            return;
        }

        Coroutine c = basChr.StartCoroutine(SkillSequence(caller, basChr));
        _activeCoroutines[id] = c;
    }

    private IEnumerator SkillSequence(GameObject caller, Basic_CharactorController basChr)
    {
        int id = caller.GetInstanceID();
        System.Action stopCallback = () => CancelSkill(caller);
        // Subscribed before the try block; the finally block or CancelSkill unsubscribes it.
        basChr.stopRightNow += stopCallback;
        _stopCallbacks[id] = stopCallback;

        try
        {
            basChr.SetAction(true);
            basChr.canMove = false;
            // The lockout adds the charge and attack times, 0.6 + 0.4 = 1.0 s by default.
            basChr.UnoperableAdd(preparationTime + attackDuration);
            // Flips the sprite toward the aim point before the charge animation plays.
            basChr.ForceChangeXScale(basChr.weaponToPos);
            // 1. 蓄力阶段
            if (PreparationAnim != null)
                Controller2D.QuickChangeAnimation(basChr, PreparationAnim, basChr._animator, 0, 0);
            
            // actionAudio is played without a null check, unlike the optional charge and attack
            // clips.
            AudioManager.Instance.PlaySFXAtPosition(actionAudio, basChr.transform.position);
            if (chargeAudio != null)
                AudioManager.Instance.PlaySFXAtPosition(chargeAudio, caller.transform.position);

            yield return PausableCoroutine.WaitForSeconds(preparationTime);

            // 2. 攻击动作与生成子弹
            if (AttackAnim != null)
                Controller2D.QuickChangeAnimation(basChr, AttackAnim, basChr._animator, 0, 0);

            // 在挥击的那一刻生成子弹
            yield return PausableCoroutine.WaitForSeconds(bulletSpawnDelay);
            
            SpawnWave(basChr);
            
            if (attackAudio != null)
                AudioManager.Instance.PlaySFXAtPosition(attackAudio, caller.transform.position);

            // 等待动作结束的剩余时间
            yield return PausableCoroutine.WaitForSeconds(attackDuration - bulletSpawnDelay);
        }
        finally
        {
            // Undoes the setup on normal completion and removes this caller's entries so DoSkill
            // can run again.
            basChr.stopRightNow -= stopCallback;
            basChr.SetAction(false);
            basChr.canMove = true;
            _activeCoroutines.Remove(id);
            _stopCallbacks.Remove(id);
        }
    }

    /// <summary>
    /// Takes the aim point from weaponToPos at the moment of the swing, not at the start of the
    /// charge.
    /// </summary>
    private void SpawnWave(Basic_CharactorController basChr)
    {
        if (waveBulletPrefab == null) return;

        // 计算生成位置 (角色位置 + 偏移)
        Vector3 spawnPos = basChr.transform.position + new Vector3(0, spawnHeightOffset, 0);
        
        // 计算发射方向 (朝向鼠标/目标)
        Vector2 dir = (basChr.weaponToPos - (Vector2)spawnPos).normalized;
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        Quaternion rot = Quaternion.Euler(0, 0, angle);

        // 从池中获取
        GameObject bulletObj = ObjectPoolManager.Instance.GetObject(waveBulletPrefab, spawnPos, rot);
        
        // 将子弹的父物体设置为地图的 bullets 容器
        if (GlobalSettings.GamePlaySettings.mapScr.bullets)
            bulletObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.bullets.transform);
        
        // 初始化子弹属性
        BulletsCreate bCreate = bulletObj.GetComponent<BulletsCreate>();
        if (bCreate != null)
        {
            // Team and owner are copied from the caster so the wave is treated as the caster's own
            // shot.
            bCreate.team = basChr.team;
            bCreate.ownerBasicChr = basChr;
        }

        // 如果子弹有 Bullet_Basic 组件，也进行初始化
        Bullet_Basic bBasic = bulletObj.GetComponent<Bullet_Basic>();
        if (bBasic != null)
        {
            // 使用子弹自身的伤害值初始化
            bBasic.Initialize(basChr, basChr.team, bBasic.Damage, bBasic.SpecialDamage, null);
        }
    }

    public override void CancelSkill(GameObject caller)
    {
        int id = caller.GetInstanceID();
        if (_activeCoroutines.TryGetValue(id, out Coroutine c))
        {
            // The stored callback is removed here because the stopped coroutine does not reach its
            // own unsubscribe.
            caller.GetComponent<Basic_CharactorController>().StopCoroutine(c);
            _activeCoroutines.Remove(id);
            if (_stopCallbacks.TryGetValue(id, out System.Action cb))
            {
                caller.GetComponent<Basic_CharactorController>().stopRightNow -= cb;
                _stopCallbacks.Remove(id);
            }
        }
        
        // The action and movement flags are reset even when no run was recorded for this caller.
        var basChr = caller.GetComponent<Basic_CharactorController>();
        if (basChr != null)
        {
            basChr.SetAction(false);
            basChr.canMove = true;
        }
    }

    public override void Cleanup() { _activeCoroutines.Clear(); }
    public override void Reset() { Cleanup(); }
    /// <summary>
    /// Reports per caller, unlike a global count.
    /// </summary>
    public override bool IsActive(GameObject caller) { return _activeCoroutines.ContainsKey(caller.GetInstanceID()); }
}
