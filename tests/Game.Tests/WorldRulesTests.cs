// Rules and branches the World jobs rest on: enemy putting and the boss
// mark, portal data, difficulty budget, chapter order, wall and drop rules, the last chapter's win.
using System.Collections.Generic;
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using Xunit;
using static Game.Tests.WorldJobTests;

namespace Game.Tests
{
    public class WorldRulesTests
    {
        /// <summary>The store's merchant is the Items area's (put through SceneBuilder.NpcData).</summary>
        [Fact]
        public void Enemies_are_put_by_kind_within_their_counts_with_values_toward_the_boss_and_a_store_stage_holds_them_back_until_its_campfire_is_used()
        {
            // The counts are keyed by NameID, so each entry of the enemy set is checked against
            // every enemy of its kind now in play; two entries sharing a NameID would both read
            // the same count.
            var map = StartStage();
            var cm = SceneBuilder.Gpc.chapterManager;
            var set = map.enemyPutter.enemiesSet;
            var counts = map.enemyPutter.inGameEnemy.GroupBy(e => e.GetComponent<Basic_CharactorController>().NameID).ToDictionary(g => g.Key, g => g.Count());
            float value = 0f;
            foreach (var k in set)
            {
                int id = k.enmeyType.GetComponent<Basic_CharactorController>().NameID;
                // TryGetValue leaves n at 0 when no enemy of this kind was put, so an entry with
                // realCount and minCount of 0 still passes.
                counts.TryGetValue(id, out int n);
                Assert.Equal(k.realCount, n);
                Assert.InRange(n, k.minCount, k.maxCount);
                // Each kind adds its count times its value. For example, 3 enemies worth 2 add 6,
                // and the total must match the chapter manager's enemyValue exactly.
                value += n * k.value;
            }
            Assert.Equal(value, cm.enemyValue);
            // the portal's icon tells what comes next: a battle, then the boss once the mark is reached
            Assert.Equal(1, MapRNGManager.Instance.GenerateDoorData().mapTypeIndex);
            // Raising enemyValue to the chapter's BossComingVaule turns the next door's
            // mapTypeIndex from 1 into 2.
            cm.enemyValue = map.chapterData.enemyData.BossComingVaule;
            Assert.Equal(2, MapRNGManager.Instance.GenerateDoorData().mapTypeIndex);
            // the first stage of a later chapter is a store: a campfire near the heroes, enemies held back
            cm.currentChapter = 1;
            cm.currentStage = -1;
            cm.enemyValue = 0;
            map.PreNextMap();
            // Waiting first for isMapDone to drop means the next wait sees the new map finish
            // rather than the old one still marked done.
            GameHost.RunUntil(() => !map.isMapDone, 2, "the map to unload");
            GameHost.RunUntil(() => map.isMapDone && map.enemyPutDone, 30, "the store stage");
            Assert.True(map.createStore);
            Assert.NotNull(Object.FindObjectOfType<CampFire>());
            Assert.False(map.enemyPutter.enemies.activeSelf);
            // The dimmed light is compared to 0.3 at three decimal places.
            Assert.Equal(0.3f, map.areaLight.GetComponent<UnityEngine.Rendering.Universal.Light2D>().intensity, 3);
            // using the campfire ends the rest: the light comes back, the enemies wake, the merchant leaves
            var seller = map.enemyPutter.Npcs.GetComponent<NpcManager>().seller;
            Assert.NotNull(seller);
            // The hero uses the campfire; half a second of game time then lets the wake-up take
            // effect.
            PressE(map.hero1Scr, Object.FindObjectOfType<CampFire>().gameObject);
            GameHost.Run(0.5f);
            Assert.True(map.enemyPutter.enemies.activeSelf);
            Assert.Equal(1f, map.areaLight.GetComponent<UnityEngine.Rendering.Universal.Light2D>().intensity);
            // Unity's overloaded == reports a destroyed object as null while the reference itself
            // remains, which a plain Assert.Null would not see.
            Assert.True(seller == null);
        }

