using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Puts everything that stands on a generated map: environment objects, chests, the store's
/// campfire and merchant, the chapter's enemies or its boss, and the portals. Each enemy gets the
/// table stats of its NameID (EnemyDataBase.json) scaled for the current chapter.
/// MapCreator.CaculateSpaceMap runs Reset once the node lists are built.
/// </summary>
public class EnemyPutter : MonoBehaviour
{
    [Tooltip("地图脚本")] public MapCreator mapCreator;

    [Header("层级管理")]
    [Tooltip("怪物组")] public GameObject enemies;
    [Tooltip("NPC组(NpcManager)")] public GameObject Npcs;

    [Header("预制体")]
    [Tooltip("怪物出生特效")] public GameObject createFx;
    [Tooltip("战斗奖励箱子")] public GameObject[] rewardChests;

    [Header("投放数量")]
    [Tooltip("每关基础怪物数量")] public float defaultCounts = 25f;
    [Tooltip("基础空地数量")] public float defaultSpaces = 700f;
    [Tooltip("怪物密度(空地数/基础空地数)")] public float enmeyRate = 1f;

    [Header("局内对象")]
    public List<GameObject> inGameEnemy = new List<GameObject>();
    public List<GameObject> inGameChest = new List<GameObject>();
    public List<GameObject> inGameNpc = new List<GameObject>();

    [Tooltip("本关怪物投放设定(含实际投放量)")]
    public ChapterEnemyData.enemySetting[] enemiesSet = new ChapterEnemyData.enemySetting[0];

    // 出生点保护距离(格)
    private const int birthProtect = 6;
    // 商店关(篝火熄灭前)区域光强度
    private const float storeLightIntensity = 0.3f;

    private ChapterManager Chapters => GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager;

    private bool InTutorial => GlobalSettings.GamePlaySettings.inGameEvents.inTutorial;

    /// <summary>
    /// Camp when MapCreator.ResetMapFunc chose the base camp seed (chapter 0, goCamp, not in the
    /// tutorial).
    /// </summary>
    private bool InCamp => Chapters.currentChapter == 0 && Chapters.goCamp && !InTutorial;

    /// <summary>
    /// The data of the stage being built: the base camp's in camp, otherwise the map's.
    /// </summary>
    private ChapterData StageData => InCamp ? Chapters.baseCampData : mapCreator.chapterData;

    /// <summary>
    /// Floor units stand on: platform (2) on the cave, skybridge and caveboss plans, ground (0)
    /// elsewhere, as in MapCreator.IsWorldPositionLegal.
    /// </summary>
    private int FloorId =>
        (mapCreator.mapPlan == "cave" || mapCreator.mapPlan == "skybridge" || mapCreator.mapPlan == "caveboss") ? 2 : 0;

    #region 数据重置

    /// <summary>
    /// Copies the stage's enemy settings (ChestChallenge reads the elites from this copy) and
    /// forgets the previous map's NPCs, which MapClear has destroyed.
    /// </summary>
    public void DataRest()
    {
        if (mapCreator == null) mapCreator = GlobalSettings.GamePlaySettings.mapScr;
        ChapterData data = StageData;
        enemiesSet = data.enemyData != null
            ? (ChapterEnemyData.enemySetting[])data.enemyData.enemiesSet.Clone()
            : new ChapterEnemyData.enemySetting[0];
        inGameNpc.Clear();
    }

    /// <summary>
    /// Adds to the base enemy count of the next stages; a new chapter or run sets it back to 25.
    /// </summary>
    public void addEnemyCount(float count)
    {
        defaultCounts += count;
    }

    #endregion

    #region 关卡投放

