/*
 * Waits for the FxLifeTime on the same object to run out, then places one randomly chosen prefab
 * through the map's enemy putter at this position, optionally giving it a SetTimeDead lifetime.
 * The _hasSpawned flag is cleared on enable and set on disable, so each enabled period makes at
 * most one attempt.
 */
using System;
using UnityEngine;

/// <summary>
/// 召唤物：特效寿命结束时召唤一次小怪，可选为小怪设置存活时间
/// </summary>
public class SwarmUnit : MonoBehaviour
{
    [Header("召唤设置")]
    [SerializeField]
    private GameObject[] unitsToSpawn;

    private bool _hasSpawned;
    private Transform _transform;
    private FxLifeTime _fxLife;

    void Awake()
    {
        _transform = transform;
        _fxLife = GetComponent<FxLifeTime>();
    }

    void OnEnable()
    {
        _hasSpawned = false;
    }

    void Update()
    {
        if (!_hasSpawned && _fxLife != null && _fxLife.lifeTime <= 0)
        {
            SpawnTheUnit();
        }
    }

    private void SpawnTheUnit()
    {
        if (_hasSpawned) return;
        // Set before the early returns, so a missing list, map or prefab ends the attempt instead
        // of retrying every frame.
        _hasSpawned = true;

        if (unitsToSpawn == null || unitsToSpawn.Length == 0) return;
        if (GlobalSettings.GamePlaySettings.mapScr == null ||
            GlobalSettings.GamePlaySettings.mapScr.enemyPutter == null) return;

        // Integer Range excludes the upper bound, so three prefabs give index 0, 1 or 2.
        int i = UnityEngine.Random.Range(0, unitsToSpawn.Length);
        GameObject prefab = unitsToSpawn[i];
        if (prefab == null) return;

        GameObject enemy = GlobalSettings.GamePlaySettings.mapScr.enemyPutter.putAEnemyByType(prefab, _transform.position);
        if (enemy != null && useLifetime)
        {
            if (!enemy.TryGetComponent<SetTimeDead>(out var timedDead))
                timedDead = enemy.AddComponent<SetTimeDead>();
            timedDead.lifetime = spawnedUnitLifetime;
        }
    }

    void OnDisable()
    {
        _hasSpawned = true;
    }

    [Header("召唤物配置")]
    [SerializeField]
    private float spawnedUnitLifetime = 12f;
    [SerializeField]
    private bool useLifetime = true;
    
}
