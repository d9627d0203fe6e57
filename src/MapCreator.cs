/*
 * Builds, runs and tears down each procedurally generated level on grids indexed [x, y]:
 * mapArray2D holds terrain codes, which this class treats as 0 floor, 1 wall, 2 platform and 3
 * void. mapArray2DFunc holds function-zone codes and mapArray2DArea holds area ids, and almost
 * every method here reads or carves these grids. A level change runs PreNextMap, then
 * RestartLater, then Restart. Restart calls MapClear, then GoLoadNextMap for music and loading UI,
 * then ResetMapFunc, which picks chapter data and passes the chosen plan name to
 * MapGenerationManager.GenerateMap. MapInitialize turns cells into scene objects and chains
 * MapBlockRecheck and CaculateSpaceMap, which buckets cells into world-position lists and either
 * restarts a failed level or resets the enemy putter; GoBattle then hands control, camera, fog and
 * music to the players. Update drives a debounced A* rescan requested through ScanReset, and
 * single nodes are toggled through UpdateFree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;
using UnityEngine.Rendering;

public class MapCreator : MonoBehaviour
{
    /// <summary>
    /// Chooses the scan order SearchSpot uses to pick a spawn cell. PlaceHeroCoroutine replaces
    /// Random with one of the values numbered 1 to 4, so Shoreline is never chosen at random.
    /// Shoreline scans in the same order as FromBottom but skips cells whose lower neighbour has
    /// the same terrain code.
    /// </summary>
    public enum PlacementDirection
    {
        Random, // 待定，或随机策略
        FromBottom, // 从下方开始
        FromTop,// 从上方开始
        FromLeft, // 从左侧开始
        FromRight,// 从右侧开始
        Shoreline// 必须在水岸上
    }

    [Header("战争迷雾设置")]
    public Material fogMaterial;                // 材质
/// <summary>
/// Sized at twice the map in each direction (mapLength*2 by mapWidth*2). The map fills the centred
/// window that starts at offsets mapLength/2 and mapWidth/2, and the ring around it is buffer.
/// </summary>
private Texture2D fogMaskTex;               // 迷雾数据源
/// <summary>
/// CPU copy of every fog texel in row-major order, where the texel at (x, y) has index y *
/// (mapLength*2) + x. SetFogPixel edits single entries and re-uploads the whole array, so it must
/// keep the texture's length.
/// </summary>
private Color32[] maskPixels;               // 像素缓存（建议使用 Color32 以提升性能）
    [Tooltip("当前章节")]
    public int cunrrentChapter;

    /// <summary>
    /// Name of the track last requested through GoLoadNextMap or RestartMusicString. Comparing
    /// against it is how a repeated request for the same track avoids calling PlayBGM again; Reset
    /// sets it to empty.
    /// </summary>
    private string _lastBgmName;       // 上一次的名字
    /// <summary>
    /// True after the last request changed the track or was forced. RestartMusic reads it to decide
    /// whether to restart the active BGM source or only refresh its volume.
    /// </summary>
    private bool _isNewBgmStarted = false;                // 标记位：表示这一帧是否刚开始播放新曲

    /// <summary>
    /// World size of one grid cell. Grid-to-world conversions here use cell index times cellWidth,
    /// the cell's lower-left corner, and world-to-grid uses floor(world / cellWidth); Find_Points
    /// is the exception and returns cell centres.
    /// </summary>
    [Header("管理脚本")] [Tooltip("地图元大小")]
    public float cellWidth;

    /// <summary>
    /// Count of floor and platform cells that CaculateSpaceMap adds on each run; it keeps growing
    /// across runs until MapClear sets it back to 0.
    /// </summary>
    [Tooltip("空地大小")] public int spaceMap;

    /// <summary>
    /// Characters queued through AddPendingDestroy. MapClear destroys every entry that is still
    /// alive and then empties the list.
    /// </summary>
    public List<Basic_CharactorController> pendingDestroyList = new List<Basic_CharactorController>();

    // 外部调用接口：安全添加任务
    public void AddPendingDestroy(Basic_CharactorController obj)
    {
        // The Contains test keeps each controller in the list at most once, so MapClear's loop
        // calls Destroy on it only once.
        if (!pendingDestroyList.Contains(obj))
        {
            pendingDestroyList.Add(obj);
        }
    }
    [Tooltip("A*路网脚本")] public AstarPath astarPath;

    /// <summary>
    /// Start overwrites this with AstarPath.active's grid graph. CheckNarrowNodesAsync declares a
    /// local of the same name and does not use this field.
    /// </summary>
    [Tooltip("A*路网脚代理")] public GridGraph gridScr;

    [Tooltip("怪物生成脚本")] public EnemyPutter enemyPutter;

    [Tooltip("地面管理脚本")] public BaseGroundManager baseGroundMng;

    /// <summary>
    /// When false, CaculateSpaceMap leaves out the enemy-rate update and the putter reset even on a
    /// map that passes the check.
    /// </summary>
    [Tooltip("是否投放怪物")] public bool isPutE;

    [Header("管理对象")] [Tooltip("玩家角色")] public GameObject heroP1;

    public GameObject heroP2;

    [Tooltip("主控脚本")] public Basic_CharactorController hero1Scr;

    public Basic_CharactorController hero2Scr;

    [Tooltip("区域光")] public GameObject areaLight;

    public BaseGroundManager arealightMng;

    [Tooltip("主镜头")] public Camera theCamera;

    [Tooltip("局外镜头")] public Camera outGameCamera;

    [Header("风格管理")] [Tooltip("章节数据")] public ChapterData chapterData;

    [Tooltip("风格数据包")] public MapManagerPack managerPack;

    [Tooltip("绘制方案")] public string mapPlan;

    /// <summary>
    /// ResetMapFunc sets this to true when it picks the boss seed (by enemy value, or in mode 2 at
    /// stage 1) and to false otherwise.
    /// </summary>
    public bool isBossFight;

    public PlatformConfig platformConfig;

    [Header("层级管理")] [Tooltip("空气墙组")] public GameObject airColliders;

    [Tooltip("基础地面组")] public GameObject baseGround;

    [Tooltip("墙块组")] public GameObject walls;

    [Tooltip("环境组")] public GameObject environments;

    [Tooltip("地面组")] public GameObject grounds;

    [Tooltip("水面组")] public GameObject waters;

    [Tooltip("掉落物组")] public GameObject dropThings;

    [Tooltip("掉落物组")] public GameObject deadBodies;

    [Tooltip("箱子组")] public GameObject chests;

    [Tooltip("英雄组")] public GameObject heroes;

    [Tooltip("子弹组")] public GameObject bullets;

    [Tooltip("特效组")] public GameObject VFX;

    [Tooltip("云组")] public GameObject clouds;

    public List<GameObject> inGameHeroes;

    /// <summary>
    /// Setting this makes Update call Restart on its next run. MapClear clears it at once, so one
    /// request gives one restart.
    /// </summary>
    public bool ReStart;

    /// <summary>
    /// Terrain grid indexed [x, y] with x bounded by mapLength and y by mapWidth in most loops.
    /// MapBlockCreate gives bricks to 1 and 2 and an air collider to 3; the spawn checks treat 0 or
    /// 2 as ground, depending on the plan.
    /// </summary>
    [Header("输入管理")] [Tooltip("实际地图")] public int[,] mapArray2D;

    [Tooltip("储存地图")] public bool[,] mapVisited2D;

    /// <summary>
    /// Function-zone grid parallel to mapArray2D. Codes used in this class: 1 goes to hallNodes, 2
    /// to roomNodes, 4 to specialNodes, 7 to roadNodes and 8 to waterNodes. 5 marks a wall with
    /// wall on all eight sides and 6 a wall next to one. Spawn checks reject 3 and 11.
    /// </summary>
    [Tooltip("功能地图")] public int[,] mapArray2DFunc;

    /// <summary>
    /// Area-id grid. Map_MakeRectArea_ByCenter writes it, and EdgeWallAreaCheck reads it back for
    /// the open cell beside a wall.
    /// </summary>
    [Tooltip("分区地图")] public int[,] mapArray2DArea;

    /// <summary>
    /// Extent of the first index (i or x) in most bounds checks, whatever the tooltip says;
    /// mapWidth bounds the second index.
    /// </summary>
    [Tooltip("地图宽度")] public int mapLength;

    [Tooltip("长度")] public int mapWidth;

    [Header("地图预制体")] public List<GameObject> mapObjArray;

    [Header("平台制体")] public List<GameObject> platformObjArray;

    [Header("水面预制体")] public List<GameObject> waterObjArray;

    [Header("环境预制体")] public List<GameObject> environmentObjArray;

    [Header("空气墙预制体")] public List<GameObject> airColliderObjArray;

    [Header("地图风格化")]
    #region 房间大小

    [Header("厅")] [Tooltip("大厅长宽")] public Vector2[] Hall;

    [Tooltip("大厅比例随机范围")] public Vector2 hallRandomRange;

    [Header("室")] [Tooltip("房间长宽")] public Vector2 Room;

    [Tooltip("房间比例随机范围")] public Vector2 roomRandomRange;

    #endregion

    [Tooltip("绘制功能区")] public bool funcDraw;

    #region 特殊点位

    /// <summary>
    /// World position (cell index times cellWidth) where both heroes were last placed. GoBattle
    /// centres the camera root on it, and GetFurthestSafePoint falls back to it.
    /// </summary>
    public Vector2 heroBirthPlace;

    public List<Vector2> storeCenterPlace;

    public Vector2 mapCenterSpace;

    /// <summary>
    /// CaculateSpaceMap fails a level whose list holds one point or none. MapClear empties it for
    /// each level.
    /// </summary>
    public List<Vector2> KeyPoint;

    #endregion

    #region 地图出生点

    /// <summary>
    /// World positions of every floor (0) or platform (2) cell that is not water (function 8).
    /// Enemy-rate scaling and GetFurthestSafePoint read it.
    /// </summary>
    [Tooltip("空格记录点")] public List<Vector2> spaceNodes;

    [Tooltip("大厅格记录")] public List<Vector2> hallNodes;

    [Tooltip("房间格记录点")] public List<Vector2> roomNodes;

    [Tooltip("特殊格记录点")] public List<Vector2> specialNodes;

    [Tooltip("水格记录点")] public List<Vector2> waterNodes;

    [Tooltip("墙体记录点")] public List<Vector2> wallNodes;

    [Tooltip("外部墙体记录点")] public List<Vector2> outWallNodes;

    [Tooltip("边缘墙体记录点")] public List<Vector2> edgeWallNodes;

    [Tooltip("通道记录点")] public List<Vector2> roadNodes;

    [Tooltip("特殊记录点")] public List<Vector2> xpecialNodes;

    #endregion

    /// <summary>
    /// Seconds that timer must reach before a pending rescan starts. ScanReset and ScanFresh both
    /// set it to 2.
    /// </summary>
    private float gridScanTime;

    /// <summary>
    /// When true, ClearCheck treats an empty enemy list as the end of the level and starts rewards
    /// and portals.
    /// </summary>
    public bool autoRestart;

    [Tooltip("时间")] public float inGameTime;

    [Tooltip("战斗开始")] public bool inGame;

    [Tooltip("进度管理")] public GameProgressControll gameProgressScr;

    [Tooltip("局内事件管理")] public InGameEvents inGameScr;

    [Tooltip("进度UI根节点")] public GameObject laodingUIRoot;

    /// <summary>
    /// GoLoadNextMap sets this for stage 0 of any chapter after the first. GoBattle then picks the
    /// store track, and the loading banner shows the store string.
    /// </summary>
    public bool createStore;

    /// <summary>
    /// Progress flags for the generation pipeline. ResetMapFunc clears all of them before a new
    /// generation; MapInitialize, MapBlockRecheck and CaculateSpaceMap set mapBlockDone,
    /// mapCheckDone and caculateMapDone as they finish, and GoBattle sets isMapDone.
    /// </summary>
    public bool mapArrayDone;

    public bool mapBlockDone;

    public bool mapCheckDone;

    public bool caculateMapDone;

    public bool enemyRestDone;

    public bool enemyPutDone;

    [Tooltip("关卡布置完毕")] public bool isMapDone;

    /// <summary>
    /// ScanReset sets this and ScanFresh clears it once the delayed scan has started.
    /// </summary>
    private bool needScanPath;

    private float timer;

    private const float scanInterval = 2f;
    private bool _isScanning;
    /// <summary>
    /// Grid graph cached in Start from the assigned astarPath. UpdateFree and WorldToGridPosition
    /// log an error and do nothing while it is null.
    /// </summary>
    private GridGraph _gridGraph;

    public bool testBt;

    /// <summary>
    /// StartMapGeneration refuses to start a second generation while this is true.
    /// </summary>
    public bool isMapGenerating;

    /// <summary>
    /// ClearCheck latches this when the level is cleared, so later checks in the same level return
    /// at once. ResetMapFunc clears it for the next level.
    /// </summary>
    private bool needChangeMap;

    /// <summary>
    /// Atmosphere loop source. MapInitialize starts a loop only while this is null, and PreNextMap
    /// stops it and nulls it on a chapter change, so the same loop carries on across the stages of
    /// one chapter.
    /// </summary>
    public AudioSource atSound;

    // 检查指定坐标是否可以行走（带边界检查）
    private bool IsWalkable(GridGraph graph, int x, int z)
    {
        // 1. 边界安全检查
        // 如果超出了地图宽高，直接返回 false (视为障碍物)
        if (x < 0 || z < 0 || x >= graph.width || z >= graph.depth)
        {
            // A cell outside the graph counts as blocked. This lets CheckNarrowNodesAsync probe up
            // to two cells past the edge without range tests of its own, and a node beside the
            // border counts as hemmed in on that side.
            return false;
        }

        // 2. 获取节点
        // 使用 GetNode(int, int) 接口比 GetNearest 更快
        GridNode node = graph.GetNode(x, z) as GridNode;

        // 3. 空值与行走性检查
        // null: 理论上不会发生，但作为防卫
        // !Walkable: 节点本身就被标记为不可走（墙、悬崖等）
        return node != null && node.Walkable;
    }

    /// <summary>
    /// Caches two references to the grid graph: _gridGraph from the assigned astarPath, used by
    /// UpdateFree, and gridScr from AstarPath.active. AstarPath.active is read even when astarPath
    /// is missing.
    /// </summary>
    private void Start()
    {
        inGame = false;

        if (astarPath != null)
        {
            _gridGraph = astarPath.data.gridGraph; // 假设使用的是 GridGraph
        }
        else
        {
            Debug.LogError("AstarPath component is not assigned!");
        }
        gridScr = AstarPath.active.data.gridGraph;
    }

    /// <summary>
    /// Starts the tagging pass as a coroutine and returns at once. Callers get no completion
    /// signal; the graph update at the end of the coroutine is its only visible result.
    /// </summary>
    public void CheckNarrowNode()
    {
        StartCoroutine(CheckNarrowNodesAsync());
    }

    /// <summary>
    /// Tags each walkable node 1 when it is pinched and 0 otherwise. Along the vertical, the
    /// horizontal and both diagonals, a node is pinched when a blocked cell lies within two steps
    /// on both sides. Example: a node with a wall two cells above and a wall one cell below is
    /// tagged 1 even though the cell directly above it is open.
    /// </summary>
    IEnumerator CheckNarrowNodesAsync()
    {
        // 获取当前项目中的网格图对象

        GridGraph gridScr = AstarPath.active.data.gridGraph;

        // 确保网格图存在
        if (gridScr == null)
        {
            yield break;
        }

        int width = gridScr.width;
        int depth = gridScr.depth;
        // Counts every visited cell, blocked ones included, so the yield every 20 cells is paced
        // by cells scanned, not by cells tagged. A 100 by 100 graph therefore spreads over 500
        // frames.
        int processedNodes = 0;
        for (int z = 0; z < depth; z++)
        {
            for (int x = 0; x < width; x++)
            {
                GridNode node = gridScr.GetNode(x, z) as GridNode;

                // 只处理可行走的节点。障碍物节点不应该在此逻辑下被标记。
                if (node == null || !node.Walkable)
                {
                    processedNodes++;
                    continue;
                }

                // Each of the four line tests can only set the flag, never clear it, so the final
                // tag is the OR of all four.
                bool isNarrowPassage = false;

                //===检测上下=====  
                // 检查位置布尔结果
                bool upd = !IsWalkable(gridScr, x, z + 1);
                bool up2d = !IsWalkable(gridScr, x, z + 2);
                bool downd = !IsWalkable(gridScr, x, z - 1);
                bool down2d = !IsWalkable(gridScr, x, z - 2);

                if (((upd ||up2d ) && (downd ||down2d )))
                {
                    isNarrowPassage = true;
                }
                //===检测左右=====
                // 检查位置布尔结果
                bool leftd = !IsWalkable(gridScr, x+1, z);
                bool left2d = !IsWalkable(gridScr, x+2, z);
                bool rightd = !IsWalkable(gridScr, x-1, z);
                bool right2d = !IsWalkable(gridScr, x-2, z);
                if (((leftd ||left2d ) && (rightd ||right2d )))
                {
                    isNarrowPassage = true;
                }
                //===检测左上 右下=====
                // 检查位置布尔结果
                bool upd2 = !IsWalkable(gridScr, x+1, z+1);
                bool up2d2 = !IsWalkable(gridScr, x+2, z+2);
                bool downd2 = !IsWalkable(gridScr, x-1, z-1);
                bool down2d2 = !IsWalkable(gridScr, x-2, z-2);

                if (((upd2 ||up2d2 ) && (downd2 ||down2d2 )))
                {
                    isNarrowPassage = true;
                }
                //===检测左下 右上 =====
                // 检查位置布尔结果
                bool leftd2 = !IsWalkable(gridScr, x-1, z+1);
                bool left2d2 = !IsWalkable(gridScr, x-2, z+2);
                bool rightd2 = !IsWalkable(gridScr, x+1, z-1);
                bool right2d2 = !IsWalkable(gridScr, x+2, z-2);
                if (((leftd2 ||left2d2 ) && (rightd2 ||right2d2 )))
                {
                    isNarrowPassage = true;
                }
                // The tag is written on the node directly and overwrites any earlier tag on every
                // walkable node. Blocked nodes keep whatever tag they had.
                node.Tag = (uint)(isNarrowPassage ? 1 : 0);
                processedNodes++;
                if (processedNodes % 20 == 0) // 每20个节点检查一次
                {
                    yield return null; // 等待下一帧
                }
            }
        }
        // Runs once after the last row, so A* is asked to refresh the region only when every node
        // has its new tag.
        UpdateNavmeshBounds(gridScr);
    }

    /// <summary>
    /// Builds bounds that cover the whole graph, taking its lower-left corner to be world (-960,
    /// -540). Example: a 100 by 60 graph with nodeSize 2 gives size (200, 120) and centre (-860,
    /// -480).
    /// </summary>
    void UpdateNavmeshBounds(GridGraph gridScr)
    {
        // 直接计算网格图占据的宽和深
        float width = gridScr.width * gridScr.nodeSize;
        float depth = gridScr.depth * gridScr.nodeSize;

        // 把中心点放在 Unity 世界坐标的 (-960, -540) 基础上，自动延伸扩展绘制区域
        Vector3 center = new Vector3(-960f, -540f, 0f) + new Vector3(width / 2f, depth / 2f, 0f);
        Bounds bounds = new Bounds(center, new Vector3(width, depth, 0f));

        // 触发路网局部或局域刷新
        AstarPath.active.UpdateGraphs(bounds);
    }

    #region -——进入自由空间——

    /// <summary>
    /// Picks the next track, pauses the heroes and shows the loading state. The store track plays
    /// when a chapter past the first starts at stage 0, which also sets createStore; there is no
    /// track at the tutorial's first step. Otherwise the chapter track plays, or when heading to
    /// camp outside the tutorial the base camp track. The fight UI and camera follow are switched
    /// off, and the stage banner is filled from game string ids.
    /// </summary>
    public void GoLoadNextMap()
    {
        // 1. 确定曲目
        string nextBgmName;
        if (gameProgressScr.chapterManager.currentChapter > 0 &&
            gameProgressScr.chapterManager.currentStage == 0)
        {
            createStore = true;
            nextBgmName = GlobalSettings.GamePlaySettings.gameProgressScr.storeMusic.name;
        }
        else
        {
            if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial && GlobalSettings.GamePlaySettings.inGameEvents.tutorialProgressIndex == 0)
            {
                createStore = false;
                // An empty name still replaces _lastBgmName but is never passed to PlayBGM, so no
                // new track starts for this step.
                nextBgmName = "";
            }
            else
            {
                createStore = false;
                if (!gameProgressScr.chapterManager.goCamp)
                {
                    nextBgmName = chapterData.backgroundMusic.name;
                }
                else
                {
                    if (!GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
                    {
                        nextBgmName = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.baseCampData.backgroundMusic.name;
                    }
                    else
                    {
                        nextBgmName = chapterData.backgroundMusic.name;
                    }
                }
            }
        }

        // 2. 暂停逻辑与 UI
        if (hero1Scr != null) hero1Scr.isPause = true;
        if (hero2Scr != null) hero2Scr.isPause = true;

        if (laodingUIRoot)
        {
            laodingUIRoot.SetActive(true);
        }

        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(false);
        theCamera.GetComponent<Basic_Camera>().Active = false;

        if (!createStore)
        {
            if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
            {
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.stageShowText.text = GlobalSettings.GamePlaySettings.GetGameString(93)??"";
                    
            }
            else
            {
                if (!GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
                {
                       
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.stageShowText.text = 
                        $"{GlobalSettings.GamePlaySettings.GetGameString(45)}{gameProgressScr.chapterManager.currentChapter + 1}-{GlobalSettings.GamePlaySettings.GetGameString(GlobalSettings.GamePlaySettings.mapScr.chapterData.mapNameID)}";

                }
                else if (!createStore)
                {
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.stageShowText.text = GlobalSettings.GamePlaySettings.GetGameString(348)??"";
                }
            }
        }
        else
        {
            GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.stageShowText.text = GlobalSettings.GamePlaySettings.GetGameString(76)??"";
        }

        // 3. 调用音频管理器播放 BGM
        _isNewBgmStarted = (nextBgmName != _lastBgmName);
        _lastBgmName = nextBgmName;

        if (_isNewBgmStarted && !string.IsNullOrEmpty(nextBgmName))
        {
            AudioManager.Instance.PlayBGM(nextBgmName, true, 1f, false);
        }
    }

    /// <summary>
    /// Switches from the out-of-game camera to the level camera. Moving the MainCamera tag makes
    /// Camera.main able to resolve to theCamera, and the global camera reference, the loading
    /// animator and the camera shaker's player are pointed at it and hero 1.
    /// </summary>
    public void SetNewMainCamera()
    {
        outGameCamera.gameObject.SetActive(false);
        theCamera.tag = "MainCamera";
        theCamera.enabled = true;
        theCamera.gameObject.SetActive(true);
        GlobalSettings.GamePlaySettings.camera = theCamera;
        GlobalSettings.GamePlaySettings.gameProgressScr.loadingAnimator.FreshCamera();
        GlobalSettings.GamePlaySettings.camera.GetComponent<CameraShaker>().playerController = GlobalSettings.GamePlaySettings.mapScr.hero1Scr;
    }

    /// <summary>
    /// After 0.2 s of pausable waiting it plays the loading-screen exit with its sound, unpauses
    /// the game and hides the cursor. It hides the loading UI root another 0.1 s later.
    /// </summary>
    private IEnumerator DelayedGoAction()
    {
        yield return PausableCoroutine.WaitForSeconds(0.2f);
        GlobalSettings.GamePlaySettings.gameProgressScr.loadingAnimator.ShowOut();
        AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.changOutAudio.name);
        GlobalSettings.GamePlaySettings.isPause = false;
        Cursor.visible = false;
        yield return PausableCoroutine.WaitForSeconds(0.1f);
        if (laodingUIRoot)
        {
            laodingUIRoot.SetActive(false);
        }
    }

    // --- 进入战斗 ---
    public void GoBattle()
    {
        // Marks the level done and unpauses both heroes first. It then points the camera at them,
        // snaps its root to heroBirthPlace at z -10, switches cameras and schedules the
        // loading-screen exit.
        isMapDone = true;
        if (heroP1 != null)
        {
            heroP1.GetComponent<Basic_CharactorController>().isPause = false;
        }

        if (heroP2 != null)
        {
            heroP2.GetComponent<Basic_CharactorController>().isPause = false;
        }

        Basic_Camera basicCamera = theCamera.GetComponent<Basic_Camera>();
        basicCamera.targetObject = heroP1;
        basicCamera.targetObject2 = heroP2;
        basicCamera.rootTrans.transform.position = new Vector3(heroBirthPlace.x, heroBirthPlace.y, -10f);
        basicCamera.Active = true;
        SetNewMainCamera();
        StartCoroutine(DelayedGoAction());

        if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.tutorialMng.StartTutorial();
        }

        GlobalSettings.GamePlaySettings.inGameEvents.areaClear = false;

        // 确定战斗曲目
        string musicName;
        // Track choice mirrors GoLoadNextMap except that the tutorial's first step is not handled
        // on its own here. RestartMusicString restarts playback only when this name differs from
        // the one already requested.
        if (createStore)
        {
            musicName = GlobalSettings.GamePlaySettings.gameProgressScr.storeMusic.name;
        }
        else if (!GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            musicName = chapterData.backgroundMusic.name;
        }
        else if (!GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
        {
            musicName = GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.baseCampData.backgroundMusic.name;
        }
        else
        {
            musicName = chapterData.backgroundMusic.name;
        }

        RestartMusicString(musicName, false);
        gameProgressScr.inGameEvents.inGameUI.closeGrowthPanel();
        // Rebuilds the fog mask from mapArray2D, so it must run after the new map has been
        // generated.
        InitFogSystem();

        if (hero1Scr != null && hero1Scr.playerUIManager != null)
        {
            hero1Scr.playerUIManager.SetCrossHairUI();
        }

        if (hero2Scr != null && hero2Scr.playerUIManager != null)
        {
            hero2Scr.playerUIManager.SetCrossHairUI();
        }

        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// Restarts the active track only when the last request changed it. Otherwise it only refreshes
    /// volume, and playback goes on without a jump.
    /// </summary>
    public void RestartMusic()
    {
        AudioManager.Instance.FreshBGMVolume();
        if (_isNewBgmStarted)
        {
            AudioManager.Instance.RestartActiveBGM();
        }
    }

    /// <summary>
    /// With force true the track is replayed even under the same name. An empty name never starts
    /// playback and falls through to the volume refresh. Example: calling with the current name and
    /// force false refreshes volume and resumes the source only if it had stopped.
    /// </summary>
    public void RestartMusicString(string musicName, bool force = false)
    {
        _isNewBgmStarted = musicName != _lastBgmName || force;
        _lastBgmName = musicName;

        if (_isNewBgmStarted && !string.IsNullOrEmpty(musicName))
        {
            AudioManager.Instance.PlayBGM(musicName, true, 1f, force);
            return;
        }

        // 同一首曲子：只刷新音量，若已停止则继续播放
        AudioManager.Instance.FreshBGMVolume();
        AudioSource bgmSource = AudioManager.Instance.GetActiveBGMSource();
        if (bgmSource != null && !bgmSource.isPlaying)
        {
            bgmSource.Play();
        }
    }

    public void LateRestartCheck()
    {
        Invoke("RestartCheck", 0.01f);
    }

    // --- 清场检查 ---
    public void ClearCheck()
    {
        // needChangeMap latches after the first successful check, so rewards and portals are set
        // up once per level however often this is called.
        if (needChangeMap)
        {
            return;
        }

        if (GlobalSettings.GamePlaySettings.inGameEvents.isGameCompleted)
        {
            return;
        }

        // Destroyed enemies compare equal to null in Unity, so this prunes them before the count
        // is taken. An enemy that died since the last check no longer keeps the level open.
        enemyPutter.inGameEnemy.RemoveAll(item => item == null);

        // LvCheck runs before the coroutine starts, so an upgrade panel it opens is already active
        // when SpawnPortalsAfterUpgrade begins polling it.
        if (autoRestart && enemyPutter.inGameEnemy.Count == 0)
        {
            needChangeMap = true;
            if (!GlobalSettings.GamePlaySettings.inGameEvents.isGameOver)
            {
                LvCheck();
            }

            StartCoroutine(SpawnPortalsAfterUpgrade());
        }
    }

    // 等待升级界面关闭后再生成奖励与传送门
    private IEnumerator SpawnPortalsAfterUpgrade()
    {
        // Upgrade state is sampled once, before any waiting, and later passed to
        // SpawnBattleRewards as hadUpgrade.
        bool hadUpgrade = false;
        if (hero1Scr && hero1Scr.heroGrowthScr.isHeroUpgrade > 0)
        {
            hadUpgrade = true;
        }

        if (hero2Scr && hero2Scr.heroGrowthScr.isHeroUpgrade > 0)
        {
            hadUpgrade = true;
        }

        // Waits one frame, then polls every frame until the upgrade UI is hidden and the game is
        // unpaused, then waits 0.4 s more of scaled time.
        yield return null;

        while (inGameScr.UpgradeUI.activeInHierarchy || GlobalSettings.GamePlaySettings.isPause)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.4f);

        // areaClear stops a second reward spawn in the same level, and GoBattle resets it to false
        // each level. Doors receive the chest positions returned by the reward spawn, after a
        // further 0.5 s.
        if (!GlobalSettings.GamePlaySettings.inGameEvents.areaClear)
        {
            List<Vector2> chestPositions = enemyPutter.SpawnBattleRewards(hadUpgrade);
            yield return new WaitForSeconds(0.5f);
            enemyPutter.putDoors(1, chestPositions);
            GlobalSettings.GamePlaySettings.inGameEvents.areaClear = true;
        }

        // Runs whether or not rewards were spawned on this pass.
        enemyPutter.addEnemyCount(6f);
    }

    #endregion

    #region -迷雾系统-

    /// <summary>
    /// Keeps the fog texture matched to the current map. The texture is recreated when missing or
    /// when its width is not mapLength*2; only width is compared. The pixel cache is reallocated on
    /// every call, and when a scene object named BattleFog exists its renderer's material becomes
    /// the target.
    /// </summary>
    public void InitFogSystem()
    {
        // 1. 判空并自动热更处理
        if (fogMaskTex == null || fogMaskTex.width != mapLength * 2)
        {
            fogMaskTex = new Texture2D(mapLength * 2, mapWidth * 2, TextureFormat.RGBA32, false);
            fogMaskTex.wrapMode = TextureWrapMode.Clamp;
            fogMaskTex.filterMode = FilterMode.Bilinear;
        }
        
        maskPixels = new Color32[mapLength * 2 * (mapWidth * 2)];

        // 2. 重新绘制真实地图战争迷雾图
        GameObject fogObj = GameObject.Find("BattleFog");
        if (fogObj != null)
        {
            // 体素迷雾 - 实例化材质，避免修改全局共享材质资产
            SpriteRenderer sr = fogObj.GetComponent<SpriteRenderer>();
            fogMaterial = sr.material;
        }

        UpdateFullFogMask();
    }
    
    /// 将实际地图的可行走状态写入迷雾纹理 R 通道
    public void UpdateFullFogMask()
    {
        // Example: mapLength 50 and mapWidth 40 give a 100 by 80 texture with the map copied into
        // x 25..74 and y 20..59. Every texel outside that window gets R 255.
        int totalLength = mapLength * 2;
        int totalWidth = mapWidth * 2;
        int offsetX = mapLength / 2;  // 中心区域的起始行列索引偏移
        int offsetY = mapWidth / 2;

        // 防止在极低频时机下长度发生突变导致数组溢出
        if (maskPixels == null || maskPixels.Length != (totalLength * totalWidth))
        {
            maskPixels = new Color32[totalLength * totalWidth];
        }

        for (int y = 0; y < totalWidth; y++)
        {
            for (int x = 0; x < totalLength; x++)
            {
                bool is3x3Clear = true;

                // 判定该坐标是否落在中心的原始地图数组 mapArray2D 范围内
                if (x >= offsetX && x < offsetX + mapLength && y >= offsetY && y < offsetY + mapWidth)
                {
                    int mapX = x - offsetX;
                    int mapY = y - offsetY;
                    // A texel inside the window gets R 255 exactly when its map cell holds terrain
                    // code 1, and R 0 for any other code.
                    is3x3Clear = (mapArray2D[mapX, mapY] == 1);
                }
                else
                {
                    // 缓冲区全部视作空地可行（满水面状态）
                    is3x3Clear = true;
                }

                // R=255 为无迷雾(清空), R=0 为有迷雾
                maskPixels[y * totalLength + x] = new Color32(
                    is3x3Clear ? (byte)255 : (byte)0,
                    0, 0, 255);
            }
        }

        // The whole array is uploaded and Apply sends it to the GPU, so each call costs a
        // full-texture upload.
        fogMaskTex.SetPixels32(maskPixels);
        fogMaskTex.Apply();

        // 将最新的拼图纹理推送给材质
        if (fogMaterial != null)
        {
            fogMaterial.SetTexture("_FogMaskTex", fogMaskTex);
        }
    }
    
    /// 动态修改指定网格像素的雾气状态
    public void SetFogPixel(int gridX, int gridY, bool hasFog)
    {
        // Takes map cell coordinates and shifts them by the same half-size offsets as
        // UpdateFullFogMask; cells outside the map are ignored. hasFog true writes R 255 and false
        // writes R 0. maskPixels and fogMaskTex are used without null tests, so InitFogSystem must
        // have run first.
        if (gridX < 0 || gridX >= mapLength || gridY < 0 || gridY >= mapWidth) return;

        maskPixels[(gridY + mapWidth / 2) * (mapLength * 2) + gridX + mapLength / 2] = new Color32(
            hasFog ? (byte)255 : (byte)0,
            0, 0, 255);

        // 可根据频率优化为在 Update 批量调用 Apply
        fogMaskTex.SetPixels32(maskPixels);
        fogMaskTex.Apply();
    }

#endregion

    /// <summary>
    /// Clears the remembered track and marks it new, so the next RestartMusicString or
    /// GoLoadNextMap with a name that differs from empty starts playback. Unity also calls a method
    /// with this name when the component is reset in the editor.
    /// </summary>
    public void Reset()
    {
        _lastBgmName = "";
        _isNewBgmStarted = true;
    }
    
    // 封装一个工具方法：检查任意世界坐标是否属于合法的实际地图区域
    public bool IsWorldPositionLegal(Vector2 worldPos)
    {
        // 1. 世界坐标映射回网格坐标
        int gridX = Mathf.FloorToInt(worldPos.x / cellWidth);
        int gridY = Mathf.FloorToInt(worldPos.y / cellWidth);

        // 2. 边界检查
        if (gridX < 0 || gridX >= mapLength || gridY < 0 || gridY >= mapWidth)
        {
            return false; // 超出地图范围
        }
        
        // 3. 地面类型检查：只允许生成在特定的地面上
        int ground = (mapPlan == "cave" || mapPlan == "skybridge" || mapPlan == "caveboss") ? 2 : 0;
        if (mapArray2D[gridX, gridY] != ground)
        {
            return false; // 不是合法的地面/陆地类型
        }

        // 4. 功能区检查：防止怪物生成在特殊功能格子上
        // 8：水域
        if (mapArray2DFunc[gridX, gridY] == 8 && chapterData != null && !chapterData.isWaterGround)
        {
            return false; // 生成在不能站在水上的水域区域
        }

        // 过滤掉虚空 (3) 和 调试墙 (11)
        int funcType = mapArray2DFunc[gridX, gridY];
        if (funcType == 3 || funcType == 11) 
        {
            return false; 
        }

        return true;
    }

    #region 

    // --- 搜寻离指定点最远的合法位置 ---
    public Vector2 GetFurthestSafePoint(Vector2 dangerPos)
    {
        // Picks the spaceNodes entry farthest from dangerPos whose 3x3 area passes Is3x3AreaClear.
        // A node is tested only when it is strictly farther than the current best, so ties keep
        // the earlier node and the area test runs far less often than once per node. If no node
        // qualifies, heroBirthPlace is returned.
        if (spaceNodes == null || spaceNodes.Count == 0)
            return heroBirthPlace; // 找不到就站原地

        Vector2 bestPoint = heroBirthPlace;
        float maxDistanceSqr = -1f;

        // 遍历所有合法的出生点
        foreach (Vector2 node in spaceNodes)
        {
            float distSqr = (node - dangerPos).sqrMagnitude;
            if (distSqr > maxDistanceSqr)
            {
                // 转换网格并调用已有的 3x3 检查
                int grid_i = Mathf.FloorToInt(node.x / cellWidth);
                int grid_j = Mathf.FloorToInt(node.y / cellWidth);

                // The node's own terrain code is passed as the target, so the centre always
                // matches and the test reduces to all eight neighbours sharing that code, staying
                // inside the grid and avoiding forbidden water, 3 and 11. The node's cell index is
                // used directly, so it must lie inside the grid.
                if (Is3x3AreaClear(grid_i, grid_j, mapLength, mapWidth, mapArray2D[grid_i, grid_j]))
                {
                    maxDistanceSqr = distSqr;
                    bestPoint = node;
                }
            }
        }

        return bestPoint;
    }
    #endregion
    
    // 检查3x3范围内的格子是否全部属于合法地面，并且功能类型安全
    public bool Is3x3AreaWalkable(Vector2 worldPos)
    {
        // Uses the same floor-code rule as IsWorldPositionLegal but applies it to all nine cells,
        // and it is stricter on function codes: 3, 5, 6, 8 and 11 all fail, with no water
        // exception. A centre on the outermost row or column always fails because a neighbour
        // falls outside the grid.
        int centerX = Mathf.FloorToInt(worldPos.x / cellWidth);
        int centerY = Mathf.FloorToInt(worldPos.y / cellWidth);

        // 地板判断：普通关卡为0，洞穴/天空栈桥关卡为2
        int targetFloorID = (mapPlan == "cave" || mapPlan == "skybridge" || mapPlan == "caveboss") ? 2 : 0;

        // 双重 if 语句进入 3x3 检查
        for (int offsetX = -1; offsetX <= 1; offsetX++)
        {
            for (int offsetY = -1; offsetY <= 1; offsetY++)
            {
                int checkX = centerX + offsetX;
                int checkY = centerY + offsetY;

                // 第一个 if：基础边界检查
                if (checkX < 0 || checkX >= mapLength || checkY < 0 || checkY >= mapWidth)
                {
                    return false; // 超出边界，不可作为生成点
                }
                int funcType = mapArray2DFunc[checkX, checkY];
                // 第二个 if：地形连通性及安全性检查
                if (mapArray2D[checkX, checkY] != targetFloorID || 
                    funcType == 3 || 
                    funcType == 5 || 
                    funcType == 6 || 
                    funcType == 8 ||
                    funcType == 11)
                {
                    return false; // 范围内有墙体/障碍/非法功能区，不可作为生成点
                }
            }
        }
        return true;
    }

    #region

    // --- 清空所有地图数据缓存 ---

    // 工具方法：清空一个 Transform 的子物体
    private void ClearTransformChildren(Transform parent)
    {
        // Walks from the last child down. Object.Destroy only takes effect after the current
        // update, so every child is still in place while the loop indexes them.
        if (parent == null) return;
        // 从最后一个子物体开始向前遍历
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Destroy(parent.GetChild(i).gameObject);
        }
    }

    #endregion

    // --- 战斗开始 ---
    public void FightStart()
    {
        inGame = true;
    }

    /// <summary>
    /// Adds a hero at most once and ignores null, so ResetMapFunc and SetHeroPositionAndExit can
    /// both register the same heroes every level without duplicates.
    /// </summary>
    public void QuickAddHero(GameObject obj)
    {
        // 1. 安全检查：防止 null 引用
        if (obj == null)
        {
            Debug.LogWarning("尝试添加一个空的（null）游戏对象，操作已取消。");
            return;
        }

        // 2. 优先检查：如果这个对象已经存在，就什么都不做。
        if (inGameHeroes.Contains(obj))
        {
            return;
        }

        // 3. 添加对象
        inGameHeroes.Add(obj);

        Debug.Log("已成功将 '" + obj.name + "' 添加到列表中。");
    }

    /// <summary>
    /// Immediate, non-yielding version of the bucketing in CaculateSpaceMap. It also clears
    /// mapObjArray, platformObjArray, airColliderObjArray and xpecialNodes, but does not add to
    /// spaceMap, run the quality check or touch the enemy putter.
    /// </summary>
    public void QuickCaculateNodes()
    {
        mapObjArray.Clear();
        platformObjArray.Clear();
        spaceNodes.Clear();
        wallNodes.Clear();
        hallNodes.Clear();
        airColliderObjArray.Clear();
        roomNodes.Clear();
        specialNodes.Clear();
        outWallNodes.Clear();
        edgeWallNodes.Clear();
        roadNodes.Clear();
        xpecialNodes.Clear();
        waterNodes.Clear();
        for (int i = 0; i < mapLength; i++)
        {
            for (int j = 0; j < mapLength; j++)
            {
                // One cell can land in several lists: a floor room cell goes to both spaceNodes
                // and roomNodes, while a water floor cell goes to waterNodes but not spaceNodes.
                // Positions are cell index times cellWidth, the cell's lower-left corner.
                if (mapArray2D[i, j] == 0 || mapArray2D[i, j] == 2)
                {
                    if (mapArray2DFunc[i, j] != 8)
                    {
                        spaceNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 2)
                    {
                        roomNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 1)
                    {
                        hallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 7)
                    {
                        roadNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 4)
                    {
                        specialNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 8)
                    {
                        waterNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }
                }

                if (mapArray2D[i, j] == 1)
                {
                    wallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                }

                // Functions 5 and 6 are bucketed whatever the terrain code, so outWallNodes and
                // edgeWallNodes follow the tags from FindNonEdgeNodes and MarkEdgeWalls.
                if (mapArray2DFunc[i, j] == 5)
                {
                    outWallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                }

                if (mapArray2DFunc[i, j] == 6)
                {
                    edgeWallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the node lists over the full mapLength by mapWidth grid and adds each floor or
    /// platform cell to spaceMap. It then quality-checks the level: fewer than 50 usable cells (15
    /// on the basecamp plan), or one KeyPoint or none, regenerates the level through Restart.
    /// </summary>
    public IEnumerator CaculateSpaceMap()
    {
        spaceNodes.Clear();
        wallNodes.Clear();
        hallNodes.Clear();
        roomNodes.Clear();
        specialNodes.Clear();
        outWallNodes.Clear();
        edgeWallNodes.Clear();
        roadNodes.Clear();
        waterNodes.Clear();
        for (int i = 0; i < mapLength; i++)
        {
            for (int j = 0; j < mapWidth; j++)
            {
                if (mapArray2D[i, j] == 0 || mapArray2D[i, j] == 2)
                {
                    spaceMap++;
                    if (mapArray2DFunc[i, j] != 8)
                    {
                        spaceNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 2)
                    {
                        roomNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 1)
                    {
                        hallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 7)
                    {
                        roadNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 4)
                    {
                        specialNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }

                    if (mapArray2DFunc[i, j] == 8)
                    {
                        waterNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                    }
                }

                if (mapArray2D[i, j] == 1)
                {
                    wallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                }

                if (mapArray2DFunc[i, j] == 5)
                {
                    outWallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                }

                if (mapArray2DFunc[i, j] == 6)
                {
                    edgeWallNodes.Add(new Vector2(i * cellWidth, j * cellWidth));
                }
            }

            // Yields after every tenth column and refreshes the loading text, so a large grid is
            // spread over several frames.
            if (i % 10 == 0)
            {
                if (gameProgressScr.loadText)
                {
                    gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . " ;
                }

                yield return null;
            }
        }
        int minSpaceNodes = mapPlan == "basecamp" ? 15 : 50;
        if (spaceNodes.Count < minSpaceNodes || KeyPoint.Count <= 1)
        {
            Debug.LogWarning("地图质检未通过: 空间" + spaceNodes.Count + " (需" + minSpaceNodes + "), 关键点" + KeyPoint.Count);
            // On failure the level is cleared and a new generation is started from inside this
            // coroutine. caculateMapDone ends up false, so enemy setup below is left out for the
            // rejected map.
            Restart();
            caculateMapDone = false;
        }
        else
        {
            caculateMapDone = true;
            // 安全设置引用
            GlobalSettings.GamePlaySettings.mapScr.heroP1.SetActive(true);
        }

        if (caculateMapDone && isPutE)
        {
            // Enemy rate scales with the number of usable cells relative to the putter's
            // defaultSpaces. This coroutine finishes only after the putter's Reset coroutine has
            // completed.
            enemyPutter.enmeyRate = spaceNodes.Count / enemyPutter.defaultSpaces;
            yield return StartCoroutine(enemyPutter.Reset());
        }
    }

    #region --- 地图清理 ---
    
    #region -——地图进程技术——

    /// <summary>
    /// Order matters: MapClear empties the grids and scene objects, GoLoadNextMap picks music and
    /// shows the loading UI, and ResetMapFunc starts the new generation on the cleared grids.
    /// </summary>
    public void Restart()
    {
        MapClear();
        GoLoadNextMap();
        ResetMapFunc();
    }

    #endregion

    public void ResetMapFunc()
    {
        // 每次开启新关卡重置状态时，将计时归零
        if (GlobalSettings.GamePlaySettings.inGameEvents != null)
        {
            GlobalSettings.GamePlaySettings.inGameEvents.stageTime = 0;
            Debug.Log("<color=green>[系统]</color> 关卡计时已重置，当前 stageTime: " + GlobalSettings.GamePlaySettings.inGameEvents.stageTime);
        }

        // Clears every pipeline flag so completion states from the previous level cannot be
        // mistaken for the new one.
        isMapDone = false;
        mapArrayDone = false;
        mapBlockDone = false;
        mapCheckDone = false;
        caculateMapDone = false;
        enemyRestDone = false;
        enemyPutDone = false;

        // Chapter data comes from the tutorial data while in the tutorial, otherwise from the
        // current chapter index. The rest of this method reads chapterData, so it must be assigned
        // first.
        if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
        {
            managerPack = gameProgressScr.chapterManager.tutorialData.managerPack;
            chapterData = gameProgressScr.chapterManager.tutorialData;
        }
        else
        {
            managerPack = gameProgressScr.chapterManager.chapterData[gameProgressScr.chapterManager.currentChapter]
                .managerPack;
            chapterData = gameProgressScr.chapterManager.chapterData[gameProgressScr.chapterManager.currentChapter];
        }

        enemyPutter.DataRest();
        // When the chapter has a boss type, its UI sprite, native size and name id are copied to
        // the boss panel ahead of the fight.
        if (chapterData.enemyData.BossType != null)
        {
            gameProgressScr.inGameEvents.inGameUI.BossSprite.sprite =
                chapterData.enemyData.BossType.GetComponent<Basic_CharactorController>().UISprite;
            gameProgressScr.inGameEvents.inGameUI.BossSprite.SetNativeSize();
            int BossNameID = chapterData.enemyData.BossType.GetComponent<Basic_CharactorController>().NameID;
            gameProgressScr.inGameEvents.inGameUI.BossText.SetTextID(BossNameID);
        }


        // The normal seed is the default. The boss seed is chosen when the chapter's enemyValue
        // has reached BossComingVaule, and always in mode 2 at stage 1. Example: enemyValue 100
        // against a threshold of 100 picks the boss seed and sets isBossFight.
        string mapType = chapterData.mapSeedNormal;
        if (GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.enemyValue >=
            chapterData.enemyData.BossComingVaule)
        {
            mapType = chapterData.mapSeedBoss;
            isBossFight = true;
        }
        else
        {
            isBossFight = false;
        }
    

        if (GlobalSettings.GamePlaySettings.gameProgressScr.currentMode ==2 && GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage == 1)
        {
            mapType = chapterData.mapSeedBoss;
            isBossFight = true;
        }

        theCamera.GetComponent<Basic_Camera>().enabled = true;
        // Chapter 0 heading to camp outside the tutorial uses the base camp seed instead. mapPlan
        // records the chosen plan name, which the spawn checks, PlaceHeroCoroutine and SetBoundary
        // compare against.
        if (gameProgressScr.chapterManager.currentChapter == 0 && gameProgressScr.chapterManager.goCamp&& !GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
        {
            StartMapGeneration(gameProgressScr.chapterManager.baseCampData.mapSeedNormal);
            mapPlan = gameProgressScr.chapterManager.baseCampData.mapSeedNormal;
                
            gameProgressScr.inGameEvents.inGameUI.closeGrowthPanel();
        }
        else
        {
            gameProgressScr.inGameEvents.inGameUI.closeGrowthPanel();
            StartMapGeneration(mapType);
            mapPlan = mapType;
            
        }
        // Subscribers run right after generation has been started, not after it finishes.
        MapResetEvent?.Invoke();
        needChangeMap = false;
        gameProgressScr.state = 1;
        QuickAddHero(heroP1);
        if (heroP2 != null)
        {
            QuickAddHero(heroP2);
        }

        if (gameProgressScr.loadText)
        {
            gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . . . " ;
        }

        if (heroP1)
        {
            hero1Scr = heroP1.GetComponent<Basic_CharactorController>();
            // Player UI binding and a full hero Reset happen only at a run start: chapter 0 stage
            // 0, the tutorial, or camp. Inside the tutorial the Reset happens only while score is
            // 0.
            if ((gameProgressScr.chapterManager.currentChapter == 0 &&
                 gameProgressScr.chapterManager.currentStage == 0 || GlobalSettings.GamePlaySettings.inGameEvents.inTutorial) || gameProgressScr.chapterManager.goCamp)
            {
                GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.playInGameInfos[0].SetPlayerUI(hero1Scr);
                if (!GlobalSettings.GamePlaySettings.inGameEvents.inTutorial ||
                    (GlobalSettings.GamePlaySettings.inGameEvents.score == 0&&GlobalSettings.GamePlaySettings.inGameEvents.inTutorial))
                {
                    hero1Scr.Reset();
                }
                if (hero2Scr&&heroP2)
                {
                    GlobalSettings.GamePlaySettings.inGameEvents.inGameUI.playInGameInfos[1].SetPlayerUI(hero2Scr);
                    if (!GlobalSettings.GamePlaySettings.inGameEvents.inTutorial||(GlobalSettings.GamePlaySettings.inGameEvents.score == 0&&GlobalSettings.GamePlaySettings.inGameEvents.inTutorial))
                    {
                        hero2Scr.Reset();
                    }
                }
             
            }

            // --- 刷新玩家设备绑定 ---
            heroP1.SetActive(true);
            // On every level each hero is re-enabled, has its in-level state reapplied, gets its
            // player index and device pairing set again, and receives 3 s of invulnerability.
            hero1Scr.InGameReset();

            // 强制指定本对象的 _playerIndex，再让 PlayerInput 接管
            hero1Scr.keyListener._playerIndex = 0;
            if (hero1Scr.keyListener._unityPlayerInput != null)
            {
                hero1Scr.keyListener._unityPlayerInput.actions.Enable();
                hero1Scr.keyListener.ForcePairDevices();
            }

            hero1Scr.QuickInvicibleForTime(3f);
        }

        if (hero2Scr && heroP2)
        {
            heroP2.SetActive(true);
            hero2Scr.InGameReset();

            // 强制指定本对象的 _playerIndex，再让 PlayerInput 接管
            hero2Scr.keyListener._playerIndex = 1;
            if (hero2Scr.keyListener._unityPlayerInput != null)
            {
                hero2Scr.keyListener._unityPlayerInput.actions.Enable();
                hero2Scr.keyListener.ForcePairDevices();
            }

            hero2Scr.QuickInvicibleForTime(3f);
        }
    }
/// <summary>
/// Passes this component and the plan name to MapGenerationManager.GenerateMap as a coroutine
/// started on this object, so it stops if this GameObject is deactivated.
/// </summary>
public void StartMapGeneration(string mapType)
    {
        // 检查是否已经在生成地图，防止重复调用
        if (isMapGenerating)
        {
            Debug.LogWarning("Map generation is already in progress.");
            return;
        }
        StartCoroutine(MapGenerationManager.GenerateMap(this, mapType));
    }

/// <summary>
/// Marks the outer two rings of cells as wall, or on the skybridge plan as floor with function 1.
/// For a 50 by 40 map that is x indices 0, 1, 48 and 49 and y indices 0, 1, 38 and 39. It finishes
/// within one frame.
/// </summary>
public IEnumerator SetBoundary()
    {
        for (int i = 0; i < mapLength; i++)
        {
            for (int j = 0; j < mapWidth; j++)
            {
                if (i == 0 || i == 1 ||
                    j == 0 || j == 1 ||
                    i == mapLength - 2 || i == mapLength - 1 ||
                    j == mapWidth - 2 || j == mapWidth - 1)
                {
                    if (mapPlan != "skybridge")
                    {
                        mapArray2D[i, j] = 1;
                    }
                    else
                    {
                        mapArray2D[i, j] = 0;
                        mapArray2DFunc[i, j] = 1;
                    }
                }
            }

        }
    yield return null;
    }
    /// <summary>
    /// Tags interior walls that have wall on all eight sides with function 5; the outermost rows
    /// and columns are left out. MarkEdgeWalls later finds its code-6 walls from these 5 tags, so
    /// this must run first.
    /// </summary>
    public IEnumerator FindNonEdgeNodes()
{
    int rows = mapArray2D.GetLength(0);
    int cols = mapArray2D.GetLength(1);

    for (int i = 1; i < rows - 1; i++)
    {
        for (int j = 1; j < cols - 1; j++)
        {
            // 如果当前是墙（1）并且判定为是非边缘墙，将功能标记为 5
            if (mapArray2D[i, j] == 1 && !HasEmptyNeighbor(i, j))
            {
                mapArray2DFunc[i, j] = 5;
            }
        }
    }
    yield return null;
}
    /// <summary>
    /// Returns true at the first of the eight neighbours that is not wall. Neighbours outside the
    /// array are skipped, not treated as wall.
    /// </summary>
    private bool HasEmptyNeighbor(int i, int j)
    {
        // 八个邻近方向的偏移量
        int[] neighborI = { -1, -1, -1, 0, 0, 1, 1, 1 };
        int[] neighborJ = { -1, 0, 1, -1, 1, -1, 0, 1 };

        for (int k = 0; k < 8; k++)
        {
            int neighborRow = i + neighborI[k];
            int neighborCol = j + neighborJ[k];

            // 确保邻居坐标在数组范围内
            if (neighborRow >= 0 && neighborRow < mapArray2D.GetLength(0) && 
                neighborCol >= 0 && neighborCol < mapArray2D.GetLength(1))
            {
                // 如果邻近格子不是 1（不是墙壁），即可判定为开放区域（可能是走廊）
                if (mapArray2D[neighborRow, neighborCol] != 1)
                    return true;
            }
        }

        return false;
    }
    #endregion
    
    #region -——（A*寻路合规）地图占用性检查与修复——

    /// <summary>
    /// 判断一个位置是否为可站立的空地
    /// 检查中心点及其上下左右四个格子
    /// </summary>
    private bool IsClearLand(int i, int j, int requiredFuncId, int targetFloorID)
    {
        // 1. 功能区检查（传入 -1 表示不限制功能区）
        if (requiredFuncId != -1 && mapArray2DFunc[i, j] != requiredFuncId)
        {
            return false;
        }

        // 2. 检查中心点是否是我们想要的地板类型（背景/洞穴）
        if (mapArray2D[i, j] != targetFloorID)
        {
            // The four orthogonal neighbours below are read without bounds tests, so i and j must
            // lie at least one cell inside the grid.
            return false;
        }
        
        // 3. 上方、下方、左侧、右侧 的格子必须都是当前的地板
        if (mapArray2D[i+1, j] == targetFloorID && 
            mapArray2D[i-1, j] == targetFloorID && 
            mapArray2D[i, j+1] == targetFloorID && 
            mapArray2D[i, j-1] == targetFloorID)
        {
            return true; // 中心点及其上下左右 5 个格子都满足条件，合法！
        }
        
        return false; // 上下左右有任何一个位置不是地板，则判定为非法
    }
    #endregion
   
    #region -——放置角色(寻路)——

    /// <summary>
    /// Places the heroes at a given cell directly, without the area checks of PlaceHeroCoroutine.
    /// Both heroes are reparented under the heroes group and the camera root jumps to the spot at z
    /// -10.
    /// </summary>
    public void PlacePlayer(int i, int j)
    {
    heroBirthPlace = new Vector2(i * cellWidth, j * cellWidth);
    heroP1.transform.parent = heroes.transform;
    heroP1.transform.position = heroBirthPlace;
    if (heroP2 != null)
    {
        heroP2.transform.parent = heroes.transform;
        heroP2.transform.position = heroBirthPlace;
    }
    theCamera.GetComponent<Basic_Camera>().rootTrans.transform.position = new Vector3(heroBirthPlace.x, heroBirthPlace.y, -10);
    }



/// <summary>
/// Finds a spawn cell in two passes: first inside requiredFuncId, then on any function code. Cave,
/// skybridge and caveboss plans go straight to an unrestricted search on platform code 2. If both
/// passes fail, the heroes stay where they were and an error is logged.
/// </summary>
public IEnumerator PlaceHeroCoroutine(PlacementDirection direction, int requiredFuncId)
{
    // 地板类型映射
    int targetFloorID = 0; // 背景类型(0)或平台(2)
    
    if (mapPlan == "cave" || mapPlan == "skybridge" || mapPlan == "caveboss")
    {
        // 这些方案只在平台地面上出生，且不限制功能区
        targetFloorID = 2;
        requiredFuncId = -1;
    }

    if (direction == PlacementDirection.Random)
    {
        // 生成 [1, 5) 的随机策略枚举：Bottom, Top, Left, Right
        direction = (PlacementDirection)UnityEngine.Random.Range(1, 5);
    }

    // Only hero 1 is reparented here; SetHeroPositionAndExit moves hero 2 without reparenting it.
    heroP1.transform.parent = heroes.transform;
    bool found = false;

    // 1. 第一次搜索：尝试在指定的“功能区”下寻找
    yield return StartCoroutine(SearchSpot(direction, requiredFuncId, targetFloorID, (success) => {
        found = success;
    }));

    // 2. 回退机制：如果没找到安全点 (found=false)且我们有限制功能区
    if (!found && requiredFuncId != -1)
    {
        Debug.LogWarning($"[PlaceHero] 无法在功能区 {requiredFuncId} 找到出生点，尝试在任意合法地面放置...");
        yield return StartCoroutine(SearchSpot(direction, -1, targetFloorID, (success) => {
            found = success;
        }));
    }

    // 3. 最终兜底检查
    if (!found)
    {
        Debug.LogError("[PlaceHero] 严重错误：全地图未找到任何合法的 3x3 安全出生区域！");
    }
}

    /// <summary>
    /// Scans rows of j from bottom to top (FromBottom, FromLeft, Shoreline) or top to bottom
    /// (FromTop, FromRight), always with i from left to right, so Left and Right differ only in
    /// vertical order. Rows 1 to mapWidth-2 are covered. The first passing cell ends the search and
    /// the result goes to onResult.
    /// </summary>
    private IEnumerator SearchSpot(PlacementDirection dir, int reqFunc, int targetID, System.Action<bool> onResult)
    {
        bool foundInLoop = false;
        int checkCounter = 0;

        // 逻辑判断循环方向
        bool forwardJ = (dir == PlacementDirection.FromBottom || 
                         dir == PlacementDirection.FromLeft || 
                         dir == PlacementDirection.Shoreline);

        // 外层循环 (限制 counterJ 范围，确保 j 不会越界)
        for (int counterJ = 0; counterJ < mapWidth - 2; counterJ++)
        {
            int j = forwardJ ? counterJ + 1 : (mapWidth - 2 - counterJ);

            for (int i = 1; i < mapLength - 1; i++)
            {
                checkCounter++;
                
                // 核心检查
                if (IsAreaSafeForHero(i, j, reqFunc, targetID))
                {
                    // Shoreline keeps only cells whose lower neighbour has a different terrain
                    // code from targetID. With targetID 0, a floor cell standing on a wall row
                    // qualifies.
                    if (dir == PlacementDirection.Shoreline)
                    {
                        // 海岸线：下方仍是同类地面则继续寻找
                        if (mapArray2D[i, j - 1] == targetID) continue;
                    }
                    
                    SetHeroPositionAndExit(i, j);
                    foundInLoop = true;
                    // break leaves only the inner loop; the foundInLoop test after it ends the
                    // outer one.
                    break; 
                }
                
                // 每检查 200 个格子 yield 一次，分散单帧压力
                if (checkCounter % 200 == 0)
                {
                    // Cells that pass the safety test are counted too. Yielding every 200 checks
                    // keeps a full-map search with no result from stalling one frame.
                    yield return null;
                }
            }
            if (foundInLoop) break;
        }

        // 返回结果给调用者
        onResult?.Invoke(foundInLoop);
    }

    /// <summary>
    /// Accepts a cell when the required function matches at the centre and all nine cells are
    /// inside the grid, not wall (1) and not function 5 or 6. The terrain-match test applies only
    /// when targetID is not 0, so a floor search also accepts platform or void cells as long as
    /// they are not walls.
    /// </summary>
    private bool IsAreaSafeForHero(int x, int y, int reqFunc, int targetID)
    {
        // 1. 功能区检查
        if (reqFunc != -1 && mapArray2DFunc[x, y] != reqFunc)
        {
            return false;
        }

        // 2. 检查 3x3 范围
        for (int offsetX = -1; offsetX <= 1; offsetX++)
        {
            for (int offsetY = -1; offsetY <= 1; offsetY++)
            {
                int checkX = x + offsetX;
                int checkY = y + offsetY;

                // 边界安全：如果超界 (Index Out of Bounds)，绝对不放
                if (checkX < 0 || checkX >= mapLength || checkY < 0 || checkY >= mapWidth)
                {
                    return false; 
                }

                // 实际地图类型：墙不能站
                if (mapArray2D[checkX, checkY] == 1)
                {
                    return false;
                }

                // 功能检查：无论是几号区，只要是避障几何体 (5, 6)，就不能站
                if (mapArray2DFunc[checkX, checkY] == 5 || mapArray2DFunc[checkX, checkY] == 6)
                {
                    return false;
                }

                // 地形类型匹配检查 (目标为0背景或2平台)
                if (mapArray2D[checkX, checkY] != targetID && targetID != 0)
                {
                    return false;
                }
            }
        }
        return true;
    }

/// <summary>
/// Moves both heroes to the cell's lower-left world position and keeps the camera root at its
/// current z. Each hero is registered in inGameHeroes once.
/// </summary>
private void SetHeroPositionAndExit(int i, int j)
{
    heroBirthPlace = new Vector2(i * cellWidth, j * cellWidth);
    heroP1.transform.position = heroBirthPlace;

    // 只有当 P2 不为空时才处理 P2
    if (heroP2 != null)
    {
        heroP2.transform.position = heroBirthPlace;
        if (!inGameHeroes.Contains(heroP2))
        {
            inGameHeroes.Add(heroP2);
        }
    }

    theCamera.GetComponent<Basic_Camera>().rootTrans.transform.position =
        new Vector3(heroBirthPlace.x, heroBirthPlace.y, theCamera.transform.position.z);
    
    if (!inGameHeroes.Contains(heroP1))
    {
        inGameHeroes.Add(heroP1);
    }
}


    #endregion

    #region -——(A*寻路合规)创建地图预制体和状态——

    /// <summary>
    /// Turns one cell into scene objects. Walls (1 not tagged water) and platforms (2) reuse
    /// MapManager's prebuilt grid bricks by activating them and setting isPlatform. Function 4 and
    /// 8 instantiate style prefabs under grounds, void (3) takes an air collider from the pool, and
    /// road (7) adds a bridge plate. One cell can match several branches, for example a wall with
    /// function 4 gets both a brick and a special prefab.
    /// </summary>
    void MapBlockCreate(int i, int j)
    {
        // 墙体
        if (mapArray2D[i, j] == 1 && mapArray2DFunc[i, j] != 8)
        {
            mapObjArray.Add(MapManager.Instance._mapGrid[i, j].gameObject);
            MapManager.Instance._mapGrid[i, j].isPlatform = false;
            MapManager.Instance._mapGrid[i, j].gameObject.SetActive(true);
        }

        if (mapArray2DFunc[i, j] == 4 && managerPack.brickSp != null)
        {
            Vector2 pos1 = new Vector2(i * cellWidth, j * cellWidth);
            GameObject gameObject = Instantiate(managerPack.brickSp, pos1, this.transform.rotation);
            gameObject.transform.SetParent(grounds.transform);
            // Scale factor cellWidth/5: with cellWidth 5 the prefab keeps its authored size, and
            // with 10 it doubles.
            Vector3 Vector3 = new Vector3(cellWidth / 5, cellWidth / 5, cellWidth / 5);
            gameObject.transform.localScale = Vector3;
        }

        // 云层
        if (mapArray2D[i, j] == 2)
        {
            platformObjArray.Add(MapManager.Instance._mapGrid[i, j].gameObject);
            MapManager.Instance._mapGrid[i, j].isPlatform = true;
            MapManager.Instance._mapGrid[i, j].gameObject.SetActive(true);
        }

        if (mapArray2DFunc[i, j] == 8 && managerPack.brickWater != null)
        {
            Vector2 pos1 = new Vector2(i * cellWidth, j * cellWidth);
            GameObject gameObject = Instantiate(managerPack.brickWater, pos1, this.transform.rotation);
            gameObject.transform.SetParent(grounds.transform);
            Vector3 Vector3 = new Vector3(cellWidth / 5, cellWidth / 5, cellWidth / 5);
            gameObject.transform.localScale = Vector3;
        }

        // 虚空
        if (mapArray2D[i, j] == 3)
        {
            Vector2 pos1 = new Vector2(i * cellWidth, j * cellWidth);
            GameObject gameObject = ObjectPoolManager.Instance.GetObject(
                MapManager.Instance.airCollider, pos1, Quaternion.identity);

            
            Vector3 Vector3 = new Vector3(cellWidth / 5, cellWidth / 5, cellWidth / 5);
            gameObject.transform.localScale = Vector3;
            airColliderObjArray.Add(gameObject);
            gameObject.transform.SetParent(airColliders.transform);
            // A void cell right above a platform turns off its downward collider. The test j - 1 >
            // 0 leaves out row 1 as well as row 0.
            if (j - 1 > 0 && mapArray2D[i, j - 1] == 2)
            {
                gameObject.GetComponent<AirCollider>().downCollider.SetActive(false);
            }
        }

        if (mapArray2DFunc[i, j] == 7 && managerPack.bridgePlate != null)
        {
            Vector2 pos1 = new Vector2(i * cellWidth, j * cellWidth);
            GameObject gameObject = Instantiate(managerPack.bridgePlate, pos1, this.transform.rotation);
            gameObject.transform.SetParent(environments.transform);
        }
    }
    /// <summary>
    /// 自动识别并标记邻近核心墙（功能 5）的墙体（1）为边缘墙（6）。
    /// </summary>
    /// <param name="mapArray2D">核心地图类型数组（如 0:空地, 1:墙, 3:虚空）</param>
    /// <param name="mapArray2DFunc">边缘墙功能变更数组（如 5:核心墙, 6:边缘墙）</param>
    /// <param name="mapLength">地图长度 (X轴)</param>
    /// <param name="mapWidth">地图宽度 (Y轴)</param>
    public void MarkEdgeWalls(int[,] mapArray2D, int[,] mapArray2DFunc, int mapLength, int mapWidth)
    {
        // 8方向邻近偏移量：左上, 上, 右上, 左, 右, 左下, 下, 右下
        int[] offsetX = { -1, -1, -1, 0, 0, 1, 1, 1 };
        int[] offsetY = { -1, 0, 1, -1, 1, -1, 0, 1 };

        // 遍历矩阵，x 向右递增，y 垂直向后递增
        for (int x = 0; x < mapLength; x++)
        {
            for (int y = 0; y < mapWidth; y++)
            {
                // 1. 判断当前节点是否为墙（1），且不是已定义的核心墙（5）
                if (mapArray2D[x, y] == 1 && mapArray2DFunc[x, y] != 5)
                {
                    // Tags are written in place, and a wall just changed to 6 is no longer 5, so
                    // promotion never chains: only walls with a direct code-5 neighbour become 6.
                    bool isAdjacentEdgeWall = false;

                    // 2. 遍历周围 8 个邻近格子
                    for (int i = 0; i < offsetX.Length; i++)
                    {
                        int nx = x + offsetX[i];
                        int ny = y + offsetY[i];

                        // 3. 边界安全检查：确保周边检测不会脱离矩阵边界 (防止 IndexOutOfBoundsException)
                        if (nx >= 0 && nx < mapLength && ny >= 0 && ny < mapWidth)
                        {
                            // 如果周边格子是【核心墙（5）】
                            if (mapArray2DFunc[nx, ny] == 5)
                            {
                                isAdjacentEdgeWall = true;
                                break; // 只要有一个邻居满足，就可以直接判定并退出邻居遍历
                            }
                        }
                    }

                    // 4. 自动转换标签：如果四周有核心墙，转化为【边缘墙（6）】
                    if (isAdjacentEdgeWall)
                    {
                        mapArray2DFunc[x, y] = 6;
                    }
                }
            }
        }
    }

    #endregion

    #region -——(A*寻路合规)地图方块重新检查(寻路修改)——

    /// <summary>
    /// Resets each MapManager grid brick and runs BrickSet and ColliderCheck on it over
    /// MapManager's own width and height, then does the same for each water brick, and finally runs
    /// CaculateSpaceMap. Apart from the yield at the start, the brick passes run within one frame.
    /// </summary>
    public IEnumerator MapBlockRecheck()
    {
        if (gameProgressScr.loadText)
        {
            gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . " ;
        }

        yield return null;
        for (int i = 0; i < MapManager.Instance.width; i++)
        {
            for (int j = 0; j < MapManager.Instance.height; j++)
            {
                MapManager.Instance._mapGrid[i, j].Reset();
                MapManager.Instance._mapGrid[i, j].BrickSet();
                MapManager.Instance._mapGrid[i, j].ColliderCheck();
            }
        }

        for (int i = 0; i < waterObjArray.Count; i++)
        {
            waterObjArray[i].GetComponent<SeaBrickSetting>().BrickSet();
            waterObjArray[i].GetComponent<SeaBrickSetting>().ColliderCheck();
        }

        mapCheckDone = true;

        if (mapCheckDone)
        {
            yield return StartCoroutine(CaculateSpaceMap());
        }
    }

    #endregion


/// <summary>
/// Creates scene objects for each cell, yielding and adding 0.1 to the loading progress every tenth
/// column. It then places the style's base ground under baseGround, starts the atmosphere loop if
/// none is playing, and chains into MapBlockRecheck.
/// </summary>
public IEnumerator MapInitialize()
{
    for (int i = 0; i < mapLength; i++)
    {
        for (int j = 0; j < mapLength; j++)
        {
            MapBlockCreate(i, j);
        }

        if (i % 10 == 0)
        {
            if (gameProgressScr.loadText)
            {
                gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . . " ;
            }

            yield return null;
            gameProgressScr.toLoadCurrent += 0.1f;
        }
    }

    // Centres the base ground parent on MapManager's grid: cellWidth 2 and a 50 by 40 grid put it
    // at (50, 40, 0).
    baseGround.transform.position = new Vector3(
        GlobalSettings.GamePlaySettings.mapScr.cellWidth * MapManager.Instance.width / 2,
        GlobalSettings.GamePlaySettings.mapScr.cellWidth * MapManager.Instance.height / 2, 0);
    // The instance is created at the origin and then given localPosition zero, so it ends up
    // exactly at the parent's position.
    GameObject gameObject2 = Instantiate(managerPack.baseGround, new Vector2(0, 0), transform.rotation);
    gameObject2.transform.SetParent(baseGround.transform);
    baseGroundMng = gameObject2.GetComponent<BaseGroundManager>();
    gameObject2.transform.localPosition = new Vector3(0, 0, 0);

    mapBlockDone = true;

    if (atSound == null)
    {
        atSound = AudioManager.Instance.PlayAtmosphere(GlobalSettings.GamePlaySettings.mapScr.chapterData.Atmosphere.name);
    }
    if (mapBlockDone)
    {
        yield return StartCoroutine(MapBlockRecheck());
    }
}

    #region 地图绘制

/// <summary>
/// Widens pinch points in two phases. For each floor cell in a snapshot, phase one finds walls on
/// opposite diagonals and opens one of them plus the two cells between it and the centre, choosing
/// the side at random. It also records cells pinched between walls left and right or above and
/// below. Phase two reopens one pinching wall of each recorded cell that is still wall.
/// </summary>
public IEnumerator FixNarrowPassages()
{
    // Floor status and the pinch record read the snapshot, so cells opened earlier in the pass do
    // not create new candidates. The diagonal-wall tests read the live map and do see earlier
    // openings.
    int[,] tempMap = (int[,])mapArray2D.Clone();
    List<Vector2Int> targetsToRepair = new List<Vector2Int>();
    
    // 阶段一：地对角错开法 (opened cells drop their wall tags, as in phase two)
    for (int i = 1; i < mapLength - 1; i++)
    {
        for (int j = 1; j < mapWidth - 1; j++)
        {
            if (tempMap[i, j] == 0)
            {
                // 情况 1：左下角卡住、右上角卡住的 / 结构
                if (mapArray2D[i - 1, j - 1] == 1 && mapArray2D[i + 1, j + 1] == 1)
                {
                    // A coin flip chooses which end of the diagonal to open, and the bounds tests
                    // decide whether the chosen side may be written at all.
                    if (UnityEngine.Random.Range(0, 2) == 0 && j > 1)
                    {
                        mapArray2D[i - 1, j - 1] = 0;
                        mapArray2DFunc[i - 1, j - 1] = 0;
                        mapArray2D[i, j - 1] = 0;
                        mapArray2DFunc[i, j - 1] = 0;
                        mapArray2D[i - 1, j] = 0;
                        mapArray2DFunc[i - 1, j] = 0;
                    }
                    else if (i < mapWidth -2)
                    {
                        mapArray2D[i + 1, j + 1] = 0;
                        mapArray2DFunc[i + 1, j + 1] = 0;
                        mapArray2D[i, j + 1] = 0; 
                        mapArray2DFunc[i, j + 1] = 0;
                        mapArray2D[i + 1, j] = 0;
                        mapArray2DFunc[i + 1, j] = 0;
                    }
                }
                
                // 情况 2：左上角卡住、右下角卡住的 \ 结构
                if (mapArray2D[i - 1, j + 1] == 1 && mapArray2D[i + 1, j - 1] == 1)
                {
                    if (UnityEngine.Random.Range(0, 2) == 0 && j > 1)
                    {
                        mapArray2D[i - 1, j + 1] = 0;
                        mapArray2DFunc[i - 1, j + 1] = 0;
                        mapArray2D[i - 1, j] = 0; 
                        mapArray2DFunc[i - 1, j] = 0;
                        mapArray2D[i, j + 1] = 0; 
                        mapArray2DFunc[i, j + 1] = 0;
                    }
                    else if (j < mapWidth - 2)
                    {
                        mapArray2D[i + 1, j - 1] = 0;
                        mapArray2DFunc[i + 1, j - 1] = 0;
                        mapArray2D[i + 1, j] = 0;
                        mapArray2DFunc[i + 1, j] = 0;
                        mapArray2D[i, j + 1] = 0;
                        mapArray2DFunc[i, j + 1] = 0;
                    }
                }
                
                // 标记纯十字夹缝
                bool isHorizontalNarrow = tempMap[i - 1, j] == 1 && tempMap[i + 1, j] == 1;
                bool isVerticalNarrow = tempMap[i, j - 1] == 1 && tempMap[i, j + 1] == 1;
                // A cell is queued even if phase one has already opened one of its pinching walls;
                // phase two checks the live map again before changing anything.
                if (isHorizontalNarrow || isVerticalNarrow)
                {
                    targetsToRepair.Add(new Vector2Int(i, j));
                }
            }
        }
    }

    // 阶段二：十字直角变异法 (扼杀最后残余的直角夹缝)
    foreach (var node in targetsToRepair)
    {
        int i = node.x;
        int j = node.y;

        if (mapArray2D[i - 1, j] == 1 && mapArray2D[i + 1, j] == 1)
        {
            if (UnityEngine.Random.Range(0, 2) == 0 && i > 1)
            {
                mapArray2D[i - 1, j] = 0;
                mapArray2DFunc[i - 1, j] = 0;
            }
            else if (i < mapLength - 2)
            {
                mapArray2D[i + 1, j] = 0;
                mapArray2DFunc[i + 1, j] = 0;
            }
        }

        if (mapArray2D[i, j - 1] == 1 && mapArray2D[i, j + 1] == 1)
        {
            if (UnityEngine.Random.Range(0, 2) == 0 && j > 1)
            {
                mapArray2D[i, j - 1] = 0;
                mapArray2DFunc[i, j - 1] = 0;
            }
            else if (j < mapWidth - 2)
            {
                mapArray2D[i, j + 1] = 0;
                mapArray2DFunc[i, j + 1] = 0;
            }
        }
    }
    yield return null;
}

/// <summary>
/// True when none of the four orthogonal neighbours equals noAround. Neighbours are read without
/// bounds tests, so i and j must lie at least one cell inside the grid.
/// </summary>
private bool IsValidNeighborhood(int i, int j, int noAround)
{
    return mapArray2D[i + 1, j] != noAround &&
           mapArray2D[i - 1, j] != noAround &&
           mapArray2D[i, j + 1] != noAround &&
           mapArray2D[i, j - 1] != noAround;
}
  /// <summary>
  /// Detects three small patterns with (i, j) as the lower-left cell. A floor diagonal pair with
  /// walls on the other diagonal returns the wall at (i, j+1), and the mirrored case returns (i,
  /// j). A plus of five walls centred on (i+1, j+1) with floor at the four corners of the 3x3
  /// returns that centre. No match returns (0, 0), which no match can produce because i and j must
  /// be above 2.
  /// </summary>
  public Vector2 RegularCheck(int i, int j)
    {
        if (i < mapLength - 2 && j < mapLength - 2&&i>2 &&j>2)
        {
            if (mapArray2D[i,j] == 0&&mapArray2D[i+1,j+1] == 0&&
                mapArray2D[i,j+1] == 1&&mapArray2D[i+1,j] == 1)
            {
                return new Vector2(i, j + 1);
            }

            if (mapArray2D[i,j] == 1&&mapArray2D[i+1,j+1] == 1&&
                mapArray2D[i,j+1] == 0&&mapArray2D[i+1,j] == 0)
            {
                return new Vector2(i, j );
            }

            if (mapArray2D[i,j] == 0 &&
                mapArray2D[i+2,j] == 0 &&
                mapArray2D[i,j+2] == 0 && 
                mapArray2D[i+2,j+2] == 0 &&
                
                mapArray2D[i+1,j+1] == 1 &&
                mapArray2D[i+1,j] == 1 &&
                mapArray2D[i+1,j+2] == 1 &&
                mapArray2D[i,j+1] == 1 &&
                mapArray2D[i+2,j+1] == 1
            
            )
            {
                return new Vector2(i+1, j + 1);

            }
        }
        return new Vector2(0, 0);
    }

    // --- 通路生成系统 ---
    public void CreateRoad(Vector2Int p1, Vector2Int p2, int width, bool allowDiagonal)
    {
        // Builds a wandering path from p1 to p2, then stamps it width cells wide as road: terrain
        // 0 with function 7.
        List<Vector2Int> path = GeneratePath(p1, p2, allowDiagonal);
        ApplyPathToMap(path, width);
    }

    private List<Vector2Int> GeneratePath(Vector2Int start, Vector2Int end, bool allowDiagonal)
    {
        List<Vector2Int> path = new List<Vector2Int>();
        Vector2Int current = start;
        path.Add(current);

        // Each step moves to the neighbour that scores closest to the end once its distance is
        // scaled by random noise, so the path wanders but trends toward the target. Steps are
        // capped at twice the cell count; after the cap or a dead end, a straight line finishes
        // the path, so it always ends at end.
        int maxSteps = mapWidth * mapLength * 2;
        int steps = 0;

        while (current != end && steps < maxSteps)
        {
            var directions = GetValidDirections(current, allowDiagonal);
            if (directions.Count == 0) break;

            var bestDirection = ChooseDirection(directions, current, end);
            current += bestDirection;
            path.Add(current);
            steps++;
        }

        if (current != end)
        {
            path.AddRange(GetStraightLine(current, end));
        }

        return path;
    }

    private List<Vector2Int> GetValidDirections(Vector2Int current, bool allowDiagonal)
    {
        var directions = new List<Vector2Int> 
        {
            Vector2Int.right, Vector2Int.left,
            Vector2Int.up, Vector2Int.down
        };

        if (allowDiagonal)
        {
            directions.AddRange(new[] {
                new Vector2Int(1, 1),
                new Vector2Int(1, -1),
                new Vector2Int(-1, 1),
                new Vector2Int(-1, -1)
            });
        }

        // Keeps only steps that stay inside the grid, bounding x by mapWidth and y by mapLength.
        return directions.FindAll(dir => 
        {
            Vector2Int next = current + dir;
            return next.x >= 0 && next.x < mapWidth &&
                   next.y >= 0 && next.y < mapLength;
        });
    }

    private Vector2Int ChooseDirection(List<Vector2Int> directions, Vector2Int current, Vector2Int end)
    {
        Vector2Int bestDir = directions[0];
        float minDist = float.MaxValue;

        List<Vector2Int> candidates = new List<Vector2Int>();
        foreach (var dir in directions)
        {
            Vector2Int next = current + dir;
            float d = Vector2Int.Distance(next, end);
            // Example: from (5,5) toward (10,5), right has distance 4 and left 6, so after noise
            // right scores 2.8 to 5.2 and left 4.2 to 7.8. Left can win when both draws fall in
            // the overlap, which is what bends the road.
            float error = UnityEngine.Random.Range(0.7f, 1.3f);
            float score = d * error;

            if (score < minDist)
            {
                minDist = score;
                candidates.Clear();
                candidates.Add(dir);
            }
            else if (score == minDist)
            {
                candidates.Add(dir);
            }
        }
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    private void ApplyPathToMap(List<Vector2Int> path, int width)
    {
        // Integer division gives radius 0 for width 1 or 2 (one cell), and 1 for width 3 or 4 (a
        // 3x3 stamp at each step). Only cells strictly inside the two-cell border are written.
        int radius = (width - 1) / 2;
        
        foreach (var position in path)
        {
            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    int checkX = position.x + x;
                    int checkY = position.y + y;

                    if (checkX > 1 && checkX < mapWidth-2 && checkY > 1 && checkY < mapLength-2)
                    {
                        mapArray2D[checkX, checkY] = 0;
                        mapArray2DFunc[checkX, checkY] = 7;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Steps diagonally while both axes differ, then straight. Example: from (0,0) to (3,1) it adds
    /// (1,1), (2,1) and (3,1), without the start cell.
    /// </summary>
    private List<Vector2Int> GetStraightLine(Vector2Int from, Vector2Int to)
    {
        var line = new List<Vector2Int>();
        Vector2Int current = from;
        while (current != to)
        {
            Vector2Int step = new Vector2Int(
                Mathf.Clamp(to.x - current.x, -1, 1),
                Mathf.Clamp(to.y - current.y, -1, 1)
            );
            current += step;
            line.Add(current);
        }
        return line;
    }

/// <summary>
/// Despite taking two radii, it samples along one ray at angle theta (radians) with a random
/// distance between R1 and R2. It makes up to 1000 draws until one rounds to a cell inside the grid
/// and within half a cell of that band. Example: theta 0, R1 2, R2 5 and centre (10,10) give cells
/// from (12,10) to (15,10). Bad radii, or no hit, return the centre clamped into the grid.
/// </summary>
public Vector2Int GetRandomPointInEllipse(float theta, int R1, int R2, int CX, int CY, int mapLength, int mapWidth)
{
    if (R1 < 0 || R2 < R1)
    {
        Debug.LogWarning("非法半径参数，使用安全值");
        return new Vector2Int(
            Mathf.Clamp(CX, 0, mapWidth - 1),
            Mathf.Clamp(CY, 0, mapLength - 1)
        );
    }

    // 2. 计算方向向量（使用三角函数确保分布均匀）
    float cosTheta = Mathf.Cos(theta);
    float sinTheta = Mathf.Sin(theta);
    
    // 3. 生成随机点（在R1-R2范围内）
    for (int i = 0; i < 1000; i++) // 最大尝试次数
    {
        float r = UnityEngine.Random.Range(R1, R2 + Mathf.Epsilon);
        float x = CX + r * cosTheta;
        float y = CY + r * sinTheta;
        
        // 4. 四舍五入取整并检查地图边界
        int finalX = Mathf.RoundToInt(x);
        int finalY = Mathf.RoundToInt(y);
        
        if (finalX >= 0 && finalX < mapWidth && 
            finalY >= 0 && finalY < mapLength)
        {
            // 5. 确保点在理论椭圆范围内（防止四舍五入导致的越界）
            Vector2 pos = new Vector2(finalX - CX, finalY - CY);
            float distance = pos.magnitude;
            
            if (distance >= R1 - 0.5f && distance <= R2 + 0.5f)
            {
                return new Vector2Int(finalX, finalY);
            }
        }
    }

    // 6. 保底方案：直接返回中心点或边界点
    return new Vector2Int(
        Mathf.Clamp(CX, 0, mapWidth - 1),
        Mathf.Clamp(CY, 0, mapLength - 1)
    );
}

/// <summary>
/// Reflects (x, y) through (a, b), adds a random offset of up to iError and jError each way
/// (inclusive), and clamps the result into the grid. Example: (3, 4) through (10, 10) gives (17,
/// 16) before the offset.
/// </summary>
public Vector2Int FindDiagonal(int x, int y, int a, int b, int iError, int jError)
{
    // 1. 计算对称点
    int symmetricI = 2 * a - x;
    int symmetricJ = 2 * b - y;

    // 2. 生成随机偏移
    int randomOffsetI = UnityEngine.Random.Range(-iError, iError + 1);
    int randomOffsetJ = UnityEngine.Random.Range(-jError, jError + 1);

    // 3. 计算带偏移的点
    int offsetI = symmetricI + randomOffsetI;
    int offsetJ = symmetricJ + randomOffsetJ;

    // 4. 边界检查
    int clampedI = Mathf.Clamp(offsetI, 0, mapWidth -1);
    offsetJ = Mathf.Clamp(offsetJ, 0, mapLength-1);

    // 5. 直接返回偏移点
    return new Vector2Int(clampedI, offsetJ);
}

/// <summary>
/// Repeats kMax sweeps over interior cells. Each wall cell with an open orthogonal neighbour is,
/// with probability p percent, carved into a room-sized rectangle of floor with function 2 and area
/// id 2. Carving happens in place, so a room opened early in a sweep exposes new edge walls to
/// cells scanned later in the same sweep.
/// </summary>
public IEnumerator EatEdge(int kMax,int p)
{
    int k=0;
    while(k<kMax)
    {
        for(int i=1;i<mapLength -1; i++)
        {
            for(int j=1;j<mapLength -1; j++)
            {
                if (EdgeWallCheck(i, j, 1))
                {
                    int num = UnityEngine.Random.Range(0, 100);
                    if (EdgeWallCheck(i, j, 0))
                    {
                        p = 90;
                    }

                    if (num < p)
                    {
                        EdgeWallAreaCheck(i, j, 1);
                        // Room size is Room scaled by a random factor. Example: Room (10, 8) with
                        // roomRandomRange (0.5, 1) gives widths 5 to 10 and heights 4 to 8 after
                        // flooring.
                        int w1 = Mathf.FloorToInt(Room.x * UnityEngine.Random.Range(roomRandomRange.x, roomRandomRange.y));
                        int h1 = Mathf.FloorToInt(Room.y * UnityEngine.Random.Range(roomRandomRange.x, roomRandomRange.y));
                        Map_MakeRect_ByCenter(new Vector2(i, j), w1, h1, 0, 2);

                        Map_MakeRectArea_ByCenter(new Vector2(i, j), w1, h1, 2);
                    }
                }
            }

            if (i % 10 == 0)
            {
                if (gameProgressScr.loadText)
                {
                    gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . ";
                }

                yield return null;
            }
        }

        k++;
    }
    
    Debug.Log("A2");
}

    //边缘墙体拓展
    private bool IsIsthmus(int i, int j)
    {
        // 判断是否为左右走向的地峡
        bool isHorizontalIsthmus = mapArray2D[i, j + 1] == 1 && mapArray2D[i, j - 1] == 1;

        // 判断是否为上下走向的地峡
        bool isVerticalIsthmus = mapArray2D[i + 1, j] == 1 && mapArray2D[i - 1, j] == 1;

        // 判断特殊地峡的左上、右下走向
        bool isSpecialIsthmus1 = mapArray2D[i - 1, j] == 1 && mapArray2D[i, j - 1] == 1 && mapArray2D[i - 1, j - 1] == 0;

        // 判断特殊地峡的右上、左下走向
        bool isSpecialIsthmus2 = mapArray2D[i + 1, j] == 1 && mapArray2D[i, j + 1] == 1 && mapArray2D[i + 1, j + 1] == 0;
        
        // 判断特殊地峡的左下、右上走向
        bool isSpecialIsthmus3 = mapArray2D[i - 1, j] == 1 && mapArray2D[i, j + 1] == 1 && mapArray2D[i - 1, j + 1] == 0;

        // 判断特殊地峡的右下、左上走向
        bool isSpecialIsthmus4 = mapArray2D[i + 1, j] == 1 && mapArray2D[i, j - 1] == 1 && mapArray2D[i + 1, j - 1] == 0;

        // 只有单一走向的直线地峡，或成对出现的特殊地峡才算
        return isHorizontalIsthmus != isVerticalIsthmus ||
               (isSpecialIsthmus1 && isSpecialIsthmus2) ||
               (isSpecialIsthmus3 && isSpecialIsthmus4);
    }

    /// <summary>
    /// Over kMax2 sweeps, a floor cell whose four orthogonal neighbours are floor becomes, with p
    /// percent chance, a single wall cell with function 3. Because a candidate needs floor on all
    /// four sides, a new pillar never touches another wall orthogonally.
    /// </summary>
    public IEnumerator MakeSingleWall(int kMax2,int p)
    {
        int k=0;
        while(k<kMax2)
        {
            for (int i = 1; i < mapLength - 1; i++)
            {
                for (int j = 1; j < mapWidth - 1; j++)
                {
                    if (GroundBrickCheck(i, j, 0) && UnityEngine.Random.Range(0, 100) < p)
                    {
                        Map_MakeRect_ByCenter(new Vector2(i, j), 1, 1, 1, 3);
                    }


                }

                if (i % 10 == 0)
                {
                    if (gameProgressScr.loadText)
                    {
                        gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . . " ;
                    }

                    yield return null;
                }

            }

            k++;
        }

        
        Debug.Log("A3");
    }

    /// <summary>
    /// Over kMax3 sweeps, a wall cell with floor on each side out to two cells grows, with 60%
    /// chance, into any of its four orthogonal neighbours, each added with 50% chance as wall with
    /// function 3. Cells in column 25 or row 25 are left alone.
    /// </summary>
    public IEnumerator DecorateSingleWall(int kMax3)
    {
        int k = 0;
        while (k < kMax3)
        {
            for (int i = 1; i < mapLength - 1; i++)
            {
                for (int j = 1; j < mapLength - 1; j++)
                {
                    if (SingleWallCheck(i, j, 1) && UnityEngine.Random.Range(0, 100) < 60)
                    {
                        if (i!=25&&j!= 25)
                        {
                            if (UnityEngine.Random.Range(0, 100) < 50)
                            {
                                Map_MakeRect_ByCenter(new Vector2(i, j + 1), 1, 1, 1, 3);
                            }

                            if (UnityEngine.Random.Range(0, 100) < 50)
                            {
                                Map_MakeRect_ByCenter(new Vector2(i, j - 1), 1, 1, 1, 3);
                            }

                            if (UnityEngine.Random.Range(0, 100) < 50)
                            {
                                Map_MakeRect_ByCenter(new Vector2(i + 1, j), 1, 1, 1, 3);
                            }

                            if (UnityEngine.Random.Range(0, 100) < 50)
                            {
                                Map_MakeRect_ByCenter(new Vector2(i - 1, j), 1, 1, 1, 3);
                            }
                        }
                    }
                }

                if (i % 10 == 0)
                {
                    if (gameProgressScr.loadText)
                    {
                        gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . . .";
                    }

                    yield return null;
                }
            }

            k++;
        }

        Debug.Log("A4");
    }

    /// <summary>
    /// Makes kMax5 tries, one frame apart, to drop a floor rectangle of 2 to 5 by 2 to 5 cells with
    /// function 4 near the map centre, at offsets from -10 to 9 cells on each axis. A rectangle is
    /// placed only when the chosen cell is floor and a p percent roll succeeds.
    /// </summary>
    public IEnumerator MakeSpecialGround(int kMax5,int p)
    {
        int k = 0;
        while (k < kMax5)
        {
            if (gameProgressScr.loadText)
            {
                gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . ";
            }

            yield return null;
            int i = mapLength / 2 + UnityEngine.Random.Range(-10, 10);
            int j = mapWidth / 2 + UnityEngine.Random.Range(-10, 10);
            if (mapArray2D[i, j] == 0)
            {
                int w1 = UnityEngine.Random.Range(2, 6);
                int h1 = UnityEngine.Random.Range(2, 6);
                if (UnityEngine.Random.Range(0, 100) < p)
                {
                    Map_MakeRect_ByCenter(new Vector2(i, j), w1, h1, 0, 4);
                }
            }

            k++;
        }

        Debug.Log("A5");
    }

    // 丰富边缘
    public IEnumerator DecorateEdge(int kMax7)
    {
        // EdgeWallCheck with type -1 matches only cells whose terrain code is -1. Each match has a
        // 10% chance of stamping a room-sized rectangle that keeps code -1 and takes function 4,
        // and each sweep ends with one yield.
        int k = 0;
        while (k < kMax7)
        {
            for (int i = 1; i < mapLength - 1; i++)
            {
                for (int j = 1; j < mapLength - 1; j++)
                {
                    if (EdgeWallCheck(i, j, -1) && UnityEngine.Random.Range(0, 100) < 10)
                    {
                        int w1 = Mathf.FloorToInt(Room.x * UnityEngine.Random.Range(roomRandomRange.x, roomRandomRange.y));
                        int h1 = Mathf.FloorToInt(Room.y * UnityEngine.Random.Range(roomRandomRange.x, roomRandomRange.y));
                        Map_MakeRect_ByCenter(new Vector2(i, j), w1, h1, -1, 4);
                    }
                }
            }

            if (gameProgressScr.loadText)
            {
                gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . . ";
            }

            yield return null;

            k++;
        }

        Debug.Log("A6-丰富边缘");
    }

    /// <summary>
    /// Collects interior cells with terrain inPoint whose world distance from pos is strictly
    /// between minDis and MaxDis and whose four orthogonal neighbours are not noAround, then
    /// returns one of them at random. Vector2.zero means none was found, which is also the world
    /// position of cell (0, 0).
    /// </summary>
    public Vector2 Find_FarPoint(Vector2 pos, float MaxDis, float minDis, int inPoint, int noAround)
    {
        List<Vector2> validPoints = new List<Vector2>();

        // 第一步：收集所有符合条件的点
        for (int i = 1; i < mapLength - 1; i++)
        {
            for (int j = 1; j < mapLength - 1; j++)
            {
                if (mapArray2D[i, j] == inPoint)
                {
                    Vector2 worldPos = new Vector2(i * cellWidth, j * cellWidth);
                    float distance = Vector2.Distance(pos, worldPos);

                    if (distance > minDis && distance < MaxDis)
                    {
                        if (IsValidNeighborhood(i, j, noAround))
                        {
                            validPoints.Add(worldPos);
                        }
                    }
                }
            }
        }

        // 第二步：从收集到的点中随机选择
        if (validPoints.Count > 0)
        {
            int randomIndex = UnityEngine.Random.Range(0, validPoints.Count);
            return validPoints[randomIndex];
        }

        // 第三步：无有效点时返回默认值
        return Vector2.zero;
    }

    /// <summary>
    /// Sets rows 0 to Top-1 of every column to Type; function codes are left unchanged.
    /// </summary>
    public void Map_MakeRect_ByTop(int Top,int Type)
    {
        for (int i = 0; i < mapLength; i++)
        {
            for (int j = 0; j < Top; j++)
            {
                mapArray2D[i, j] = Type;
            }
        }
    }

    /// <summary>
    /// Stamps a Length by Width rectangle whose lower-left corner is the centre minus the integer
    /// half-sizes, writing both terrain and function codes. The whole rectangle is skipped unless
    /// its corner is above 0 and its far edges stay below 50 on both axes, and the two outer rings
    /// of the grid are never written. Example: centre (10, 10) with 5 by 4 covers x 8..12 and y
    /// 8..11.
    /// </summary>
    public void Map_MakeRect_ByCenter(Vector2 Center, int Length,int Width,int Type,int Func)
    {
        // 计算长方形的起始坐标
        int X1 = Mathf.FloorToInt(Center.x) - Length / 2;
        int Y1 = Mathf.FloorToInt(Center.y) - Width / 2;

        // 确保长方形在地图范围内
        if (X1 > 0 && Y1 > 0 && X1 + Length < 50 && Y1 + Width < 50)
        {
            for (int i = X1; i < X1 + Length; ++i)
            {
                for (int j = Y1; j < Y1 + Width; ++j)
                {
                    if (i != 0 && j != 0 && i != mapLength - 1 && j != mapWidth - 1&&
                        i != 1 && j != 1 && i != mapLength - 2 && j != mapWidth - 2)
                    {
                        mapArray2D[i, j] = Type;
                        mapArray2DFunc[i, j] = Func;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Uses the same placement rule as Map_MakeRect_ByCenter but writes only mapArray2DArea.
    /// Reaching a border cell ends that column's inner loop with break, so the cells above it in
    /// that column stay unwritten.
    /// </summary>
    public void Map_MakeRectArea_ByCenter(Vector2 Center, int Length,int Width,int Type)
    {
        // 计算长方形的起始坐标
        int X1 = Mathf.FloorToInt(Center.x) - Length / 2;
        int Y1 = Mathf.FloorToInt(Center.y) - Width / 2;

        // 确保长方形在地图范围内
        if (X1 > 0 && Y1 > 0 && X1 + Length < 50 && Y1 + Width < 50)
        {
            for (int i = X1; i < X1 + Length; ++i)
            {
                for (int j = Y1; j < Y1 + Width; ++j)
                {
                    if (i == 0 || j == 0 || i == mapLength  || j == mapWidth ||
                        i == 1 || j == 1 || i == mapLength - 1 || j == mapWidth-1)
                    {
                        break;
                    }
                    mapArray2DArea[i, j] = Type;
                }
            }
        }
    }

    /// <summary>
    /// Walks from p1 along x to p2's column, then along y to p2's row, setting each visited cell to
    /// floor and each side cell to floor with a 3 in 5 chance. Each leg continues while the cell it
    /// stands on is floor; since every cell it steps into is set to floor, a leg in practice stops
    /// early only when its first cell is not floor.
    /// </summary>
    public void Map_MakeLRoad_BetweenCenter(Vector2 p1, Vector2 p2)
    {
        // 计算起始点
        int startX = Mathf.FloorToInt(p1.x);
        int startY = Mathf.FloorToInt(p1.y);

        // 先沿x轴移动，遇到非空地停止
        while (startX != Mathf.FloorToInt(p2.x) && mapArray2D[startX, startY] == 0)
        {
            // 向p2的x坐标靠近
            if (startX < Mathf.FloorToInt(p2.x))
            {
                startX++;
            }
            else
            {
                startX--;
            }

            // 设置当前点为路径
            mapArray2D[startX, startY] = 0;

            // 随机添加额外的路径
            if (UnityEngine.Random.Range(0, 5) < 3)
            {
                mapArray2D[startX, startY + 1] = 0;
            }

            if (UnityEngine.Random.Range(0, 5) < 3)
            {
                mapArray2D[startX, startY - 1] = 0;
            }
        }

        // 再沿y轴移动，遇到非空地停止
        while (startY != Mathf.FloorToInt(p2.y) && mapArray2D[Mathf.FloorToInt(p2.x), startY] == 0)
        {
            // 向p2的y坐标靠近
            if (startY < Mathf.FloorToInt(p2.y))
            {
                startY++;
            }
            else
            {
                startY--;
            }

            // 设置当前点为路径
            mapArray2D[Mathf.FloorToInt(p2.x), startY] = 0;

            // 随机添加额外的路径
            if (UnityEngine.Random.Range(0, 5) < 3)
            {
                mapArray2D[startX + 1, startY] = 0;
            }

             if (UnityEngine.Random.Range(0, 5) < 3)
            {
                mapArray2D[startX - 1, startY] = 0;
            }
        }
    }
    
/// <summary>
/// Repeats up to 10 passes until a pass changes nothing, yielding a frame after each pass that made
/// changes. Each pass widens floor choke points by opening one adjacent wall, breaks plus-shaped
/// walls that have floor diagonals by opening one arm, and removes walls with function below 5 that
/// touch other walls only diagonally.
/// </summary>
public IEnumerator FinalizeMapGeometry()
{
    Debug.Log("开始最终地图几何形状质检 (V15)...");

    int passes = 0;
    bool changesMade;
    do
    {
        changesMade = false;
        passes++;
        Debug.Log($"[质检 V15] 开始第 {passes} 轮全面修复...");

        // --- 1. 拓宽所有通路【瓶颈点】 ---
        int bottlenecksWidened = 0;
        for (int i = 1; i < mapLength - 1; i++)
        {
            for (int j = 1; j < mapWidth - 1; j++)
            {
                if (mapArray2D[i, j] == 0 && IsArticulationPoint(i, j))
                {
                    List<Vector2Int> candidates = new List<Vector2Int>();
                    if (mapArray2D[i + 1, j] == 1) candidates.Add(new Vector2Int(i + 1, j));
                    if (mapArray2D[i - 1, j] == 1) candidates.Add(new Vector2Int(i - 1, j));
                    if (mapArray2D[i, j + 1] == 1) candidates.Add(new Vector2Int(i, j + 1));
                    if (mapArray2D[i, j - 1] == 1) candidates.Add(new Vector2Int(i, j - 1));

                    if (candidates.Count > 0)
                    {
                        Vector2Int toClear = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                        mapArray2D[toClear.x, toClear.y] = 0;
                        // The opened wall takes the function code of the floor cell it widens, so
                        // it joins the same zone.
                        mapArray2DFunc[toClear.x, toClear.y] = mapArray2DFunc[i, j];
                        changesMade = true;
                        bottlenecksWidened++;
                    }
                }
            }
        }
        if (bottlenecksWidened > 0) Debug.Log($"[质检 V15] 第 {passes} 轮: 拓宽了 {bottlenecksWidened} 个通路瓶颈。");

        // --- 2. 消除所有十字墙体 ---
        int crossWallsRemoved = 0;
        for (int i = 1; i < mapLength - 1; i++)
        {
            for (int j = 1; j < mapWidth - 1; j++)
            {
                if (IsCenterOfCross(i, j))
                {
                    List<Vector2Int> candidates = new List<Vector2Int>();
                    candidates.Add(new Vector2Int(i + 1, j));
                    candidates.Add(new Vector2Int(i - 1, j));
                    candidates.Add(new Vector2Int(i, j + 1));
                    candidates.Add(new Vector2Int(i, j - 1));

                    // Any of the four arms may be chosen; the cleared arm takes the function of
                    // its first floor neighbour from GetAdjacentFloorFuncId.
                    Vector2Int toClear = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    mapArray2D[toClear.x, toClear.y] = 0;
                    mapArray2DFunc[toClear.x, toClear.y] = GetAdjacentFloorFuncId(toClear);
                    changesMade = true;
                    crossWallsRemoved++;
                }
            }
        }
        if (crossWallsRemoved > 0) Debug.Log($"[质检 V15] 第 {passes} 轮: 移除了 {crossWallsRemoved} 个十字墙体。");

        // --- 3. 清理所有孤立或畸形的墙体 ---
        // 只有当墙体不是重要的功能墙(ID < 5)时，才清理。
        int wallsCleaned = 0;
        for (int i = 1; i < mapLength - 1; i++)
        {
            for (int j = 1; j < mapWidth - 1; j++)
            {
                // Walls with function code 5 or higher are kept even when malformed.
                if (mapArray2D[i, j] == 1 && mapArray2DFunc[i, j] < 5 && IsMalformedWall(i, j))
                {
                    mapArray2D[i, j] = 0;
                    mapArray2DFunc[i, j] = GetAdjacentFloorFuncId(new Vector2Int(i, j));
                    changesMade = true;
                    wallsCleaned++;
                }
            }
        }
        if (wallsCleaned > 0) Debug.Log($"[质检 V15] 第 {passes} 轮: 清理了 {wallsCleaned} 个瑕疵墙体。");
        
        if (changesMade) yield return null;

    } while (changesMade && passes < 10);
    
    Debug.Log($"几何形状质检全部完成，共执行 {passes} 轮。");
}

/// <summary>
/// Returns true only when the wall has no wall among its four orthogonal neighbours but at least
/// one on a diagonal. Example: a wall at (5,5) with another at (6,6) and floor everywhere else is
/// malformed, while a wall with a wall above it is not. The two early returns cover straight
/// corridor walls, which already have orthogonal walls.
/// </summary>
private bool IsMalformedWall(int i, int j)
{
    // 如果是一条完美的水平走廊墙（左右都是空气，上下都是实体），则不是瑕疵
    if (mapArray2D[i - 1, j] == 0 && mapArray2D[i + 1, j] == 0 &&
        mapArray2D[i, j - 1] == 1 && mapArray2D[i, j + 1] == 1)
    {
        return false;
    }
    // 如果是一条完美的垂直走廊墙（上下都是空气，左右都是实体），则不是瑕疵
    if (mapArray2D[i - 1, j] == 1 && mapArray2D[i + 1, j] == 1 &&
        mapArray2D[i, j - 1] == 0 && mapArray2D[i, j + 1] == 0)
    {
        return false;
    }
    
    int orthogonalAir = 0;
    int diagonalAir = 0;
    for (int dx = -1; dx <= 1; dx++)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            if (dx == 0 && dy == 0) continue;
            if (mapArray2D[i + dx, j + dy] == 1)
            {
                if (dx == 0 || dy == 0) orthogonalAir++; else diagonalAir++;
            }
        }
    }
    // 只有当它只与对角方向的墙相连时，才返回 true
    return diagonalAir > 0 && orthogonalAir == 0;
}

/// <summary>
/// Finds the floor cells among the eight neighbours and floods from the first one with 8-way steps
/// that stay inside that set. If the flood misses any, the neighbours are not joined within the 3x3
/// ring except through the centre. Example: floor only above and below gives two groups and returns
/// true, and a full ring of floor returns false. Zero or one floor neighbour returns false.
/// </summary>
private bool IsArticulationPoint(int i, int j)
{
    List<Vector2Int> neighbors = new List<Vector2Int>();
    for (int dx = -1; dx <= 1; dx++)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            if (dx == 0 && dy == 0) continue;
            if (mapArray2D[i + dx, j + dy] == 0) neighbors.Add(new Vector2Int(i + dx, j + dy));
        }
    }
    if (neighbors.Count <= 1) return false;

    HashSet<Vector2Int> visited = new HashSet<Vector2Int>();
    Queue<Vector2Int> queue = new Queue<Vector2Int>();
    queue.Enqueue(neighbors[0]);
    visited.Add(neighbors[0]);

    while (queue.Count > 0)
    {
        Vector2Int current = queue.Dequeue();
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                if (dx == 0 && dy == 0) continue;
                Vector2Int nextNode = new Vector2Int(current.x + dx, current.y + dy);
                if (neighbors.Contains(nextNode) && !visited.Contains(nextNode))
                {
                    visited.Add(nextNode);
                    queue.Enqueue(nextNode);
                }
            }
        }
    }
    return visited.Count < neighbors.Count;
}

/// <summary>
/// Checks the cells above, below, right and left in that order and returns the function of the
/// first floor one, or 0 when none is floor.
/// </summary>
private int GetAdjacentFloorFuncId(Vector2Int wallPos)
{
    int[] dx = { 0, 0, 1, -1 };
    int[] dy = { 1, -1, 0, 0 };
    for (int i = 0; i < 4; i++)
    {
        int x = wallPos.x + dx[i];
        int y = wallPos.y + dy[i];
        if (x >= 0 && x < mapLength && y >= 0 && y < mapWidth && mapArray2D[x, y] == 0)
        {
            return mapArray2DFunc[x, y];
        }
    }
    return 0;
}

/// <summary>
/// Matches a wall whose four orthogonal neighbours are walls and whose four diagonals are floor: a
/// plus of five walls in an otherwise open 3x3. The bounds test at the top lets it be called on any
/// cell.
/// </summary>
private bool IsCenterOfCross(int i, int j)
{
    if (i <= 0 || i >= mapLength - 1 || j <= 0 || j >= mapWidth - 1) return false;
    
    // 检查当前点是否为墙壁
    if (mapArray2D[i, j] != 1) return false; 
    
    // 检查当前墙的十字(上下左右)是不是墙
    bool isCross = mapArray2D[i + 1, j] == 1 && mapArray2D[i - 1, j] == 1 && 
                   mapArray2D[i, j + 1] == 1 && mapArray2D[i, j - 1] == 1;
    
    // 检查当前墙的四个对角是不是地板
    bool isDiagonalEmpty = mapArray2D[i + 1, j + 1] == 0 && mapArray2D[i - 1, j - 1] == 0 &&
                           mapArray2D[i + 1, j - 1] == 0 && mapArray2D[i - 1, j + 1] == 0;
                           
    return isCross && isDiagonalEmpty;
}


    //地图安全检查(寻路反修改)
    public IEnumerator CloseBackRoom(Vector2 startGridPos)
{
    // 1. 初始化访问矩阵
    bool[,] reachable = new bool[mapLength, mapWidth];
    // Floods floor (code 0) from the start cell with 4-way steps, then turns every unreached floor
    // cell into wall. Platforms (2) and other codes are neither crossed nor changed, and function
    // codes keep their values. startGridPos is truncated to grid indices, not divided by
    // cellWidth.
    Queue<Vector2Int> queue = new Queue<Vector2Int>();
    
    // 2. 安全检查起始点
    Vector2Int startNode = new Vector2Int((int)startGridPos.x, (int)startGridPos.y);
    // A start outside the grid or on a wall ends the coroutine without changing the map.
    if (startNode.x < 0 || startNode.x >= mapLength || startNode.y < 0 || startNode.y >= mapWidth || mapArray2D[startNode.x, startNode.y] == 1)
    {
        Debug.LogWarning($"CloseBackRoom 失败: 起始点{startNode.x}，{startNode.y}无效{mapArray2D[startNode.x, startNode.y]}或在墙内！");
        yield break;
    }

    // 3. BFS 主函数：直接使用 4 方向偏移数组
    queue.Enqueue(startNode);
    // Cells are marked when enqueued, not when dequeued, so each cell enters the queue once.
    reachable[startNode.x, startNode.y] = true;
    
    int[] dx = { 0, 0, 1, -1 };
    int[] dy = { 1, -1, 0, 0 };
    int processedNodes = 0;

    while (queue.Count > 0)
    {
        Vector2Int current = queue.Dequeue();

        // --- 内联遍历 4 个邻居 ---
        for (int i = 0; i < 4; i++)
        {
            int nextXGrid = current.x + dx[i];
            int nextYGrid = current.y + dy[i];

            // 第一个 if：边界检查与可访问性
            if (nextXGrid >= 0 && nextXGrid < mapLength && nextYGrid >= 0 && nextYGrid < mapWidth)
            {
                // 第二个 if：去重且必须是地板可走
                if (!reachable[nextXGrid, nextYGrid] && mapArray2D[nextXGrid, nextYGrid] == 0)
                {
                    reachable[nextXGrid, nextYGrid] = true;
                    queue.Enqueue(new Vector2Int(nextXGrid, nextYGrid));
                }
            }
        }

        // 4. 每处理 500 个节点，等待下一帧一次，分散单帧耗时
        processedNodes++;
        // processedNodes counts dequeued cells, so a 2000-cell region yields 4 times.
        if (processedNodes % 500 == 0)
        {
            if (gameProgressScr.loadText)
            {
                gameProgressScr.loadText.text = GlobalSettings.GamePlaySettings.GetGameString(38) + " . . . " ;
            }
            yield return null;
        }
    }

    // 5. 循环回黑墙：执行关门动作
    for (int x = 0; x < mapLength; x++)
    {
        for (int y = 0; y < mapWidth; y++)
        {
            // 如果是地板但无法触达，则变回黑墙
            if (mapArray2D[x, y] == 0 && !reachable[x, y])
            {
                mapArray2D[x, y] = 1;
            }
        }
    }

    Debug.Log("A7 - CloseBackRoom (Fixed) Completed.");
}



    #endregion



    
    #region -——(A*寻路合规)重制地图(寻路修改)——

/// <summary>
/// Tears down the current level. It zeroes both grids in place, fully resets and deactivates every
/// MapManager brick, destroys the children of the scene groups and keeps only hero-type children
/// under heroes. It recycles air colliders, destroys enemies, chests, NPCs and queued characters,
/// empties the node and object lists, clears the pools and starts sp to unload assets.
/// </summary>
public void MapClear()
    {
        // Clearing ReStart first stops Update from calling Restart again on the next frame.
        ReStart = false;

        // 1. 安全重置数组内容 (复用内存，防止新建数组触发爆表 GC)
        if (mapArray2D != null)
        {
            // The arrays keep their size and only their values are reset, so they must still match
            // mapLength and mapWidth.
            for (int i = 0; i < mapLength; i++)
            {
                for (int j = 0; j < mapWidth; j++)
                {
                    mapArray2D[i, j] = 0;
                    mapArray2DFunc[i, j] = 0;
                }
            }
        }

        // 2. 清除格位对象
        for (int i = 0; i < MapManager.Instance.width; i++)
        {
            for (int j = 0; j < MapManager.Instance.height; j++)
            {
                WallBrickSetting brick = MapManager.Instance._mapGrid[i, j];
                if (brick != null)
                {
                    brick.FullReset();
                    brick.gameObject.SetActive(false);
                }
            }
        }

        // 3. 安全清理层级物体
        ClearTransformChildren(baseGround.transform);
        ClearTransformChildren(environments.transform);
        ClearTransformChildren(grounds.transform);
        ClearTransformChildren(waters.transform);
        ClearTransformChildren(dropThings.transform);
        ClearTransformChildren(deadBodies.transform);
        ClearTransformChildren(VFX.transform);
        ClearTransformChildren(chests.transform);
        // Bullets are destroyed with the same reverse loop as ClearTransformChildren.
        for (int i = bullets.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(bullets.transform.GetChild(i).gameObject);
        }
        // Children of the hero group are destroyed only when they are not of unit type Hero, so
        // the player heroes survive the level change.
        for (int i = heroes.transform.childCount - 1; i >= 0; i--)
        {
            Basic_CharactorController ch = heroes.transform.GetChild(i).GetComponent<Basic_CharactorController>();
            if (ch != null && ch.myUnitType != Basic_CharactorController.unitType.Hero) 
                Destroy(ch.gameObject);
        }

        for (int i = 0; i < airColliderObjArray.Count; i++)
        {
            if (airColliderObjArray[i] != null)
            {
                // Air colliders came from ObjectPoolManager in MapBlockCreate, so they are handed
                // back through Recycle, not destroyed.
                airColliderObjArray[i].GetComponent<RecyclableObject>().Recycle();
            }
        }
        
        // 安全销毁怪物
        foreach (GameObject item in enemyPutter.inGameEnemy)
        {
            // Destroyed entries compare equal to null in Unity, so enemies that are already gone
            // are skipped.
            if (item != null) Destroy(item);
        }

        // 安全销毁箱子
        foreach (GameObject item in enemyPutter.inGameChest)
        {
            if (item != null) Destroy(item);
        }

        // 安全销毁 NPC
        foreach (GameObject item in enemyPutter.inGameNpc)
        {
            if (item != null) Destroy(item);
        }

        // 统一、安全的延迟销毁列表处理
        foreach (var obj in pendingDestroyList)
        {
            if (obj != null)
            {
                Destroy(obj.gameObject);
            }
        }
        Debug.Log("正在执行彻底清理：销毁对象池中的所有缓存对象以释放内存...");
        if (ObjectPoolManager.Instance != null)
        {
            ObjectPoolManager.Instance.ClearAllPools();
        }
        BulletManager.ClearAll();
        // TrimExcess also releases list capacity, so each level's lists regrow from small
        // capacity.
        pendingDestroyList.Clear();
        pendingDestroyList.TrimExcess();
        // 4. 全量清除集合
        spaceMap = 0;
        
        mapObjArray.Clear();
        mapObjArray.TrimExcess();

        platformObjArray.Clear();
        platformObjArray.TrimExcess();

        environmentObjArray.Clear();
        environmentObjArray.TrimExcess();

        waterObjArray.Clear();
        waterObjArray.TrimExcess();

        airColliderObjArray.Clear();
        airColliderObjArray.TrimExcess();

        spaceNodes.Clear();
        spaceNodes.TrimExcess();

        wallNodes.Clear();
        wallNodes.TrimExcess();

        hallNodes.Clear();
        hallNodes.TrimExcess();

        roomNodes.Clear();
        roomNodes.TrimExcess();

        specialNodes.Clear();
        specialNodes.TrimExcess();

        outWallNodes.Clear();
        outWallNodes.TrimExcess();

        edgeWallNodes.Clear();
        edgeWallNodes.TrimExcess();
        
        inGameHeroes.Clear();
        inGameHeroes.TrimExcess();

        roadNodes.Clear();
        roadNodes.TrimExcess();

        xpecialNodes.Clear();
        xpecialNodes.TrimExcess();

        waterNodes.Clear();
        waterNodes.TrimExcess();

        KeyPoint.Clear();
        KeyPoint.TrimExcess();

        enemyPutter.inGameChest.Clear();
        enemyPutter.inGameChest.TrimExcess();

        enemyPutter.inGameEnemy.Clear();
        enemyPutter.inGameEnemy.TrimExcess();

        ObjectPoolManager.Instance.ClearAllPools();

        // sp is static but is started here, so it runs on this object. Its asset unload begins one
        // frame later, after the Destroy calls above have taken effect.
        StartCoroutine(sp());
    }


    /// <summary>
    /// 下一帧卸载未使用的资源并回收内存
    /// </summary>
    internal static IEnumerator sp()
    {
        // 等下一帧（确保对象真正被销毁）
        yield return null;
        
        // 卸载未使用的资源
        AsyncOperation unloadOp = Resources.UnloadUnusedAssets();
        
        // 等待卸载完成
        while (!unloadOp.isDone)
        {
            yield return null;
        }
        
        // 强制GC
        System.GC.Collect();
    }

#endregion

    #region -——底层状态读取——



    /// <summary>
    /// Unpauses the game, hides the cursor and refreshes BGM volume without changing which track
    /// plays.
    /// </summary>
    public void SetFree()
    {
        AudioManager.Instance.FreshBGMVolume();
        Debug.Log("进程自由");
        GlobalSettings.GamePlaySettings.isPause = false;
        Cursor.visible = false;
    }

    public void LvCheck()
    {
        // 游戏结束或通关时不再处理升级
        if (GlobalSettings.GamePlaySettings.inGameEvents.isGameOver ||
            GlobalSettings.GamePlaySettings.inGameEvents.isGameCompleted)
        {
            return;
        }

        // The upgrade manager is reached through the upgrade UI object. If the panel is already
        // open, each eligible hero joins its queue. Otherwise hero 1 takes the panel with hero 2
        // queued, or hero 2 takes it alone, and the game is paused with the cursor shown for card
        // selection.
        UpgradeManager manager = inGameScr.UpgradeUI.GetComponent<UpgradeManager>();

        // 把双人状态的局部实时布尔缓存提取，供底层逻辑与视觉分离双向调用
        bool isHero1Up = hero1Scr != null && hero1Scr.heroGrowthScr.isHeroUpgrade > 0;
        bool isHero2Up = hero2Scr != null && hero2Scr.heroGrowthScr.isHeroUpgrade > 0;

        // 如果没有任何玩家可以升级，强制终止方法，不弹窗
        if (!isHero1Up && !isHero2Up)
        {
            return;
        }

        // 底层排队注入
        if (inGameScr.UpgradeUI.activeSelf)
        {
            // 如果升级界面【已经在开着】，说明这是第二个玩家同时升级了！
            // 就把他加进强化对象队列里排队，不打扰当前的 UI 显示
            if (isHero1Up) manager.AddPlayerToQueue(hero1Scr);
            if (isHero2Up) manager.AddPlayerToQueue(hero2Scr);
            return;
        }

        // 如果升级界面还是关闭状态，就把第一个打开界面的玩家传进去
        // 同步把另一个玩家如果也升级了，塞进队列里排队
        if (isHero1Up)
        {
            manager.toHero = hero1Scr;
            if (isHero2Up) manager.AddPlayerToQueue(hero2Scr);
        }
        else if (isHero2Up)
        {
            manager.toHero = hero2Scr;
        }

        GlobalSettings.GamePlaySettings.isPause = true;

        // 停止战斗UI，弹出强化界面
        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(false);
        inGameScr.ShowUpgradeUI();
        inGameScr.UpUIAnima.ShowIn();

        manager.FreshPool();
        Cursor.visible = true; // 确保点击强化卡牌时光标可用
    }

    /// <summary>
    /// Advances progress before the transition. After a boss kill it moves to the next chapter,
    /// sets enemy density to 25, raises the fire threshold to the difficulty base plus 20 per
    /// chapter, swaps brick styles, stops the atmosphere loop and resets stage and enemy value;
    /// otherwise it adds one stage. It then reselects chapter data, shows the loading animation and
    /// restarts the level 0.4 s later.
    /// </summary>
    public void PreNextMap()
    {
        GlobalSettings.GamePlaySettings.inGameEvents.FightUI.SetActive(false);
        // ============ 进入黑屏和进度管理节点 ============
        if (GlobalSettings.GamePlaySettings.inGameEvents.isBossDead)
        {
            // 推进章节
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter += 1;

            // 调整下一关怪物投生密度
            enemyPutter.defaultCounts = 25f;
            // 提高下一关怪物的等级上限
            GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.maxFireThreshold =
                GlobalSettings.GamePlaySettings.gameProgressScr.difficultyManager.maxFireThreshold + GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter * 20;

            // 传入预处理生成好的砖块资源包
            MapManager.Instance.FreshBrickStyle(GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.chapterData[
                GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter].managerPack
                .brickStylePackage);

            // ---》大气音效
            if (atSound != null)
            {
                AudioManager.Instance.StopAtmosphere();
                atSound = null;
            }

            // 重置章节进度
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.enemyValue = 0;
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage = 0;

            GlobalSettings.GamePlaySettings.inGameEvents.isBossDead = false;
        }
        else
        {
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentStage++;
        }

        if (!GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            if (GlobalSettings.GamePlaySettings.inGameEvents.inTutorial)
            {
                managerPack = gameProgressScr.chapterManager.tutorialData.managerPack;
                chapterData = gameProgressScr.chapterManager.tutorialData;
            }
            else
            {
                managerPack =
                    gameProgressScr.chapterManager.chapterData[gameProgressScr.chapterManager.currentChapter]
                        .managerPack;
                chapterData = gameProgressScr.chapterManager.chapterData[gameProgressScr.chapterManager.currentChapter];
            }
        }
        else
        {
            managerPack = gameProgressScr.chapterManager.baseCampData.managerPack;
            chapterData = gameProgressScr.chapterManager.baseCampData;
        }

        // 检查是否需要洗牌（仅在第一章且不回营地时）
        if (GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager != null &&
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.currentChapter == 0 && !GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.goCamp)
        {
            // Shuffling happens only in chapter 0 outside camp. ResetMapFunc reads chapterData
            // from the chapter manager again when the level restarts, after this shuffle.
            GlobalSettings.GamePlaySettings.gameProgressScr.chapterManager.ShuffleChapters();
        }

        // 调用管理器来重载UI上的图片和文本
        GlobalSettings.GamePlaySettings.gameProgressScr.UpdateLoadingArtSprite();

        GlobalSettings.GamePlaySettings.gameProgressScr.loadingAnimator.ShowIn();
        AudioManager.Instance.PlaySFX(GlobalSettings.GamePlaySettings.gameProgressScr.changInAudio.name);
        // Example: with a difficulty base of 10 in chapter 2 the boss branch sets 50 and this line
        // makes it 53; ordinary stages add 3 each time.
        GlobalSettings.GamePlaySettings.gameProgressScr.inGameEvents.maxFireThreshold += 3f;
        GlobalSettings.GamePlaySettings.inGameEvents.sectionCount++;
        // 0.4秒后重启地图
        StartCoroutine(RestartLater());
    }
    
    IEnumerator RestartLater()
    {
        yield return PausableCoroutine.WaitForSeconds(0.4f);
        Restart();
    }

    /// <summary>
    /// Kills every living enemy that is not a boss through its own excuteKilled, skipping destroyed
    /// entries, so a boss fight can clear its adds without ending the boss.
    /// </summary>
    public void DeadAllEnemies()
    {
        for (int i = 0; i < enemyPutter.inGameEnemy.Count; i++)
        {
            if (enemyPutter.inGameEnemy[i] == null) continue;
            Basic_CharactorController ch = enemyPutter.inGameEnemy[i].GetComponent<Basic_CharactorController>();
            // 除boss外其他怪物
            if (ch.healthReal > 0 && ch.isAlive && ch.myUnitType != Basic_CharactorController.unitType.Boss)
            {
                ch.excuteKilled(ch);
            }
        }
    }
    #endregion

    /// <summary>
    /// Raised by ResetMapFunc each time a new generation is started.
    /// </summary>
    public event Action MapResetEvent;

    /// <summary>
    /// Polls ReStart every frame (MapClear clears it), adds to inGameTime only while inGame, and
    /// drives the delayed rescan.
    /// </summary>
    private void Update()
    {
        if (ReStart)
        {
            Restart();
        }

        if (inGame)
        {
            inGameTime += Time.deltaTime;
        }
        ScanFresh();
    }

    /// <summary>
    /// 异步扫描寻路
    /// </summary>
    public void ScanPath()
    {
        StartCoroutine(ScanPathAsync());
    }

    /// <summary>
    /// AstarPath.Scan runs to completion in place, so the scan and both log lines happen in the
    /// same frame; the yield only delays the coroutine's end.
    /// </summary>
    private IEnumerator ScanPathAsync()
    {
        Debug.Log("Starting A* Pathfinding scan...");
        // 使用正确的 A* 扫描 API
        astarPath.Scan();
        Debug.Log("A* Pathfinding scan completed!");
        yield return null;
    }

    /// <summary>
    /// Unsubscribes itself so it runs once per subscription, then clears _isScanning.
    /// </summary>
    private void OnGraphsUpdated(AstarPath path)
    {
        // 扫描完成回调
        AstarPath.OnGraphsUpdated -= OnGraphsUpdated;
        _isScanning = false;
    }

    /// <summary>
    /// Requests a full rescan 2 seconds later (Update ticks ScanFresh). A new request restarts the
    /// timer.
    /// </summary>
    public void ScanReset()
    {
        needScanPath = true;
        timer = 0f;
        gridScanTime = 2f;
    }

    /// <summary>
    /// timer advances every frame even with no scan pending, which is why ScanReset sets it to
    /// zero. A request made at time t scans on the first frame at or after t + 2 s.
    /// </summary>
    private void ScanFresh()
    {
        timer += Time.deltaTime;
        if (needScanPath && timer >= gridScanTime)
        {
            ScanPath();
            needScanPath = false;
            timer = 0f;
            gridScanTime = 2f;
        }
    }

    /// <summary>
    /// 修改指定世界坐标所在节点的可行走状态，并刷新其连接
    /// </summary>
    public void UpdateFree(Vector2 vec, bool b)
    {
        if (_gridGraph == null)
        {
            Debug.LogError("GridGraph is not initialized!");
            return;
        }

        Vector2 worldPos = new Vector2(vec.x, vec.y);
        // The grid cell comes from this object's local position divided by nodeSize.
        // CalculateConnectionsForCellAndNeighbours then rebuilds the links of that cell and its
        // neighbours, so the walkability change takes effect for pathfinding.
        Vector2Int gridPos = WorldToGridPosition(worldPos);
        GridNodeBase node = _gridGraph.GetNode(gridPos.x, gridPos.y);
        if (node != null)
        {
            node.Walkable = b;
            _gridGraph.CalculateConnectionsForCellAndNeighbours(gridPos.x, gridPos.y);
        }
    }

    // 世界坐标转网格坐标
    private Vector2Int WorldToGridPosition(Vector2 worldPos)
    {
        if (_gridGraph == null)
        {
            Debug.LogError("GridGraph is not initialized!");
            return Vector2Int.zero;
        }

        // Example: nodeSize 2 and local point (7.9, -0.1) give cell (3, -1); negative results are
        // not clamped.
        Vector2 localPos = transform.InverseTransformPoint(worldPos);
        int gridX = Mathf.FloorToInt(localPos.x / _gridGraph.nodeSize);
        int gridY = Mathf.FloorToInt(localPos.y / _gridGraph.nodeSize);
        return new Vector2Int(gridX, gridY);
    }

    /// <summary>
    /// 检查以 (x, y) 为中心的 3x3 范围内的格子是否全部属于合法地面，并且功能类型安全
    /// </summary>
    private bool Is3x3AreaClear(int x, int y, int mapW, int mapH, int targetFloorID)
    {
        // 如果该配置项允许站在水面，则水面检测不拦截
        bool canWaterSpawn = chapterData.isWaterGround;

        // chapterData is read without a null test, so it must be assigned before Find_Points or
        // GetFurthestSafePoint run. All nine cells must lie inside mapW by mapH, equal
        // targetFloorID, avoid water unless the chapter allows it, and avoid functions 3 and 11;
        // walls tagged 5 or 6 pass if their terrain code matches.
        for (int offsetX = -1; offsetX <= 1; offsetX++)
        {
            for (int offsetY = -1; offsetY <= 1; offsetY++)
            {
                int checkX = x + offsetX;
                int checkY = y + offsetY;

                // 边界安全检查
                if (checkX < 0 || checkX >= mapW || checkY < 0 || checkY >= mapH)
                {
                    return false; // 超出地图边界
                }

                // 第一个 if：地形类型校验 (除了中心点，邻居格子也必须符合目标地块)
                if (mapArray2D[checkX, checkY] != targetFloorID)
                {
                    return false;
                }

                // 第二个 if：水面检查
                int funcType = mapArray2DFunc[checkX, checkY];
                if (funcType == 8 && !canWaterSpawn)
                {
                    return false;
                }

                // 第三个 if：虚空(3) 或 调试墙(11) 不可放置
                if (funcType == 3 || funcType == 11)
                {
                    return false; // 范围内有功能性阻挡
                }
            }
        }
        return true; // 通过所有检查
    }




    /// <summary>
    /// 在 centerWorld 周围的指定区域内，使用 3x3 区域检查法查找合法的生成点。
    /// </summary>
    public Vector2[] Find_Points(
        int numberToFind,
        float minDistanceBetweenPoints,
        Vector2 centerWorld,
        float searchRadiusWorld,
        Vector2 protectPointWorld,
        float protectDistanceWorld,
        int targetFloorID = 0,
        HashSet<Vector2> excludedPoints = null)
    {
        List<Vector2> foundPoints = new List<Vector2>();
        if (mapArray2D == null || numberToFind <= 0) return foundPoints.ToArray();

        // Bounds come from the array's own dimensions, not from mapLength and mapWidth.
        int mapW = mapArray2D.GetLength(0);
        int mapH = mapArray2D.GetLength(1);

        // 中心网格坐标
        Vector2Int centerGrid = new Vector2Int(
            Mathf.FloorToInt(centerWorld.x / cellWidth),
            Mathf.FloorToInt(centerWorld.y / cellWidth)
        );

        // 扫描半径转换为网格单位
        int searchRadiusGrid = Mathf.CeilToInt(searchRadiusWorld / cellWidth);

        // Candidates are cell centres, (x + 0.5) * cellWidth, scanned over a square of ceil(radius
        // / cellWidth) cells each way and then trimmed to the circle. Example: cellWidth 2 and
        // radius 9 scan 5 cells each way from the centre cell.
        List<Vector2> initialCandidates = new List<Vector2>();

        // 第一遍遍历筛选 3x3 安全候选点
        for (int x = Mathf.Max(0, centerGrid.x - searchRadiusGrid); x <= Mathf.Min(mapW - 1, centerGrid.x + searchRadiusGrid); x++)
        {
            for (int y = Mathf.Max(0, centerGrid.y - searchRadiusGrid); y <= Mathf.Min(mapH - 1, centerGrid.y + searchRadiusGrid); y++)
            {
                // 判断 3x3 区域内是否全部为指定区块且无任何区域墙体阻挡
                if (Is3x3AreaClear(x, y, mapW, mapH, targetFloorID))
                {
                    // 生成点计算世界坐标
                    Vector2 candidatePos = new Vector2(
                        (x + 0.5f) * cellWidth,
                        (y + 0.5f) * cellWidth
                    );

                    // 碰撞与占用检测 (排除已放置过其他核心怪的区域)
                    if (excludedPoints != null)
                    {
                        // A candidate closer than three cell widths to any excluded point is
                        // dropped; with cellWidth 2 that is anything within 6 world units.
                        bool isOccupied = false;
                        foreach (var occupiedPos in excludedPoints)
                        {
                            // 设定 3 网格尺寸的物理安全距离
                            if (Vector2.Distance(candidatePos, occupiedPos) < (cellWidth * 3))
                            {
                                isOccupied = true;
                                break;
                            }
                        }
                        if (isOccupied) continue;
                    }

                    if (Vector2.Distance(candidatePos, centerWorld) <= searchRadiusWorld &&
                        Vector2.Distance(candidatePos, protectPointWorld) >= protectDistanceWorld)
                    {
                        initialCandidates.Add(candidatePos);
                    }
                }
            }
        }

        if (initialCandidates.Count == 0)
        {
            Debug.LogWarning("Find_Points: No initial candidate points found matching criteria (or all were excluded).");
            return foundPoints.ToArray();
        }

        // Fisher-Yates 乱洗候选池
        System.Random rng = new System.Random();
        int n = initialCandidates.Count;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            Vector2 temp = initialCandidates[k];
            initialCandidates[k] = initialCandidates[n];
            initialCandidates[n] = temp;
        }

        int maxAttempts = initialCandidates.Count * 2;
        int attemptsDone = 0;

        foreach (var candidate in initialCandidates)
        {
            if (foundPoints.Count >= numberToFind) break;
            attemptsDone++;
            if (attemptsDone > maxAttempts && numberToFind > foundPoints.Count)
            {
                Debug.LogWarning($"Find_Points: Reached max attempts ({maxAttempts}) but only found {foundPoints.Count}/{numberToFind} points meeting all distance criteria.");
                break;
            }

            // Greedy selection in shuffled order: a candidate is accepted when it is at least
            // minDistanceBetweenPoints from every point accepted so far. The outcome depends on
            // the shuffle, and fewer points than requested may be returned.
            bool isFarEnough = true;
            foreach (var foundPt in foundPoints)
            {
                if (Vector2.Distance(candidate, foundPt) < minDistanceBetweenPoints)
                {
                    isFarEnough = false;
                    break;
                }
            }

            if (isFarEnough)
            {
                foundPoints.Add(candidate);
            }
        }

        if (foundPoints.Count < numberToFind)
        {
            Debug.LogWarning($"Find_Points: Could only find {foundPoints.Count} out of {numberToFind} requested points satisfying all conditions.");
        }

        return foundPoints.ToArray();
    }

    /// <summary>
    /// Returns radians from -π to π measured from the +x axis; (0,0) to (0,1) gives about 1.571.
    /// </summary>
    public float GetAngleBetweenPoints(Vector2 pointA, Vector2 pointB)
    {
        Vector2 direction = pointB - pointA;
        float angle = Mathf.Atan2(direction.y, direction.x);

        return angle;
    }

    /// <summary>
    /// 检查指定类型的最低砖块。
    /// </summary>
    /// <param name="type">砖块类型。</param>
    /// <returns>最低砖块的行号。</returns>
    public int LowestBrickCheck(int type)
    {
        // Starts at mapLength as the not-found value, so a result equal to mapLength means no cell
        // of that type was seen.
        int minHeight = mapLength;
        for (int i = 0; i < mapLength; ++i)
        {
            for (int j = 0; j < mapLength; ++j)
            {
                if (mapArray2D[i, j] == type && j < minHeight)
                {
                    minHeight = j;
                }
            }
        }

        return minHeight;
    }

    /// <summary>
    /// 返回该墙体周边的某个区块
    /// </summary>
    public int EdgeWallAreaCheck(int i, int j, int type)
    {
        // Reads the four neighbours without bounds tests, so (i, j) must lie at least one cell
        // inside the grid. For a cell of the given type it returns the area id of the first open
        // neighbour, in the order j+1, j-1, i+1, i-1. It returns -1 when all four neighbours are
        // wall or the type does not match.
        if (mapArray2D[i, j] == type)
        {
            // 没有空气接触
            if (mapArray2D[i, j + 1] == 1 &&
                mapArray2D[i, j - 1] == 1 &&
                mapArray2D[i + 1, j] == 1 &&
                mapArray2D[i - 1, j] == 1
               )
            {
                return -1;
            }

            // 周圈是空气
            // 上
            if (mapArray2D[i, j + 1] != 1)
            {
                return mapArray2DArea[i, j + 1];
            }

            // 下
            if (mapArray2D[i, j - 1] != 1)
            {
                return mapArray2DArea[i, j - 1];
            }

            // 右
            if (mapArray2D[i + 1, j] != 1)
            {
                return mapArray2DArea[i + 1, j];
            }
            // 左
            else
            {
                return mapArray2DArea[i - 1, j];
            }
        }
        else
        {
            return -1;
        }
    }

    // 周围有无区域边缘墙体
    public bool EdgeWallCheck(int i, int j, int type)
    {
        // True when the cell has the given type and at least one orthogonal neighbour that is not
        // wall. EatEdge uses it with type 1 to find walls exposed to open space.
        if (mapArray2D[i, j] == type)
        {
            // 没有空气接触
            if (mapArray2D[i, j + 1] == 1 &&
                mapArray2D[i, j - 1] == 1 &&
                mapArray2D[i + 1, j] == 1 &&
                mapArray2D[i - 1, j] == 1
               )
            {
                return false;
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    public bool GroundBrickCheck(int i, int j, int type)
    {
        // True only when the cell has the given type and all four orthogonal neighbours are floor
        // (0), whatever type was asked for.
        if (mapArray2D[i, j] == type)
        {
            if (mapArray2D[i, j + 1] == 0 &&
                mapArray2D[i, j - 1] == 0 &&
                mapArray2D[i + 1, j] == 0 &&
                mapArray2D[i - 1, j] == 0
               )
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    public bool SingleWallCheck(int i, int j, int type)
    {
        // Extends GroundBrickCheck's test to two cells in each orthogonal direction, so it reads
        // up to i±2 and j±2; a cell of the given type needs two cells of margin from every edge.
        if (mapArray2D[i, j] == type)
        {
            if (mapArray2D[i, j + 1] == 0 &&
                mapArray2D[i, j - 1] == 0 &&
                mapArray2D[i + 1, j] == 0 &&
                mapArray2D[i - 1, j] == 0 & mapArray2D[i, j + 2] == 0 &&
                mapArray2D[i, j - 2] == 0 &&
                mapArray2D[i + 2, j] == 0 &&
                mapArray2D[i - 2, j] == 0
               )
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    public bool SingeSpaceCheck(int i, int j, int type)
    {
        // True for a cell of the given type that sits between walls either above and below or left
        // and right; && binds tighter than ||, so either pair is enough.
        if (mapArray2D[i, j] == type)
        {
            if (mapArray2D[i, j + 1] == 1 && mapArray2D[i, j - 1] == 1 || mapArray2D[i + 1, j] == 1 &&
                mapArray2D[i - 1, j] == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    public WallBrickSetting GetBrickAt(int x, int y)
    {
        // Bounds use mapLength and mapWidth while the bricks belong to MapManager's grid, so the
        // two grids must share dimensions for this lookup to stay in range.
        if (IsInBounds(x, y))
            return MapManager.Instance._mapGrid[x, y];
        return null;
    }

    // 辅助方法：检查是否在边界内
    public bool IsInBounds(int x, int y)
    {
        return x >= 0 && x < mapLength && y >= 0 && y < mapWidth;
    }
}