        [Fact]
        public void Difficulty_sets_the_rates_and_the_attack_budget_and_the_next_chapters_are_shuffled_not_the_current()
        {
            GameHost.Boot();
            var gpc = SceneBuilder.Gpc;
            var d = gpc.difficultyManager;
            // Out-of-range levels are clamped: 7 becomes 2 and -1 becomes 0. Level 2 gives
            // unitSpeedRate 1.1 and maxFireThreshold 45.
            d.SetDifficulty(7);
            Assert.Equal(2, d.difficulty);
            Assert.Equal(1.1f, d.unitSpeedRate);
            Assert.Equal(45f, d.maxFireThreshold);
            d.SetDifficulty(-1);
            Assert.Equal(0, d.difficulty);
            // With the event threshold at 10, DoAttack(10f, 1f) blocks TryAttack. After 1.1
            // seconds of game time it succeeds again.
            gpc.inGameEvents.maxFireThreshold = 10f;
            Assert.True(d.TryAttack());
            d.DoAttack(10f, 1f);
            Assert.False(d.TryAttack());
            GameHost.Run(1.1f);
            Assert.True(d.TryAttack());
            var cm = gpc.chapterManager;
            var first = cm.chapterData[0];
            var all = cm.chapterData.ToList();
            cm.currentChapter = 0;
            // With currentChapter 0, chapter 0 keeps its place. Sorting both lists by name checks
            // that no chapter is lost or doubled by the shuffle.
            cm.ShuffleChapters();
            Assert.Same(first, cm.chapterData[0]);
            Assert.Equal(all.OrderBy(c => c.name), cm.chapterData.OrderBy(c => c.name));
        }

        [Fact]
        public void Border_walls_never_break_walls_by_a_tree_do_not_and_drops_wait_for_the_hero_to_come_near()
        {
            var map = StartStage();
            var hero = map.hero1Scr;
            // Cell (0, 10) is in the map's first column. After the destroy call it stays active,
            // with canBeDestroy false and its cell still holding 1.
            var border = map.GetBrickAt(0, 10);
            border.BrickDestroy_NoUpdate();
            Assert.True(border.gameObject.activeSelf);
            Assert.False(border.canBeDestroy);
            Assert.Equal(1, map.mapArray2D[0, 10]);
            // a tree put on the ground beside a wall keeps that wall from breaking
            var treePrefab = map.chapterData.envirData.envirSet.Select(e => e.objType).First(o => o.GetComponent<TreeWallBlocker>());
            var wall = map.mapObjArray.Select(w => w.GetComponent<WallBrickSetting>())
                .First(b => b.gameObject.activeSelf && b.isCol && CharatorController2D.Battle.IsDestructibleWall(b) && b.mapXY.x > 2 && map.mapArray2D[(int)b.mapXY.x + 1, (int)b.mapXY.y] != 1);
            var tree = Object.Instantiate(treePrefab, wall.transform.position + new Vector3(map.cellWidth, 0f, 0f), Quaternion.identity, map.environments.transform);
            // The short run lets the blocker record the wall in processedWalls before the
            // explosion is aimed at it.
            GameHost.Run(0.1f);
            Assert.Contains(wall.gameObject, tree.GetComponent<TreeWallBlocker>().processedWalls);
            CharatorController2D.Battle.TriggerExplosion(hero, 1, wall.transform, 1f, 1, 0, null, true, true);
            Assert.True(wall.gameObject.activeSelf);
            Assert.Equal(1, map.mapArray2D[(int)wall.mapXY.x, (int)wall.mapXY.y]);
            // a drop far from the hero stays put until the area is cleared, then flies to the hero
            var coinBag = Object.Instantiate(WorldEnemiesCoinBag(), hero.transform.position + new Vector3(30f, 0f, 0f), Quaternion.identity, map.dropThings.transform);
            coinBag.GetComponent<DropPackage>().InitAndDrop();
            GameHost.Run(2f);
            Assert.Equal(0, hero.backPackScr.coin);
            SceneBuilder.Gpc.inGameEvents.areaClear = true;
            GameHost.RunUntil(() => hero.backPackScr.coin > 0, 5, "the coins");
        }

        /// <summary>
        /// Builds the coin package used by the drop rule through the WorldEnemies helpers.
        /// </summary>
        static GameObject WorldEnemiesCoinBag() => WorldEnemies.Drops("CoinPackage", WorldEnemies.CoinPrefab(), 1, 3);

        [Fact]
        public void The_boss_of_the_last_chapter_wins_the_run()
        {
            var boss = GoToBoss();
            var ev = SceneBuilder.Gpc.inGameEvents;
            // Chapter index 6 is the chapter this test treats as the last one.
            SceneBuilder.Gpc.chapterManager.currentChapter = 6;
            HitUntil(boss, () => boss.bossState == 2);
            GameHost.RunUntil(() => !boss.boss2rdState.isChangingPhase, 5, "the phase change");
            // Health is brought down to the teeter fraction before the kill. For example,
            // healthMax 1000 with teeterHPRate 0.2 stops at 200 or less.
            HitUntil(boss, () => boss.healthReal <= boss.healthMax * boss.teeterHPRate);
            boss.excuteKilled(Map.hero1Scr);
            GameHost.RunUntil(() => ev.isGameCompleted, 8, "the victory");
            Assert.True(ev.GameOverMenu.activeSelf);
            // A timeScale of 0 shows that the game is paused behind the game over menu.
            Assert.Equal(0f, Time.timeScale);
        }
    }
}
