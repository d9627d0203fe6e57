using System.Collections;
using UnityEngine;

/// <summary>
/// Builds a map with MapCreator's own steps. The geometry is drawn in mapArray2D (0 ground, 1
/// wall, 2 platform, 3 void) and mapArray2DFunc (1 hall, 2 room, 3 single wall, 4 special ground,
/// 5 core wall, 6 edge wall, 7 road, 8 water), then MapInitialize turns the cells into bricks,
/// checks them, builds the node lists and lets EnemyPutter fill the map; the A* graph is scanned
/// and the heroes sent into the fight.
///
/// Plans: "skybridge" is platform islands over the void joined by bridges; "basecamp" is two small
/// halls; every other plan is a dungeon cut out of solid wall (a boss map, or "caveboss", is an
/// arena of two large halls). "cave", "caveboss" and "skybridge" stand on platforms, so their open
/// ground is raised to 2 before the heroes are placed.
/// </summary>
public static class MapGenerationManager
{
    public static IEnumerator GenerateMap(MapCreator map, string mapType)
    {
        map.isMapGenerating = true;
        // ResetMapFunc sets mapPlan only after this coroutine has started, and SetBoundary reads it.
        map.mapPlan = mapType;
        PrepareArrays(map);
        map.KeyPoint.Clear();
        int cx = map.mapLength / 2;
        int cy = map.mapWidth / 2;
        map.mapCenterSpace = new Vector2(cx * map.cellWidth, cy * map.cellWidth);

        bool platformPlan = mapType == "cave" || mapType == "skybridge" || mapType == "caveboss";
        bool arena = map.isBossFight || mapType == "caveboss";
        MapCreator.PlacementDirection direction = MapCreator.PlacementDirection.Random;

        if (mapType == "skybridge")
        {
            yield return SkyBridge(map);
        }
        else if (mapType == "basecamp")
        {
            yield return BaseCamp(map);
            direction = MapCreator.PlacementDirection.FromBottom;
        }
        else
        {
            yield return Dungeon(map, arena);
        }

        if (platformPlan) RaisePlatforms(map);
        yield return TagWalls(map);

        // 出生点优先放在大厅
        yield return map.StartCoroutine(map.PlaceHeroCoroutine(direction, 1));
        map.mapArrayDone = true;
        // The arrays are final. A failed quality check in CaculateSpaceMap restarts the map, and
        // StartMapGeneration must then accept the new run.
        map.isMapGenerating = false;

        // 方块 → 复查 → 节点表 → 投放怪物 (MapInitialize chains the rest)
        yield return map.StartCoroutine(map.MapInitialize());
        if (!map.caculateMapDone) yield break;
        if (!map.isPutE)
        {
            map.enemyRestDone = true;
            map.enemyPutDone = true;
        }

        map.ScanPath();
        map.CheckNarrowNode();
        yield return null;

        map.GoBattle();
        map.FightStart();
    }

    /// <summary>
    /// Allocates the arrays at mapLength x mapWidth, or clears them when they already have that
    /// size.
    /// </summary>
    private static void PrepareArrays(MapCreator map)
    {
        if (map.mapArray2D == null || map.mapArray2D.GetLength(0) != map.mapLength || map.mapArray2D.GetLength(1) != map.mapWidth)
        {
            map.mapArray2D = new int[map.mapLength, map.mapWidth];
            map.mapArray2DFunc = new int[map.mapLength, map.mapWidth];
            map.mapArray2DArea = new int[map.mapLength, map.mapWidth];
            map.mapVisited2D = new bool[map.mapLength, map.mapWidth];
        }
        else
        {
            System.Array.Clear(map.mapArray2D, 0, map.mapArray2D.Length);
            System.Array.Clear(map.mapArray2DFunc, 0, map.mapArray2DFunc.Length);
            System.Array.Clear(map.mapArray2DArea, 0, map.mapArray2DArea.Length);
            System.Array.Clear(map.mapVisited2D, 0, map.mapVisited2D.Length);
        }
    }

    /// <summary>
    /// Steps in the order their logs number them (A2..A7). Halls and roads come first, the wall
    /// tags 5/6 before FixNarrowPassages and FinalizeMapGeometry (which spare and clear those
    /// tags), and CloseBackRoom last, so every ground cell left joins the central hall.
    /// </summary>
    private static IEnumerator Dungeon(MapCreator map, bool arena)
    {
        map.Map_MakeRect_ByTop(map.mapWidth, 1);
        yield return map.StartCoroutine(map.SetBoundary());
        MakeHalls(map, arena ? 2 : 5, arena ? 1.5f : 1f, arena ? 5 : 3);
        yield return map.StartCoroutine(map.EatEdge(1, arena ? 1 : 3));
        yield return map.StartCoroutine(map.MakeSingleWall(1, 2));
        yield return map.StartCoroutine(map.DecorateSingleWall(1));
        if (!arena) yield return map.StartCoroutine(map.MakeSpecialGround(3, 50));
        if (map.chapterData.isWaterGround) MakePools(map);
        yield return TagWalls(map);
        yield return map.StartCoroutine(map.FixNarrowPassages());
        yield return map.StartCoroutine(map.FinalizeMapGeometry());
        yield return map.StartCoroutine(map.CloseBackRoom(NearestGround(map)));
    }