    /// <summary>
    /// Fills the map. The tutorial gets only its environment, because TutorialManager puts its own
    /// enemies, chest and portals. A store stage (first stage of chapters after the first) gets
    /// the campfire and merchant, and its enemies wait inactive until the campfire is used. A boss
    /// stage gets the boss alone, as far from the heroes as the map allows. A stage left without
    /// enemies (the base camp) gets its portal at once, since no clear will ever spawn one. The
    /// base camp is the rest station: opening it marks what the save now unlocks as new.
    /// </summary>
    public IEnumerator Reset()
    {
        ChapterData data = StageData;
        enemies.SetActive(true);
        mapCreator.enemyRestDone = true;
        yield return null;

        if (data.envirData != null)
        {
            if (data.envirData.areaLight != null)
            {
                GameObject light = Instantiate(data.envirData.areaLight, mapCreator.mapCenterSpace, Quaternion.identity);
                light.transform.SetParent(mapCreator.environments.transform);
            }
            PutEnvironment(data.envirData.envirSet, mapCreator.heroBirthPlace);
        }
        yield return null;

        if (!InTutorial)
        {
            if (mapCreator.createStore && data.npcData != null)
            {
                PutNpcs(data.npcData);
            }

            if (mapCreator.isBossFight && data.enemyData != null && data.enemyData.BossType != null)
            {
                Vector2 bossPos = mapCreator.GetFurthestSafePoint(mapCreator.heroBirthPlace);
                putAEnemyByType(data.enemyData.BossType, bossPos);
                if (data.envirData != null) PutEnvironment(data.envirData.bossEnvirSet, bossPos);
            }
            else if (data.enemyData != null)
            {
                yield return PutChapterEnemies(data.enemyData);
            }

            if (data.chestData != null) PutChests(data.chestData);

            if (mapCreator.createStore)
            {
                enemies.SetActive(false);
                if (mapCreator.areaLight != null)
                {
                    mapCreator.areaLight.GetComponent<Light2D>().intensity = storeLightIntensity;
                }
            }

            if (inGameEnemy.Count == 0) putDoors(1, new List<Vector2>());
        }

        if (InCamp && UnlockDataManager.Instance != null)
        {
            // 休息站开启：新英雄、突变与新可解锁的物品标记为新发现，供红点显示
            UnlockDataManager.Instance.CheckAndMarkNewHeroUnlocks();
            UnlockDataManager.Instance.UpdateMutationDiscoveryStatus();
            UnlockDataManager.Instance.PopNewDiscoveriesCount();
        }
        mapCreator.enemyPutDone = true;
    }

    /// <summary>
    /// The stage's enemy count is defaultCounts * enmeyRate * EnemyCountRate. Each kind first gets
    /// its minCount; the rest is drawn kind by kind with value as weight, up to each maxCount.
    /// Every enemy put adds its value to the chapter's enemyValue (the boss threshold), except in
    /// the base camp.
    /// </summary>
    private IEnumerator PutChapterEnemies(ChapterEnemyData enemyData)
    {
        int total = Mathf.RoundToInt(defaultCounts * enmeyRate * enemyData.EnemyCountRate);
        int[] counts = new int[enemiesSet.Length];
        int sum = 0;
        for (int k = 0; k < enemiesSet.Length; k++)
        {
            if (enemiesSet[k].enmeyType == null) continue;
            counts[k] = enemiesSet[k].minCount;
            sum += counts[k];
        }

        while (sum < total)
        {
            float weightSum = 0f;
            for (int k = 0; k < enemiesSet.Length; k++)
            {
                if (enemiesSet[k].enmeyType != null && counts[k] < enemiesSet[k].maxCount) weightSum += enemiesSet[k].value;
            }
            if (weightSum <= 0f) break;

            float roll = Random.Range(0f, weightSum);
            for (int k = 0; k < enemiesSet.Length; k++)
            {
                if (enemiesSet[k].enmeyType == null || counts[k] >= enemiesSet[k].maxCount) continue;
                roll -= enemiesSet[k].value;
                if (roll <= 0f)
                {
                    counts[k]++;
                    sum++;
                    break;
                }
            }
        }

        for (int k = 0; k < enemiesSet.Length; k++)
        {
            enemiesSet[k].realCount = counts[k];
        }

        if (sum == 0) yield break;

        float cw = mapCreator.cellWidth;
        Vector2[] points = mapCreator.Find_Points(sum, cw, mapCreator.mapCenterSpace,
            Mathf.Max(mapCreator.mapLength, mapCreator.mapWidth) * cw,
            mapCreator.heroBirthPlace, birthProtect * cw, FloorId);

        int n = 0;
        for (int k = 0; k < enemiesSet.Length; k++)
        {
            for (int c = 0; c < counts[k]; c++)
            {
                putAEnemyByType(enemiesSet[k].enmeyType, PointAt(points, n));
                if (!InCamp) Chapters.enemyValue += enemiesSet[k].value;
                n++;
                if (n % 10 == 0) yield return null;
            }
        }
    }

