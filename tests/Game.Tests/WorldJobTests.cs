// Jobs of the World area (shared/jobs.md J6, J9, J10, J11, J21, J28, J29), each through the start's
// scene: a run is started as the player starts it (hero chosen, GO), then the game's own map,
// enemies, portal and camera code is run and its state read.
using System.Collections.Generic;
using System.Linq;
using GlobalSettings;
using Pathfinding;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class WorldJobTests : System.IDisposable
    {
        public void Dispose() => EngineLoop.DefaultFrameTime = 1f / 60f;

        // ---------------- helpers ----------------
        internal static MapCreator Map => SceneBuilder.Map;

        /// <summary>Boots, picks the first hero, presses GO (as a player who has done the tutorial) and waits for the base camp map.</summary>
        internal static MapCreator StartRun()
        {
            GameHost.Boot();
            GameHost.RunUntil(() => GameProgressControll.Instance.mapDone, 10, "boot");
            GamePlaySettings.WriteSetting("beginner", "1");
            var gpc = SceneBuilder.Gpc;
            gpc.isSinglePlayer = true;
            gpc.selectHeroP1 = gpc.selectHeroList[0];
            GamePlaySettings.SetEnemyCanAttack(true);
            gpc.goInGameSet();
            GameHost.RunUntil(() => Map.isMapDone, 30, "the first map");
            return Map;
        }

        /// <summary>The player walks up to the object (the hero is put on its spot) and, once its prompt shows, presses E.</summary>
        internal static void PressE(Basic_CharactorController hero, GameObject obj)
        {
            hero.transform.position = obj.transform.position;
            var getter = hero.GetComponent<Item_Getter>();
            bool shown = EngineLoop.RunUntil(() => getter.item == obj && getter.promptTextFather.gameObject.activeSelf, 3);
            Assert.True(shown, $"the prompt of {obj.name} (seen: {getter.item?.name}, hero unoperable {hero.unoperable}, paused {hero.isPause})");
            InGamePlay.Tap(Key.E);
        }

        /// <summary>The hero steps through the map's portal with E; waits for the next map.</summary>
        internal static void TakePortal()
        {
            var door = Object.FindObjectOfType<Door_Basic>();
            Assert.NotNull(door);
            PressE(Map.hero1Scr, door.gameObject);
            GameHost.RunUntil(() => !Map.isMapDone, 5, "the map to unload");
            GameHost.RunUntil(() => Map.isMapDone, 30, "the next map");
        }

        /// <summary>After a clear: waits for the portal, picking the first card whenever a level-up shows the cards.</summary>
        internal static void WaitForPortal()
        {
            var ev = SceneBuilder.Gpc.inGameEvents;
            GameHost.RunUntil(() =>
            {
                if (ev.UpgradeUI.activeInHierarchy && !ev.upgradeManager.isBusy)
                    ev.UpgradeUI.GetComponentInChildren<SkillPannel>()?.Go();
                return Object.FindObjectOfType<Door_Basic>() != null;
            }, 20, "the portal");
        }

        /// <summary>The first stage of chapter 1 (after the camp).</summary>
        internal static MapCreator StartStage()
        {
            StartRun();
            TakePortal();
            return Map;
        }

        internal static bool Floor(MapCreator map, Vector2 pos) => map.IsWorldPositionLegal(pos);

        /// <summary>A path from a to b over the map's A* graph, asked through an enemy's Seeker; null when none.</summary>
        internal static ABPath PathBetween(Seeker seeker, Vector2 a, Vector2 b)
        {
            ABPath result = null;
            seeker.StartPath(a, b, p => result = (ABPath)p);
            GameHost.RunUntil(() => result != null, 2, "a path");
            return result.error ? null : result;
        }

        // ---------------- J6 ----------------
        /// <summary>The chests are the Items area's (put through SceneBuilder.ChestData).</summary>
        [Fact]
        public void J6_each_map_plan_gives_walls_and_a_walkable_grid_joining_the_hero_to_the_enemies_chests_and_portal()
        {
            var map = StartStage();
            var chapters = SceneBuilder.Gpc.chapterManager;
            int flooded = System.Array.FindIndex(chapters.chapterData, c => c.mapSeedNormal == "cave" && c.isWaterGround);
            // chapter 0 takes each plan; then the Flooded Caves chapter (cave with pools) at its store (stage 0) and at stage 1
            foreach (var (plan, stage) in new[] { ("cave", -1), ("skybridge", -1), ("caveboss", -1), ("dungeon", -1), ("goldendesert", -1), ("cave", 0), ("cave", 1) })
            {
                if (stage < 0) chapters.chapterData[0].mapSeedNormal = plan;
                else (chapters.currentChapter, chapters.currentStage) = (flooded, stage);
                chapters.enemyValue = 0;
                map.Restart();
                GameHost.RunUntil(() => map.isMapDone && map.enemyPutDone, 30, plan);
                map.enemyPutter.enemies.SetActive(false);   // held where they were put while the bricks close their grid nodes (0.5 s after ColliderCheck)
                GameHost.Run(1f);
                Assert.Equal(plan, map.mapPlan);
                Assert.True(stage < 0 || map.waterNodes.Count > 0, plan + ": pools");
                Assert.Equal(stage == 0, map.createStore);
                int blocked = 0, open = 0;
                foreach (int cell in map.mapArray2D) if (cell == 1 || cell == 3) blocked++; else open++;
                Assert.True(blocked > 500 && open > 150, plan + ": walls and floor");
                Vector2 hero = map.heroBirthPlace;
                Assert.True(Floor(map, hero + new Vector2(0.1f, 0.1f)), plan + ": hero on floor");
                Assert.NotEmpty(map.enemyPutter.inGameEnemy);
                var seeker = map.enemyPutter.inGameEnemy[0].GetComponent<Seeker>();
                // the enemies, the chapter's chests and the portal a clear puts by the hero stand on open ground that A* joins to the birth
                Assert.NotEmpty(map.enemyPutter.inGameChest);
                map.enemyPutter.putDoors(1, new List<Vector2>());
                var door = map.environments.GetComponentsInChildren<Door_Basic>().Last();
                foreach (var e in map.enemyPutter.inGameEnemy.Concat(map.enemyPutter.inGameChest).Append(door.gameObject))
                {
                    Assert.True(Floor(map, e.transform.position), plan + ": on floor " + e.name);
                    var path = PathBetween(seeker, hero, e.transform.position);
                    Assert.True(path != null && Vector2.Distance(path.endPoint, e.transform.position) < map.cellWidth, plan + ": path to " + e.name);
                    foreach (var node in path.path) Assert.True(node.Walkable);
                }
                // the hero's 3x3 birth area is clear ground; the fog mask (twice the map) is on the fog's material
                Assert.True(Vector2.Distance(map.heroBirthPlace, map.heroP1.transform.position) < map.cellWidth);
                Assert.True(map.Is3x3AreaWalkable(map.heroBirthPlace));
                Assert.Equal(2 * map.mapLength, map.fogMaterial.GetTexture("_FogMaskTex").width);
            }
        }
    
        // ---------------- J9 ----------------
        [Fact]
        public void J9_hits_stagger_then_kill_an_enemy_whose_drops_the_hero_collects_and_levels_up()
        {
            var map = StartStage();
            var hero = map.hero1Scr;
            var enemies = map.enemyPutter.inGameEnemy.Select(e => e.GetComponent<Basic_CharactorController>()).ToList();
            var e1 = enemies[0];
            hero.transform.position = e1.transform.position + new Vector3(2f, 0f, 0f);
            int hp = e1.healthReal;
            Assert.True(e1.GetInjuerd(5, hero, 0.1f, Vector2.right, DamageType.Firearm, ElementType.Normal, false, true));
            Assert.True(e1.healthReal < hp);
            // a hit that takes it below its stagger mark (teeterHPRate of max HP) makes it teeter
            e1.GetInjuerd(e1.healthReal - (int)(e1.healthMax * e1.teeterHPRate) + 1, hero, 0.1f, Vector2.right, DamageType.Firearm, ElementType.Normal, false, true, true);
            GameHost.Run(0.1f);
            Assert.True(e1.teetered);
            // a staggered enemy only chips; repeated hits finish it
            for (int i = 0; i < 200 && e1.isAlive; i++)
            {
                e1.GetInjuerd(10, hero, 0.1f, Vector2.right, DamageType.Firearm, ElementType.Normal, false, true);
                GameHost.Run(0.05f);
            }
            Assert.False(e1.isAlive);
            GameHost.RunUntil(() => hero.heroGrowthScr.expNow > 0 && hero.backPackScr.coin > 0, 5, "the dropped experience and coins picked up");
            GameHost.RunUntil(() => !map.enemyPutter.inGameEnemy.Contains(e1.gameObject), 3, "the dead enemy to leave the count");
            // an executed enemy drops ammo and a heart
            var e2 = enemies[1];
            hero.transform.position = e2.transform.position + new Vector3(2f, 0f, 0f);
            var gun = hero.weapon_Scr[0].Dofire;
            gun.ammoRoomNow = 1;
            hero.weapon_Scr[0].Dofire = gun;
            hero.healthReal = hero.healthMax / 2;
            e2.excuteKilled(hero);
            GameHost.RunUntil(() => hero.weapon_Scr[0].Dofire.ammoRoomNow > 1 && hero.healthReal > hero.healthMax / 2, 5, "ammo and heart picked up");
            Assert.True(hero.heroGrowthScr.lvNow > 1);
            // experience past the last level's mark: the top level, with a pick for each level gained
            var growth = hero.heroGrowthScr;
            int lv = growth.lvNow, pending = growth.isHeroUpgrade;
            growth.expNow = growth.expLv.Take(growth.lvMax - 1).Sum();
            GameHost.RunUntil(() => growth.lvNow == growth.lvMax, 2, "the top level");
            Assert.Equal(pending + growth.lvMax - lv, growth.isHeroUpgrade);
        }

        // ---------------- J10 ----------------
        /// <summary>A clear ground point dist away from p with no wall in between.</summary>
        internal static Vector2 OpenSpotNear(MapCreator map, Vector2 p, float min, float max)
        {
            var hits = new RaycastHit2D[1];
            return map.spaceNodes.Select(n => n + Vector2.one * map.cellWidth * 0.5f).First(n =>
            {
                float d = Vector2.Distance(n, p);
                return d > min && d < max && map.Is3x3AreaWalkable(n) &&
                       Physics2D.RaycastNonAlloc(n, p - n, hits, d, GamePlaySettings.wallMask) == 0;
            });
        }

        [Fact]
        public void J10_enemies_patrol_then_see_the_hero_chase_it_on_A_star_paths_and_shoot_it()
        {
            var map = StartStage();
            var hero = map.hero1Scr;
            var units = map.enemyPutter.inGameEnemy.Select(e => e.GetComponent<AIUnit_Basic>()).ToList();
            var start = units.Select(u => (Vector2)u.transform.position).ToList();
            GameHost.Run(3.5f);
            // unarmed, out of sight, they patrol around where they were put
            Assert.Contains(units, u => u.firstState == 1 && Vector2.Distance(u.transform.position, start[units.IndexOf(u)]) > 2f);
            // the hero steps into an enemy's sight and fires a shot, which arms the enemies
            var ai = units.First(u => u.controllerScript.myUnitType != Basic_CharactorController.unitType.Elite);
            hero.transform.position = OpenSpotNear(map, ai.transform.position, 16, 24);
            UnityEngine.InputSystem.InputTestDriver.Press(UnityEngine.InputSystem.Mouse.current.leftButton);
            GameHost.Run(0.1f);
            UnityEngine.InputSystem.InputTestDriver.Release(UnityEngine.InputSystem.Mouse.current.leftButton);
            Assert.True(GamePlaySettings.EnemyCanAttack);
            int hp = hero.healthReal;
            GameHost.RunUntil(() => ai.firstState == 3 && ai.target == hero.gameObject, 3, "the enemy to see the hero");
            GameHost.RunUntil(() => (Vector2)ai.seeker.nextpoint != (Vector2)ai.seeker.nowpoint, 3, "the enemy to follow an A* path");
            GameHost.RunUntil(() => hero.healthReal < hp, 8, "an enemy bullet to hurt the hero");
        }
    
        // ---------------- J10: every enemy and boss skill ----------------
        enum Effect { Shot, Blast, Move, Buff, Command }

        /// <summary>What each skill visibly does: shots (its own bullets), blasts (explosions, thrown bombs, grenades), a dash or leap, a buff on itself, or an order to the other enemies.</summary>
        static readonly Dictionary<string, Effect> skillEffects = new Dictionary<string, Effect>
        {
            { "Skill_AdvancedBladeStorm", Effect.Shot }, { "Skill_AI_RaiseShield", Effect.Buff }, { "Skill_AI_ThrowGrenade_V2", Effect.Blast },
            { "Skill_AirstrikeJump", Effect.Blast }, { "Skill_BackstepAttack", Effect.Shot }, { "Skill_BladeStorm", Effect.Shot },
            { "Skill_BulletRain", Effect.Blast }, { "Skill_CastingShot", Effect.Shot }, { "Skill_ChargedBurstShot", Effect.Shot },
            { "Skill_ComboDiveAttack", Effect.Shot }, { "Skill_ComboSlash", Effect.Shot }, { "Skill_CommandAttack", Effect.Command },
            { "Skill_CrossFlameHammer", Effect.Blast }, { "Skill_DragSwordSlash", Effect.Move }, { "Skill_EdgeBombardment", Effect.Blast },
            { "Skill_FireSprint", Effect.Blast }, { "Skill_FishJump", Effect.Blast }, { "Skill_FlameHammer", Effect.Blast },
            { "Skill_FlameMultiSlash", Effect.Shot }, { "Skill_FrostChargeShot", Effect.Move }, { "Skill_HoverBoatOrbit", Effect.Shot },
            { "Skill_InfernalShadowBlink_V2", Effect.Buff }, { "Skill_JumpSkill", Effect.Move }, { "Skill_LightningSlash", Effect.Move },
            { "Skill_LobsterPincerWave", Effect.Shot }, { "Skill_MachineGunSweep", Effect.Shot }, { "Skill_MobileChargedShot", Effect.Shot },
            { "Skill_MobileContinuousThrow", Effect.Blast }, { "Skill_MultiSprintSkill", Effect.Move }, { "Skill_MultiThrust_WithDash", Effect.Shot },
            { "Skill_PushFireSkill", Effect.Shot }, { "Skill_RandomBarrage", Effect.Shot }, { "Skill_RocketLauncher", Effect.Shot },
            { "Skill_SectorFlame", Effect.Shot }, { "Skill_SequentialPhasedShot", Effect.Shot }, { "Skill_SingleFootExplosion", Effect.Blast },
            { "Skill_SnowWolfAssault", Effect.Move }, { "Skill_SprintSkill", Effect.Move }, { "Skill_StrafingRun", Effect.Blast },
            { "Skill_SweepingBurstShot", Effect.Shot }, { "Skill_Teleport", Effect.Move }, { "Skill_TripleRocketLauncher", Effect.Shot },
            { "Skill_UltimateJump", Effect.Blast }, { "Skill_WaterExplosion", Effect.Blast },
        };

        [Fact]
        public void J10_every_enemy_and_boss_skill_is_carried_by_a_chapters_unit_runs_to_its_end_and_has_its_effect()
        {
            StartRun();
            SceneBuilder.Gpc.chapterManager.chapterData[0].mapSeedNormal = "dungeon";
            TakePortal();
            var map = Map;
            var hero = map.hero1Scr;
            hero.unDead = true;
            GameHost.Run(3.5f);
            GamePlaySettings.SetEnemyCanAttack(true);
            var others = map.enemyPutter.inGameEnemy.Select(e => e.GetComponent<Basic_CharactorController>()).ToList();
            EngineLoop.DefaultFrameTime = 1f / 30f;
            // the units of the chapters' enemy data that carry skills (each chapter's elite and boss) carry every skill
            var carriers = SceneBuilder.Gpc.chapterManager.chapterData.Select(c => c.enemyData)
                .SelectMany(d => d.enemiesSet.Select(k => k.enmeyType).Append(d.BossType)).Distinct()
                .Where(u => u.GetComponent<AIUnit_SkillManager>() != null).ToList();
            SkillConfig[] Carried(GameObject unit) => unit.GetComponent<AIUnit_SkillManager>().skills.ToArray();
            Assert.Equal(skillEffects.Keys.OrderBy(k => k), carriers.SelectMany(u => Carried(u).Select(k => k.skill.name)).OrderBy(k => k));
            foreach (var unit in carriers)
            {
                hero.transform.position = map.heroBirthPlace;
                // a carrier in sight of the hero; a commander has two others to order
                var spot = OpenSpotNear(map, map.heroBirthPlace, 12, 18);
                var caster = Object.Instantiate(unit, spot, Quaternion.identity, map.enemyPutter.enemies.transform);
                var c = caster.GetComponent<Basic_CharactorController>();
                var skills = caster.GetComponent<AIUnit_SkillManager>();
                bool boss = c.myUnitType == Basic_CharactorController.unitType.Boss;
                if (!boss) c.UpdateBaseHealth(99999);
                var commanded = Carried(unit).Any(k => skillEffects[k.skill.name] == Effect.Command) ? others.Where(o => o).Take(2).ToList() : new List<Basic_CharactorController>();
                foreach (var o in others) if (o) { o.aIBasic.target = null; o.gameObject.SetActive(commanded.Contains(o)); }
                if (boss)
                {
                    bool intro = false;
                    c.aIBasic.OnBossIntro += () => intro = true;
                    GameHost.RunUntil(() => intro && c.unoperable == 0, 5, "the boss's intro");
                }
                SkillBase cast = null;
                skills.OnBossSkillCast += (g, k) => cast = k;
                var left = Carried(unit).ToList();
                var stopped = new HashSet<string>();
                while (left.Count > 0)
                {
                    // a boss's second-phase skills once its first phase's are done: the hero's hits bring it to its mark
                    if (boss && left.All(k => k.state == 2) && c.bossState == 1)
                    {
                        HitUntil(c, () => c.bossState == 2);
                        GameHost.RunUntil(() => !c.boss2rdState.isChangingPhase, 5, "the phase change");
                    }
                    // each skill from where the carrier was put, in sight of the hero
                    hero.healthReal = hero.healthMax;
                    hero.transform.position = map.heroBirthPlace;
                    caster.transform.position = spot;
                    // one skill at a time: the others wait on their cooldowns while it runs
                    GameHost.RunUntil(() =>
                    {
                        if (cast == null && c.aIBasic.target != null && !c.isAction && c.unoperable == 0 && !c.aIBasic.isAttack)
                        {
                            skills.SetAllSkillsCooldown(0f);
                            skills.TryCastSkill();
                        }
                        skills.SetAllSkillsCooldown(99f);
                        return cast != null;
                    }, 10, unit.name + " to cast");
                    string name = cast.name.Replace("(Clone)", "");
                    cast = null;
                    // its first cast is broken off as a boss's phase change does: the caster is free again
                    if (stopped.Add(name))
                    {
                        GameHost.Run(0.3f);
                        skills.CancelAllSkills();
                        GameHost.Run(0.5f);
                        Assert.True(c.canMove && !c.isAction && !skills.IsAnySkillRunning, name + " stopped mid-cast leaves its caster free");
                        continue;
                    }
                    // its run: followed until the caster is free again, then half a second more for late shots
                    Vector2 from = caster.transform.position;
                    float moved = 0f, quiet = 0f;
                    bool shot = false, blast = false, buff = false;
                    var ordered = new HashSet<Basic_CharactorController>();
                    GameHost.RunUntil(() =>
                    {
                        moved = Mathf.Max(moved, Vector2.Distance(caster.transform.position, from));
                        shot |= BulletManager.activeBullets.Any(b => b.ownerBasicChr == c);
                        blast |= Time.frameCount % 10 == 0 && Object.FindObjectsOfType<AreaDamage>().Length + Object.FindObjectsOfType<ProjectileMotion>().Length + Object.FindObjectsOfType<Grenade>().Length > 0;
                        buff |= caster.GetComponentsInChildren<Basic_Buff>().Any(b => b is ParryBuff || b is ValueBuff);
                        foreach (var o in commanded) if (o.aIBasic.target == hero.gameObject && o.aIBasic.firstState == 3) ordered.Add(o);
                        quiet = c.isAction || skills.IsAnySkillRunning ? 0f : quiet + Time.deltaTime;
                        return quiet > 0.5f;
                    }, 15, name + " to end");
                    bool done = skillEffects[name] switch
                    {
                        Effect.Shot => shot,
                        Effect.Blast => blast,
                        Effect.Move => moved > 3f,
                        Effect.Buff => buff,
                        _ => ordered.Count == 2,
                    };
                    Assert.True(done, name + ": " + skillEffects[name]);
                    Assert.True(c.isAlive);
                    left.RemoveAll(k => k.skill.name == name);
                    foreach (var b in Object.FindObjectsOfType<AreaDamage>()) b.gameObject.SetActive(false);
                    GameHost.Run(0.1f);
                }
                Object.Destroy(caster);
                GameHost.Run(0.1f);
            }
        }

        // ---------------- J11 ----------------
        /// <summary>Hits a unit from the hero until the condition holds (a few frames between hits).</summary>
        internal static void HitUntil(Basic_CharactorController unit, System.Func<bool> done, int damage = 300, int max = 200)
        {
            var hero = Map.hero1Scr;
            for (int i = 0; i < max && !done(); i++)
            {
                unit.GetInjuerd(damage, hero, 0.1f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true);
                GameHost.Run(0.05f);
            }
            Assert.True(done());
        }

        /// <summary>From the first stage: the chapter's enemy value reaches the boss mark, the stage is cleared, the portal leads to the boss map.</summary>
        internal static Basic_CharactorController GoToBoss()
        {
            var map = StartStage();
            var cm = SceneBuilder.Gpc.chapterManager;
            cm.enemyValue = map.chapterData.enemyData.BossComingVaule;
            SceneBuilder.Gpc.inGameEvents.Cheat_KillAllEnemies();
            WaitForPortal();
            TakePortal();
            Assert.True(map.isBossFight);
            return map.enemyPutter.inGameEnemy.Single().GetComponent<Basic_CharactorController>();
        }

        [Fact]
        public void J11_boss_intro_speaks_and_focuses_then_phase_two_at_its_HP_mark_and_its_death_ends_the_chapter()
        {
            var boss = GoToBoss();
            var map = Map;
            var ev = SceneBuilder.Gpc.inGameEvents;
            Assert.Equal(Basic_CharactorController.unitType.Boss, boss.myUnitType);
            Assert.Equal(1005, boss.NameID);
            // intro: the hero comes into view and fires
            GameHost.Run(3.5f);
            map.heroP1.transform.position = OpenSpotNear(map, boss.transform.position, 15, 30);
            GamePlaySettings.SetEnemyCanAttack(true);
            var cam = SceneBuilder.InCamera.GetComponent<Basic_Camera>();
            GameHost.RunUntil(() => ev.inGameUI.bossUIObj.activeSelf && cam.targetObject == boss.gameObject, 5, "the boss intro");
            GameHost.RunUntil(() => boss.GetComponentsInChildren<AudioSource>().Any(a => a.isPlaying && a.clip.name.StartsWith("Boss_Intro")), 3, "the intro voice");
            GameHost.RunUntil(() => cam.targetObject == map.heroP1, 3, "the camera back on the hero");
            // phase two when its HP falls to 1
            int max1 = boss.healthMax;
            HitUntil(boss, () => boss.bossState == 2);
            GameHost.RunUntil(() => !boss.boss2rdState.isChangingPhase, 5, "the phase change");
            Assert.Equal((int)(max1 * boss.boss2rdState.hpRate), boss.healthMax);
            Assert.Equal(boss.boss2rdState.idleClip, boss.aniManager.idleClip);
            // the kill ends the chapter: KO, portal, next chapter
            HitUntil(boss, () => boss.healthReal <= boss.healthMax * boss.teeterHPRate);
            boss.excuteKilled(map.hero1Scr);   // the hero executes the staggered boss
            GameHost.RunUntil(() => !boss.isAlive, 1, "the boss to die");
            GameHost.RunUntil(() => ev.isBossDead, 2, "the boss death");
            GameHost.RunUntil(() => ev.inGameUI.BossKOUI.activeSelf, 2, "the KO banner");
            WaitForPortal();
            TakePortal();
            Assert.Equal(1, SceneBuilder.Gpc.chapterManager.currentChapter);
            Assert.Equal(0, SceneBuilder.Gpc.chapterManager.currentStage);
            Assert.False(ev.isBossDead);
            Assert.Empty(EngineLoop.Exceptions);
        }
    
        // ---------------- J21 ----------------
        static readonly Dictionary<int, int> tableHp = new Dictionary<int, int> { { 1001, 60 }, { 1002, 80 }, { 1003, 100 }, { 1004, 400 } };

        [Fact]
        public void J21_camp_portal_stages_boss_stage_chapter_scaling_game_over_and_back_to_menu()
        {
            var map = StartRun();
            var gpc = SceneBuilder.Gpc;
            var cm = gpc.chapterManager;
            // the run opens in the base camp: no enemies, a portal out
            Assert.Equal("basecamp", map.mapPlan);
            Assert.True(cm.goCamp);
            Assert.Empty(map.enemyPutter.inGameEnemy);
            TakePortal();
            Assert.False(cm.goCamp);
            Assert.Equal(0, cm.currentStage);
            Assert.Equal(cm.chapterData[0].mapSeedNormal, map.mapPlan);
            // chapter 0 enemies carry their table HP at level 1; their values count toward the boss
            Assert.All(map.enemyPutter.inGameEnemy.Select(e => e.GetComponent<Basic_CharactorController>()),
                c => Assert.Equal(Mathf.RoundToInt(tableHp[c.NameID] * (c.myUnitType == Basic_CharactorController.unitType.Elite ? 1.1f : 1f)), c.healthMax));
            Assert.True(cm.enemyValue > 0);
            // a cleared stage opens a portal to the next stage
            gpc.inGameEvents.Cheat_KillAllEnemies();
            WaitForPortal();
            TakePortal();
            Assert.Equal(1, cm.currentStage);
            // once the value reaches the chapter's mark, the next stage is the boss map
            cm.enemyValue = map.chapterData.enemyData.BossComingVaule;
            gpc.inGameEvents.Cheat_KillAllEnemies();
            WaitForPortal();
            TakePortal();
            Assert.True(map.isBossFight);
            Assert.Equal(cm.chapterData[0].mapSeedBoss, map.mapPlan);
            // a later chapter scales the same enemy up (LevelDifficulty level 2: small HP x1.3)
            var grunt = map.enemyPutter.putAEnemyByType(SceneBuilder.EnemyPrefabs[1001], map.heroBirthPlace);
            Assert.Equal(60, grunt.GetComponent<Basic_CharactorController>().healthMax);
            cm.currentChapter = 1;
            grunt = map.enemyPutter.putAEnemyByType(SceneBuilder.EnemyPrefabs[1001], map.heroBirthPlace);
            Assert.Equal(78, grunt.GetComponent<Basic_CharactorController>().healthMax);
            cm.currentChapter = 2;                            // level 3: small attack x1.2
            grunt = map.enemyPutter.putAEnemyByType(SceneBuilder.EnemyPrefabs[1001], map.heroBirthPlace);
            Assert.Equal(1.2f, grunt.GetComponent<Basic_CharactorController>().buffManager.atkTotalRate, 3);
            // the hero falls: game over, then back to the menu
            var ev = gpc.inGameEvents;
            map.hero1Scr.healthReal = 0;
            GameHost.RunUntil(() => ev.isGameOver && ev.GameOverMenu.activeSelf, 5, "the game-over screen");
            UnityEngine.EventSystems.UIInput.Click(ev.GameOverMenu.transform.Find("MenuButton").gameObject);
            GameHost.RunUntil(() => gpc.state == 0 && !gpc.inGameRoot.activeSelf && gpc.outGameRoot.activeSelf, 3, "the menu");
            Assert.Empty(map.enemyPutter.inGameEnemy);
            Assert.Equal(-1, cm.currentChapter);
        }

        // ---------------- J28 ----------------
        [Fact]
        public void J28_a_blast_breaks_a_wall_and_opens_the_path_map_crates_break_water_splashes_weather_clouds_and_trees()
        {
            var map = StartStage();
            var hero = map.hero1Scr;
            // a destructible wall brick beside the floor: a blast breaks it, its cell becomes ground and its A* node walkable
            var grid = AstarPath.active.data.gridGraph;
            WallBrickSetting brick = null;
            for (int i = 3; i < map.mapLength - 3 && brick == null; i++)
                for (int j = 3; j < map.mapWidth - 3 && brick == null; j++)
                {
                    var b = map.GetBrickAt(i, j);
                    if (map.mapArray2D[i, j] == 1 && b.gameObject.activeSelf && b.isCol && CharatorController2D.Battle.IsDestructibleWall(b)
                        && !grid.GetNode(i, j).Walkable && map.IsWorldPositionLegal(new Vector2(i - 0.5f, j + 0.5f) * map.cellWidth)) brick = b;
                }
            Assert.NotNull(brick);
            int x = (int)brick.mapXY.x, y = (int)brick.mapXY.y;
            CharatorController2D.Battle.TriggerExplosion(hero, 1, brick.transform, map.cellWidth * 0.5f, 10, 0, null, true, true);
            Assert.NotEqual(1, map.mapArray2D[x, y]);
            Assert.True(map.IsWorldPositionLegal(new Vector2(x + 0.5f, y + 0.5f) * map.cellWidth));
            Assert.True(grid.GetNode(x, y).Walkable);
            // a crate takes the blast, breaks and drops its coins
            var crate = Object.FindObjectsOfType<LiveObject>().First();
            CharatorController2D.Battle.TriggerExplosion(hero, 1, crate.transform, 2f, 100, 0);
            Assert.False(crate.gameObject.activeSelf);
            GameHost.Run(0.2f);
            Assert.Contains(Object.FindObjectsOfType<Coin_Basic>(), c => Vector2.Distance(c.transform.position, crate.transform.position) < 4f);
            // trees stand on the map and keep the walls around them from breaking
            Assert.NotEmpty(Object.FindObjectsOfType<TreeWallBlocker>());
            foreach (var tree in Object.FindObjectsOfType<TreeWallBlocker>())
                foreach (var w in tree.processedWalls) Assert.False(w.GetComponent<WallBrickSetting>().canBeDestroy);
            // weather: the storm starts rain and darkens the light; clouds drift over the map
            var storm = Object.FindObjectOfType<Weather_Thunderstorm>();
            Assert.False(storm.rainObjects[0].activeSelf);
            storm.ChangeWeather(true);
            GameHost.Run(storm.transitionTime + 0.2f);
            Assert.True(storm.rainObjects[0].activeSelf);
            Assert.Equal(storm.targetLightColor, storm.globalLight.color);
            var cloud = Object.FindObjectOfType<CloudController>();
            Vector3 at = cloud.transform.position;
            GameHost.Run(1f);
            Assert.NotEqual(at.x, cloud.transform.position.x);
            // water: a unit standing by a pool makes ripples
            var chapter = SceneBuilder.Gpc.chapterManager.chapterData[0];
            chapter.mapSeedNormal = "dungeon";
            chapter.isWaterGround = true;
            SceneBuilder.Gpc.chapterManager.enemyValue = 0;
            map.Restart();
            GameHost.RunUntil(() => map.isMapDone && map.enemyPutDone, 30, "a water map");
            Assert.NotEmpty(map.waterNodes);
            var unit = map.enemyPutter.inGameEnemy[0];
            unit.GetComponent<AIUnit_Basic>().enabled = false;
            unit.transform.position = map.waterNodes[0];
            int vfx = map.VFX.transform.childCount;
            GameHost.RunUntil(() => map.VFX.transform.childCount > vfx, 3, "a splash");
        }

        // ---------------- J29 ----------------
        [Fact]
        public void J29_the_camera_follows_the_hero_zooms_and_shakes_when_the_hero_is_hit()
        {
            var map = StartStage();
            var cam = SceneBuilder.InCamera.GetComponent<Basic_Camera>();
            var hero = map.heroP1;
            GameHost.Run(3.5f);
            Assert.True(cam.Active);
            Assert.Same(hero, cam.targetObject);
            float dist = Vector2.Distance(cam.transform.position, hero.transform.position);
            Assert.True(dist < 30f);
            // the hero walks right: the camera comes after it
            float camX = cam.transform.position.x, heroX = hero.transform.position.x;
            UnityEngine.InputSystem.InputTestDriver.Press(UnityEngine.InputSystem.Key.D);
            GameHost.Run(1f);
            UnityEngine.InputSystem.InputTestDriver.Release(UnityEngine.InputSystem.Key.D);
            GameHost.Run(1f);
            Assert.True(hero.transform.position.x > heroX + 3f);
            Assert.True(cam.transform.position.x - camX > (hero.transform.position.x - heroX) * 0.5f);
            // zoom: the focus scale brings the view in, and back
            float size = SceneBuilder.InCamera.orthographicSize;
            cam.CameraFoucus(0.75f);
            GameHost.Run(2f);
            Assert.True(SceneBuilder.InCamera.orthographicSize < size * 0.9f);
            cam.CameraFoucus(1f);
            GameHost.RunUntil(() => Mathf.Abs(SceneBuilder.InCamera.orthographicSize - size) < 0.5f, 10, "the zoom back");
            // a hit on the hero shakes the camera
            var enemy = map.enemyPutter.inGameEnemy[0].GetComponent<Basic_CharactorController>();
            map.hero1Scr.GetInjuerd(5, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true);
            GameHost.Run(0.05f);
            Assert.True(cam.shockDis > 0f);
        }
    }
}