    /// <summary>
    /// A small hub: a central hall and a second hall joined by a road.
    /// </summary>
    private static IEnumerator BaseCamp(MapCreator map)
    {
        map.Map_MakeRect_ByTop(map.mapWidth, 1);
        yield return map.StartCoroutine(map.SetBoundary());
        MakeHalls(map, 2, 1f, 3);
        yield return TagWalls(map);
        yield return map.StartCoroutine(map.FixNarrowPassages());
        yield return map.StartCoroutine(map.FinalizeMapGeometry());
        yield return map.StartCoroutine(map.CloseBackRoom(NearestGround(map)));
    }

    /// <summary>
    /// Void everywhere; SetBoundary gives this plan an open rim. Islands (halls) around a central
    /// one, each joined to it by a bridge (road). No pillars and no CloseBackRoom: the islands and
    /// bridges are one piece by construction, and CloseBackRoom would wall up the rim.
    /// </summary>
    private static IEnumerator SkyBridge(MapCreator map)
    {
        map.Map_MakeRect_ByTop(map.mapWidth, 3);
        yield return map.StartCoroutine(map.SetBoundary());
        MakeHalls(map, 5, 0.8f, 3);
    }

    /// <summary>
    /// Carves count halls (function 1): one on the map centre, the others around it, each odd one
    /// at a random angle between a fifth and a third of the map from the centre, each even one
    /// mirrored from the previous through the centre. Each hall centre is a key point. A road of
    /// roadWidth joins every hall to the central one.
    /// </summary>
    private static void MakeHalls(MapCreator map, int count, float scale, int roadWidth)
    {
        int cx = map.mapLength / 2;
        int cy = map.mapWidth / 2;
        int r1 = Mathf.Min(map.mapLength, map.mapWidth) / 5;
        int r2 = Mathf.Min(map.mapLength, map.mapWidth) / 3;
        float theta = Random.Range(0f, Mathf.PI * 2f);

        Vector2Int[] centers = new Vector2Int[count];
        centers[0] = new Vector2Int(cx, cy);
        for (int k = 1; k < count; k++)
        {
            centers[k] = k % 2 == 1
                ? map.GetRandomPointInEllipse(theta + (k / 2) * Mathf.PI / 2f, r1, r2, cx, cy, map.mapLength, map.mapWidth)
                : map.FindDiagonal(centers[k - 1].x, centers[k - 1].y, cx, cy, 2, 2);
        }

        // 先铺通道，再开大厅，大厅内不留通道标记
        for (int k = 1; k < count; k++)
        {
            map.CreateRoad(centers[0], centers[k], roadWidth, false);
        }

        for (int k = 0; k < count; k++)
        {
            Vector2 size = map.Hall.Length > 0 ? map.Hall[k % map.Hall.Length] : map.Room;
            int w = Mathf.FloorToInt(size.x * scale * Random.Range(map.hallRandomRange.x, map.hallRandomRange.y));
            int h = Mathf.FloorToInt(size.y * scale * Random.Range(map.hallRandomRange.x, map.hallRandomRange.y));
            map.Map_MakeRect_ByCenter(centers[k], w, h, 0, 1);
            map.Map_MakeRectArea_ByCenter(centers[k], w, h, 1);
            map.KeyPoint.Add(new Vector2(centers[k].x * map.cellWidth, centers[k].y * map.cellWidth));
        }
    }

    /// <summary>
    /// Water ground chapters: a room-sized pool (function 8) in the halls around the centre.
    /// </summary>
    private static void MakePools(MapCreator map)
    {
        for (int k = 1; k < map.KeyPoint.Count; k++)
        {
            Vector2 center = map.KeyPoint[k] / map.cellWidth;
            int w = Mathf.FloorToInt(map.Room.x * Random.Range(map.roomRandomRange.x, map.roomRandomRange.y));
            int h = Mathf.FloorToInt(map.Room.y * Random.Range(map.roomRandomRange.x, map.roomRandomRange.y));
            map.Map_MakeRect_ByCenter(center, w, h, 0, 8);
        }
    }

    /// <summary>
    /// Platform plans stand on 2: open ground inside the two-cell rim becomes platform. Water keeps
    /// 0, and roads stay function 7 (their platform brick is hidden and a bridge plate is laid).
    /// </summary>
    private static void RaisePlatforms(MapCreator map)
    {
        for (int i = 2; i < map.mapLength - 2; i++)
        {
            for (int j = 2; j < map.mapWidth - 2; j++)
            {
                if (map.mapArray2D[i, j] == 0 && map.mapArray2DFunc[i, j] != 8)
                {
                    map.mapArray2D[i, j] = 2;
                }
            }
        }
    }

    /// <summary>
    /// Core walls (5: walls whose eight neighbours are walls), then edge walls (6: walls next to a
    /// core wall).
    /// </summary>
    private static IEnumerator TagWalls(MapCreator map)
    {
        yield return map.StartCoroutine(map.FindNonEdgeNodes());
        map.MarkEdgeWalls(map.mapArray2D, map.mapArray2DFunc, map.mapLength, map.mapWidth);
    }

    /// <summary>
    /// The ground cell nearest the map centre (grid position), where CloseBackRoom starts: the
    /// centre itself may have become a single wall.
    /// </summary>
    private static Vector2 NearestGround(MapCreator map)
    {
        int cx = map.mapLength / 2;
        int cy = map.mapWidth / 2;
        Vector2 best = new Vector2(cx, cy);
        int bestDist = int.MaxValue;
        for (int i = 0; i < map.mapLength; i++)
        {
            for (int j = 0; j < map.mapWidth; j++)
            {
                if (map.mapArray2D[i, j] != 0) continue;
                int d = (i - cx) * (i - cx) + (j - cy) * (j - cy);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = new Vector2(i, j);
                }
            }
        }
        return best;
    }
}