    /// <summary>
    /// The campfire goes one cell above the heroes' birth cell (its CampManager keeps them near
    /// it), the NPCs around it; the one with a MerchantController is the seller CampFire sends
    /// away.
    /// </summary>
    private void PutNpcs(ChapterNPCData npcData)
    {
        NpcManager npcManager = Npcs.GetComponent<NpcManager>();
        float cw = mapCreator.cellWidth;
        Vector2 firePos = mapCreator.heroBirthPlace + new Vector2(0, cw);

        if (npcData.campfire != null)
        {
            GameObject fire = Instantiate(npcData.campfire, firePos, Quaternion.identity, Npcs.transform);
            npcManager.fireCamp = fire;
            inGameNpc.Add(fire);
        }

        for (int k = 0; k < npcData.npcSet.Length; k++)
        {
            ChapterNPCData.npcSetting set = npcData.npcSet[k];
            if (set.npcType == null) continue;
            int count = Random.Range(set.minCount, set.maxCount + 1);
            Vector2[] points = mapCreator.Find_Points(count, cw, firePos, cw * 4, mapCreator.heroBirthPlace, cw, FloorId);
            for (int c = 0; c < count; c++)
            {
                Vector2 pos = points.Length > 0 ? points[c % points.Length] : firePos + new Vector2(cw, 0);
                GameObject npc = Instantiate(set.npcType, pos, Quaternion.identity, Npcs.transform);
                if (npc.GetComponent<MerchantController>() != null) npcManager.seller = npc;
                inGameNpc.Add(npc);
            }
        }
    }

    private void PutChests(ChapterChestData chestData)
    {
        for (int k = 0; k < chestData.chestSet.Length; k++)
        {
            ChapterChestData.chesttSetting set = chestData.chestSet[k];
            if (set.chestType == null) continue;
            int count = Random.Range((int)set.countRange.x, (int)set.countRange.y + 1);
            if (set.maxCount > 0) count = Mathf.Min(count, set.maxCount);

            List<Vector2> cells = PickCells(count, (int)set.mapType, -1, (int)set.mySurroundType,
                (int)set.mySurroundCheckType, mapCreator.heroBirthPlace, set.birPrc, set.birPrcFast, 2);
            for (int c = 0; c < cells.Count; c++)
            {
                GameObject chest = Instantiate(set.chestType, cells[c], Quaternion.identity, mapCreator.chests.transform);
                inGameChest.Add(chest);
            }
        }
    }

