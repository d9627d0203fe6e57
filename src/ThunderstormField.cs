/*
 * Drops a series of pooled strike prefabs at random points around itself. OnEnable resets the
 * count, starts a random delay and takes its owner from FxLifeTime if none is set. Update counts
 * the delay down, spawning one strike and drawing a new delay each time, until totalStrikes have
 * fallen. Each strike inherits owner, weapon, team and an optional damage override.
 */
using System;
using UnityEngine;

public class ThunderstormField : Basic_OwnerCreate
{
    [Tooltip("生成打击的随机半径")]
    public float spawnRadius = 6f;
    [Tooltip("本次雷暴总共产生的打击次数")]
    public int totalStrikes = 8;
    [Header("降雷核心参数")]
    [Tooltip("降雷的爆炸预制体 (通常挂载了 AreaDamage 脚本)")]
    public GameObject lightningStrikePrefab;

    [Header("频率控制")]
    [Tooltip("两次打击之间的最小间隔")]
    public float minInterval = 0.1f;
    [Tooltip("两次打击之间的最大间隔")]
    public float maxInterval = 0.4f;


    [Header("可选：伤害继承")]
    [Tooltip("是否强制覆盖子爆炸的伤害？如果为0则使用预制体默认伤害")]
    public int overrideStrikeDamage = 0;

    // 内部状态
    private int currentStrikeCount = 0;
    private float nextStrikeTimer = 0f;
    private bool isWorking = false;

    void OnEnable()
    {
        currentStrikeCount = 0;
        isWorking = true;
        // The first strike also waits a random interval, so with 8 strikes and intervals of 0.1 to
        // 0.4 the last one falls 0.8 to 3.2 seconds of unpaused time after enabling.
        SetNextTimer();

        // 确保归属（雷暴散落时同样需要知道是谁炸的）
        if (owner == null && TryGetComponent(out FxLifeTime vfx))
        {
            SetOwner(vfx.owner);
        }
    }

    void Update()
    {
        if (GlobalSettings.GamePlaySettings.isPause || !isWorking) return;

        // 间隔计时
        nextStrikeTimer -= Time.deltaTime;

        if (nextStrikeTimer <= 0)
        {
            // 执行一次降雷
            SpawnSingleStrike();

            // The count is checked only after spawning, so a totalStrikes of 0 or less still
            // yields one strike; at most one strike falls per frame.
            currentStrikeCount++;

            // 数量够了，停止降雷
            if (currentStrikeCount >= totalStrikes)
            {
                isWorking = false;
                return;
            }

            // 准备下一次打击
            SetNextTimer();
        }
    }

    void SpawnSingleStrike()
    {
        if (lightningStrikePrefab == null) return;

        // 1. 计算随机生成位置
        Vector2 randomCircle = UnityEngine.Random.insideUnitCircle * spawnRadius;
        Vector3 targetPos = transform.position + new Vector3(randomCircle.x, randomCircle.y, 0);

        // 2. 从对象池获取闪电
        GameObject strikeGo = ObjectPoolManager.Instance.GetObject(
            lightningStrikePrefab,
            targetPos,
            Quaternion.identity
        );

        // 3. 挂载到特效容器下
        if (GlobalSettings.GamePlaySettings.mapScr != null && GlobalSettings.GamePlaySettings.mapScr.VFX != null)
        {
            strikeGo.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
        }

        // 4. 初始化伤害者信息
        if (strikeGo.TryGetComponent(out Basic_OwnerCreate strikeCreate))
        {
            strikeCreate.SetOwner(owner);
            strikeCreate.weaponScr = weaponScr;
            // AreaDamage re-reads the owner's team before exploding, so this team only matters
            // when owner is null.
            strikeCreate.team = team;
        }
        // 5. 同步特效的归属
        if (strikeGo.TryGetComponent(out FxLifeTime strikeLife))
        {
            strikeLife.owner = owner;
        }

        // 6. 可选：覆盖伤害值
        if (strikeGo.TryGetComponent(out AreaDamage explosionLogic) && overrideStrikeDamage > 0)
        {
            // Applied after the strike is fetched, because AreaDamage restores its configured
            // damage in OnEnable.
            explosionLogic.SetDamge(overrideStrikeDamage);
        }
    }

    private void SetNextTimer()
    {
        nextStrikeTimer = UnityEngine.Random.Range(minInterval, maxInterval);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1, 1, 0, 0.5f);
        Gizmos.DrawWireSphere(transform.position, spawnRadius);
    }
}
