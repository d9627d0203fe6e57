/*
 * Starts lightning chains when the object is enabled. A coroutine resolves the owner and waits
 * until the end of the frame. It then finds living opponents of the owner around this position and
 * gives up to maxInitialTargets of them the global lightning buff with the chain settings,
 * optionally adding a paralysis buff.
 */
using System.Collections;
using UnityEngine;

public class LightningGenerator : Basic_OwnerCreate
{
    [Header("闪电链初始化参数")]
    [Tooltip("麻痹Buff的预制体")]
    public GameObject paralysisBuffPrefab;

    public bool usePar;

    [Tooltip("初始搜索半径（护盾碎裂影响范围）")]
    public float searchRadius = 6f;
    public LayerMask targetLayerMask;

    [Tooltip("最大初始目标数（防止目标太多导致瞬间卡顿）")]
    public int maxInitialTargets = 5;

    [Header("传递给 Buff 的动态参数")]
    [Tooltip("连锁次数")]
    public int chainCount = 3;
    [Tooltip("传导半径")]
    public float spreadRadius = 5f;
    [Tooltip("基础百分比伤害")]
    public float damagePercent = 0.1f;

    private void OnEnable()
    {
        StartCoroutine(ExecuteTrigger());
    }

    private IEnumerator ExecuteTrigger()
    {
        // The owner is looked up before the wait but tested after it, so an owner assigned later
        // in the same frame still lets the trigger run. Without an owner nothing happens.
        if (owner == null && TryGetComponent<FxLifeTime>(out FxLifeTime fxt))
        {
            owner = fxt.owner;
        }

        yield return new WaitForEndOfFrame();

        if (owner == null)
        {
            yield break;
        }

        // The buffer holds 16 colliders, so at most 16 hits are examined even when more overlap;
        // maxInitialTargets then caps how many of them start a chain.
        Collider2D[] hitTargets = new Collider2D[16];
        int count = Physics2D.OverlapCircleNonAlloc(transform.position, searchRadius, hitTargets, targetLayerMask);

        int triggeredCount = 0;
        for (int i = 0; i < count; i++)
        {
            if (triggeredCount >= maxInitialTargets) break;

            if (hitTargets[i].TryGetComponent<Basic_CharactorController>(out var target))
            {
                if (target != owner && target.team != owner.team && target.healthReal > 0)
                {
                    TriggerChainOnTarget(target);
                    triggeredCount++;
                }
            }
        }
    }

    private void TriggerChainOnTarget(Basic_CharactorController firstVictim)
    {
        Basic_Buff startBuff = CharatorController2D.Battle.GiveBuff(
            GlobalSettings.GamePlaySettings.gameProgressScr.lightBuff,
            owner,
            firstVictim,
            chainCount, spreadRadius, damagePercent);

        // The chain parameters go in through GiveBuff, as the buff strikes and jumps within that
        // call; they are written here too only when the global light buff is a LightningBuff.
        if (startBuff != null && startBuff is LightningBuff lightningBuff)
        {
            lightningBuff.jumpsLeft = chainCount;
            lightningBuff.spreadRadius = spreadRadius;
            lightningBuff.currentHealthDamagePercent = damagePercent;
        }
        if (usePar && paralysisBuffPrefab != null)
        {
            Basic_Buff Brush = CharatorController2D.Battle.GiveBuff(
            paralysisBuffPrefab,
            owner,
            firstVictim);

            if (Brush != null)
            {
                // The paralysis buff's duration is forced to 3 seconds after it is given, whatever
                // the prefab holds.
                Brush.duration = 3f;
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, searchRadius);
    }
}