    /// <summary>
    /// Puts environment objects by their settings, measuring the birth distances from center. A
    /// cluster setting puts groups: each member steps from the previous one by a distance in
    /// clusterSpacingRange (world units) and is kept only on a cell of the required kind.
    /// </summary>
    private void PutEnvironment(ChapterEnvironmentData.envirObjSetting[] sets, Vector2 center)
    {
        if (sets == null) return;
        for (int k = 0; k < sets.Length; k++)
        {
            ChapterEnvironmentData.envirObjSetting set = sets[k];
            if (set.objType == null) continue;
            int mapType = (int)set.mapType;

            if (!set.useCluster)
            {
                int count = Random.Range((int)set.countRange.x, (int)set.countRange.y + 1);
                if (set.maxCount > 0) count = Mathf.Min(count, set.maxCount);
                List<Vector2> cells = PickCells(count, mapType, (int)set.notmapType, (int)set.mySurroundType,
                    (int)set.mySurroundCheckType, center, set.birPrc, set.birPrcFast, set.selfPrcDis);
                for (int c = 0; c < cells.Count; c++) PutEnvironmentObject(set.objType, cells[c]);
                continue;
            }

            int clusters = Random.Range((int)set.clusterCountRange.x, (int)set.clusterCountRange.y + 1);
            List<Vector2> centers = PickCells(clusters, mapType, (int)set.notmapType, (int)set.mySurroundType,
                (int)set.mySurroundCheckType, center, set.birPrc, set.birPrcFast, set.selfPrcDis);
            for (int c = 0; c < centers.Count; c++)
            {
                int members = Random.Range((int)set.perClusterNumRange.x, (int)set.perClusterNumRange.y + 1);
                Vector2 pos = centers[c];
                PutEnvironmentObject(set.objType, pos);
                for (int m = 1; m < members; m++)
                {
                    for (int tries = 0; tries < 10; tries++)
                    {
                        Vector2 next = pos + Random.insideUnitCircle.normalized *
                                       Random.Range(set.clusterSpacingRange.x, set.clusterSpacingRange.y);
                        int gx = Mathf.RoundToInt(next.x / mapCreator.cellWidth);
                        int gy = Mathf.RoundToInt(next.y / mapCreator.cellWidth);
                        if (!mapCreator.IsInBounds(gx, gy) || !CellIs(gx, gy, mapType)) continue;
                        PutEnvironmentObject(set.objType, next);
                        pos = next;
                        break;
                    }
                }
            }
        }
    }

    private void PutEnvironmentObject(GameObject prefab, Vector2 pos)
    {
        GameObject obj = Instantiate(prefab, pos, Quaternion.identity, mapCreator.environments.transform);
        mapCreator.environmentObjArray.Add(obj);
    }

    /// <summary>
    /// Picks up to count random cells (world positions) whose own kind is mapType (ground: with a
    /// clear 3x3 around it) and not notType, whose four neighbours meet surround (checkType: 0 all four, 1 at least one, 2..5 only the
    /// cell above, below, left, right), at a cell distance from center between minDis and maxDis
    /// (maxDis 0 for no limit), and at least selfDis cells from one another.
    /// </summary>
    private List<Vector2> PickCells(int count, int mapType, int notType, int surround, int checkType,
        Vector2 center, int minDis, int maxDis, int selfDis)
    {
        List<Vector2> picked = new List<Vector2>();
        if (count <= 0) return picked;

        float cw = mapCreator.cellWidth;
        Vector2 centerCell = center / cw;
        List<Vector2Int> candidates = new List<Vector2Int>();
        for (int i = 1; i < mapCreator.mapLength - 1; i++)
        {
            for (int j = 1; j < mapCreator.mapWidth - 1; j++)
            {
                if (!CellIs(i, j, mapType)) continue;
                // as the map's spawn points (Find_Points): a wall brick closes the A* nodes beside it
                if (mapType == 0 && !mapCreator.Is3x3AreaWalkable(new Vector2((i + 0.5f) * cw, (j + 0.5f) * cw))) continue;
                if (notType != -1 && notType != mapType && CellIs(i, j, notType)) continue;
                if (!SurroundOk(i, j, surround, checkType)) continue;
                float d = Vector2.Distance(new Vector2(i, j), centerCell);
                if (d < minDis || (maxDis > 0 && d > maxDis)) continue;
                candidates.Add(new Vector2Int(i, j));
            }
        }

        for (int n = candidates.Count - 1; n > 0; n--)
        {
            int r = Random.Range(0, n + 1);
            Vector2Int temp = candidates[r];
            candidates[r] = candidates[n];
            candidates[n] = temp;
        }

        List<Vector2Int> chosen = new List<Vector2Int>();
        foreach (Vector2Int cell in candidates)
        {
            if (chosen.Count >= count) break;
            bool farEnough = true;
            foreach (Vector2Int other in chosen)
            {
                if (Vector2Int.Distance(cell, other) < selfDis)
                {
                    farEnough = false;
                    break;
                }
            }
            if (!farEnough) continue;
            chosen.Add(cell);
            picked.Add(new Vector2(cell.x * cw, cell.y * cw));
        }

        return picked;
    }

