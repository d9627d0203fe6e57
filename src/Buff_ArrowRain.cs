/*
 * While the buff's bearer is a valid target, Tick launches arrow-rain waves at a fixed rate. Each
 * wave prefers the position of a random nearby enemy on legal ground and falls back to random
 * legal points around the bearer. It then spawns a pooled prefab there that takes the bearer as
 * owner, team and weapon source.
 */
using UnityEngine;
using System.Collections.Generic;


public class Buff_ArrowRain : Basic_Buff
{
    [Header("箭雨逻辑开关")]
    [Tooltip("是否优先瞄准范围内的敌人。如果关闭，则完全随机在合法地面生成。")]
    public bool aimAtEnemies = true;

    [Tooltip("箭雨攻击特效预制体")]
    public GameObject arrowRainPrefab;

    [Header("箭雨配置")]
    [Tooltip("每秒发射箭雨的波次")]
    public float wavesPerSecond = 4f;

    [Tooltip("搜索/随机半径")]
    public float radius = 12f;

    private float _timer;
    private readonly List<Basic_CharactorController> _validEnemies = new List<Basic_CharactorController>(32);
    /// <summary>
    /// Static, so every instance shares it; each wave considers at most 32 colliders.
    /// </summary>
    private static readonly Collider2D[] _enemyBuffer = new Collider2D[32];

    private int _aliveLayerMask; 

    protected override void OnApply()
    {
        base.OnApply();
        _timer = 0f;
        _aliveLayerMask = LayerMask.GetMask("Alive");
    }

    public override void Tick(float deltaTime)
    {
        // base.Tick runs first, so timing, pause and death handling happen before a wave can fire.
        base.Tick(deltaTime);

        if (!IsTargetStatusValid() || GlobalSettings.GamePlaySettings.isPause || GlobalSettings.GamePlaySettings.mapScr == null) return;

        _timer += deltaTime;
        // Example: 4 waves per second gives 0.25 s. The timer resets to zero, so any overshoot is
        // dropped.
        float interval = 1.0f / wavesPerSecond;

        if (_timer >= interval)
        {
            _timer = 0f;
            ExecuteArrowRain();
        }
    }

    private void ExecuteArrowRain()
    {
       
        if (arrowRainPrefab == null) return;

        Vector2 targetPos = Vector2.zero;
        bool isPositionFound = false;

        if (aimAtEnemies)
        {
            _validEnemies.Clear();
            // Only colliders on the "Alive" layer are searched; valid enemies must be on another
            // team, alive and not excuteDead.
            int count = Physics2D.OverlapCircleNonAlloc(target.transform.position, radius, _enemyBuffer, _aliveLayerMask);
            for (int e = 0; e < count; e++)
            {
                var col = _enemyBuffer[e];
                if (col != null && col.TryGetComponent(out Basic_CharactorController enemy))
                {
                    if (enemy.team != target.team && enemy.isAlive && !enemy.excuteDead)
                        _validEnemies.Add(enemy);
                }
                // Cleared so the shared buffer keeps no references between waves.
                _enemyBuffer[e] = null;
            }

            if (_validEnemies.Count > 0)
            {
                // Tries up to 5 random picks, and the same enemy may be drawn twice; a pick on an
                // illegal map position is rejected.
                for (int i = 0; i < 5; i++) 
                {
                    int idx = Random.Range(0, _validEnemies.Count);
                    Vector2 candidatePos = (Vector2)_validEnemies[idx].transform.position;
                    if (GlobalSettings.GamePlaySettings.mapScr.IsWorldPositionLegal(candidatePos))
                    {
                        targetPos = candidatePos;
                        isPositionFound = true;
                        break;
                    }
                }
            }
        }

        if (!isPositionFound)
        {
            // Fallback tries up to 15 random points within radius of the bearer; if every point is
            // illegal, no wave is spawned this interval.
            for (int i = 0; i < 15; i++)
            {
                Vector2 randomOffset = Random.insideUnitCircle * radius;
                Vector2 candidatePos = (Vector2)target.transform.position + randomOffset;

                if (GlobalSettings.GamePlaySettings.mapScr.IsWorldPositionLegal(candidatePos))
                {
                    targetPos = candidatePos;
                    isPositionFound = true;
                    break;
                }
            }
        }


        if (isPositionFound)
        {
         
            // The spawned object gets the bearer, not the buff owner, as its owner, and takes the
            // bearer's active weapon when the bearer has one.
            GameObject rainObj = ObjectPoolManager.Instance.GetObject(arrowRainPrefab, targetPos, Quaternion.identity);
            if (GlobalSettings.GamePlaySettings.mapScr.VFX != null)
            {
                rainObj.transform.SetParent(GlobalSettings.GamePlaySettings.mapScr.VFX.transform);
            }
            
            if (rainObj.TryGetComponent(out Basic_OwnerCreate oc))
            {
                oc.owner = this.target;
            }

            if (rainObj.TryGetComponent(out BulletsCreate bc))
            {
                bc.team = target.team;
                bc.ownerBasicChr = target;
                if (target.weapon_Scr.Length > 0)
                    bc.weaponScr = target.weapon_Scr[target.weapon_Active];
            }
        }
    }

    protected override void OnRemove()
    {
        _validEnemies.Clear();
        base.OnRemove();
    }
}
