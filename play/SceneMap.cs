// The start's World area, map part: what the scene holds for the procedural map — MapManager and
// its brick pool, the A* object with its 50x50 grid graph, the MapCreator with its containers and
// EnemyPutter, the battle fog, the in-game camera's follow settings, and the chapter data assets
// (ChapterData with style pack, environment, enemies, chests, NPCs, music and map plans) that
// ChapterManager hands to MapCreator.ResetMapFunc.
using System;
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Play
{
    public static partial class SceneBuilder
    {
        // ---- hand-offs published by the World area ----
        /// <summary>The scene's MapCreator (Gpc.mapCreator); InGame sets Map.inGameScr to its InGameEvents.</summary>
        public static MapCreator Map;
        /// <summary>The map's EnemyPutter; Items sets Putter.rewardChests to its reward chest prefabs.</summary>
        public static EnemyPutter Putter;
        /// <summary>The chest placement data every chapter uses; Items fills ChestData.chestSet.</summary>
        public static ChapterChestData ChestData;
        /// <summary>The store stage's NPC data (campfire set); Items adds its merchant to NpcData.npcSet.</summary>
        public static ChapterNPCData NpcData;
        /// <summary>World prefabs other areas may place: the portal, the campfire.</summary>
        public static GameObject PortalPrefab, CampFirePrefab;

        /// <summary>
        /// The World area's whole build runs through WorldMap.Build. Nothing else in this partial
        /// hook touches the scene.
        /// </summary>
        static partial void BuildMap() => WorldMap.Build();
    }

    /// <summary>Builds the map part of the scene (see the file comment).</summary>
    public static class WorldMap
    {
        /// <summary>
        /// World units per map cell. The same value sizes the A* nodes, MapCreator's cells and its
        /// corner offset, the tree's reach, the cloud spacing and the campfire's keepDis, so
        /// changing it moves all of them together.
        /// </summary>
        public const float CellWidth = 6.5f;
        /// <summary>
        /// Cells per side. The brick pool, the A* graph, MapCreator and the weather area all share
        /// it, so they cover the same 50x50 map; 50 × 6.5 gives 325 world units per side.
        /// </summary>
        public const int MapSize = 50;
        /// <summary>Map plans per chapter (normal, boss); water chapters get pools.</summary>
        static readonly (string normal, string boss, bool water)[] plans =
        {
            ("cave", "caveboss", false), ("skybridge", "caveboss", false), ("goldendesert", "goldendesert", false),
            ("snowcity", "snowcity", true), ("cave", "caveboss", true), ("skybridge", "caveboss", false), ("dungeon", "dungeon", false),
        };

        /// <summary>
        /// LayerMask.NameToLayer returns -1 when the project has no layer of that name, so every
        /// layer used here must exist in the project's tag and layer settings.
        /// </summary>
        static int Layer(string name) => LayerMask.NameToLayer(name);

        /// <summary>
        /// The order of steps matters. The shelf must exist before any prefab helper runs, the A*
        /// graph before MapCreator takes it, and the chapters come last because they read the
        /// portal, campfire, chest and NPC assets made at the start of BuildChapters.
        /// </summary>
        public static void Build()
        {
            // Begin clears the prefab cache and makes a fresh inactive shelf. Every Prefab call
            // parents to that shelf, so without this first call the shelf would be null.
            WorldParts.Begin();
            // SceneBuilder.Gpc must already have inGameRoot, cameraInScr and chapterManager, since
            // the build reads all three.
            var gpc = SceneBuilder.Gpc;

            // ---- brick pool (MapManager) ----
            var mapManagerObj = SceneBuilder.Root("MapManager", true, typeof(MapManager));
            SceneBuilder.Child(mapManagerObj, "Root");
            var mapManager = mapManagerObj.GetComponent<MapManager>();
            // Width and height match the graph and MapCreator, so one pooled brick lines up with
            // one grid node.
            mapManager.width = MapSize;
            mapManager.height = MapSize;
            // Brick() and AirColliderPrefab() are not cached through Once, so each call makes a
            // new shelf object; they are called only here.
            mapManager.brickPrefab = Brick();
            mapManager.airCollider = AirColliderPrefab();

            // ---- A* (its own root, active from the start so AstarPath.active is set) ----
            var astarObj = SceneBuilder.Root("AStar", true, typeof(AstarPath));
            var astar = astarObj.GetComponent<AstarPath>();
            // MapCreator receives this same graph object as gridScr, so the settings below are the
            // ones its scans use.
            var graph = astar.data.gridGraph;
            graph.width = MapSize;
            graph.depth = MapSize;
            // One node per map cell.
            graph.nodeSize = CellWidth;
            // lower-left corner at MapCreator's position (-cw/2, -cw/2): node (i, j) is centred on cell (i, j)
            graph.center = new Vector3(-CellWidth / 2 + MapSize * CellWidth / 2, -CellWidth / 2 + MapSize * CellWidth / 2, 0);
            // Bricks and water prefabs sit on the Wall layer and void colliders on AirCollider, so
            // a collision check against these two layers marks wall, water and void cells as
            // unwalkable.
            graph.collision.collisionCheck = true;
            graph.collision.mask = LayerMask.GetMask("Wall", "AirCollider");
            // The A* collision diameter is measured in nodes, so 0.8 × 6.5 gives a 5.2-unit check,
            // slightly inside a cell.
            graph.collision.diameter = 0.8f;

            // ---- MapCreator under the in-game root ----
            var mapObj = new GameObject("MapCreator");
            // The object is parented without keeping its world position. The line after it then
            // places it in world space.
            mapObj.transform.SetParent(gpc.inGameRoot.transform, false);
            // This is the same lower-left corner the graph centre is derived from. Moving one
            // without the other would shift the nodes off the cells.
            mapObj.transform.position = new Vector3(-CellWidth / 2, -CellWidth / 2, 0);
            var map = mapObj.AddComponent<MapCreator>();
            // The map is published twice: as SceneBuilder.Map for later areas and as
            // gpc.mapCreator for the game.
            SceneBuilder.Map = map;
            gpc.mapCreator = map;
            map.cellWidth = CellWidth;
            map.mapLength = MapSize;
            map.mapWidth = MapSize;
            map.astarPath = astar;
            // astarPath and gridScr both point at the A* object built above.
            map.gridScr = graph;
            map.isPutE = true;
            map.autoRestart = true;
            map.Hall = new[] { new Vector2(11, 10), new Vector2(9, 9), new Vector2(10, 8) };
            map.hallRandomRange = new Vector2(0.85f, 1.15f);
            map.Room = new Vector2(6, 5);
            map.roomRandomRange = new Vector2(0.8f, 1.2f);
            map.theCamera = SceneBuilder.InCamera;
            map.outGameCamera = SceneBuilder.OutCamera;
            map.gameProgressScr = gpc;
            // All object and node lists start empty rather than null, so MapCreator can add to
            // them from its first map.
            map.mapObjArray = new List<GameObject>();
            map.platformObjArray = new List<GameObject>();
            map.waterObjArray = new List<GameObject>();
            map.environmentObjArray = new List<GameObject>();
            map.airColliderObjArray = new List<GameObject>();
            map.inGameHeroes = new List<GameObject>();
            map.storeCenterPlace = new List<Vector2>();
            map.KeyPoint = new List<Vector2>();
            map.spaceNodes = new List<Vector2>(); map.hallNodes = new List<Vector2>(); map.roomNodes = new List<Vector2>();
            map.specialNodes = new List<Vector2>(); map.waterNodes = new List<Vector2>(); map.wallNodes = new List<Vector2>();
            map.outWallNodes = new List<Vector2>(); map.edgeWallNodes = new List<Vector2>(); map.roadNodes = new List<Vector2>();
            map.xpecialNodes = new List<Vector2>();
            // These containers are set by name through reflection. Each name must be a public
            // instance field of MapCreator that takes a GameObject: GetField returns null for any
            // other name, and SetValue then throws. A renamed field therefore breaks only at run
            // time.
            foreach (var name in new[] { "airColliders", "baseGround", "walls", "environments", "grounds", "waters", "dropThings",
                         "deadBodies", "chests", "heroes", "bullets", "VFX", "clouds" })
                typeof(MapCreator).GetField(name).SetValue(map, SceneBuilder.Child(mapObj, name));
            // the scene's area light; the chapter's light prefab (AreaLightManager) replaces it on each map
            map.areaLight = SceneBuilder.Child(mapObj, "AreaLight", typeof(Light2D));
            // The fog is a child of MapCreator, so it shares the map's offset.
            var fog = SceneBuilder.Child(mapObj, "BattleFog", typeof(SpriteRenderer));
            fog.GetComponent<SpriteRenderer>().material = Placeholders.Material("BattleFog");

            // ---- EnemyPutter with its unit and NPC groups ----
            var putterObj = SceneBuilder.Child(mapObj, "EnemyPutter", typeof(EnemyPutter));
            var putter = putterObj.GetComponent<EnemyPutter>();
            // The putter and the map are linked both ways, and the putter is also published for
            // the Items area.
            SceneBuilder.Putter = putter;
            map.enemyPutter = putter;
            putter.mapCreator = map;
            putter.enemies = SceneBuilder.Child(putterObj, "enemies");
            // The NPC group carries its own NpcManager. The enemies group is a plain container.
            putter.Npcs = SceneBuilder.Child(putterObj, "Npcs", typeof(NpcManager));
            putter.createFx = Effect("EnemyCreateFx");
            putter.rewardChests = new GameObject[0];

            // ---- the in-game camera follows the rig it sits on ----
            var cam = gpc.cameraInScr;
            // rootTrans and targetCamera both name the in-game camera, so the follow script moves
            // the same object it renders from.
            cam.rootTrans = SceneBuilder.InCamera.gameObject;
            cam.targetCamera = SceneBuilder.InCamera;
            cam.normalSize = 45f;
            cam.size = 0.5f;
            cam.followSpeed = 25f;
            cam.foucusScale = 1f;
            cam.foucusSpd = 5f;
            cam.whRate = 1f;
            cam.deltaDis = 4f;
            cam.gunShockRate = 1f;

            // ---- chapters ----
            BuildChapters(gpc.chapterManager);
        }

        // ---------------- chapter data ----------------
        static void BuildChapters(ChapterManager chapters)
        {
            // The chest asset, the NPC asset, the campfire and the portal are made before the
            // chapter loop because Chapter() and Environment() copy them into every chapter. Made
            // afterwards, those slots would be null.
            SceneBuilder.ChestData = ScriptableObject.CreateInstance<ChapterChestData>();
            SceneBuilder.ChestData.name = "ChapterChests";
            // Every chapter holds this one ChestData object, so when Items fills chestSet later,
            // the change reaches all of them.
            SceneBuilder.ChestData.chestSet = new ChapterChestData.chesttSetting[0];
            SceneBuilder.NpcData = ScriptableObject.CreateInstance<ChapterNPCData>();
            SceneBuilder.NpcData.name = "StoreNpcs";
            SceneBuilder.CampFirePrefab = CampFire();
            SceneBuilder.NpcData.campfire = SceneBuilder.CampFirePrefab;
            // The NPC list starts empty, and the campfire set just above is the single prefab that
            // CampFire() caches.
            SceneBuilder.NpcData.npcSet = new ChapterNPCData.npcSetting[0];
            SceneBuilder.PortalPrefab = Portal();

            // The array is indexed by chapter, so it must hold at least plans.Length (7) entries
            // or the loop throws.
            var enemyData = WorldEnemies.ChapterEnemies();
            // One ChapterData per plan entry.
            chapters.chapterData = new ChapterData[plans.Length];
            for (int i = 0; i < plans.Length; i++)
            {
                // Worked example: i = 3 gives "Chapter4", mapNameID 3004, "snowcity" for both
                // seeds, water ground, and pack "Pack4".
                var c = Chapter("Chapter" + (i + 1), 3001 + i, plans[i].normal, plans[i].boss, plans[i].water, Pack("Pack" + (i + 1)), enemyData[i]);
                chapters.chapterData[i] = c;
            }
            // One empty enemy asset is shared by the base camp and the tutorial.
            var campEnemies = ScriptableObject.CreateInstance<ChapterEnemyData>();
            campEnemies.name = "CampEnemies";
            campEnemies.enemiesSet = new ChapterEnemyData.enemySetting[0];
            campEnemies.BossComingVaule = float.MaxValue;
            chapters.baseCampData = Chapter("BaseCamp", 3010, "basecamp", "basecamp", false, Pack("PackCamp"), campEnemies);
            // Only the base camp's chest data is swapped for the camp buildings. The tutorial
            // keeps the shared ChestData.
            chapters.baseCampData.chestData = CampBuildings();
            // The tutorial reuses the cave plans and the camp's enemy asset under its own name and
            // pack.
            chapters.tutorialData = Chapter("Tutorial", 3011, "cave", "caveboss", false, Pack("PackTutorial"), campEnemies);
        }

        /// <summary>
        /// The camp's buildings, one per building screen InGameUIManager opens (weapon warehouse, skill and
        /// mutation research, relic research), each in its own ring of cells around the heroes' birth so
        /// that no two stand on one spot, all beyond the camp portal's ring (up to 6 cells).
        /// </summary>
        static ChapterChestData CampBuildings()
        {
            // A separate chest asset, so the buildings never enter the shared chestSet that Items
            // fills.
            var d = ScriptableObject.CreateInstance<ChapterChestData>();
            d.name = "CampBuildings";
            // countRange (1,1) and maxCount 1 give exactly one of each building. from and to go
            // into birPrc and birPrcFast, and each building gets its own pair: 7–8, 9–10, 11–12.
            ChapterChestData.chesttSetting Set(InGameUIManager.BuildingUIType type, int nameId, int from, int to) => new ChapterChestData.chesttSetting
            {
                chestType = Building(type, nameId), countRange = new Vector2(1, 1), maxCount = 1, birPrc = from, birPrcFast = to,
                mySurroundType = ChapterChestData.chesttSetting.surroundType.无, mapType = ChapterChestData.chesttSetting.surroundType.空地,
            };
            // Three entries, one per BuildingUIType the camp offers.
            d.chestSet = new[]
            {
                Set(InGameUIManager.BuildingUIType.Warehouse, 336, 7, 8),
                Set(InGameUIManager.BuildingUIType.SkillGrowth, 334, 9, 10),
                Set(InGameUIManager.BuildingUIType.RelicGrowth, 338, 11, 12),
            };
            return d;
        }

        /// <summary>
        /// Each call makes a new ChapterData with a new environment asset. The props, trees,
        /// weather, light and portal inside that environment are Once-cached, so every chapter
        /// points at the same prefabs.
        /// </summary>
        static ChapterData Chapter(string name, int nameId, string normal, string boss, bool water, MapManagerPack pack, ChapterEnemyData enemies)
        {
            var c = ScriptableObject.CreateInstance<ChapterData>();
            c.name = name;
            c.mapNameID = nameId;
            c.managerPack = pack;
            c.envirData = Environment(name);
            c.enemyData = enemies;
            c.chestData = SceneBuilder.ChestData;
            c.npcData = SceneBuilder.NpcData;
            // Each clip is named after the chapter, e.g. "Chapter1_Music", and asked for with its
            // length in seconds.
            c.backgroundMusic = Placeholders.Clip(name + "_Music", 30f);
            c.Atmosphere = Placeholders.Clip(name + "_Atmosphere", 10f);
            c.bossMusic = Placeholders.Clip(name + "_BossMusic", 30f);
            c.bossDeadMusic = Placeholders.Clip(name + "_BossDead", 5f);
            c.mapSeedNormal = normal;
            c.mapSeedBoss = boss;
            c.isWaterGround = water;
            return c;
        }

        /// <summary>
        /// Tiles, water and base ground are cached by a name that starts with the pack name, so
        /// each pack gets its own prefabs. "Pack1_Water" and "Pack2_Water" are separate objects.
        /// </summary>
        static MapManagerPack Pack(string name)
        {
            var p = ScriptableObject.CreateInstance<MapManagerPack>();
            p.name = name;
            p.brickSp = Tile(name + "_SpecialGround");
            p.brickWater = Water(name + "_Water");
            p.bridgePlate = Tile(name + "_Bridge");
            p.baseGround = BaseGround(name + "_BaseGround");
            // BrickStyle is not cached, so each pack gets a new sprite package.
            p.brickStylePackage = BrickStyle(name + "_Bricks");
            p.stepAudio = new[] { Placeholders.Clip("Step", 0.2f) };
            p.stepAudioWater = new[] { Placeholders.Clip("StepWater", 0.2f) };
            p.stepAudioSpecial = new[] { Placeholders.Clip("StepSpecial", 0.2f) };
            return p;
        }

        /// <summary>
        /// Sprite names are prefixed with the package name; for "Pack1_Bricks" the top sprite is
        /// "Pack1_Bricks_middleTop". The break effect and rubble tile are cached, so all packages
        /// share them.
        /// </summary>
        static WallBrickSpritePackage BrickStyle(string name)
        {
            var s = ScriptableObject.CreateInstance<WallBrickSpritePackage>();
            s.name = name;
            // Wraps one sprite in the array that the multi-sprite fields take.
            Sprite[] One(string n) => new[] { Placeholders.Sprite(name + "_" + n) };
            s.middleShadow = One("middleShadow"); s.middleFacade = One("middleFacade"); s.middleTop = One("middleTop");
            s.boundaryTop = One("boundaryTop"); s.rightB = One("rightB"); s.leftB = One("leftB"); s.upB = One("upB"); s.downB = One("downB");
            s.leftShadow = Placeholders.Sprite(name + "_leftShadow"); s.rightShadow = Placeholders.Sprite(name + "_rightShadow");
            s.leftFacade = Placeholders.Sprite(name + "_leftFacade"); s.rightFacade = Placeholders.Sprite(name + "_rightFacade");
            s.corner = Placeholders.Sprite(name + "_corner"); s.leftUp = Placeholders.Sprite(name + "_leftUp");
            s.rightUp = Placeholders.Sprite(name + "_rightUp"); s.leftDown = Placeholders.Sprite(name + "_leftDown");
            s.rightDown = Placeholders.Sprite(name + "_rightDown");
            s.deadEffect = Effect("BrickBreakFx");
            s.deadLand = Tile("BrickRubble");
            return s;
        }

        /// <summary>
        /// The chapter's environment: destructible props and trees on open ground, clouds over the
        /// map, a thunderstorm; the boss arena's pillars; the portal; the area light; the loading art.
        /// </summary>
        static ChapterEnvironmentData Environment(string name)
        {
            var e = ScriptableObject.CreateInstance<ChapterEnvironmentData>();
            e.name = name + "_Environment";
            // Ordinary maps get three sets: 3–6 crates, 1–3 trees and exactly one weather object.
            // The last argument goes into selfPrcDis: 4, 6 and 0.
            e.envirSet = new[]
            {
                EnvSet(Prop(), 3, 6, ChapterEnvironmentData.envirObjSetting.surroundType.空地_非墙面非水面, 4),
                EnvSet(Tree(), 1, 3, ChapterEnvironmentData.envirObjSetting.surroundType.空地_非墙面非水面, 6),
                EnvSet(Weather(), 1, 1, ChapterEnvironmentData.envirObjSetting.surroundType.大厅, 0),
            };
            // Boss maps get only crates, 1–2 of them.
            e.bossEnvirSet = new[] { EnvSet(Prop(), 1, 2, ChapterEnvironmentData.envirObjSetting.surroundType.空地_非墙面非水面, 4) };
            // The portal entry sets only objType; every other field keeps its default.
            e.portalSet = new[] { new ChapterEnvironmentData.envirObjSetting { objType = SceneBuilder.PortalPrefab } };
            e.areaLight = AreaLight();
            // Two loading images per chapter, named after it.
            e.mapImage = new[] { Placeholders.Sprite(name + "_Map1"), Placeholders.Sprite(name + "_Map2") };
            return e;
        }

        /// <summary>
        /// Every entry gets birPrc 3 and 无 for both notmapType and mySurroundType. Only the object,
        /// count range, map type and selfPrcDis vary.
        /// </summary>
        static ChapterEnvironmentData.envirObjSetting EnvSet(GameObject obj, int min, int max, ChapterEnvironmentData.envirObjSetting.surroundType where, int selfDis)
            => new ChapterEnvironmentData.envirObjSetting
            {
                objType = obj, countRange = new Vector2(min, max), mapType = where,
                notmapType = ChapterEnvironmentData.envirObjSetting.surroundType.无,
                mySurroundType = ChapterEnvironmentData.envirObjSetting.surroundType.无,
                birPrc = 3, selfPrcDis = selfDis,
            };

        // ---------------- prefabs ----------------
        static GameObject Once(string name, Func<GameObject> make) => WorldParts.Once(name, make);
        /// <summary>
        /// The child and its sprite share a name, so every brick style asks for the same part
        /// sprites, e.g. "topLeft".
        /// </summary>
        static SpriteRenderer Sprite(GameObject parent, string name) => WorldParts.Sprite(parent, name);
        static GameObject Effect(string name, float life = 0.5f) => WorldParts.Effect(name, life);
        /// <summary>
        /// Tiles are cached by name, so "BrickRubble" and "CrateRubble" are each built once.
        /// </summary>
        static GameObject Tile(string name) => Once(name, () => WorldParts.Prefab(name, typeof(SpriteRenderer)));

        /// <summary>A wall brick: a Wall-layer box one cell wide (scaled cellWidth/5 by MapManager) and the sprite parts WallBrickSetting draws.</summary>
        static GameObject Brick()
        {
            // The 5x5 box below matches the existing note on MapManager's cellWidth/5 scaling: 5 ×
            // 1.3 = 6.5.
            var go = WorldParts.Prefab("WallBrick", typeof(WallBrickSetting), typeof(ObjectStateSaver), typeof(Block_Basic), typeof(BoxCollider2D));
            go.layer = Layer("Wall");
            go.GetComponent<BoxCollider2D>().size = new Vector2(5f, 5f);
            var b = go.GetComponent<WallBrickSetting>();
            b.blockSrc = go.GetComponent<Block_Basic>();
            b.objServer = go.GetComponent<ObjectStateSaver>();
            b.canBeDestroy = true;
            // Each part's renderer and its GameObject are set as a pair, and both point at the
            // same child.
            b.topRdr = Sprite(go, "top"); b.topThing = b.topRdr.gameObject;
            b.topRdr_left = Sprite(go, "topLeft"); b.topThing_left = b.topRdr_left.gameObject;
            b.topRdr_right = Sprite(go, "topRight"); b.topThing_right = b.topRdr_right.gameObject;
            b.topRdr_up = Sprite(go, "topUp"); b.topThing_up = b.topRdr_up.gameObject;
            b.topRdr_down = Sprite(go, "topDown"); b.topThing_down = b.topRdr_down.gameObject;
            b.corner1 = Sprite(go, "corner1").gameObject; b.corner2 = Sprite(go, "corner2").gameObject;
            b.corner3 = Sprite(go, "corner3").gameObject; b.corner4 = Sprite(go, "corner4").gameObject;
            b.facadeRdr = Sprite(go, "facade"); b.facadeThing = b.facadeRdr.gameObject;
            b.facadeRdr_left = Sprite(go, "facadeLeft"); b.facadeThing_left = b.facadeRdr_left.gameObject;
            b.facadeRdr_right = Sprite(go, "facadeRight"); b.facadeThing_right = b.facadeRdr_right.gameObject;
            b.shadowRdr = Sprite(go, "shadow"); b.shadowThing = b.shadowRdr.gameObject;
            b.shadowRdr_left = Sprite(go, "shadowLeft"); b.shadowThing_left = b.shadowRdr_left.gameObject;
            b.shadowRdr_right = Sprite(go, "shadowRight"); b.shadowThing_right = b.shadowRdr_right.gameObject;
            var down = Sprite(go, "down");
            b.downThing = down.gameObject;
            b.downScr = down.gameObject.AddComponent<MapStyleAdapter>();
            b.downScr.rdr = down;
            // The two arrays line up by position, five entries each. "cave" and "caveboss" both
            // get downCave, so both lists must stay the same length.
            b.downScr.mapPlans = new[] { "cave", "skybridge", "caveboss", "goldendesert", "snowcity" };
            b.downScr.sprites = new[] { Placeholders.Sprite("downCave"), Placeholders.Sprite("downSky"), Placeholders.Sprite("downCave"),
                Placeholders.Sprite("downDesert"), Placeholders.Sprite("downSnow") };
            b.downScr.defaultSprite = Placeholders.Sprite("downDefault");
            b.detailRdr = new[] { Sprite(go, "detail1"), Sprite(go, "detail2") };
            b.SpritePackage = BrickStyle("DefaultBricks");
            // The list is filled after every Sprite call above, so it holds all 18 direct
            // children: five top parts, four corners, three facades, three shadows, down and two
            // details. A part added after this loop would be missed.
            b.objServer.managedObjects = new List<GameObject>();
            foreach (Transform t in go.transform) b.objServer.managedObjects.Add(t.gameObject);
            return go;
        }

        /// <summary>The void's air collider (pooled): blocks walking onto the void, with a lower part switched off above platforms.</summary>
        static GameObject AirColliderPrefab()
        {
            // Pooled through RecyclableObject, and not cached, since MapManager takes this one
            // instance.
            var go = WorldParts.Prefab("AirCollider", typeof(AirCollider), typeof(RecyclableObject), typeof(BoxCollider2D));
            go.layer = Layer("AirCollider");
            go.GetComponent<BoxCollider2D>().size = new Vector2(5f, 5f);
            var down = SceneBuilder.Child(go, "downCollider", typeof(BoxCollider2D));
            down.layer = Layer("AirCollider");
            // The 5x1 box at local y −2 spans −2.5 to −1.5, the bottom fifth of the 5x5 main box.
            down.GetComponent<BoxCollider2D>().size = new Vector2(5f, 1f);
            down.transform.localPosition = new Vector3(0, -2f, 0);
            // The AirCollider is handed its lower part so it can switch that part off on its own.
            go.GetComponent<AirCollider>().downCollider = down;
            return go;
        }

        /// <summary>
        /// Water sits on the Wall layer, so the graph's collision mask blocks water cells just as
        /// it blocks bricks.
        /// </summary>
        static GameObject Water(string name) => Once(name, () =>
        {
            var go = WorldParts.Prefab(name, typeof(SeaBrickSetting), typeof(BoxCollider2D));
            go.layer = Layer("Wall");
            go.GetComponent<BoxCollider2D>().size = new Vector2(5f, 5f);
            var s = go.GetComponent<SeaBrickSetting>();
            s.waterRdr = Sprite(go, "water");
            s.middleWater = new[] { Placeholders.Sprite("WaterMiddle") };
            s.shoreWater = new[] { Placeholders.Sprite("WaterShore") };
            // Four shore children, one per side, each a renderer with its own sprite.
            s.upShore = Sprite(go, "upShore").gameObject; s.downShore = Sprite(go, "downShore").gameObject;
            s.leftShore = Sprite(go, "leftShore").gameObject; s.rightShore = Sprite(go, "rightShore").gameObject;
            return go;
        });

        static GameObject BaseGround(string name) => Once(name, () =>
        {
            // Each pack's base ground carries its own GlobalLight child, which BaseGroundManager
            // receives.
            var go = WorldParts.Prefab(name, typeof(BaseGroundManager), typeof(SpriteRenderer));
            var light = SceneBuilder.Child(go, "GlobalLight", typeof(Light2D));
            go.GetComponent<BaseGroundManager>().globalLight = light;
            return go;
        });

        /// <summary>
        /// One area light prefab for all chapters, since it is cached under a single name.
        /// </summary>
        static GameObject AreaLight() => Once("AreaLight", () => WorldParts.Prefab("AreaLight", typeof(Light2D), typeof(AreaLightManager)));

        /// <summary>A destructible crate: LiveObject on the layer bullets and blasts break, dropping coins when broken.</summary>
        static GameObject Prop() => Once("Crate", () =>
        {
            var go = WorldParts.Prefab("Crate", typeof(LiveObject), typeof(Block_Basic), typeof(BoxCollider2D), typeof(SpriteRenderer));
            go.layer = Layer("CanBeatObj");
            go.GetComponent<BoxCollider2D>().size = new Vector2(2f, 2f);
            var live = go.GetComponent<LiveObject>();
            // healthMax and healthReal are both 30, so a crate starts at full health.
            live.healthMax = 30;
            live.healthReal = 30;
            live.isHightLight = true;
            live.spriteRenderer = new[] { go.GetComponent<SpriteRenderer>() };
            live.depthFresher = go.GetComponent<Block_Basic>();
            live.deadEffect = Effect("CrateBreakFx");
            live.deadLand = Tile("CrateRubble");
            // The drop set uses the coin prefab from WorldEnemies, with 1 and 3 as its last two
            // arguments.
            live.deadDrops = WorldEnemies.Drops("CrateDrops", WorldEnemies.CoinPrefab(), 1, 3);
            live.hittedAudio = new[] { Placeholders.Clip("CrateHit", 0.2f) };
            return go;
        });

        /// <summary>A tree: keeps the walls around it from breaking.</summary>
        static GameObject Tree() => Once("Tree", () =>
        {
            var go = WorldParts.Prefab("Tree", typeof(TreeWallBlocker), typeof(SpriteRenderer), typeof(CircleCollider2D));
            go.layer = Layer("EnviromentObj");
            // 6.5 × 1.6 = 10.4 world units.
            go.GetComponent<TreeWallBlocker>().radius = CellWidth * 1.6f;
            return go;
        });

        /// <summary>The weather object of a map: a thunderstorm (rain, lightning, darker light) and drifting clouds over the whole map.</summary>
        static GameObject Weather() => Once("Weather", () =>
        {
            var go = WorldParts.Prefab("Weather", typeof(Weather_Thunderstorm));
            var storm = go.GetComponent<Weather_Thunderstorm>();
            // The rain, fog and storm light are children of the weather object, so they appear and
            // go with it.
            storm.rainObjects = new[] { SceneBuilder.Child(go, "Rain", typeof(ParticleSystem)) };
            storm.cloudFogObjects = new[] { SceneBuilder.Child(go, "Fog", typeof(SpriteRenderer)) };
            storm.globalLight = SceneBuilder.Child(go, "StormLight", typeof(Light2D)).GetComponent<Light2D>();
            storm.colorTargets = new List<Weather_Thunderstorm.SpriteColorMap>
            {
                new Weather_Thunderstorm.SpriteColorMap { sprite = storm.cloudFogObjects[0].GetComponent<SpriteRenderer>(), targetColor = new Color(0.4f, 0.4f, 0.6f, 1f) },
            };
            storm.atmosphereClip = Placeholders.Clip("RainLoop", 10f);
            storm.thunderClips = new[] { Placeholders.Clip("Thunder", 2f) };
            // Thunder comes at intervals between 3 and 6 seconds.
            storm.minThunderInterval = 3f;
            storm.maxThunderInterval = 6f;
            var clouds = SceneBuilder.Child(go, "Clouds", typeof(WeatherManager));
            var weather = clouds.GetComponent<WeatherManager>();
            // The clouds come from the cached Cloud prefab's renderer.
            weather.cloudPrefab = Cloud().GetComponent<SpriteRenderer>();
            // The cloud area is 325 × 325 units, the same extent as the A* grid. Six clouds at
            // least 19.5 units apart move at 1–3 units per second.
            weather.mapWidth = MapSize * CellWidth;
            weather.mapHeight = MapSize * CellWidth;
            weather.cloudCount = 6;
            weather.minCloudDistance = CellWidth * 3;
            weather.minSpeed = 1f;
            weather.maxSpeed = 3f;
            return go;
        });

        static GameObject Cloud() => Once("Cloud", () =>
        {
            var go = WorldParts.Prefab("Cloud", typeof(SpriteRenderer), typeof(CloudController));
            var c = go.GetComponent<CloudController>();
            // Each cloud's alpha stays between 0.2 and 0.8 and changes at 0.5.
            c.minAlpha = 0.2f;
            c.maxAlpha = 0.8f;
            c.transparencyChangeSpeed = 0.5f;
            c.cloudSprites = new[] { Placeholders.Sprite("Cloud1"), Placeholders.Sprite("Cloud2") };
            return go;
        });

        /// <summary>The tutorial's way out: a portal that resets the run to its start (backToMenu).</summary>
        public static GameObject PortalOut() => Once("Door_Out", () =>
        {
            // The copy is parented under the inactive shelf, so it stays inactive. Calling
            // Portal() first makes sure the base door exists; the copy keeps all of its parts and
            // settings, and only backToMenu changes below.
            var go = UnityEngine.Object.Instantiate(Portal(), WorldParts.Shelf);
            go.name = "Door_Out";
            go.GetComponent<Door_Basic>().backToMenu = true;
            return go;
        });

        /// <summary>The portal to the next map: an operable door (on the Item layer the hero's Item_Getter searches) that plays its exit clip.</summary>
        static GameObject Portal() => Once("Door_Basic", () =>
        {
            // The trigger circle has a radius of 3 units.
            var go = WorldParts.Prefab("Door_Basic", typeof(Door_Basic), typeof(BeOperational), typeof(SpriteRenderer), typeof(CircleCollider2D));
            go.layer = Layer("Item");
            go.GetComponent<CircleCollider2D>().isTrigger = true;
            go.GetComponent<CircleCollider2D>().radius = 3f;
            var op = go.GetComponent<BeOperational>();
            // useNum 1, with 1176 as the itemName value.
            op.itemName = 1176;
            op.useNum = 1;
            var door = go.GetComponent<Door_Basic>();
            door.outClip = Placeholders.Anim("DoorOut", 0.5f);
            // The animator holds a looping idle clip and the same outClip object the door keeps,
            // so the door can play that exact clip.
            SceneBuilder.AnimatorWith(go, Placeholders.Anim("DoorIdle", 1f, true), door.outClip);
            door.mapTypeRenderer = Sprite(go, "mapType");
            door.monsterStyleRenderer = Sprite(go, "monsterStyle");
            door.weatherRenderer = Sprite(go, "weather");
            // Four map-type sprites, three monster styles and four weathers, each in a fixed
            // order.
            door.mapTypeSprites = new[] { Placeholders.Sprite("MapBattle"), Placeholders.Sprite("MapBoss"), Placeholders.Sprite("MapStore"), Placeholders.Sprite("MapCamp") };
            door.monsterStyleSprites = new[] { Placeholders.Sprite("Style1"), Placeholders.Sprite("Style2"), Placeholders.Sprite("Style3") };
            door.weatherSprites = new[] { Placeholders.Sprite("Rain"), Placeholders.Sprite("Snow"), Placeholders.Sprite("Fog"), Placeholders.Sprite("Storm") };
            door.outEffect = Effect("PortalOutFx");
            return go;
        });

        /// <summary>A camp building: operable (on the Item layer); E opens its screen; its new badge shows what can be unlocked.</summary>
        static GameObject Building(InGameUIManager.BuildingUIType type, int nameId) => Once("Building_" + type, () =>
        {
            // The cache key holds only the type, so a second call with the same type returns the
            // first prefab, even if nameId differs.
            var go = WorldParts.Prefab("Building_" + type, typeof(BeOperational), typeof(BuildingInteractController), typeof(SpriteRenderer), typeof(CircleCollider2D));
            go.layer = Layer("Item");
            go.GetComponent<CircleCollider2D>().isTrigger = true;
            var b = go.GetComponent<BuildingInteractController>();
            b.uiType = type;
            b.buildingNameID = nameId;
            // Worked example: the warehouse's 336 gives buildingInfoID 337, and the relic
            // building's 338 gives 339.
            b.buildingInfoID = nameId + 1;
            b.newNotifier = Sprite(go, "NewNotifier").gameObject;
            return go;
        });

        /// <summary>The store stage's campfire: operable (on the Item layer); using it lights the map, wakes the enemies and sends the merchant away.</summary>
        static GameObject CampFire() => Once("CampFire", () =>
        {
            // The campfire carries CampFire, CampManager and a Light2D on the same object as its
            // trigger.
            var go = WorldParts.Prefab("CampFire", typeof(BeOperational), typeof(CampFire), typeof(CampManager), typeof(Light2D),
                typeof(SpriteRenderer), typeof(CircleCollider2D));
            go.layer = Layer("Item");
            go.GetComponent<CircleCollider2D>().isTrigger = true;
            go.GetComponent<BeOperational>().useNum = 1;
            var fire = go.GetComponent<CampFire>();
            fire.itemName = 1180;
            fire.disapearFx = Effect("MerchantLeaveFx");
            fire.ptcSys = SceneBuilder.Child(go, "Flames", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            // 6.5 × 3 = 19.5 units.
            go.GetComponent<CampManager>().keepDis = CellWidth * 3;
            return go;
        });
    }

    /// <summary>
    /// The World area's prefab shelf: an inactive root of its own, filled with placeholder art and
    /// sound by AutoWire at the end of the area's build, but with every prefab slot (GameObject
    /// field) the area did not set left empty, as an unset slot is in a Unity prefab (the scene's
    /// AutoWire would put an empty child there, which the game would then spawn as a drop,
    /// bullet or buff).
    /// </summary>
    public static class WorldParts
    {
        /// <summary>
        /// The shelf is replaced on each Begin, and Shelf throws until Begin has run once.
        /// </summary>
        static GameObject shelf;
        public static Transform Shelf => shelf.transform;
        /// <summary>
        /// Maps a cache name to its built prefab. Effects use keys with the prefix "fx:", so an
        /// effect and a tile of the same name cannot collide.
        /// </summary>
        static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();

        public static void Begin()
        {
            // Clearing the cache stops a rebuild from handing out objects that belong to an
            // earlier shelf.
            made.Clear();
            shelf = new GameObject("WorldPrefabs");
            // Unity does not call Awake on objects under an inactive root, so the prefab scripts
            // stay idle on the shelf. DontDestroyOnLoad keeps the shelf across scene loads.
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
        }

        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            // Passing false leaves the new object's local values unchanged under the shelf.
            go.transform.SetParent(shelf.transform, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        public static GameObject Once(string name, Func<GameObject> make)
        {
            // Unity's null check also catches a destroyed prefab, so a cached entry that was
            // destroyed is built again and its slot overwritten.
            if (made.TryGetValue(name, out var go) && go != null) return go;
            // make runs before the entry is stored, so any Once calls inside make fill their own
            // entries first.
            return made[name] = make();
        }

        public static SpriteRenderer Sprite(GameObject parent, string name)
        {
            var sr = SceneBuilder.Child(parent, name, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            // The sprite is looked up by the child's name.
            sr.sprite = Placeholders.Sprite(name);
            return sr;
        }

        /// <summary>A pooled effect: a sprite that recycles itself after a short life.</summary>
        public static GameObject Effect(string name, float life = 0.5f) => Once("fx:" + name, () =>
        {
            var go = Prefab(name, typeof(SpriteRenderer), typeof(RecyclableObject), typeof(FxLifeTime));
            go.GetComponent<FxLifeTime>().lifeTime = life;
            return go;
        });

        /// <summary>Placeholder art and sound for every script on the shelf; prefab slots left unset stay empty.</summary>
        public static void Fill()
        {
            // Only scripts from the game's own assembly are handled; the reference point is the
            // assembly that defines GameProgressControll.
            var game = typeof(GameProgressControll).Assembly;
            // Passing true includes inactive objects, which is needed because the whole shelf is
            // inactive.
            foreach (var mb in shelf.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.GetType().Assembly != game) continue;
                var empty = new List<System.Reflection.FieldInfo>();
                // The walk climbs base types only while they stay in the game's assembly, so it
                // stops before MonoBehaviour. With DeclaredOnly, each field is listed once,
                // including private fields of base types.
                for (var t = mb.GetType(); t != null && t.Assembly == game; t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                                  System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (f.FieldType == typeof(GameObject) && f.GetValue(mb) as GameObject == null) empty.Add(f);
                // AutoWire fills art and sound, and may also put objects into the empty slots
                // recorded above.
                AutoWire.Fill(mb);
                foreach (var f in empty)
                {
                    var child = f.GetValue(mb) as GameObject;
                    // Each recorded slot is set back to null. Whatever AutoWire put there is then
                    // removed at once with DestroyImmediate, rather than at the end of the frame.
                    f.SetValue(mb, null);
                    if (child != null) UnityEngine.Object.DestroyImmediate(child);
                }
            }
        }
    }
}
