using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Difficulty 0 easy, 1 normal, 2 hard (settings key "Difficulty", set through SetDifficulty).
/// It also keeps the shared attack budget: each enemy attack or skill adds its fire value for
/// backFireTime seconds, and TryAttack refuses new attacks while the values still counted reach
/// InGameEvents.maxFireThreshold (the run's cap, which starts at this manager's maxFireThreshold
/// and grows with chapters and stages).
/// </summary>
public class DifficultyManager : MonoBehaviour
{
    [Tooltip("当前难度:0简单,1普通,2困难")] public int difficulty = 1;
    [Tooltip("单位移动速度倍率")] public float unitSpeedRate = 1f;
    [Tooltip("子弹速度倍率")] public float bulletSpeedRate = 1f;
    [Tooltip("火力上限(每局初始值)")] public float maxFireThreshold = 30f;
    [Tooltip("敌人攻击间隔倍率")] public float enemyFocreAttackTimeRate = 1f;

    // 各难度数值(简单,普通,困难)
    private static readonly float[] unitSpeedRates = { 0.9f, 1f, 1.1f };
    private static readonly float[] bulletSpeedRates = { 0.8f, 1f, 1.15f };
    private static readonly float[] maxFireThresholds = { 20f, 30f, 45f };
    private static readonly float[] enemyFocreAttackTimeRates = { 1.4f, 1f, 0.75f };

    // x: 火力值, y: 退火时刻
    private readonly List<Vector2> fireInUse = new List<Vector2>();

    /// <summary>
    /// An index outside 0..2 is clamped into it.
    /// </summary>
    public void SetDifficulty(int idx)
    {
        difficulty = Mathf.Clamp(idx, 0, 2);
        unitSpeedRate = unitSpeedRates[difficulty];
        bulletSpeedRate = bulletSpeedRates[difficulty];
        maxFireThreshold = maxFireThresholds[difficulty];
        enemyFocreAttackTimeRate = enemyFocreAttackTimeRates[difficulty];
    }

    /// <summary>
    /// True while the fire values still counted stay below the run's cap.
    /// </summary>
    public bool TryAttack()
    {
        float now = Time.time;
        float sum = 0f;
        for (int i = fireInUse.Count - 1; i >= 0; i--)
        {
            if (fireInUse[i].y <= now) fireInUse.RemoveAt(i);
            else sum += fireInUse[i].x;
        }

        float cap = GlobalSettings.GamePlaySettings.inGameEvents != null
            ? GlobalSettings.GamePlaySettings.inGameEvents.maxFireThreshold
            : maxFireThreshold;
        return sum < cap;
    }

    /// <summary>
    /// Counts fireValue against the cap for backFireTime seconds.
    /// </summary>
    public void DoAttack(float fireValue, float backFireTime)
    {
        fireInUse.Add(new Vector2(fireValue, Time.time + backFireTime));
    }
}
