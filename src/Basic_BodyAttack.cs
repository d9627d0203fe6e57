/*
 * Deals contact damage: while an enemy's Alive-layer collider stays in this trigger, it applies
 * damage and knockback to each target at most once per hitInterval. Enabling starts a no-attack
 * window that Update counts down. Per-target next-hit times are kept in a list, and stale entries
 * are pruned every 30 frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(RecyclableObject))]
public class Basic_BodyAttack : MonoBehaviour
{
    #region 状态参数
    [Header("参数")]
    public GameObject charactor_Obj;
    public Basic_CharactorController basicController;

    [System.Serializable]
    public struct TargetInfo
    {
        public GameObject target;
        public float nextHitTime;
    }

    public ElementType attackElementType = ElementType.Normal;
    [Space]
    [Header("攻击参数")]
    public int damage;
    public float hitForce=10f;
    public float hitInterval = 1;
    public float elementTrigRate;

    [Header("初始禁止攻击时间")]
    public float initialDisableTime = 0.5f; // 启用后无法攻击的初始时间

    /// <summary>
    /// Seconds left in the no-attack window; any positive value blocks hits.
    /// </summary>
    public float canAttack;
    /// <summary>
    /// Searched linearly on each contact, and cleared on enable and disable so a re-enabled object
    /// starts with no per-target cooldowns.
    /// </summary>
    private List<TargetInfo> attackCooldownList = new List<TargetInfo>(10);

   

    #endregion

    #region 生命周期方法
    private int aliveLayer;
    private void Awake()
    {
        this.aliveLayer = LayerMask.NameToLayer("Alive");

        if (this.basicController == null)
        {
            basicController = GetComponent<Basic_CharactorController>();
        }
    }
    private void OnEnable()
    {
        canAttack = initialDisableTime;
        attackCooldownList.Clear();
    }
    private void OnDisable()
    {   
        attackCooldownList.Clear();
    }
    /// <summary>
    /// Rejection order: own no-attack window, own state (teetered, unoperable, dead), layer, a
    /// missing, same-team or dead target, then the per-target cooldown.
    /// </summary>
    private void OnTriggerStay2D(Collider2D other)
    {
        if (canAttack > 0f)
        {
            return;
        }

        if (basicController == null ||
            basicController.teetered == true ||
            basicController.unoperable > 0f ||
            !basicController.isAlive)
        {
            return;
        }

        if (other.gameObject.layer != aliveLayer) { return; }

        Basic_CharactorController otherController = other.GetComponent<Basic_CharactorController>();
        // 从碰撞体获取目标控制器
        if (otherController == null ||
            otherController.team == this.basicController.team ||
            !otherController.isAlive)
        {
            return;
        }


        //检查冷却
        GameObject targetObj = other.gameObject;
        int targetIndex = -1;
        for (int i = 0; i < attackCooldownList.Count; i++)
        {
            if (attackCooldownList[i].target == targetObj)
            {
                targetIndex = i;
                break;
            }
        }

        // 如果目标在冷却中，直接返回
        if (targetIndex != -1 && Time.time < attackCooldownList[targetIndex].nextHitTime)
        {
            return;
        }

        // 攻击目标
        ApplyDamageAndForce(targetObj, otherController);

        // 更新攻击时间
        if (targetIndex != -1)
        {
            // TargetInfo is a struct and the list indexer returns a copy, so the copy is changed
            // and then written back.
            TargetInfo updated = attackCooldownList[targetIndex];
            updated.nextHitTime = Time.time + hitInterval;
            attackCooldownList[targetIndex] = updated;
        }
        else
        {
            attackCooldownList.Add(new TargetInfo
            {
                target = targetObj,
                nextHitTime = Time.time + hitInterval
            });
        }
    }


   private void Update()
    {
        // 更新禁止攻击时间
        if (canAttack > 0)
        {
            canAttack -= Time.deltaTime;
        }

        // 每30帧清理一次过期目标
        if (Time.frameCount % 30 == 0)
        {
            CleanExpiredTargets();
        }
    }

    #endregion

    #region 攻击相关
    private void ApplyDamageAndForce(
        GameObject target,
        Basic_CharactorController targetCtrl)
    {
        bool fireCheck = false;
        bool waterChech = false;
        bool electrCheck = false;
        bool sleepCheck = false;
        // One roll per hit. With elementTrigRate 0.3, about 30% of hits set the flag that matches
        // attackElementType; element types without a case set no flag.
        float trip = UnityEngine.Random.value;
        if (trip <= elementTrigRate)
        {
            switch (this.attackElementType)
            {
                case ElementType.Burn:
                    fireCheck = true;
                    break;
                case ElementType.Ice:
                    waterChech = true;
                    break;
                case ElementType.Lightning:
                    electrCheck = true;
                    break;
                case ElementType.Nuclear:
                    sleepCheck = true;
                    break;
            }
        }
        // Knockback points from this object to the target with length hitForce, which is 10 by
        // default.
        Vector2 dir = (target.transform.position - transform.position).normalized;
        targetCtrl.GetInjuerd(
            damage,
            this.basicController,
            0,
            dir * hitForce,
            DamageType.Melee,
            this.attackElementType,
            false,
            true,
            false,
            false,
            fireCheck,
            waterChech,
            electrCheck,
            sleepCheck);
    }   
    private void CleanExpiredTargets()
    {
        if (attackCooldownList.Count == 0)
        {
            return;
        }
        float currentTime = Time.time;
        // Iterates backward so RemoveAt does not skip entries. An entry is dropped 2 seconds after
        // its next-hit time: a hit at t=5 with hitInterval 1 gives 6, so the entry is removed
        // after t=8 unless renewed.
        for (int i = attackCooldownList.Count - 1; i >= 0; i--)
        {
            // 检查目标是否已销毁或不活跃，或者长时间不活动
            if (attackCooldownList[i].target == null ||
                !attackCooldownList[i].target.activeInHierarchy ||
                currentTime > attackCooldownList[i].nextHitTime + 2.0f)
            {
                attackCooldownList.RemoveAt(i);
            }
        }
    }
  
    #endregion
}
