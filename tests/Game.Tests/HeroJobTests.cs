// Job tests of the Heroes area (shared/jobs.md J7, J8, J12, J13): a run is started as the player
// starts it (hero chosen, GO), then the hero is played through the stand-in's keyboard and mouse and
// the game's own state is read. Enemies are the World area's units, put on the map through
// Battle.PutAUnit and held still (their AI off) so they stand as targets.
using System;
using System.Collections.Generic;
using System.Linq;
using CharatorController2D;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public static class HeroPlayer
    {
        public static MapCreator Map => GamePlaySettings.mapScr;

        /// <summary>Boots, picks the hero, presses GO (a player past the tutorial) and waits until the hero stands in the first map.</summary>
        public static Basic_CharactorController StartRun(int heroNumber = 1)
        {
            GameHost.Boot();
            GameHost.RunUntil(() => GameProgressControll.Instance.mapDone, 10, "boot");
            GamePlaySettings.WriteSetting("beginner", "1");
            var gpc = SceneBuilder.Gpc;
            gpc.isSinglePlayer = true;
            gpc.selectHeroP1 = SceneBuilder.Heroes[heroNumber - 1];
            GamePlaySettings.SetEnemyCanAttack(true);
            gpc.goInGameSet();
            GameHost.RunUntil(() => Map != null && Map.isMapDone && Map.heroP1 != null && Map.heroP1.activeInHierarchy, 30, "the run");
            GameHost.Run(3.2f);
            return Map.hero1Scr;
        }

        /// <summary>A small enemy of the World area (table 1001) put on open floor dist away from the hero, its AI off.</summary>
        public static Basic_CharactorController Enemy(Basic_CharactorController hero, float dist, int hp = 200, Vector2? awayFrom = null)
        {
            var prefabs = (IDictionary<int, GameObject>)typeof(SceneBuilder).GetField("EnemyPrefabs").GetValue(null);
            var e = Battle.PutAUnit(prefabs[1001], Spot(hero.transform.position, dist, awayFrom), 2, null);
            e.isAI = false;
            if (e.aIBasic != null) e.aIBasic.enabled = false;
            e.UpdateBaseHealth(hp);
            GameHost.Run(0.1f);
            return e;
        }

        /// <summary>A point dist away from 'from' with open floor all the way (no wall cell on the line).</summary>
        public static Vector2 Spot(Vector2 from, float dist, Vector2? awayFrom = null)
        {
            for (int a = 0; a < 360; a += 15)
            {
                if (awayFrom is Vector2 other && Vector2.Angle(other - from, new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad))) < 45f) continue;
                var dir = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
                bool open = true;
                for (float d = 2f; d <= dist + 1f && open; d += 0.5f)
                {
                    var p = from + dir * d;
                    int cell = Battle.myMapBasicFunc(p);
                    open = (cell == 0 || cell == 2) && Physics2D.OverlapCircle(p, 0.8f, LayerMask.GetMask("Wall")) == null;
                }
                if (open) return from + dir * dist;
            }
            throw new InvalidOperationException("no open floor around the hero");
        }

        /// <summary>The player puts the mouse on a world point, following it while the camera moves, until the hero aims there.</summary>
        public static void Aim(Vector2 world)
        {
            for (int i = 0; i < 60 && (i < 3 || Vector2.Distance(Map.hero1Scr.weaponToPos, world) > 0.3f); i++)
            {
                InputTestDriver.MoveMouse(GamePlaySettings.camera.WorldToScreenPoint(world));
                EngineLoop.Frame();
            }
        }

        /// <summary>Holds a mouse button (left: fire, right: Skill1) for the seconds given.</summary>
        public static void Hold(UnityEngine.InputSystem.Controls.ButtonControl b, float seconds) { InputTestDriver.Press(b); GameHost.Run(seconds); InputTestDriver.Release(b); GameHost.Run(0.05f); }
        public static void Press(Key key) => InGamePlay.Tap(key);
        public static UnityEngine.InputSystem.Controls.ButtonControl Fire => Mouse.current.leftButton;
        public static UnityEngine.InputSystem.Controls.ButtonControl Skill1 => Mouse.current.rightButton;
    }

    public class HeroJobTests
    {
        static int Ammo(Basic_CharactorController h) => h.weapon_Scr[h.weapon_Active].Dofire.ammoRoomNow;

        /// <summary>Fires the active weapon (held for 'hold' seconds) and returns the rounds spent.</summary>
        static int Shoot(Basic_CharactorController hero, float hold)
        {
            int before = Ammo(hero);
            HeroPlayer.Hold(HeroPlayer.Fire, hold);
            GameHost.Run(0.3f);
            return before - Ammo(hero);
        }

        [Fact]
        public void J7_the_hero_moves_aims_shoots_in_every_fire_mode_reloads_and_switches_weapons()
        {
            var hero = HeroPlayer.StartRun();
            var start = (Vector2)hero.transform.position;
            InputTestDriver.Press(Key.D);
            GameHost.Run(0.5f);
            InputTestDriver.Release(Key.D);
            Assert.True(hero.transform.position.x - start.x > 2f, "the hero walks right");

            var enemy = HeroPlayer.Enemy(hero, 10f, hp: 100000);   // a target that outlasts every weapon's shots (no level-up pauses the run)
            HeroPlayer.Aim(enemy.transform.position);
            Assert.True(Vector2.Distance(hero.weaponToPos, enemy.transform.position) < 0.5f, "the hero aims at the mouse");

            // handgun, mode 1: one round per click, the bullet flies and hits
            Assert.Equal(1, Shoot(hero, 0.05f));
            GameHost.RunUntil(() => enemy.healthReal < enemy.healthMax, 1f, "the bullet to hit");

            // every other fire mode, on the start's weapon of that mode, picked up from its drop (E) into the hand; keys 1 and 2 or 3 switch
            var expected = new Dictionary<int, Func<Basic_CharactorController, bool>>
            {
                [2] = h => Shoot(h, 0.6f) >= 2,                                 // automatic: fires while held
                [3] = h => Shoot(h, 0.05f) == 3,                                 // burst: three rounds a click
                [4] = h => Shoot(h, 0.05f) == 1,                                 // melee: one blow a click
                [5] = h => Shoot(h, 0.3f) == 0 && Shoot(h, 1.2f) >= 2,           // gatling: spins up first
                [6] = h => Shoot(h, 0.1f) == 0 && Shoot(h, 0.5f) == 1,           // charge: fires on release after the minimum charge
                [7] = h => Shoot(h, 0.15f) == 0 && Shoot(h, 0.9f) >= 1,          // revolver: fires once fully charged
            };
            foreach (var (mode, fires) in expected)
            {
                var gun = Content.Weapons.First(w => w.fireMode == mode);
                ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[gun.id]));
                int slot = hero.weapon_Active;
                Assert.Equal(gun.id, hero.weapon_Scr[slot].weaponID);
                HeroPlayer.Press(Key.Digit1);
                Assert.Equal(0, hero.weapon_Active);
                GameHost.Run(0.3f);
                HeroPlayer.Press(Key.Digit1 + slot);
                Assert.Equal(slot, hero.weapon_Active);
                Assert.True(hero.weapon_obj[slot].activeSelf && !hero.weapon_obj[0].activeSelf, "the weapon in hand");
                HeroPlayer.Aim(enemy.transform.position);
                GameHost.Run(0.3f);
                Assert.True(fires(hero), "fire mode " + mode);
            }
            HeroPlayer.Press(Key.Digit1);
            GameHost.Run(0.2f);

            // reload (middle button): the magazine empties, then refills after the reload time
            Shoot(hero, 0.05f);
            Assert.True(Ammo(hero) < hero.weapon_Scr[0].Dofire.ammoRoom);
            InputTestDriver.Press(Mouse.current.middleButton);
            GameHost.Run(0.1f);
            InputTestDriver.Release(Mouse.current.middleButton);
            Assert.Equal(0, Ammo(hero));
            GameHost.RunUntil(() => Ammo(hero) == hero.weapon_Scr[0].Dofire.ammoRoom, 3f, "the reload");
        }

        [Fact]
        public void J8_a_chop_hits_two_staggered_enemies_are_executed_in_one_chain_the_combo_counts_two_and_hits_fill_the_gauge()
        {
            var hero = HeroPlayer.StartRun();
            var a = HeroPlayer.Enemy(hero, 7f, hp: 30);
            var b = HeroPlayer.Enemy(hero, 7f, hp: 30, awayFrom: a.transform.position);
            var slash = hero.slashManager;

            // the melee chop (Space with no staggered enemy about): a shockwave toward the aim hurts the enemy
            HeroPlayer.Aim(a.transform.position);
            HeroPlayer.Press(Key.Space);
            GameHost.RunUntil(() => a.healthReal < 30, 1f, "the chop to hit");

            // gunfire staggers both (the hero's shots make hit enemies teeter once their HP is low)
            foreach (var e in new[] { b, a })
                for (int i = 0; i < 6 && !e.teetered; i++)
                {
                    HeroPlayer.Aim(e.transform.position);
                    HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
                    GameHost.Run(0.2f);
                }
            Assert.True(a.teetered && b.teetered, "both enemies stagger");

            int combo = -1;
            slash.onSequenceEnd += n => combo = n;
            HeroPlayer.Aim(a.transform.position);
            HeroPlayer.Press(Key.Space);
            GameHost.RunUntil(() => combo >= 0, 4f, "the execution chain to end");
            Assert.True(a.excuteDead && b.excuteDead, "both executed");
            Assert.Equal(2, combo);
            Assert.Equal(2, GamePlaySettings.inGameEvents.slashs);
            Assert.Equal("2", slash.charScr.playerUIManager.slashComboUIMng.textShower._legacyText.text);
            Assert.False(slash.isSlash);

            // each hit on an enemy gives the hero blade energy, until the gauge is full; a chop on the full gauge fires the full wave
            var c = HeroPlayer.Enemy(hero, 7f, hp: 1000);
            PerkPlay.FullEnergy(c);
            bool fullWave = false;
            slash.onFullEnergyChopCreated += _ => fullWave = true;
            int hp = c.healthReal;
            HeroPlayer.Aim(c.transform.position);
            HeroPlayer.Press(Key.Space);
            GameHost.RunUntil(() => c.healthReal < hp, 1f, "the full chop to hit");
            Assert.True(fullWave, "the full gauge's wave");
        }

        [Fact]
        public void J12_every_buff_changes_what_it_names_then_it_reverts_and_stacks_are_capped()
        {
            var hero = HeroPlayer.StartRun();
            var a = HeroPlayer.Enemy(hero, 5f, hp: 10000);
            var b = HeroPlayer.Enemy(hero, 9f, hp: 10000, awayFrom: a.transform.position);
            var bm = hero.buffManager;
            var pistol = hero.weapon_Scr[0];
            var prefabs = SceneBuilder.BuffPrefabs;
            int hpA = 0, hpB = 0, hpAB = 0;
            DropItemController item = null;
            Bullet_Basic shot = null;
            bool Falls(Basic_CharactorController e, ref int last) { bool f = e.healthReal < last; last = e.healthReal; return f; }
            bool BothFall() { int now = a.healthReal + b.healthReal; bool f = now < hpAB; hpAB = now; return f; }
            var cases = new (string buff, Basic_CharactorController on, float time, Action before, Func<bool> changed, Func<bool> reverted)[]
            {
                ("AddAmmoBuff", hero, 0.1f, () => pistol.Dofire.ammoRoomNow = 0, () => pistol.Dofire.ammoRoomNow == 3, () => pistol.Dofire.ammoRoomNow == 3),
                ("ArmorBuff", hero, 0.1f, () => hero.armorReal = 0, () => hero.armorReal == 1, () => hero.armorReal == 1),
                ("HealthBuff", hero, 0.1f, () => hero.healthReal = 50, () => hero.healthReal == 60, () => hero.healthReal == 60),
                ("InvincibleBuff", hero, 0.5f, null, () => !hero.canBeHit, () => hero.canBeHit),
                ("ParryBuff", hero, 0.5f, null, () => !hero.canBeHit, () => hero.canBeHit),
                ("RollBuff", hero, 0.5f, null, () => hero.gameObject.layer == LayerMask.NameToLayer("Unbeatable") && hero.rig2D.drag == 4f,
                    () => hero.gameObject.layer == LayerMask.NameToLayer("Alive") && hero.rig2D.drag == 25f),
                ("ValueBuff_ChopSlow", hero, 0.5f, null, () => bm.SpeedPercentMultiplier == 0.6f, () => bm.SpeedPercentMultiplier == 1f),
                ("InfiniteAmmoBuff", hero, 1f, () => pistol.Dofire.ammoRoomNow = 1, () => pistol.Dofire.ammoRoomNow == 12 && bm.weaponSpeedRate == 1.5f,
                    () => bm.weaponSpeedRate == 1f),
                ("Buff_BladeLock", hero, 0.5f, null, () => hero.slashManager.slashEnergy == hero.slashManager.slashEnergyMax, () => hero.slashManager.slashEnergy == 0f),
                ("Buff_ScrapStorm", hero, 1f, () => item = Item(hero, 6f), () => !item.enabled, () => item.enabled),
                ("ParryRefreshBuff", hero, 1f, () =>
                {
                    hero.skillMng.skills[0].currentCooldown = 30f;
                    var go = ObjectPoolManager.Instance.GetObject(SceneBuilder.Handgun.bullet.GetComponentInChildren<BulletCreate>(true).bullet, (Vector2)hero.transform.position + Vector2.up, Quaternion.identity);
                    go.transform.SetParent(HeroPlayer.Map.bullets.transform);
                    shot = go.GetComponent<Bullet_Basic>();
                    shot.Initialize(hero, 1, 1, 0, null);
                    shot.speed = 0f;
                    shot.flyTime = shot.initialFlyTime - 0.3f;
                }, () => hero.skillMng.skills[0].currentCooldown == 0f && shot.flyTime == 0f, () => true),
                ("Buff_FrostAura_Hero", hero, 0.5f, null, () => a.buffManager.SpeedPercentMultiplier == 0.7f, () => a.buffManager.SpeedPercentMultiplier == 1f),
                ("Buff_ArrowRain", hero, 1f, () => hpAB = a.healthReal + b.healthReal, BothFall, () => !BothFall()),
                ("BurningBuff", a, 2.2f, () => hpA = a.healthReal, () => Falls(a, ref hpA), () => !Falls(a, ref hpA)),
                ("ParalysisBuff", a, 1f, () => hpA = a.healthReal, () => Falls(a, ref hpA) && a.unoperable > 0f, () => !Falls(a, ref hpA) && a.unoperable == 0f),
                ("FreezeBuff", a, 0.5f, null, () => a.unoperable > 0f && a._animator.speed == 0f, () => a.unoperable == 0f && a._animator.speed == 1f),
                ("ImpactStunBuff", a, 0.5f, null, () => a.unoperable > 0.4f, () => a.unoperable == 0f),
                ("WeakDebuff", a, 0.5f, () => a.teeterMultiplier = 0f, () => a.teeterMultiplier == a.TEETER_MULT_MAX, () => a.teeterMultiplier < a.TEETER_MULT_MAX - 0.5f),
                ("Buff_RebelConversion", a, 0.5f, null, () => a.team == 1 && !HeroPlayer.Map.enemyPutter.inGameEnemy.Contains(a.gameObject),
                    () => a.team == 2 && HeroPlayer.Map.enemyPutter.inGameEnemy.Contains(a.gameObject)),
                ("LightningBuff", a, 0.5f, () => { hpA = a.healthReal; hpB = b.healthReal; }, () => a.healthReal == hpA - Mathf.CeilToInt(hpA * 0.1f) && b.healthReal < hpB, () => true),
                ("NucDebuff", a, 2.5f, () => hpA = a.healthReal, () => a.GetComponentInChildren<NucDebuff>().currentStacks == 2 && a.healthReal == hpA - 10,
                    () => a.GetComponentInChildren<NucDebuff>() == null),
            };
            foreach (var (name, on, time, before, changed, reverted) in cases)
            {
                before?.Invoke();
                var buff = Battle.GiveBuff(prefabs[name], hero, on);
                if (name == "NucDebuff") Battle.GiveBuff(prefabs[name], hero, on);
                buff.duration = time;
                GameHost.RunUntil(changed, 3f, name + " to act");
                GameHost.RunUntil(() => buff == null, time + 1f, name + " to end");
                GameHost.Run(0.1f);
                GameHost.RunUntil(reverted, 3f, name + " to wear off");
            }

            // stacking: a stackable buff adds up to its cap, the stats are recalculated each time, then all wear off
            for (int i = 0; i < 4; i++) Battle.GiveBuff(prefabs["ValueBuff"], hero, hero);
            GameHost.Run(0.1f);
            Assert.Equal(3, bm.GetActiveBuffs().Count(x => x is ValueBuff));
            Assert.Equal((6f, 1.3f), (bm.MoreSpeed, (float)Math.Round(bm.atkTotalRate, 2)));
            GameHost.RunUntil(() => bm.MoreSpeed == 0f && bm.atkTotalRate == 1f, 6f, "the stacks to wear off");

            // the fading push of a hit
            var push = Buff_FadingForce.GiveForceTo(hero, hero, Vector2.up, 400f, prefabs["Buff_FadingForce"]);
            GameHost.RunUntil(() => hero.rig2D.velocity.y > 5f, 0.5f, "the push");
            GameHost.RunUntil(() => push == null && hero.rig2D.velocity.magnitude < 0.5f, 2f, "the push to fade");

            // relics act when a new map starts (MapCreator raises MapResetEvent), and no more once the relic's buff is gone
            var relics = new[] { "RelicBuff_MeatCan", "RelicBuff_AmmoBox", "RelicBuff_InvestmentAgreement" }.Select(r => Battle.GiveBuff(prefabs[r], hero, hero)).ToArray();
            hero.backPackScr.ownedRelics.AddRange(Content.Relics);   // one of each (the relic buffs count the owned copies)
            var newMap = typeof(MapCreator).GetField("MapResetEvent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            (int, int, int) NewMap()
            {
                hero.healthReal = 50; pistol.Dofire.ammoRoomNow = 0; hero.backPackScr.coin = 100;
                ((Action)newMap.GetValue(HeroPlayer.Map))?.Invoke();
                return (hero.healthReal, pistol.Dofire.ammoRoomNow, hero.backPackScr.coin);
            }
            Assert.Equal((60, 2, 105), NewMap());
            foreach (var r in relics) bm.RemoveBuff(r);
            Assert.Equal((50, 0, 100), NewMap());
        }

        /// <summary>A heart on the Item layer, dist away (the pickup an execution may drop), for the skills that pull items.</summary>
        static DropItemController Item(Basic_CharactorController hero, float dist)
        {
            var go = ObjectPoolManager.Instance.GetObject(hero.slashManager.healHeart, HeroPlayer.Spot(hero.transform.position, dist), Quaternion.identity);
            go.transform.SetParent(HeroPlayer.Map.dropThings.transform);
            return go.GetComponent<DropItemController>();
        }

        [Fact]
        public void J13_each_of_the_twelve_hero_skills_is_a_heros_and_acts_on_a_press_and_its_cooldown_blocks_a_second_press()
        {
            Basic_CharactorController hero = null, enemy = null;
            Basic_Weapon pistol = null;
            DropItemController item = null;
            HeroSkillManager.SkillConfig config = null;
            Vector2 p0 = default;
            float Moved() => Vector2.Distance(p0, hero.transform.position);
            var checks = new (string skill, Action before, Func<bool> acted)[]
            {
                ("HeroSkill_FireShot", null, () => enemy.healthReal < enemy.healthMax),
                ("HeroSkill_ArmorBurst", () => hero.armorReal = 2, () => hero.armorReal == 1),
                ("HeroSkill_CycloneBurst", null, () => hero.buffManager.SpeedPercentMultiplier > 1.2f),
                ("HeroSkill_DashFire", () => pistol.Dofire.ammoRoomNow = 12, () => pistol.Dofire.ammoRoomNow == 12 - 3),
                ("HeroSkill_RaiseShield", null, () => !hero.canBeHit && hero.buffManager.GetActiveBuffs().Any(b => b is ParryBuff)),
                ("HeroSkill_MagneticOverload", () => item = Item(hero, 7f), () => item.target == hero.transform && item.disableAdhesionTimer > 0f),
                ("HeroSkill_ScrapStorm", () => item = Item(hero, 7f), () => !item.enabled && item.target == hero.transform),
                ("HeroSkill_DemonSlayerSlash", () => hero.slashManager.slashEnergyFreshTime = 0f, // no recent shot holds the bar: the skill does
                    () => config.currentCooldown < config.cooldownTime - 0.5f // still full half a second into the window
                    && hero.slashManager.slashEnergy == hero.slashManager.slashEnergyMax && hero.slashManager.quickSlashArea == 80f),
                ("HeroSkill_FullFire_Refactored", () => pistol.Dofire.ammoRoomNow = 0, () => pistol.Dofire.ammoRoomNow == pistol.Dofire.ammoRoom
                    && hero.buffManager.GetActiveBuffs().Any(b => b is InfiniteAmmoBuff)),
                ("HeroSkill_Roll", null, () => hero.gameObject.layer == LayerMask.NameToLayer("Unbeatable") && Moved() > 3f),
                ("HeroSkill_DashThenShootVFX", null, () => Moved() > 3f),
                ("HeroSkill_TimeStop", null, () => GamePlaySettings.bulletTimeTargetScale < 1f && !hero.canBeHit),
            };
            // each hero of hero select carries two of them: the first on Skill1 (right button), its ultimate on Skill2 (left Shift)
            var pressed = new List<string>();
            for (int number = 1, heroes = 1; number <= heroes; number++)
            {
                hero = HeroPlayer.StartRun(number);
                heroes = SceneBuilder.Heroes.Length;
                var skills = hero.skillMng;
                int casts = 0;
                skills.skillOn += () => casts++;
                enemy = HeroPlayer.Enemy(hero, 12f, hp: 100000);
                pistol = hero.weapon_Scr[0];
                for (int slot = 0; slot < 2; slot++)
                {
                    config = skills.skills[slot];
                    var (name, before, acted) = checks.Single(c => SceneBuilder.HeroSkills[c.skill] == config.skill);
                    var button = slot == 0 ? HeroPlayer.Skill1 : Keyboard.current[Key.LeftShift];
                    GameHost.RunUntil(() => !hero.isAction && hero.unoperable == 0 && skills.skills[slot].currentCooldown <= 0f, 40f, "the hero free before " + name);
                    before?.Invoke();
                    HeroPlayer.Aim(enemy.transform.position);
                    p0 = hero.transform.position;
                    int n = casts;
                    InputTestDriver.Press(button);
                    GameHost.RunUntil(acted, 1.5f, name + " to act");
                    InputTestDriver.Release(button);
                    Assert.True(n + 1 == casts, $"{name} cast once");
                    Assert.False(skills.skills[slot].hasBufferedInput, name + ": the press is not kept to cast again");
                    float cooldown = skills.skills[slot].currentCooldown;
                    Assert.True(cooldown > 0f && cooldown <= skills.skills[slot].cooldownTime, name + " cooling down");
                    GameHost.Run(0.3f);
                    HeroPlayer.Hold(button, 0.1f);
                    Assert.True(n + 1 == casts, $"{name}: the second press is refused");
                    Assert.True(skills.skills[slot].currentCooldown < cooldown, name + ": the second press does not restart it");
                    pressed.Add(name);
                }
            }
            Assert.Equal(SceneBuilder.HeroSkills.Keys.OrderBy(k => k), pressed.OrderBy(k => k));
        }
    }
}