    private bool SurroundOk(int i, int j, int surround, int checkType)
    {
        if (surround == -1) return true;
        bool up = CellIs(i, j + 1, surround);
        bool down = CellIs(i, j - 1, surround);
        bool left = CellIs(i - 1, j, surround);
        bool right = CellIs(i + 1, j, surround);
        switch (checkType)
        {
            case 0: return up && down && left && right;
            case 1: return up || down || left || right;
            case 2: return up;
            case 3: return down;
            case 4: return left;
            case 5: return right;
        }
        return true;
    }

    /// <summary>
    /// Cell kinds of the placement settings, which follow the mapArray2DFunc codes: 0 legal ground
    /// (MapCreator.IsWorldPositionLegal), 3 wall not tagged 5 or 6, 5 and 6 those wall tags, 10
    /// platform (mapArray2D 2), others a cell of the plan's floor (or water) with that function
    /// code; -1 any cell.
    /// </summary>
    private bool CellIs(int i, int j, int code)
    {
        int a = mapCreator.mapArray2D[i, j];
        int f = mapCreator.mapArray2DFunc[i, j];
        switch (code)
        {
            case -1:
                return true;
            case 0:
                return mapCreator.IsWorldPositionLegal(new Vector2((i + 0.5f) * mapCreator.cellWidth, (j + 0.5f) * mapCreator.cellWidth));
            case 3:
                return a == 1 && f != 5 && f != 6;
            case 5:
            case 6:
                return f == code;
            case 10:
                return a == 2;
            default:
                return f == code && (a == FloorId || f == 8);
        }
    }

    #endregion

    #region 单位投放

    /// <summary>
    /// Puts one unit of the given prefab under the enemy group, applies the table stats of its
    /// NameID for the current chapter and counts it among the map's enemies.
    /// </summary>
    public GameObject putAEnemyByType(GameObject enemyType, Vector2 pos)
    {
        GameObject obj = Instantiate(enemyType, pos, Quaternion.identity, enemies.transform);
        Basic_CharactorController ctrl = obj.GetComponent<Basic_CharactorController>();
        if (ctrl != null)
        {
            EnemyTableManager.ApplyStatsToMonster(ctrl, ctrl.NameID, Mathf.Max(0, Chapters.currentChapter));
        }
        inGameEnemy.Add(obj);
        return obj;
    }

    /// <summary>
    /// Puts count copies of prefab one after another, interval seconds apart, on clear cells
    /// within range of player one but not closer than range * 0.3. Units become enemies; anything
    /// else (portal, chest) goes to the chest group. Fewer clear cells than count reuse cells.
    /// </summary>
    public IEnumerator PutEnemiesRandomly_Coroutine(int count, GameObject prefab, float range, float interval)
    {
        if (count <= 0 || prefab == null) yield break;
        Vector2 heroPos = mapCreator.heroP1.transform.position;
        Vector2[] points = mapCreator.Find_Points(count, mapCreator.cellWidth, heroPos, range, heroPos, range * 0.3f, FloorId);

        for (int n = 0; n < count; n++)
        {
            yield return new WaitForSeconds(interval);
            Vector2 pos = PointAt(points, n);
            if (createFx != null) ObjectPoolManager.Instance.GetObject(createFx, pos, Quaternion.identity);
            if (prefab.GetComponent<Basic_CharactorController>() != null)
            {
                putAEnemyByType(prefab, pos);
            }
            else
            {
                GameObject obj = Instantiate(prefab, pos, Quaternion.identity, mapCreator.chests.transform);
                inGameChest.Add(obj);
            }
        }
    }

