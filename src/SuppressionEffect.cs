/*
 * Applies buffs to the nearest enemies around it. Every checkInterval of unpaused time it scans
 * detectRadius, keeps living non-boss characters not on the owner's team and sorts them by
 * distance. Each of the nearest maxTargets receives every prefab in buffPrefabs with buffDuration.
 * Once a single scan succeeds on maxTargets characters, it stops scanning and shortens its
 * FxLifeTime. OnEnable resets the timer and done flag for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static CharatorController2D.Battle;
public class SuppressionEffect : Basic_OwnerCreate
{
    [Header("威压逻辑配置")]
    [Tooltip("最多影响的敌人数量 (X)")]
    public int maxTargets = 3;
    [Tooltip("扫描半径")]
    public float detectRadius = 8f;
    [Tooltip("扫描频率 (秒/次)")]
    public float checkInterval = 0.1f;

    public float buffDuration = 5f;
    [Header("Buff 数组配置")]
    [Tooltip("需要赋予给目标的 Buff 预制体列表")]
    public GameObject[] buffPrefabs;

    public LayerMask targetLayerMask;
    /// <summary>
    /// Static and shared by all instances, which works because it is filled and cleared within one
    /// synchronous call; hits beyond 64 are dropped.
    /// </summary>
    private static readonly Collider2D[] _overlapResults = new Collider2D[64];
    private FxLifeTime _fxLifeTime;
    private float _checkTimer;
    private bool _isDone;
    void Awake()
    {
        // 威压特效通常作为子物体存在
        _fxLifeTime = GetComponent<FxLifeTime>();
    }

    void OnEnable()
    {
        _checkTimer = 0f;
        _isDone = false;
    }

    void Update()
    {

        if (_isDone || GlobalSettings.GamePlaySettings.isPause) return;

        _checkTimer += Time.deltaTime;
        if (_checkTimer >= checkInterval)
        {
            _checkTimer = 0f;
            PerformSuppression();
        }
    }

    void PerformSuppression()
    {
        // Without an owner there is no team to compare against, so nothing happens.
        if (owner == null) return;

        // 1. 物理检测
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, detectRadius, _overlapResults, targetLayerMask);
        if (count <= 0) return;

        // 2. 收集并排序
        List<Basic_CharactorController> validTargets = new List<Basic_CharactorController>();
        for (int i = 0; i < count; i++)
        {
            Collider2D col = _overlapResults[i];
            if (col != null && col.TryGetComponent(out Basic_CharactorController chr))
            {
                if (chr.isAlive && chr.team != owner.team && chr.myUnitType != Basic_CharactorController.unitType.Boss)
                {
                    validTargets.Add(chr);
                }
            }
            _overlapResults[i] = null; // 及时释放引用
        }

        if (validTargets.Count <= 0) return;

        // 按距离排序，优先影响最近的 X 个
        Vector3 myPos = transform.position;
        validTargets.Sort((a, b) => (a.transform.position - myPos).sqrMagnitude.CompareTo((b.transform.position - myPos).sqrMagnitude));

        // 3. 应用逻辑
        int successCount = 0;
        // successCount is per scan, not cumulative: with maxTargets 3 and only two enemies in
        // range, both get GiveBuff again on every scan and the effect never ends early.
        int limit = Mathf.Min(maxTargets, validTargets.Count);

        for (int i = 0; i < limit; i++)
        {
            // 执行 Buff 赋予
            if (ApplyAllBuffsToTarget(validTargets[i]))
            {
                successCount++;
            }
        }

        // 4. 达到上限后提前结束
        if (successCount >= maxTargets)
        {
            TriggerEarlyFinish();
        }
    }

    bool ApplyAllBuffsToTarget(Basic_CharactorController targetChr)
    {
        // A target counts as a success if any single prefab returns a buff instance, so one
        // failing prefab does not stop the others.
        if (buffPrefabs == null || buffPrefabs.Length == 0) return false;

        bool anySuccess = false;

        foreach (GameObject prefab in buffPrefabs)
        {
            if (prefab == null) continue;

            // 调用全局 Buff 赋予接口
            var buffInstance = CharatorController2D.Battle.GiveBuff(prefab, owner, targetChr);

            if (buffInstance != null)
            {
                buffInstance.duration = buffDuration;
                anySuccess = true;
            }
        }

        return anySuccess;
    }

    void TriggerEarlyFinish()
    {
        _isDone = true; // 停止扫描逻辑
        // 强制让特效进入消失阶段
        if (_fxLifeTime != null)
        {
            // Without an FxLifeTime, early finish only stops the scanning.
            _fxLifeTime.lifeTime = _fxLifeTime.fadeOutDuration;
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, detectRadius);
    }
}
