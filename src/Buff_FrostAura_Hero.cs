/*
 * Gives the buffed unit a cold aura that applies a debuff to nearby enemies. Every tickInterval
 * seconds of unpaused time, while the carrier is alive, it scans a circle around the carrier. Each
 * living unit in range from another team that has no buff with targetBuffID gets
 * enemyDebuffPrefab, with this buff's owner as the source.
 */
using UnityEngine;

public class Buff_FrostAura_Hero : Basic_Buff
{
    [Header("光环配置")]
    [Tooltip("要施加给敌人的具体异常状态Buff预制体")]
    public GameObject enemyDebuffPrefab;

    [Tooltip("用于检查重复的Buff ID (需确保预制体上的Basic_Buff脚本里ID一致)")]
    public string targetBuffID = "FrostSlow";

    [Tooltip("寒气覆盖半径")]
    public float auraRadius = 3.5f;

    [Tooltip("敌人所在的物理层")]
    public LayerMask targetLayerMask;

    [Tooltip("扫描频率")]
    public float tickInterval = 0.2f;

    private float _tickTimer;
    /// <summary>
    /// Static, so every aura instance shares these 30 slots; colliders beyond that are not
    /// returned, and each used slot is nulled after the scan.
    /// </summary>
    private static readonly Collider2D[] _overlapResults = new Collider2D[30];

    protected override void OnApply()
    {
        base.OnApply();
        _tickTimer = 0f;
    }

    public override void Tick(float deltaTime)
    {
        base.Tick(deltaTime);
        if (GlobalSettings.GamePlaySettings.isPause || target == null || target.healthReal <= 0) return;

        _tickTimer += deltaTime;
        if (_tickTimer >= tickInterval)
        {
            // Subtracting keeps the leftover time, so a 0.25 step with tickInterval 0.2 leaves
            // 0.05 toward the next scan; at most one scan runs per Tick.
            _tickTimer -= tickInterval;
            ApplyDebuffToEnemiesInRange();
        }
    }

    private void ApplyDebuffToEnemiesInRange()
    {
        if (enemyDebuffPrefab == null) return;

        int résultCount = Physics2D.OverlapCircleNonAlloc(target.transform.position, auraRadius, _overlapResults, targetLayerMask);

        for (int i = 0; i < résultCount; i++)
        {
            if (_overlapResults[i].TryGetComponent<Basic_CharactorController>(out Basic_CharactorController enemy))
            {
                if (enemy != target && enemy.healthReal > 0 && enemy.team != owner.team)
                {
                    // Skipping enemies that already carry the ID stops the aura from stacking or
                    // refreshing the debuff on every scan; the prefab's buffId must equal
                    // targetBuffID.
                    if (!HasBuffByID(enemy, targetBuffID))
                    {
                        Basic_Buff newDebuff = CharatorController2D.Battle.GiveBuff(enemyDebuffPrefab, owner, enemy);
                        if (newDebuff != null) newDebuff.applySynergyBuff = false;
                    }
                }
            }
            _overlapResults[i] = null;
        }
    }

    private bool HasBuffByID(Basic_CharactorController character, string id)
    {
        // Children are searched too, so buffs attached as child objects are found; inactive ones
        // are not.
        var allBuffs = character.GetComponentsInChildren<Basic_Buff>();
        foreach (var buff in allBuffs)
        {
            if (buff.buffId == id) return true;
        }
        return false;
    }
    protected virtual void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.5f, 0.8f, 1f, 0.5f);
        Gizmos.DrawWireSphere(target != null ? target.transform.position : transform.position, auraRadius);
    }
}