    /// <summary>
    /// A found point, cycling when there are fewer points than units; with none, a random open
    /// cell of the map.
    /// </summary>
    private Vector2 PointAt(Vector2[] points, int n)
    {
        if (points.Length > 0) return points[n % points.Length];
        if (mapCreator.spaceNodes.Count > 0) return mapCreator.spaceNodes[Random.Range(0, mapCreator.spaceNodes.Count)];
        return mapCreator.heroBirthPlace;
    }

    #endregion

    #region 清场奖励与传送门

    /// <summary>
    /// After a clear: one reward chest near player one, unless a hero levelled up on this clear
    /// (the upgrade cards were the reward). A boss clear always gives one. Returns the chest
    /// positions, which the portals then avoid.
    /// </summary>
    public List<Vector2> SpawnBattleRewards(bool hadUpgrade)
    {
        List<Vector2> positions = new List<Vector2>();
        if (rewardChests == null || rewardChests.Length == 0) return positions;
        if (hadUpgrade && !mapCreator.isBossFight) return positions;

        Vector2 heroPos = mapCreator.heroP1.transform.position;
        float cw = mapCreator.cellWidth;
        Vector2[] points = mapCreator.Find_Points(1, cw, heroPos, cw * 5, heroPos, cw * 1.5f, FloorId);
        Vector2 pos = points.Length > 0 ? points[0] : heroPos + new Vector2(cw, 0);

        GameObject prefab = rewardChests[Random.Range(0, rewardChests.Length)];
        GameObject chest = Instantiate(prefab, pos, Quaternion.identity, mapCreator.chests.transform);
        inGameChest.Add(chest);
        positions.Add(pos);
        return positions;
    }

    /// <summary>
    /// Puts count portals (the stage's envirData.portalSet) near player one, kept three cells away
    /// from the given positions (the reward chests).
    /// </summary>
    public void putDoors(int count, List<Vector2> avoid)
    {
        ChapterData data = StageData;
        if (data.envirData == null || data.envirData.portalSet == null || data.envirData.portalSet.Length == 0) return;

        Vector2 heroPos = mapCreator.heroP1.transform.position;
        float cw = mapCreator.cellWidth;
        Vector2[] points = mapCreator.Find_Points(count, cw * 2, heroPos, cw * 6, heroPos, cw * 2, FloorId,
            new HashSet<Vector2>(avoid));

        for (int n = 0; n < count; n++)
        {
            GameObject prefab = data.envirData.portalSet[Random.Range(0, data.envirData.portalSet.Length)].objType;
            if (prefab == null) continue;
            Vector2 pos = points.Length > 0 ? points[n % points.Length] : heroPos;
            Instantiate(prefab, pos, Quaternion.identity, mapCreator.environments.transform);
        }
    }

    #endregion

    #region BOSS演出

    /// <summary>
    /// Boss intro, started when the boss first sees a hero: the camera turns to the boss and
    /// closes in, the boss bar shows and the boss music starts; after 1.5 s the camera goes back
    /// to player one.
    /// </summary>
    public IEnumerator FocusBoss(GameObject boss)
    {
        InGameUIManager ui = GlobalSettings.GamePlaySettings.inGameEvents.inGameUI;
        ui.bossUIObj.SetActive(true);

        Basic_Camera camera = GlobalSettings.GamePlaySettings.camera.GetComponent<Basic_Camera>();
        camera.targetBoss = boss;
        camera.targetObject = boss;
        camera.CameraFoucus(0.75f);

        if (mapCreator.chapterData.bossMusic != null)
        {
            mapCreator.RestartMusicString(mapCreator.chapterData.bossMusic.name, true);
        }

        yield return new WaitForSeconds(1.5f);

        camera.targetObject = mapCreator.heroP1;
        camera.CameraFoucus(1f);
    }

    #endregion
}
