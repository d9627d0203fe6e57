/*
 * Turns an object into a locked challenge. The first use, forwarded by
 * BeOperational.ExecuteOption, starts a coroutine that disables interaction, summons elite enemies
 * near the object and then waits. Completion is checked on every global HP-zero event and every
 * 0.3 s. It requires that no summoned elite is alive and no living enemy is within checkRadius.
 * Unlock then opens a UniversalChest on the same object or restores interaction, while
 * BeOperational reads isTriggered and isFinished to decide whether a use starts, blocks or
 * proceeds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChestChallenge : MonoBehaviour
{
    [Header("挑战配置")]
    public int spawnCount = 6;            // 召唤数量
    public float spawnRadius = 7.0f;      // 召唤半径
    public float checkRadius = 15.0f;     // 存活怪物检测半径

    [Header("视觉效果")]
    public GameObject lockEffect;         // 锁图标/光效
    public GameObject challengeActiveEffect; // 挑战进行中效果

    public LayerMask obstacleLayer;
    public LayerMask enemyLayer;

    [Header("状态记录")]
    public bool isTriggered = false;      // 是否已触发过召唤
    public bool isFinished = false;       // 挑战是否已完成
    private BeOperational operational;
    /// <summary>
    /// Captured in Awake so Unlock can restore the prompt that ChallengeProcess replaces.
    /// </summary>
    private string savedCondition;

    [Header("调试：检测范围内的活物")]
    public List<GameObject> nearbyMonstersDebug = new List<GameObject>();
    // 动态列表：记录这场召唤中生成的对象
    private List<GameObject> spawnedElites = new List<GameObject>();

    void Awake()
    {
        operational = GetComponent<BeOperational>();
        // A BeOperational must be on this object, since it is dereferenced here.
        savedCondition = operational.actionCondition;

        // 初始化：未开启前保持锁定视觉
        if (lockEffect != null) lockEffect.SetActive(!isFinished);
        if (challengeActiveEffect != null) challengeActiveEffect.SetActive(false);
    }

    void OnEnable()
    {
        // 监听全局死亡事件
        if (GlobalSettings.GamePlaySettings.inGameEvents != null)
            GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 += HandleAnyUnitDead;
    }

    void OnDisable()
    {
        if (GlobalSettings.GamePlaySettings.inGameEvents != null)
            GlobalSettings.GamePlaySettings.inGameEvents.onUnitHP0 -= HandleAnyUnitDead;
    }

    void Update()
    {
        // Monitoring runs only between the start of the challenge and the unlock.
        if (isTriggered && !isFinished)
        {
            UpdateDebugList(); // 实时监控范围内怪物
        }
    }

    void UpdateDebugList()
    {
        // Collects enemies on enemyLayer within checkRadius whose controller reports alive. Any
        // such enemy, summoned or not, keeps the challenge locked.
        Collider2D[] hits = Physics2D.OverlapCircleAll(this.transform.position, checkRadius, enemyLayer);
        nearbyMonstersDebug.Clear();
        foreach (var hit in hits)
        {
            var ctrl = hit.GetComponent<Basic_CharactorController>();
            if (ctrl != null && ctrl.isAlive)
                nearbyMonstersDebug.Add(hit.gameObject);
        }
    }

    void HandleAnyUnitDead(Basic_CharactorController unit)
    {
        // Any unit's death, not only a summoned one, prompts a recheck while the challenge runs.
        if (!isTriggered || isFinished) return;
        CheckUnlockStatus();
    }

    void CheckUnlockStatus()
    {
        // 清理已毁怪物实例
        spawnedElites.RemoveAll(item => item == null);

        // 活性检查
        bool anySpawnedAlive = spawnedElites.Any(en => en.GetComponent<Basic_CharactorController>()?.isAlive ?? false);

        // 范围检查
        UpdateDebugList();
        bool anyNearbyAlive = nearbyMonstersDebug.Count > 0;

        if (!anySpawnedAlive && !anyNearbyAlive)
        {
            Unlock();
        }
    }

    /// <summary>
    /// 对外接口：触发挑战
    /// 【由 BeOperational 调用】
    /// </summary>
    public void StartChallenge()
    {
        // Later calls do nothing, so only one coroutine runs per challenge.
        if (isTriggered) return;
        StartCoroutine(ChallengeProcess());
    }

    IEnumerator ChallengeProcess()
    {
        // 锁定：挑战期间禁止交互
        isTriggered = true;
        // Clearing canBeOption makes BeOperational refuse uses until Unlock restores it, or until
        // Unlock opens the chest.
        operational.canBeOption = false;
        operational.actionCondition = "<color=red>挑战进行中...</color>";
        if (challengeActiveEffect != null) challengeActiveEffect.SetActive(true);

        // [保持锁定视觉]
        if (lockEffect != null) lockEffect.SetActive(true);

        var pools = GetCurrentChapterElites();
        // With no elites in the current enemy set, the challenge unlocks at once.
        if (pools == null || pools.Length == 0)
        {
            // 无精英怪保底：直接解锁
            Unlock();
            yield break;
        }

        // 地面判定 (洞穴=2, 其余=0)
        int targetGroundID = (GlobalSettings.GamePlaySettings.mapScr.mapPlan == "cave" || GlobalSettings.GamePlaySettings.mapScr.mapPlan == "skybridge") ? 2 : 0;
        EnemyPutter putter = GlobalSettings.GamePlaySettings.mapScr.enemyPutter;

        for (int i = 0; i < spawnCount; i++)
        {
            // 获取与箱子同地面类型的安全点
            Vector2 safePos = GetSafeSpawnPoint(targetGroundID);

            // 随机选择精英怪
            GameObject prefab = pools[Random.Range(0, pools.Length)];

            // 播放生成特效
            if (putter.createFx != null)
            {
                ObjectPoolManager.Instance.GetObject(putter.createFx, safePos, Quaternion.identity);
            }
            // 召唤怪物
            GameObject enemyObj = putter.putAEnemyByType(prefab, safePos);

            // 切断召唤怪的经验与金币掉落
            Basic_CharactorController ctrl = enemyObj.GetComponent<Basic_CharactorController>();
            // Summoned elites drop neither experience nor coins.
            ctrl.expPackage = null;
            ctrl.coinPackage = null;

            spawnedElites.Add(enemyObj);
            // Spawns are staggered 0.05 s apart, so six elites take about 0.3 s.
            yield return new WaitForSeconds(0.05f);
        }

        // 等待解锁
        while (!isFinished)
        {
            yield return new WaitForSeconds(0.3f);
            // 定期检查，防止死亡事件漏检
            CheckUnlockStatus();
        }
    }

    void Unlock()
    {
        // Prevents a double unlock when a death event and the polling loop both succeed.
        if (isFinished) return;
        isFinished = true;

        // [视觉] 撤销锁定并关闭挑战特效
        if (lockEffect != null) lockEffect.SetActive(false);
        if (challengeActiveEffect != null) challengeActiveEffect.SetActive(false);

        // 自动开启：直接调用宝箱自身的开启逻辑
        UniversalChest chest;
        if (TryGetComponent(out chest))
        {
            Debug.Log("【挑战成功】正在自动开启宝箱...");
            // In the chest case canBeOption is left false, and PerformOpen is called directly
            // instead of going through BeOperational.
            chest.PerformOpen();
        }
        else
        {
            // 兜底：如果不是宝箱，则恢复交互
            operational.canBeOption = true;
            operational.actionCondition = savedCondition;
        }

        if (AudioManager.Instance)
            AudioManager.Instance.PlaySFX("BuyOk", 1.0f);

        nearbyMonstersDebug.Clear();
    }

    /// <summary>
    /// 同地图生成一个安全的召唤点
    /// 规则：
    /// 1. 与箱子地面类型相同
    /// 2. 不与障碍物相交
    /// </summary>
    Vector2 GetSafeSpawnPoint(int groundID)
    {
        MapCreator map = GlobalSettings.GamePlaySettings.mapScr;

        Vector2 center = new Vector2(
            transform.position.x,
            transform.position.y
        );

        // 使用 MapCreator 的地面扫描功能，最多找 1 个点
        Vector2[] pts = map.Find_Points(
            1,                          // 找 1 个点
            2f,                         // 最小间距
            center,                     // 锚点为箱子位置
            spawnRadius,               // 搜索半径
            map.heroBirthPlace,        // 避开玩家出生点
            0f,                         // 外扩距离
            groundID,                   // 只在同地面类型生成
            null
        );

        // First tier: one point from MapCreator.Find_Points on the same ground within spawnRadius.
        // It is accepted only if no obstacle lies within 0.6 units.
        if (pts != null && pts.Length > 0)
        {
            Vector2 candidate = pts[0];

            // 碰撞检测
            bool blocked = Physics2D.OverlapCircle(
                candidate,
                0.6f,
                obstacleLayer
            );

            if (!blocked)
            {
                return candidate;
            }
        }

        // 兜底方案：
        // 如果地图扫描失败，则随机偏移取点
        for (int i = 0; i < 15; i++)
        {
            // Second tier: up to 15 random points between 3 units and spawnRadius away. A point
            // maps to a grid cell by dividing by cellWidth, so x 10.5 with cellWidth 2 gives
            // column 5, and the cell must be in bounds with the same ground ID. If every try
            // fails, an unchecked point within 1.2 units is used.
            Vector2 candidate =
                center + Random.insideUnitCircle.normalized * Random.Range(3f, spawnRadius);

            int x = Mathf.FloorToInt(
                candidate.x / map.cellWidth
            );

            int y = Mathf.FloorToInt(
                candidate.y / map.cellWidth
            );

            if (
                x >= 0 && x < map.mapLength &&
                y >= 0 && y < map.mapWidth &&
                map.mapArray2D[x, y] == groundID
            )
            {
                bool blocked = Physics2D.OverlapCircle(
                    candidate,
                    0.6f,
                    obstacleLayer
                );

                if (!blocked)
                {
                    return candidate;
                }
            }
        }

        // 最终兜底
        return center + Random.insideUnitCircle * 1.2f;
    }

    GameObject[] GetCurrentChapterElites()
    {
        // Returns null when there is no map or enemy putter, and an empty array when the set has
        // no elites. Both cases make the challenge unlock immediately.
        if (GlobalSettings.GamePlaySettings.mapScr?.enemyPutter == null) return null;
        return GlobalSettings.GamePlaySettings.mapScr.enemyPutter.enemiesSet
            .Where(e => e.isElite && e.enmeyType != null)
            .Select(e => e.enmeyType)
            .ToArray();
    }

    void OnDrawGizmosSelected()
    {
        Vector3 center = new Vector3(this.transform.position.x, this.transform.position.y, 0);
        Gizmos.color = new Color(1, 0, 0, 0.7f);
        Gizmos.DrawWireSphere(center, checkRadius); // 存活怪物检测区

        Gizmos.color = new Color(1, 0.92f, 0.016f, 0.8f);
        Gizmos.DrawWireSphere(center, spawnRadius); // 召唤点可用边界
    }
}
