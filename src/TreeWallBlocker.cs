/*
 * Makes nearby destructible walls indestructible at startup. It scans every entry of the shared
 * map object array and keeps walls that are within radius, active and destructible. For each kept
 * wall it clears canBeDestroy and records it in processedWalls, so later calls skip it.
 * ResetProcessed empties that set, so the next call checks those walls again.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 放在树木预制体上，用于将其周围的任意墙壁变为不可破坏
/// </summary>
public class TreeWallBlocker : MonoBehaviour
{
    public HashSet<GameObject> processedWalls = new HashSet<GameObject>(); // 记录已处理的墙壁
    public float radius;
    public GameObject walls;

    void Start()
    {
        InitializeTreeWallBlock();
    }

    /// 将树木周围范围内的所有墙壁设为不可破坏（仅执行一次）

    public void InitializeTreeWallBlock()
    {
        var mapComponent = GlobalSettings.GamePlaySettings.mapScr;
        if (mapComponent == null) return;
        Vector2 center = transform.position;

        foreach (GameObject wall in mapComponent.mapObjArray)
        {
            walls = wall;
            if (wall == null) continue;
            if (processedWalls.Contains(wall)) continue; // 防止重复加

            var brick = wall.GetComponent<WallBrickSetting>();
            // Comparing squared lengths needs no square root; with radius 2, walls up to distance
            // 2 (squared 4) are included.
            if ((center - (Vector2)wall.transform.position).sqrMagnitude <= radius * radius
                && wall.activeSelf
                && CharatorController2D.Battle.IsDestructibleWall(brick))
            {
                processedWalls.Add(wall);
                brick.canBeDestroy = false;
                walls = wall;
            }
        }
    }

    // 清空已处理的墙壁记录
    public void ResetProcessed() => processedWalls.Clear();

}
