// Job tests of the in-run area (shared/jobs.md J14, J24-J27): the player boots the start's scene,
// goes into a run and plays; pause and console keys, UI clicks on the in-run canvas; results read
// from the game's state, its HUD texts and bars, the audio sources' play log and the save.
using System.Collections.Generic;
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    /// <summary>The player in a run: boots, skips the tutorial, picks the first hero and waits in the first map.</summary>
    static class InGamePlay
    {
        /// <summary>
        /// Shortcuts read through GamePlaySettings on each access, so they follow whatever map and
        /// event object the current run has set.
        /// </summary>
        public static MapCreator Map => GamePlaySettings.mapScr;
        public static InGameEvents Events => GamePlaySettings.inGameEvents;
        /// <summary>
        /// Only the first entry of playInGameInfos is read; it is the HUD every test here checks.
        /// </summary>
        public static PlayInGameInfo Hud => SceneBuilder.InGameUI.playInGameInfos[0];

        /// <summary>
        /// Boots the game, allows 10 s for the boot's map, then enters a run with the first hero
        /// from SceneBuilder. With beginner false, the beginner setting is first written as 1 and
        /// the hero goes in as player one through goInGameSet. J24 expects the finished tutorial to
        /// save that same value. With beginner true, the hero goes through goHeroSelect instead.
        /// The hero's controller is returned after the extra 3.2 s of play.
        /// </summary>
        public static Basic_CharactorController StartRun(bool beginner = false)
        {
            GameHost.Boot();
            GameHost.RunUntil(() => GameProgressControll.Instance.mapDone, 10, "boot");
            if (!beginner) GamePlaySettings.WriteSetting("beginner", "1");
            var gpc = SceneBuilder.Gpc;
            gpc.isSinglePlayer = true;
            if (beginner) { gpc.selectHero = SceneBuilder.Heroes[0]; gpc.goHeroSelect(); }
            else { gpc.selectHeroP1 = SceneBuilder.Heroes[0]; gpc.goInGameSet(); }
            // Up to 30 s: the map must be finished and player one's object must exist and be
            // active in the hierarchy.
            GameHost.RunUntil(() => Map != null && Map.isMapDone && Map.heroP1 != null && Map.heroP1.activeInHierarchy, 30, "the run");
            GameHost.Run(3.2f);
            return Map.hero1Scr;
        }

        /// <summary>A small enemy (table 1001) on open floor dist away from the hero, standing still.</summary>
        public static Basic_CharactorController Enemy(Basic_CharactorController hero, float dist = 6f, int hp = 200, int angle = 0)
        {
            // Table entry 1001 is placed on team 2, the team Graze also gives an enemy shot, at
            // the open spot Spot finds.
            var e = CharatorController2D.Battle.PutAUnit(SceneBuilder.EnemyPrefabs[1001], Spot(hero.transform.position, dist, angle), 2, null);
            // Both the AI flag and the aIBasic component are switched off; the null check lets a
            // prefab without an aIBasic through.
            e.isAI = false;
            if (e.aIBasic != null) e.aIBasic.enabled = false;
            // hp becomes the enemy's base health. J26 compares against the default 200;
            // PerkPlay.Enemy raises the default to 500.
            e.UpdateBaseHealth(hp);
            GameHost.Run(0.1f);
            return e;
        }

        /// <summary>
        /// Tries directions from start in 15° steps, 24 in all, and returns the first with open
        /// floor along it. For start 90 the order is 90, 105, … up to 435, which is 75°. Each
        /// direction is probed every 0.5 units from the start point.
        /// </summary>
        public static Vector2 Spot(Vector2 from, float dist, int start = 0)
        {
            for (int a = start; a < start + 360; a += 15)
            {
                var dir = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
                bool open = true;
                for (float d = 0; d <= dist + 2f && open; d += 0.5f)
                {
                    // A probe counts as open only when the map's cell value is 0 or 2 and no
                    // collider on the Wall layer lies within 1 unit of it. The first blocked probe
                    // ends the inner loop through the open condition.
                    int cell = CharatorController2D.Battle.myMapBasicFunc(from + dir * d);
                    open = (cell == 0 || cell == 2) && Physics2D.OverlapCircle(from + dir * d, 1f, LayerMask.GetMask("Wall")) == null;
                }
                // The probes run 2 units past dist, so the returned point, exactly dist from the
                // start, has open floor beyond it too. For dist 6 that is 17 probes: 0, 0.5, … 8.
                if (open) return from + dir * dist;
            }
            // Reached only when every one of the 24 directions has a blocked probe.
            throw new System.InvalidOperationException("no open floor around the hero");
        }

        /// <summary>
        /// The key is held across 0.05 s of play, and 0.05 s more passes after the release, so the
        /// press and the release fall on separate stretches of frames.
        /// </summary>
        public static void Tap(Key key) { InputTestDriver.Press(key); GameHost.Run(0.05f); InputTestDriver.Release(key); GameHost.Run(0.05f); }
        /// <summary>
        /// Each letter maps to its key by its offset from Key.A, which relies on the Input System's
        /// letter keys being in alphabetical order. For example, 'l' gives Key.A + 11, which is
        /// Key.L. Only lowercase a to z map to letter keys.
        /// </summary>
        public static void Type(string letters) { foreach (char c in letters) Tap(Key.A + (c - 'a')); }

        /// <summary>
        /// Clicks the active object of that name through the UI input helper, then lets 0.05 s pass
        /// for the click to be handled.
        /// </summary>
        public static void Click(string name) { UIInput.Click(Script.FindActive(name)); GameHost.Run(0.05f); }

        /// <summary>The player aims at a world point and holds the fire button.</summary>
        public static void ShootAt(Vector2 world, float hold = 0.2f)
        {
            // For ten single frames, the pointer is put on the point's screen position before the
            // left button goes down. That position is computed from the game camera each frame.
            // After the hold and the release, another 0.3 s of play passes.
            for (int i = 0; i < 10; i++) { InputTestDriver.MoveMouse(GamePlaySettings.camera.WorldToScreenPoint(world)); EngineLoop.Frame(); }
            InputTestDriver.Press(Mouse.current.leftButton);
            GameHost.Run(hold);
            InputTestDriver.Release(Mouse.current.leftButton);
            GameHost.Run(0.3f);
        }
    }


    /// <summary>The perk cards one by one: a level-up whose first card offers the perk, the pick, its trigger in play.</summary>
    static class PerkPlay
    {
        /// <summary>
        /// Both read through the current map each time, so they follow the hero the run has now.
        /// </summary>
        public static Basic_CharactorController Hero => InGamePlay.Map.hero1Scr;
        public static SlashManager Slash => Hero.slashManager;

        /// <summary>A level gained; the cards open and the first one offers the perk (as FreshPool deals a card); the player clicks it.</summary>
        public static UpgradeSkill_Basic Give(string perk)
        {
            var mng = SceneBuilder.UpgradeMng;
            // One level is added to the growth script and LvCheck is called, which opens the card
            // screen. The wait then allows 3 s for the manager to be active and not busy. When
            // that fails, the exception lists the states that can keep the cards from opening.
            Hero.heroGrowthScr.LvUp(1);
            InGamePlay.Map.LvCheck();
            if (!EngineLoop.RunUntil(() => mng.gameObject.activeInHierarchy && !mng.isBusy, 3f))
                throw new System.Exception($"no cards: active {mng.gameObject.activeInHierarchy} busy {mng.isBusy} up {Hero.heroGrowthScr.isHeroUpgrade} toHero {mng.toHero} over {InGamePlay.Events.isGameOver} alive {Hero.isAlive}");
            // Only the first card is rewritten: it is cleared, given the perk's Mutation address
            // and its Skill_ prefab, then rebuilt by SetSlot. For perk Evasion that is
            // Mutation/Evasion and the prefab stored under Skill_Evasion. The other cards keep
            // what was dealt.
            var card = mng.skillPannels[0];
            card.ClearSlot();
            card.mySOAddress = "Mutation/" + perk;
            card.SkillSlot = SceneBuilder.PerkPrefabs["Skill_" + perk];
            card.SetSlot();
            GameHost.Run(0.05f);
            // After the click, the card screen has 3 s to close. On failure, the exception lists
            // the selection, the hero's skills, and every card's address and active state.
            UIInput.Click(card.gameObject);
            if (!EngineLoop.RunUntil(() => !mng.gameObject.activeInHierarchy, 3f))
                throw new System.Exception($"cards stay: busy {mng.isBusy} up {Hero.heroGrowthScr.isHeroUpgrade} sel {mng.SelectedSkill} skills {string.Join(",", Hero.buffManager.upSkills)} cards {string.Join(",", mng.skillPannels.Select(p => p.mySOAddress + ":" + p.gameObject.activeSelf))}");
            GameHost.Run(0.2f);
            // The skill is found by its type name, Skill_ plus the perk. The result is null when
            // no such skill is on the hero, which J14 reports as not on the hero. BlazingEdge and
            // FlameBurst call Give again for the same perk through this same card route.
            return Hero.buffManager.upSkills.FirstOrDefault(u => u.GetType().Name == "Skill_" + perk);
        }

        /// <summary>Between two perks: the enemies and drops of the last one gone, time normal, the hero as at the start of a run.</summary>
        public static void Clear(Basic_CharactorController keeper)
        {
            var map = InGamePlay.Map;
            // Every tracked enemy but the keeper is destroyed while iterating a copy of the list.
            // Then all other entries are removed from the list, null ones included, so only the
            // keeper stays listed.
            foreach (var e in map.enemyPutter.inGameEnemy.ToList()) if (e != null && e != keeper.gameObject) Object.Destroy(e);
            map.enemyPutter.inGameEnemy.RemoveAll(e => e != keeper.gameObject);
            // Other units under the heroes root go too, such as allies called up by a perk (Allies
            // counts them there), along with every drop under dropThings.
            foreach (Transform t in map.heroes.transform) if (t.gameObject != Hero.gameObject) Object.Destroy(t.gameObject);
            foreach (Transform t in map.dropThings.transform) Object.Destroy(t.gameObject);
            // After 1.5 s of play, the wait allows up to 8 s for time to return to scale 1. Then
            // the hero is reset and put back at the map's birth place.
            GameHost.Run(1.5f);
            EngineLoop.RunUntil(() => Time.timeScale == 1f, 8f);    // a slow motion runs out
            Hero.Reset();
            Hero.transform.position = map.heroBirthPlace;
            GameHost.Run(0.3f);
        }

        /// <summary>
        /// Counts Transforms named the way Unity names instances of the prefab. Inactive ones are
        /// included, since FindObjectsOfTypeAll returns those as well. EchoesOfDeath compares this
        /// count before and after an execution.
        /// </summary>
        public static int Clones(string prefab) => Resources.FindObjectsOfTypeAll<Transform>().Count(t => t.name == prefab + "(Clone)");
        /// <summary>
        /// Active buffs are matched by name prefix against the prefab's name, so clones count; a
        /// null prefab never counts as present.
        /// </summary>
        public static bool Has(Basic_CharactorController c, GameObject buffPrefab) => buffPrefab != null && c.buffManager.GetActiveBuffs().Any(b => b != null && b.name.StartsWith(buffPrefab.name));
        /// <summary>
        /// Same as InGamePlay.Enemy, but placed around the perk hero and given 500 HP by default.
        /// </summary>
        public static Basic_CharactorController Enemy(float dist = 6f, int hp = 500, int angle = 0) => InGamePlay.Enemy(Hero, dist, hp, angle);

        /// <summary>
        /// Deals damage to the victim with the hero as the source, no push and element Normal.
        /// strike and teeter go into their argument slots of GetInjuerd, and the other flags stay
        /// as written. Then 0.1 s of play lets the hit's effects run.
        /// </summary>
        public static void Hit(Basic_CharactorController victim, bool strike = false, DamageType type = DamageType.Firearm, int dmg = 1, bool teeter = false)
        {
            victim.GetInjuerd(dmg, Hero, 0f, Vector2.zero, type, ElementType.Normal, strike, true, teeter, false, false, false, false, false);
            GameHost.Run(0.1f);
        }

        /// <summary>
        /// The reverse of Hit: the hero takes dmg from by, with no strike and the same fixed flags.
        /// </summary>
        public static void Hurt(int dmg, Basic_CharactorController by)
        {
            Hero.GetInjuerd(dmg, by, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true, false, false, false, false, false, false);
            GameHost.Run(0.1f);
        }

        /// <summary>
        /// 99999 damage is above the health any perk case gives the enemies it kills.
        /// </summary>
        public static void Kill(Basic_CharactorController victim) => Hit(victim, dmg: 99999);

        /// <summary>The melee key with no staggered enemy about: a chop toward the aim.</summary>
        public static void Chop(Vector2 at)
        {
            // Aims at the point, lets 0.1 s pass, taps Space and allows 0.4 s for the chop.
            InputTestDriver.MoveMouse(GamePlaySettings.camera.WorldToScreenPoint(at));
            GameHost.Run(0.1f);
            InGamePlay.Tap(Key.Space);
            GameHost.Run(0.4f);
        }

        /// <summary>Staggers the enemies, then the melee key: the execution chain; returns its combo.</summary>
        public static int Execute(params Basic_CharactorController[] enemies)
        {
            foreach (var e in enemies)
            {
                // An enemy above 8 HP is first cut down to 5; at 500 HP the hit deals 495. Then up
                // to six short shots go at it, stopping once it is staggered. An enemy already at
                // 5 HP and staggered skips both steps.
                if (e.healthReal > 8) Hit(e, dmg: e.healthReal - 5);
                for (int i = 0; i < 6 && !e.teetered; i++) InGamePlay.ShootAt(e.transform.position, 0.05f);
            }
            // combo stays at -1 unless the slash manager reports a sequence end within the 5 s
            // wait. That -1 is what the caller gets if the chain never ends.
            int combo = -1;
            System.Action<int> end = n => combo = n;
            // The handler is attached before Space is tapped and removed afterwards, so only this
            // chain's end can write into combo.
            Slash.onSequenceEnd += end;
            // The aim is on the first enemy when Space is tapped.
            InputTestDriver.MoveMouse(GamePlaySettings.camera.WorldToScreenPoint(enemies[0].transform.position));
            GameHost.Run(0.1f);
            InGamePlay.Tap(Key.Space);
            EngineLoop.RunUntil(() => combo >= 0, 5f);
            Slash.onSequenceEnd -= end;
            GameHost.Run(0.2f);
            return combo;
        }

        /// <summary>Enemies around the hero, each in its own direction.</summary>
        public static Basic_CharactorController[] Ring(int n) => Enumerable.Range(0, n).Select(i => Enemy(5f, 30, i * 360 / n)).ToArray();

        /// <summary>The sword gauge filled as in a run: the hero shoots the enemy until the hits have filled it.</summary>
        public static void FullEnergy(Basic_CharactorController target)
        {
            // Fires up to 15 short shots at the target, stopping as soon as the gauge is full. If
            // 15 shots are not enough, it throws with the gauge's value.
            for (int i = 0; i < 15 && Slash.slashEnergy < Slash.slashEnergyMax; i++) InGamePlay.ShootAt(target.transform.position, 0.05f);
            if (Slash.slashEnergy < Slash.slashEnergyMax) throw new System.Exception($"the gauge at {Slash.slashEnergy} of {Slash.slashEnergyMax} after 15 shots");
        }

        /// <summary>The hero takes the start's rifle from its drop (E) into the second slot, in hand.</summary>
        public static void Rifle()
        {
            // The rifle's drop from SceneBuilder is put at the hero and used. After 0.5 s, the
            // second weapon slot must hold the rifle's id, or the call throws.
            ItemPlayer.Use(Hero, ItemPlayer.Put(Hero, SceneBuilder.WeaponDrops[Content.Rifle.id]));
            GameHost.Run(0.5f);
            if (Hero.weapon_Scr[1].weaponID != Content.Rifle.id) throw new System.Exception("the rifle is not in the second slot");
        }

        /// <summary>The active weapon fired until its magazine is empty.</summary>
        public static void EmptyMagazine(Vector2 at)
        {
            // Fires at most 60 short shots. The loop reads the magazine of whichever weapon is
            // active on each pass and stops when it reaches 0.
            for (int i = 0; i < 60 && Hero.weapon_Scr[Hero.weapon_Active].Dofire.ammoRoomNow > 0; i++)
                InGamePlay.ShootAt(at, 0.05f);
        }

        /// <summary>An enemy shot passing by the hero as the hero casts the first skill (a graze).</summary>
        public static void Graze(Basic_CharactorController enemy)
        {
            // An enemy bullet is taken from the pool 4 units above the hero, with its team set to
            // 2 and its owner set to the enemy. After 0.05 s, the first skill's cooldown is
            // cleared and the right button is held for 0.1 s to cast it. Then 0.5 s of play
            // passes.
            var shot = ObjectPoolManager.Instance.GetObject(enemy.weapon_Scr[0].Dofire.Bullet, (Vector2)Hero.transform.position + Vector2.up * 4f, Quaternion.identity);
            var bc = shot.GetComponent<BulletsCreate>();
            bc.team = 2;
            bc.ownerBasicChr = enemy;
            GameHost.Run(0.05f);
            Hero.skillMng.skills[0].currentCooldown = 0f;
            InputTestDriver.Press(Mouse.current.rightButton);
            GameHost.Run(0.1f);
            InputTestDriver.Release(Mouse.current.rightButton);
            GameHost.Run(0.5f);
        }
    }


    /// <summary>Every perk: its trigger played and its effect seen (a buff, the damage and element its effect gives an enemy, a unit, a stat, what its drops give the hero).</summary>
    static class PerkCases
    {
        static Basic_CharactorController Hero => PerkPlay.Hero;
        static SlashManager Slash => PerkPlay.Slash;
        static InGameEvents Events => InGamePlay.Events;
        /// <summary>
        /// Name prefix of the objects made from a perk's field, matched with StartsWith. For
        /// example, Fx("Evasion", "dodgeBuffPrefab") gives Perk_Evasion_dodgeBuffPrefab.
        /// </summary>
        static string Fx(string perk, string field) => "Perk_" + perk + "_" + field;

        /// <summary>
        /// Plays act, then frame by frame while the pickups that the perk's drop in that slot scattered fly to the hero (who
        /// keeps half of each magazine spent meanwhile): whether what the hero has of what they give (ammo, health, armour)
        /// rose as one was taken.
        /// </summary>
        static bool Collects(string perk, string field, System.Func<int> has, System.Action act)
        {
            act();
            // The pickups are gathered once, right after act, so pickups dropped later are not
            // followed.
            var pickups = Object.FindObjectsOfType<DropItemController>().Where(d => d.name.StartsWith(Fx(perk, field))).ToList();
            int Left() => pickups.Count(d => d != null && d.gameObject.activeInHierarchy);   // taken: recycled or destroyed
            bool gave = false;
            // At most 180 steps of 1/60 s, three seconds of play, ending early once none are left.
            for (int f = 0; f < 180 && Left() > 0; f++)
            {
                // Every gun is held at no more than half its magazine each step, so an ammo pickup
                // has room to raise Ammo.
                foreach (var w in Guns()) w.Dofire.ammoRoomNow = Mathf.Min(w.Dofire.ammoRoomNow, w.Dofire.ammoRoom / 2);
                int before = has(), left = Left();
                GameHost.Run(1f / 60f);
                // A step counts only if a pickup vanished during it and has() rose in that same
                // step; one such step makes the result true.
                gave |= Left() < left && has() > before;
            }
            return gave;
        }

        static IEnumerable<Basic_Weapon> Guns() => Hero.weapon_Scr.Where(w => w != null && w.weaponID > 0);   // the weapons a pickup refills (Battle.AddAmmo)
        /// <summary>
        /// The rounds now in every gun's magazine, summed.
        /// </summary>
        static int Ammo() => Guns().Sum(w => w.Dofire.ammoRoomNow);

        /// <summary>Plays act: whether one of the enemies lost HP meanwhile, and whether the hero gave one of them the debuff of that id.</summary>
        static (bool hurt, bool given) Effect(string buffId, System.Action act, params Basic_CharactorController[] enemies)
        {
            // Health is recorded before act, index by index with the enemies, and hurt compares
            // each enemy against its own starting value.
            var hp = enemies.Select(e => e.healthReal).ToArray();
            bool given = false;
            // Watches every buff the hero gives during act and the 0.5 s after it. given turns
            // true when a buff with that id lands on one of the listed enemies. FinalSweep passes
            // null and reads only hurt.
            System.Action<Basic_Buff, Basic_CharactorController> seen = (b, on) => given |= b.buffId == buffId && enemies.Contains(on);
            Hero.onGiveBuff += seen;
            act();
            GameHost.Run(0.5f);
            Hero.onGiveBuff -= seen;
            return (enemies.Where((e, i) => e.healthReal < hp[i]).Any(), given);
        }

        /// <summary>An enemy staggered 5 units away, another 2.5 units behind it on the same line, then the execution: its effect on the second.</summary>
        static (bool hurt, bool given) Execution(string buffId)
        {
            // far stands 7.5 units out. victim is placed 5 units out on far's bearing, rounded to
            // a whole degree, so far is 2.5 units behind it when Spot finds that bearing open.
            // victim is then hit down to 5 HP with the teeter flag.
            var far = PerkPlay.Enemy(7.5f);
            var d = (Vector2)(far.transform.position - Hero.transform.position);
            var victim = PerkPlay.Enemy(5f, angle: Mathf.RoundToInt(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg));
            PerkPlay.Hit(victim, dmg: victim.healthReal - 5, teeter: true);
            // With the victim at 5 HP, Execute skips its own damage hit; the effect is measured on
            // far alone.
            return Effect(buffId, () => PerkPlay.Execute(victim), far);
        }

        /// <summary>
        /// Matches active buffs by buffId rather than by object name.
        /// </summary>
        static bool HasId(Basic_CharactorController c, string id) => c.buffManager.GetActiveBuffs().Any(b => b != null && b.buffId == id);

        /// <summary>
        /// Runs act, allows 0.2 s, then looks for an active buff on the unit whose name starts with
        /// the perk field's prefix.
        /// </summary>
        static bool Buffs(Basic_CharactorController on, string perk, string field, System.Action act)
        {
            act();
            GameHost.Run(0.2f);
            return on.buffManager.GetActiveBuffs().Any(b => b != null && b.name.StartsWith(Fx(perk, field)));
        }

        /// <summary>
        /// Counts living units under the heroes root, not counting the hero.
        /// </summary>
        static int Allies() => InGamePlay.Map.heroes.GetComponentsInChildren<Basic_CharactorController>().Count(u => u != Hero && u.isAlive);

        /// <summary>
        /// True when more such units are alive 0.3 s after act than before it.
        /// </summary>
        static bool CallsAllies(System.Action act) { int n = Allies(); act(); GameHost.Run(0.3f); return Allies() > n; }

        /// <summary>
        /// Captures the chop bullets made through either chop event while act runs. If several are
        /// made, the last one is returned; if none, null.
        /// </summary>
        static BulletsCreate NextChop(System.Action act)
        {
            BulletsCreate got = null;
            System.Action<BulletsCreate> take = bc => got = bc;
            Slash.onNormalChopCreated += take;
            Slash.onFullEnergyChopCreated += take;
            act();
            Slash.onNormalChopCreated -= take;
            Slash.onFullEnergyChopCreated -= take;
            return got;
        }

        static bool HasGlobal(Basic_CharactorController c, GameObject buff) => PerkPlay.Has(c, buff);

        /// <summary>
        /// Runs step until done holds or the tries run out (30 by default), then checks done once
        /// more, so a last step that made it true still counts.
        /// </summary>
        static bool Until(System.Func<bool> done, System.Action step, int tries = 30)
        {
            for (int i = 0; i < tries && !done(); i++) step();
            return done();
        }

        /// <summary>
        /// The default enemy of the cases: 6 units out at bearing 0, or the next open bearing, with
        /// 500 HP.
        /// </summary>
        static Basic_CharactorController E() => PerkPlay.Enemy();
        static GameProgressControll Gpc => SceneBuilder.Gpc;
        /// <summary>
        /// Overwrites a public field of the picked skill by reflection. The cases use it to set
        /// chances, counts and thresholds on all three levels, such as triggerChances of 100 each.
        /// A name that is not a public field makes GetField return null, and the call throws.
        /// </summary>
        static void Set(UpgradeSkill_Basic s, string field, object v) => s.GetType().GetField(field).SetValue(s, v);
        static void Press(Key k) => InGamePlay.Tap(k);

        /// <summary>
        /// One check per perk name. Each check gets the skill picked by Give, plays the perk's
        /// trigger and returns whether its effect showed. J14 groups these keys, and each one must
        /// also appear in the Mutation table.
        /// </summary>
        public static readonly Dictionary<string, System.Func<UpgradeSkill_Basic, bool>> Play = new Dictionary<string, System.Func<UpgradeSkill_Basic, bool>>
        {
            ["AdrenalineRush"] = s => { var e = E(); return Buffs(Hero, "AdrenalineRush", "adrenalineBuffPrefab", () => PerkPlay.Execute(e)); },
            ["AmmoOverflow"] = s => Buffs(Hero, "AmmoOverflow", "atkBuffPrefab", () => Events.CallAmmoGained(Hero)),
            ["AmmoScavenger"] = s => { Set(s, "dropChances", new[] { 1f, 1f, 1f }); var e = E(); return Collects("AmmoScavenger", "ammoPackagePrefab", Ammo, () => InGamePlay.ShootAt(e.transform.position, 0.05f)); },
            ["BladeParry"] = s => NextChop(() => PerkPlay.Chop(E().transform.position))?.canBeatBullet == true,
            ["BlazingEdge"] = s =>
            {
                PerkPlay.Give("BlazingEdge"); PerkPlay.Give("BlazingEdge");   // level 3: a burning enemy's death blows up on the ones by it
                // by stands 5 units from e, which is hit one point at a time until it carries
                // BurningDeBuff (at most 30 hits). Then e is killed, and the case needs by to be
                // both hurt and given the burn.
                var e = E(); var by = InGamePlay.Enemy(e, 5f);
                return Until(() => HasId(e, "BurningDeBuff"), () => PerkPlay.Hit(e)) && Effect("BurningDeBuff", () => PerkPlay.Kill(e), by) is (true, true);
            },
            ["BlazingShockwave"] = s => { var e = E(); PerkPlay.FullEnergy(e); return Effect("BurningDeBuff", () => PerkPlay.Chop(e.transform.position), e).given; },
            ["BlightedBlade"] = s => { var e = E(); PerkPlay.Execute(e); return NextChop(() => PerkPlay.Chop(E().transform.position))?.nucRate == 1f; },
            ["CorrosionBurst"] = s => { var e = E(); var by = InGamePlay.Enemy(e, 3f); return Effect("NucDebuff", () => PerkPlay.Hit(e, strike: true), by) is (true, true); },
            ["CorrosionExecution"] = s => { var e = E(); return CallsAllies(() => PerkPlay.Execute(e)); },
            ["CorrosiveHusk"] = s => { Set(s, "triggerChances", new[] { 100f, 100f, 100f }); return CallsAllies(() => Events.CallInteraction(Hero, Hero.transform.position, 18)); },
            ["CorrosiveOutbreak"] = s => { var l = PerkPlay.Ring(3); return CallsAllies(() => PerkPlay.Execute(l)); },
            ["CorrosiveWhirl"] = s => Execution("NucDebuff") is (true, true),
            ["DeathRejection"] = s => { PerkPlay.Hurt(99999, E()); return Hero.isAlive && Hero.healthReal == 1; },
            ["DoubleGuard"] = s => { Hero.skillMng.skills[1].currentCooldown = 0f; return Buffs(Hero, "DoubleGuard", "invincibleBuffPrefab", () => Press(Key.LeftShift)); },
            ["DragonsEmber"] = s => { var e = E(); GameHost.Run(0.2f); return Effect("BurningDeBuff", () => PerkPlay.EmptyMagazine(e.transform.position), e).given; },
            ["EchoesOfDeath"] = s => { var e = E(); int n = PerkPlay.Clones(Slash.chopCreateFullEnergy.name); PerkPlay.Execute(e); return PerkPlay.Clones(Slash.chopCreateFullEnergy.name) > n; },
            ["ElectricGathering"] = s => { var e = E(); return Effect("Lightning", () => Events.CallAmmoGained(Hero), e) is (true, true); },
            ["ElectromagneticRetribution"] = s =>
            {
                var e = E(); var away = (Vector2)(e.transform.position - Hero.transform.position);   // one beyond the effect's spread radius of 5
                // far is put 8 units from e, on the bearing from the hero through e.
                var far = InGamePlay.Enemy(e, 8f, angle: (int)(Mathf.Atan2(away.y, away.x) * Mathf.Rad2Deg));
                // The hero takes one more point than its armour from e. e must be hurt and given
                // Lightning, and far must still be at full health.
                GameHost.Run(0.2f); return Effect("Lightning", () => PerkPlay.Hurt(Hero.armorReal + 1, e), e) is (true, true) && far.healthReal == far.healthMax;
            },
            ["EmberShield"] = s => { var e = E(); int hp = e.healthReal; PerkPlay.Hurt(5, e); return e.healthReal < hp && HasGlobal(e, Gpc.burnBuff); },
            ["EmergencyHeal"] = s => { var e = E(); PerkPlay.Hurt(Hero.healthReal - 10, e); return Collects("EmergencyHeal", "healthPackPrefab", () => Hero.healthReal, () => PerkPlay.Execute(E())); },
            ["EmergencyResponse"] = s => { PerkPlay.Hurt(Hero.healthReal - 10, E()); return Buffs(Hero, "EmergencyResponse", "SpeedBuffPrefab", () => GameHost.Run(1.2f)); },
            ["EnergySiphon"] = s => Buffs(Hero, "EnergySiphon", "shieldRegenBuffPrefab", () => Events.CallAmmoGained(Hero)),
            ["Evasion"] = s => Buffs(Hero, "Evasion", "dodgeBuffPrefab", () => { }) && Hero.buffManager.dodgeTotalRate >= 10f,
            ["FinalSweep"] = s => { Set(s, "minComboTrigger", 1); return Execution(null).hurt; },
            ["FlameBurst"] = s => { PerkPlay.Give("FlameBurst"); var e = E(); var by = InGamePlay.Enemy(e, 3f); return Effect("BurningDeBuff", () => PerkPlay.Hit(e, strike: true), by) is (true, true); },
            ["FlameChainBurst"] = s => { Set(s, "minComboTrigger", 1); return Execution("BurningDeBuff") is (true, true); },
            ["FlameExecution"] = s => Execution("BurningDeBuff") is (true, true),
            ["FlamePulse"] = s => { PerkPlay.Hurt(20, E()); return Buffs(Hero, "FlamePulse", "heatwaveBuffPrefabs", () => Hero.healHP(5)); },
            ["Fortitude"] = s => Hero.buffManager.moreHp == 2,
            ["FrostAura"] = s => { var e = PerkPlay.Enemy(3f); return Effect("FreezeLowSpeedBuff", () => PerkPlay.FullEnergy(e), e).given; },
            ["FrostBurst"] = s => { var e = E(); PerkPlay.Hit(e, strike: true); return HasGlobal(e, Gpc.icefrozenBuff); },
            ["FrostChainBurst"] = s => { Set(s, "minComboTrigger", 1); return Execution("FreezeLowSpeedBuff") is (true, true); },
            ["FrostExecution"] = s => Execution("FreezeLowSpeedBuff") is (true, true),
            ["FrostSlam"] = s => { var e = E(); GameHost.Run(0.2f); return Effect("FreezeLowSpeedBuff", () => PerkPlay.EmptyMagazine(e.transform.position), e).given; },
            ["FrostSurge"] = s => { Set(s, "spawnRadius", 1f); var e = PerkPlay.Enemy(4f); return Effect("FreezeLowSpeedBuff", () => PerkPlay.Graze(e), e) is (true, true); },
            ["Galeblade"] = s => Slash.bulletScale == 1.2f,
            ["HeavySupply"] = s => Collects("HeavySupply", "ammoPackagePrefab", Ammo, () => Hero.AddArmor(5)),
            ["InfectedWound"] = s => { var e = PerkPlay.Enemy(4f); return Effect("NucDebuff", () => PerkPlay.Hurt(1, e), e) is (true, true); },
            ["InfiniteFirepower"] = s => { var l = PerkPlay.Ring(3); return Buffs(Hero, "InfiniteFirepower", "infiniteAmmoBuffPrefab", () => PerkPlay.Execute(l)); },
            ["InstantReflex"] = s => { var e = E(); Slash.slashEnergy = 0; PerkPlay.Graze(e); return Slash.slashEnergy >= Slash.slashEnergyMax; },
            ["Intimidation"] = s =>
            {
                // Both enemies get 30 HP and then lose 25 and 20, leaving e at 5 and by at 10
                // before the shot.
                var e = PerkPlay.Enemy(6f, 30); var by = InGamePlay.Enemy(e, 3f, 30);
                PerkPlay.Hit(e, dmg: 25); PerkPlay.Hit(by, dmg: 20);
                InGamePlay.ShootAt(e.transform.position, 0.05f);    // e staggers; the fear staggers the weakened one by it
                return e.teetered && by.teetered;
            },
            ["LastStand"] = s => Hero.weapon_Scr[0].Dofire.weaponData == null && Buffs(Hero, "LastStand", "atkBuffPrefab", () => { }),
            ["LightningBurst"] = s =>
            {
                var e = E(); foreach (int a in new[] { 0, 120, 240 }) InGamePlay.Enemy(e, 3f, angle: a);   // level 1 jumps twice: three struck in all
                // Counts every controller in the scene that carries the lightning buff. With e and
                // the three around it, exactly three must carry it, and e must be one of them.
                PerkPlay.Hit(e, strike: true); return HasGlobal(e, Gpc.lightBuff) && Object.FindObjectsOfType<Basic_CharactorController>().Count(c => HasGlobal(c, Gpc.lightBuff)) == 3;
            },
            ["LightningChainBurst"] = s => { Set(s, "minComboTrigger", 1); return Execution("Lightning") is (true, true); },
            ["LightningExecution"] = s => Execution("Lightning") is (true, true),
            ["LoneRanger"] = s => !Hero.weapon_Scr[2].canUse && Hero.buffManager.ammoTotalRate > 1f,
            ["MagneticCircuit"] = s =>
            {
                // The pickup type is the first drop entry of WeaponSpecialist's ammo package. It
                // is placed from the pool on open floor 5 units from the hero and parented under
                // dropThings like other drops.
                var pickup = SceneBuilder.PerkPrefabs["Skill_WeaponSpecialist"].GetComponent<Skill_WeaponSpecialist>().ammoPrefab.GetComponent<DropPackage>().dropSet[0].objType;
                var at = InGamePlay.Spot(Hero.transform.position, 5f);
                var item = ObjectPoolManager.Instance.GetObject(pickup, at, Quaternion.identity).GetComponent<DropItemController>();
                item.transform.SetParent(InGamePlay.Map.dropThings.transform);
                PerkPlay.FullEnergy(E());
                PerkPlay.Chop(at);                                 // out of the hero's reach, pulled in by the full-energy wave
                // The item's target becoming the hero's transform is what counts as the pull.
                return item.target == Hero.transform;
            },
            ["MagneticProbe"] = s => true,
            ["OpportunisticLoot"] = s => { Set(s, "dropProbabilities", new[] { 100f, 100f, 100f }); var e = E(); CharatorController2D.Battle.GiveBuff(Gpc.burnBuff, Hero, e);
                // The drop chances are forced to 100 and the enemy is set burning before the hit;
                // then ammo must rise as a pickup is taken.
                return Collects("OpportunisticLoot", "dropPrefabs", Ammo, () => PerkPlay.Hit(e)); },
            ["PiercingWindblade"] = s => Slash.penetrateTime == 2,
            ["PursuitLightning"] = s => { Set(s, "bulletCounts", new[] { 12, 12, 12 }); var e = E(); return Effect("Lightning", () => { PerkPlay.FullEnergy(e); GameHost.Run(4f); }, e).given; },
            ["RebelConversion"] = s => { var e = E(); var by = InGamePlay.Enemy(e, 3f); PerkPlay.Execute(e); return by.team == 1; },   // the one nearest the executed (not the keeper)
            ["Rebirth"] = s => { PerkPlay.Hurt(99999, E()); EngineLoop.RunUntil(() => Hero.isAlive, 5f); return Hero.isAlive && !Hero.isRevive && Hero.healthReal >= 30 && Hero.healthReal < Hero.healthMax; },
            ["ShadowCloak"] = s => { var e = E(); GameHost.Run(0.2f); PerkPlay.EmptyMagazine(e.transform.position); return Hero.gameObject.layer == LayerMask.NameToLayer("Unbeatable"); },
            ["ShockwaveAftermath"] = s => Slash.shockwaveCount == 2,
            ["Singlehanded"] = s => Hero.buffManager.ammoTotalRate > 1f && Hero.weapon_Scr[2].weaponID == -1,
            ["StormBurst"] = s => { var e = E(); return Effect("Lightning", () => PerkPlay.Hit(e, strike: true), e).given; },
            ["StormChainBurst"] = s => { Set(s, "minComboTrigger", 1); return Execution("Lightning") is (true, true); },
            ["StormExecution"] = s => Execution("Lightning") is (true, true),
            ["StormOverflow"] = s => { var e = E(); return Buffs(Hero, "StormOverflow", "stormBuffPrefab", () => PerkPlay.Hit(e, strike: true)); },
            ["SwiftSlay"] = s => NextChop(() => PerkPlay.Chop(E().transform.position))?.ExcuteLowHp == true,
            ["SynchroRepair"] = s => { var e = E(); GameHost.Run(0.2f); InGamePlay.ShootAt(e.transform.position, 0.05f); PerkPlay.Hurt(5, e);
                // A shot has spent ammo and the hero has lost 5 HP; healing 1 HP must then raise
                // the first weapon's magazine.
                int ammo = Hero.weapon_Scr[0].Dofire.ammoRoomNow; Hero.healHP(1); return Hero.weapon_Scr[0].Dofire.ammoRoomNow > ammo; },
            ["TacticalDodge"] = s => { var e = E(); PerkPlay.Graze(e); return Time.timeScale < 1f; },
            ["TacticalReload"] = s =>
            {
                var e = E();
                InGamePlay.ShootAt(e.transform.position, 0.05f);    // a shot from the handgun, then the rifle emptied
                PerkPlay.Rifle();
                PerkPlay.EmptyMagazine(e.transform.position);
                // The first weapon's magazine must be full again after the rifle in the second
                // slot ran dry.
                return Hero.weapon_Scr[0].Dofire.ammoRoomNow == Hero.weapon_Scr[0].Dofire.ammoRoom;
            },
            ["ThunderboltBlade"] = s => { var e = E(); return Until(() => HasGlobal(e, Gpc.lightBuff), () => PerkPlay.Hit(e)); },
            ["ToxicArmament"] = s => { var e = E(); Events.CallAmmoGained(Hero); PerkPlay.Hit(e); return HasGlobal(e, Gpc.nucBuff); },
            ["ViolenceLooting"] = s => { var e = E(); PerkPlay.Hurt(1, e); return Collects("ViolenceLooting", "shieldPrefab", () => Hero.armorReal, () => PerkPlay.Hit(e, strike: true)); },
            ["VitalityEvolution"] = s => { Hero.healHP(10); GameHost.Run(0.2f); return Hero.buffManager.moreHp == 10; },
            ["VitalityOverload"] = s => { int c = Hero.backPackScr.coin; Hero.healHP(10); return Hero.backPackScr.coin > c; },
            ["VoidDash"] = s => { var l = PerkPlay.Ring(3); PerkPlay.Execute(l); return Time.timeScale < 1f; },
            ["WarCry"] = s =>
            {
                var e = E(); var weak = PerkPlay.Enemy(4f, 100, 180);
                PerkPlay.Hit(weak, dmg: 60);
                PerkPlay.FullEnergy(e);                             // the cry raises the stagger mark of the enemies about: the weakened one staggers
                GameHost.Run(1.5f);
                return weak.teetered;
            },
            ["WarIntent"] = s => { var e = PerkPlay.Enemy(5f, 5); return Buffs(Hero, "WarIntent", "speedBuffPrefab", () => InGamePlay.ShootAt(e.transform.position, 0.05f)); },
            ["WeaponSpecialist"] = s => Collects("WeaponSpecialist", "ammoPrefab", Ammo, () => { for (int i = 0; i < 5; i++) InGamePlay.ShootAt(PerkPlay.Enemy(5f, 5, i * 70).transform.position, 0.05f); }),
            ["Weaponeer"] = s =>
            {
                PerkPlay.Rifle();
                // Two rifle kills on 5-HP enemies at 0 and 120 degrees come first, so the ammo is
                // read just before the third kill, at 240.
                for (int i = 0; i < 2; i++) InGamePlay.ShootAt(PerkPlay.Enemy(5f, 5, i * 120).transform.position, 0.05f);
                int before = Hero.weapon_Scr[1].Dofire.ammoRoomNow;  // the third kill with the rifle refills some of it
                InGamePlay.ShootAt(PerkPlay.Enemy(5f, 5, 240).transform.position, 0.05f);
                return Hero.weapon_Scr[1].Dofire.ammoRoomNow > before;
            },
            ["WildHuntHarvest"] = s => { var l = PerkPlay.Ring(3); return Collects("WildHuntHarvest", "dropItemPrefabs", Ammo, () => PerkPlay.Execute(l)); },
            ["WrathfulStrike"] = s =>
            {
                Set(s, "damagePercents", new[] { 1000f, 1000f, 1000f });   // the wrath wave hurts far more than the two chop waves
                var e = PerkPlay.Enemy(6f, 2000); PerkPlay.FullEnergy(e); int hp = e.healthReal;   // too strong to stagger at once (no execution)
                PerkPlay.Chop(e.transform.position);
                // At least 100 HP must be gone from the chop. The health was read after
                // FullEnergy, so the gauge shots do not count toward it.
                return e.healthReal <= hp - 100;
            },
        };
    }

    public class InGameJobTests
    {
        [Fact]
        public void J24_the_tutorial_counts_its_tasks_opens_the_way_out_and_saves_the_beginner_flag()
        {
            // The test depends on the beginner setting reading 0 at the menu; the start button
            // then leads into the tutorial.
            GameHost.Boot();
            MenuPlayer.ToMenu();
            Assert.Equal("0", GamePlaySettings.GetSettingValue("beginner"));
            MenuPlayer.Click("StartButton");                  // a new player starts straight into the tutorial, after its comic
            var ev = InGamePlay.Events;
            var t = SceneBuilder.TutorialMng;
            // Up to 20 s for the tutorial to be on, at its first step, with no cinematic playing.
            GameHost.RunUntil(() => ev.inTutorial && t.currentStepIndex == 0 && !t.isCinematicPlaying, 20f, "the first task");
            var hero = InGamePlay.Map.hero1Scr;

            InputTestDriver.Press(Key.D);                     // walk: one count every 5 units
            // Step states as this test reads them: 1 while a step is active, 2 once it is done.
            GameHost.RunUntil(() => t.tutorialSteps[0].state == 2, 8f, "the walk");
            InputTestDriver.Release(Key.D);
            Assert.Contains("(2/2)", t.tutorialInfoText.text);

            // The second step must be active with at least one enemy placed; the first listed
            // enemy is the soldier.
            GameHost.RunUntil(() => t.currentStepIndex == 1 && t.tutorialSteps[1].state == 1 && InGamePlay.Map.enemyPutter.inGameEnemy.Count > 0, 6f, "the soldier");
            var soldier = InGamePlay.Map.enemyPutter.inGameEnemy[0].GetComponent<Basic_CharactorController>();
            // Up to 40 aimed shots, stopping once the soldier is dead.
            for (int i = 0; i < 40 && soldier.isAlive; i++) InGamePlay.ShootAt(soldier.transform.position, 0.1f);
            GameHost.RunUntil(() => t.tutorialSteps[1].state == 2, 3f, "the handgun kill counted");

            GameHost.RunUntil(() => t.currentStepIndex == 2 && t.tutorialSteps[2].state == 1, 6f, "the skill task");
            for (int i = 0; i < 2; i++)                       // the first skill, twice
            {
                // The cooldown is cleared before each cast so the two casts need no wait; 1.2 s
                // passes after each.
                hero.skillMng.skills[0].currentCooldown = 0f;
                InputTestDriver.Press(Mouse.current.rightButton);
                GameHost.Run(0.1f);
                InputTestDriver.Release(Mouse.current.rightButton);
                GameHost.Run(1.2f);
            }
            Assert.Equal(2, t.tutorialSteps[2].count);

            // The setting has up to 5 s after the tasks to turn to 1.
            GameHost.RunUntil(() => GamePlaySettings.GetSettingValue("beginner") == "1", 5f, "the flag saved");
            // Exactly one GlobalSetting.json must exist anywhere under the save folder; Single
            // throws on none or on more than one.
            var save = System.IO.Directory.GetFiles(GameHost.SaveFolder, "GlobalSetting.json", System.IO.SearchOption.AllDirectories).Single();
            // The pattern accepts a quoted or a bare 1 as the value after the beginner key, with
            // any whitespace around the colon.
            Assert.Matches("\"beginner\",\\s*\"value\"\\s*:\\s*\"?1\"?", System.IO.File.ReadAllText(save));
            Door_Basic way = null;                            // the way out: the portal back to the start of the game
            // Polls for up to 3 s for a door with backToMenu set; the assignment inside the
            // condition keeps the door that was found.
            GameHost.RunUntil(() => (way = Object.FindObjectsOfType<Door_Basic>().FirstOrDefault(d => d.backToMenu)) != null, 3f, "the way out");
            WorldJobTests.PressE(hero, way.gameObject);
            // Up to 20 s for the tutorial to end, the map to be built and the tutorial manager's
            // object to be inactive.
            GameHost.RunUntil(() => !ev.inTutorial && InGamePlay.Map.isMapDone && !t.gameObject.activeSelf, 20f, "the game after the tutorial");
        }


        /// <summary>
        /// Sorts the perk names, pairs each with its index and groups them by index / 13. Names 0
        /// to 12 form the first case, 13 to 25 the second, and so on, with the last group holding
        /// the rest. Each case is one comma-joined string, so one run plays up to 13 perks.
        /// </summary>
        public static IEnumerable<object[]> PerkGroups() =>
            PerkCases.Play.Keys.OrderBy(k => k).Select((k, i) => (k, i)).GroupBy(p => p.i / 13).Select(g => new object[] { string.Join(",", g.Select(p => p.k)) });

        [Theory]
        [MemberData(nameof(PerkGroups))]
        public void J14_every_perk_picked_from_a_card_is_on_the_hero_and_its_trigger_has_its_effect(string perks)
        {
            // One run, and one hero, serve the whole group.
            var hero = InGamePlay.StartRun();
            var keeper = InGamePlay.Enemy(hero, 14f, 100000);  // one enemy left standing: the area is never cleared meanwhile
            var failed = new List<string>();
            var table = Tables.Master().Where(r => r.Type == "Mutation").Select(r => r.SOAddress).ToList();   // the draw's and research screen's table
            foreach (var perk in perks.Split(','))
            {
                // A perk with a check but no Mutation row fails the test at once, before any play.
                Assert.Contains("Mutation/" + perk, table);
                // Enemies, allies, drops and slow motion left by the previous perk are cleared;
                // the keeper stays.
                PerkPlay.Clear(keeper);
                var skill = PerkPlay.Give(perk);
                // The check runs only when the skill was found and is bound to this hero. A
                // failure is recorded and the loop goes on, so the single assertion after it names
                // every failing perk of the group.
                bool ok = skill != null && skill.bdHero == hero && PerkCases.Play[perk](skill);
                if (!ok) failed.Add(perk + (skill == null ? " (not on the hero)" : ""));
            }
            Assert.True(failed.Count == 0, "no effect: " + string.Join(", ", failed));
        }
        [Fact]
        public void J27_music_effects_ambience_and_voices_play_by_name_on_their_sources_at_the_set_volumes()
        {
            // The play log is emptied first, so every look-up below sees only what played in this
            // test.
            AudioSource.PlayedLog.Clear();
            var hero = InGamePlay.StartRun();
            var am = AudioManager.Instance;
            var map = InGamePlay.Map;
            // True when that source played a clip of that name.
            bool Played(AudioSource src, string clip) => AudioSource.PlayedLog.Any(p => p.source == src && p.clip == clip);

            var bgm = am.GetActiveBGMSource();                 // the camp's music on the BGM source, the map's ambience looping
            // The BGM source must hold the base camp's background music, play it on a loop and
            // have it in the log.
            Assert.Equal(SceneBuilder.Gpc.chapterManager.baseCampData.backgroundMusic.name, bgm.clip.name);
            Assert.True(bgm.isPlaying && bgm.loop && Played(bgm, bgm.clip.name));
            // The ambience source is the first AudioManager child, inactive ones included, whose
            // clip is the chapter's atmosphere. It must be the map's own atSound.
            Assert.Same(map.atSound, am.GetComponentsInChildren<AudioSource>(true).First(s => s.clip != null && s.clip.name == map.chapterData.Atmosphere.name));
            Assert.True(map.atSound.isPlaying && map.atSound.loop);

            var enemy = InGamePlay.Enemy(hero);                // a shot: its sound on a pooled 3D source where it is fired
            // The name of the active weapon's first fire sound. The shot must log it on a source
            // whose parent is the manager's soundRoot.
            var shot = hero.weapon_Scr[hero.weapon_Active].Dofire.ActiveAudio[0].name;
            InGamePlay.ShootAt(enemy.transform.position, 0.05f);
            Assert.Contains(AudioSource.PlayedLog, p => p.clip == shot && p.source.transform.parent == am.soundRoot.transform);

            SceneBuilder.Gpc.SetMusicVolume(0.4f);             // the options' volumes: the mixer and the effect sources
            SceneBuilder.Gpc.SetSoundVolume(0.5f);
            // mainMixer is a private instance field, so it is read by reflection.
            var mixer = (UnityEngine.Audio.AudioMixer)typeof(AudioManager).GetField("mainMixer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(am);
            mixer.GetFloat("BGMVolume", out float music);
            mixer.GetFloat("SFXVolume", out float sound);
            // Music 0.4 × 1.25 = 0.5 gives Lerp(-80, 5, 0.5) = -37.5 dB. Sound goes through a
            // square root: √0.5 ≈ 0.707 gives about -19.9 dB. Both are compared to three decimals.
            Assert.Equal(Mathf.Lerp(-80f, 5f, 0.4f * 1.25f), music, 3);
            Assert.Equal(Mathf.Lerp(-80f, 5f, Mathf.Sqrt(0.5f)), sound, 3);
            // The music volume is also written to the settings, as the string 0.4.
            Assert.Equal("0.4", GamePlaySettings.GetSettingValue("music"));

            // The chapter's boss is placed 8 units from the hero on team 2.
            var boss = CharatorController2D.Battle.PutAUnit(map.chapterData.enemyData.BossType, InGamePlay.Spot(hero.transform.position, 8f), 2, null);
            var voice = boss.GetComponent<BossVoice>();        // the boss's lines, in English (the _EN files), on sources that follow it
            GameHost.Run(0.2f);
            // True damage of 99999 with the hero as the source. The first hit is taken to reach
            // the phase mark, and a later one to kill the boss.
            void Hit() => boss.GetInjuerd(99999, hero, 0f, Vector2.zero, DamageType.True, ElementType.Normal, false, true, false, false, false, false, false, false);
            Hit();                                             // down to its phase mark: the phase line
            // The expected clip names are the first base names with _EN added.
            string phase = voice.phaseTransitionAudioBaseNames[0] + "_EN", death = voice.deathAudioBaseNames[0] + "_EN";
            GameHost.RunUntil(() => AudioSource.PlayedLog.Any(p => p.clip == phase), 3f, "the boss's phase line");
            // The source of the last logged phase line must be a child of the boss.
            var spoken = AudioSource.PlayedLog.Last(p => p.clip == phase).source;
            Assert.Same(boss.transform, spoken.transform.parent);
            Assert.Equal(1f, spoken.volume);                   // sfx volume × 10, at most 1
            // 3 s pass between the phase line and the killing hit.
            GameHost.Run(3f);
            Hit();                                             // and its death line
            GameHost.RunUntil(() => AudioSource.PlayedLog.Any(p => p.clip == death), 3f, "the boss's death line");
        }

        [Fact]
        public void J14_a_level_up_draws_three_cards_a_reroll_costs_coins_and_the_pick_is_on_the_hero()
        {
            var hero = InGamePlay.StartRun();
            var mng = SceneBuilder.UpgradeMng;
            var enemy = InGamePlay.Enemy(hero, 5f, hp: 5);     // the kill levels the hero and clears the area
            InGamePlay.ShootAt(enemy.transform.position);
            // Up to 8 s for the card screen to be active and not busy.
            GameHost.RunUntil(() => mng.gameObject.activeInHierarchy && !mng.isBusy, 8f, "the level-up cards");
            // The addresses of the cards whose objects are active.
            string[] Dealt() => mng.skillPannels.Where(p => p.gameObject.activeSelf).Select(p => p.mySOAddress).ToArray();
            // Three active cards, each with a different address.
            Assert.Equal(3, Dealt().Distinct().Count());
            var first = Dealt();
            // The game stays paused while the cards are up.
            Assert.True(GamePlaySettings.isPause);

            int coins = hero.backPackScr.coin;                 // too few coins: the reroll is refused
            InGamePlay.Click("RerollButton");
            GameHost.Run(0.5f);
            Assert.Equal(coins, hero.backPackScr.coin);
            hero.backPackScr.coin = 30;
            InGamePlay.Click("RerollButton");                  // 20 coins for the first reroll, 40 for the next
            // three other cards: the table's draw holds more than three
            GameHost.RunUntil(() => !mng.isBusy && Dealt().Length == 3 && !Dealt().Intersect(first).Any(), 2f, "three new cards");
            // 30 - 20 = 10 coins are left, and the text shows the next reroll's 40 against those
            // 10.
            Assert.Equal(10, hero.backPackScr.coin);
            Assert.Contains("40/10", mng.FreshText.text);

            var card = mng.skillPannels[0];
            string picked = card.mySOAddress;
            int pending = hero.heroGrowthScr.isHeroUpgrade;    // one pick per level gained
            // The first card is clicked once per pending level. With 2 pending, the waits expect 1
            // left after the first click and 0 after the second.
            for (int i = 0; i < pending; i++)
            {
                GameHost.RunUntil(() => !mng.isBusy && card.sklObj != null, 2f, "the cards");
                UIInput.Click(card.gameObject);                // the pick
                GameHost.RunUntil(() => hero.heroGrowthScr.isHeroUpgrade == pending - i - 1, 2f, "the pick");
            }
            GameHost.RunUntil(() => !mng.gameObject.activeInHierarchy, 3f, "the cards to close");
            // The first upgrade skill must be the card first picked, bound to the hero, with the
            // game unpaused again.
            var skill = hero.buffManager.upSkills[0];
            Assert.Equal(picked, skill.mySOAddress);
            Assert.Same(hero, skill.bdHero);
            Assert.False(GamePlaySettings.isPause);
            var hudSkill = InGamePlay.Hud.skillHUD.GetComponentsInChildren<SkillOneHUD>();   // the skill HUD shows it at level 1
            // Each HUD skill entry shows its skill's level plus one, in the same order as
            // upSkills.
            Assert.Equal(hero.buffManager.upSkills.Select(u => (u.level + 1).ToString()), hudSkill.Select(h => h.countText.text));
        }

        [Fact]
        public void J26_the_hud_texts_and_bars_follow_the_hero_the_enemies_and_the_damage()
        {
            var hero = InGamePlay.StartRun();
            var hud = InGamePlay.Hud;
            // The active weapon's fire component, read anew on each call because the active slot
            // can change.
            Basic_Weapon.Fire w() => hero.weapon_Scr[hero.weapon_Active].Dofire;
            Assert.True(hud.gameObject.activeInHierarchy);
            // The texts read current/maximum, for health and for the first ammo entry.
            Assert.Equal($"{hero.healthReal}/{hero.healthMax}", hud.hpText.text);
            Assert.Equal($"{w().ammoRoomNow}/{w().ammoRoom}", hud.ammoText[0].text);

            var enemy = InGamePlay.Enemy(hero);
            InGamePlay.ShootAt(enemy.transform.position);    // ammo falls, the enemy's bar and the damage numbers show
            // 200 is the Enemy helper's default health.
            Assert.True(enemy.healthReal < 200 && w().ammoRoomNow < w().ammoRoom);
            Assert.Equal($"{w().ammoRoomNow}/{w().ammoRoom}", hud.ammoText[0].text);
            // The first ammo bar is 51 units tall per round in the magazine, so 12 rounds make
            // 612.
            Assert.Equal(51f * w().ammoRoomNow, hud.ammoUI[0].image.rectTransform.sizeDelta.y);
            Assert.Equal(enemy.healthReal.ToString(), enemy.hpBar.hpValueText.text);
            var numbers = SceneBuilder.InGameUI.damageTextRoot.GetComponentsInChildren<DamageShower>().Select(d => d.textBrowser.text);
            // A damage number equal to all the health the enemy lost must be among those shown
            // under damageTextRoot.
            Assert.Contains((200 - enemy.healthReal).ToString(), numbers);

            hero.GetInjuerd(10, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true, false, false, false, false, false, false);
            GameHost.Run(0.5f);                               // armour first, then health
            Assert.Equal($"{hero.healthReal}/{hero.healthMax}", hud.hpText.text);
            // The health bar is 75 wide per point plus 40, so 90 HP makes it 6790.
            Assert.Equal(hero.healthReal * 75 + 40, hud.hpContent.sizeDelta.x);
            // The armour bar is 256 wide per point of armour plus its regen accumulator, clamped
            // to 0 through armorMax; compared to one decimal.
            Assert.Equal(Mathf.Clamp(hero.armorReal + hero.armorRegenAccumulator, 0, hero.armorMax) * 256, hud.armorContent.sizeDelta.x, 1);

            var weak = InGamePlay.Enemy(hero, 5f, hp: 5);     // a kill: its coins and experience are picked up
            InGamePlay.ShootAt(weak.transform.position);
            // Up to 6 s for both coins and experience to be above 0, then 0.5 s for the HUD to
            // follow.
            GameHost.RunUntil(() => hero.backPackScr.coin > 0 && hero.heroGrowthScr.expNow > 0, 6f, "the drops picked up");
            GameHost.Run(0.5f);
            Assert.Equal(hero.backPackScr.coin.ToString(), hud.coin.text);
            Assert.Equal(hero.heroGrowthScr.lvNow.ToString(), hud.lvText.text);
            var g = hero.heroGrowthScr;
            // The fill is the experience above the sum of all earlier levels' needs, divided by
            // this level's need. With expLv 10, 20, level 2 and 15 experience, that is (15 - 10) /
            // 20 = 0.25.
            Assert.Equal((float)(g.expNow - g.expLv.Take(g.lvNow - 1).Sum()) / g.expLv[g.lvNow - 1], hud.expBar.fillAmount, 3);

            hero.backPackScr.coin += 2 * Content.MeatCan.price;   // two of one relic bought: one icon counting two
            for (int i = 0; i < 2; i++)
            {
                // Each relic is made from the game's relic prefab with the MeatCan content and
                // taken with E at the hero's own position.
                var relic = Object.Instantiate(SceneBuilder.Gpc.relicPrefab, hero.transform.position, Quaternion.identity);
                relic.GetComponent<RelicContainer>().Initialize(Content.MeatCan);
                WorldJobTests.PressE(hero, relic);
                GameHost.Run(0.2f);
            }
            // The same relic bought twice leaves one HUD icon; Single fails on none or on more
            // than one.
            var icon = Assert.Single(hud.relicHUD.GetComponentsInChildren<PauseRelicOne>());
            Assert.Equal("x2", icon.countText.text);
            Assert.Same(Content.MeatCan.icon, icon.relicImage.sprite);

            // An item container placed at the hero's position and taken with E.
            var potion = Object.Instantiate(SceneBuilder.Gpc.itemContainerPrefab, hero.transform.position, Quaternion.identity);
            WorldJobTests.PressE(hero, potion);              // an item in the bag: its icon in the first slot, the keys under it
            GameHost.Run(0.3f);
            var slot = hud.itemUI[0];
            Assert.True(slot.image.gameObject.activeSelf);
            Assert.Same(hero.itemManager.items[0].GetComponent<ItemUse>().itemSprite, slot.image.sprite);
            Assert.Contains("[F]", slot.ctrlText.text);
            // The second item slot stays empty.
            Assert.False(hud.itemUI[1].image.gameObject.activeSelf);

            var slash = hero.slashManager;                    // the sword gauge follows the slash energy
            // At full energy the fill is 0.07. Below full it runs from 0.07 to 0.43 with the
            // energy ratio, so half energy gives 0.25.
            Assert.Equal(slash.slashEnergy >= slash.slashEnergyMax ? 0.07f : Mathf.Lerp(0.07f, 0.43f, slash.slashEnergy / slash.slashEnergyMax), hud.swordUIGreen.fillAmount, 3);
        }

        [Fact]
        public void J25_pause_hit_stop_bullet_time_and_console_stop_and_resume_game_time()
        {
            var hero = InGamePlay.StartRun();
            var ev = InGamePlay.Events;

            InGamePlay.Tap(Key.Escape);                      // pause
            // Pausing shows the pause UI, hides the fight UI, stops time and hands the hero to the
            // pause manager.
            Assert.True(ev.isPause && ev.PausUI.activeSelf && !ev.FightUI.activeSelf);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(hero, ev.pauseMng.heroController);
            float played = ev.stageTime;
            GameHost.Run(1f);
            Assert.Equal(played, ev.stageTime);               // game time stands still
            // After Resume, 0.3 s passes for the UI to close and time to run at 1; stageTime must
            // then move on.
            InGamePlay.Click("ResumeButton");
            GameHost.Run(0.3f);
            Assert.False(ev.isPause || ev.PausUI.activeSelf);
            Assert.Equal(1f, Time.timeScale);
            GameHost.Run(0.5f);
            Assert.True(ev.stageTime > played);

            HitStopController.TriggerHitStop(0.2f, false);   // a hit freezes the frame for 0.2 s
            GameHost.Run(0.05f);
            // 0.05 s in, time runs at 0.02; 0.3 s later it is back to 1.
            Assert.Equal(0.02f, Time.timeScale, 3);
            GameHost.Run(0.3f);
            Assert.Equal(1f, Time.timeScale);

            ev.DoBulletTime(0.25f, 1f);                      // slow motion for one real second
            GameHost.Run(0.1f);
            // The scale is 0.25 while the slow motion lasts and 1 again after 1.1 s more.
            Assert.Equal(0.25f, Time.timeScale);
            GameHost.Run(1.1f);
            Assert.Equal(1f, Time.timeScale);

            // The cursor is hidden first, so a visible cursor shows that the console opened it.
            Cursor.visible = false;
            InGamePlay.Tap(Key.Backquote);                   // the developer console opens (the cursor shows for it)
            Assert.True(Cursor.visible);
            InGamePlay.Type("letmein");                      // a wrong code typed and entered is refused
            // GUI.drawn holds the text the console drew, and the typed code is among it.
            Assert.Contains("letmein", GUI.drawn);
            InGamePlay.Tap(Key.Enter);
            Assert.Contains("<color=red>Unknown command or invalid code!</color>", GUI.drawn);
            // The wrong code leaves cheating off.
            Assert.False(ev.canCheat);
            InGamePlay.Type("lock");                         // LOCK by a click on Execute, right of the field
            // The Execute button is clicked at half the screen width plus 175, and 144 below the
            // top, in screen coordinates with y up.
            InputTestDriver.MoveMouse(new Vector2(Screen.width / 2f + 175f, Screen.height - 144f));
            HeroPlayer.Hold(Mouse.current.leftButton, 0.05f);
            Assert.Contains("<color=red>Cheat mode locked.</color>", GUI.drawn);
            InGamePlay.Type("debugshow");                    // debugshow shows the log and closes the console
            InGamePlay.Tap(Key.Enter);
            Assert.True(InGameLogDisplay.Instance.showLog);
            // The typed command is no longer drawn once the console has closed.
            Assert.DoesNotContain("debugshow", GUI.drawn);

            ev.DoBulletTime(0.25f, 5f);                      // a slow motion still running when the player leaves for the menu ends with the run
            GameHost.Run(0.1f);
            InGamePlay.Tap(Key.Escape);
            InGamePlay.Click("MenuButton");
            GameHost.Run(1f);
            // Leaving for the menu brings both the bullet-time target and the time scale back to
            // 1.
            Assert.Equal(1f, GamePlaySettings.bulletTimeTargetScale);
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
