// Job tests of the Items area (shared/jobs.md J15-J20): a run is started as the player starts it,
// then the chests, shops, drops and items the map would place are put beside the hero, and the
// player walks up and presses the interaction key (E), uses items (F), opens the pause menu and
// drags mods. Results are read from the game's own state.
using System;
using System.Collections.Generic;
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public static class ItemPlayer
    {
        public static MapCreator Map => GamePlaySettings.mapScr;

        /// <summary>A map object (chest, shop, drop) put on open floor a few units from the hero, as the map puts it.</summary>
        public static GameObject Put(Basic_CharactorController hero, GameObject prefab, float dist = 4f)
        {
            var go = UnityEngine.Object.Instantiate(prefab, HeroPlayer.Spot(hero.transform.position, dist), Quaternion.identity, Map.chests.transform);
            GameHost.Run(0.1f);
            return go;
        }

        /// <summary>The hero walks onto it (so it is the nearest thing to take) and presses E.</summary>
        public static void Use(Basic_CharactorController hero, GameObject target)
        {
            hero.transform.position = target.transform.position;
            GameHost.Run(0.3f);
            HeroPlayer.Press(Key.E);
            GameHost.Run(0.3f);
        }

        /// <summary>What has been thrown out onto the map (chest and shop output), once it has landed.</summary>
        public static List<T> Dropped<T>() where T : Component
        {
            GameHost.Run(1.5f);
            return Map.dropThings.GetComponentsInChildren<T>().ToList();
        }

        public static void Seed() => UnityEngine.Random.InitState(12345);

        /// <summary>The global id (tables' Global_ID) of what a thrown-out pickup holds.</summary>
        public static int IdOf(Component c) => c is Item_Weapon w ? w.weaponData.id : c is RelicContainer r ? r.relicData.nameID
            : c is WeaponModContainer m ? m.modData.modID : ((ItemContainer)c).itemPrefab.GetComponent<ItemUse>().nameID;

        /// <summary>Every pickup lying on the map after its throw (weapons, relics, mods, usable items), by its global id.</summary>
        public static List<int> DroppedIds()
        {
            GameHost.Run(1.5f);
            return Map.dropThings.GetComponentsInChildren<Component>().Where(c => c is Item_Weapon || c is RelicContainer || c is WeaponModContainer || c is ItemContainer)
                .Select(IdOf).ToList();
        }

        public static Basic_Weapon Held(Basic_CharactorController h) => h.weapon_Scr[h.weapon_Active];

        /// <summary>The pause menu's mod slot of a weapon entry, and the bag's icon of a mod.</summary>
        public static UI_WeaponModSlot ModSlot(int weapon, int index) => UnityEngine.Object.FindObjectsOfType<UI_WeaponModSlot>().First(x => x.parentWeaponUI.number == weapon && x.slotIndex == index);
        public static PauseWeaponModOne ModIcon(WeaponModSO m) => UnityEngine.Object.FindObjectsOfType<PauseWeaponModOne>().First(i => i.GetModData() == m);

        /// <summary>The trigger pulled again (up to five times) until a shot has the effect: the shotgun's pellets fan out with a
        /// random turn, so a far enemy is not hit by every pull.</summary>
        public static void ShootUntil(Func<bool> seen, string what)
        {
            for (int i = 0; i < 5 && !seen(); i++)
            {
                HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
                EngineLoop.RunUntil(seen, 0.7f);
            }
            Assert.True(seen(), what);
        }

        /// <summary>A mod put on the ground for sale (as shops and chests put it: given its mod at once) and bought with E.</summary>
        public static void BuyMod(Basic_CharactorController hero, WeaponModSO mod)
        {
            var m = UnityEngine.Object.Instantiate(SceneBuilder.Gpc.modPrefab, HeroPlayer.Spot(hero.transform.position, 4f), Quaternion.identity, Map.chests.transform);
            m.GetComponent<WeaponModContainer>().Initialize(mod);
            Use(hero, m);
        }
    }

    public class ItemJobTests
    {
        [Fact]
        public void J15_relics_from_a_chest_a_sale_the_slot_machine_and_the_inventory_are_owned_listed_and_work_on_the_next_map()
        {
            var map = WorldJobTests.StartStage();
            var hero = map.hero1Scr;
            ItemPlayer.Seed();
            var pack = hero.backPackScr;
            pack.coin = 1000;

            // the relic chest takes its 50 coins and throws out a free relic; E takes it and its buff
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["RelicChest"]));
            Assert.Equal(950, pack.coin);
            var free = ItemPlayer.Dropped<RelicContainer>().Single();
            var first = free.relicData;
            ItemPlayer.Use(hero, free.gameObject);
            Assert.Equal(950, pack.coin);
            Assert.Equal(new[] { first }, pack.ownedRelics);
            Assert.NotNull(hero.buffManager.FindBuff(first.buffPrefab.name));

            // a meat can and an ammo box for sale cost their price
            foreach (var relic in new[] { Content.MeatCan, Content.AmmoBox })
            {
                var sale = ItemPlayer.Put(hero, SceneBuilder.Gpc.relicPrefab);
                sale.GetComponent<RelicContainer>().Initialize(relic);
                ItemPlayer.Use(hero, sale);
                Assert.Contains(relic, pack.ownedRelics);
            }
            Assert.Equal(790, pack.coin);

            // the slot machine: the reels roll with the game paused; a card's button gives that relic, free
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["RelicSlotChest"]));
            Assert.True(GamePlaySettings.isPause);
            var reels = GamePlaySettings.inGameEvents.inGameUI.rewardUIRoot.GetComponentInChildren<RelicStoreManager>();
            GameHost.Run(2.7f);
            UIInput.Click(reels.uiSlots[0].selectButton.gameObject);
            Assert.False(GamePlaySettings.isPause);
            var won = ItemPlayer.Dropped<RelicContainer>().Single();
            Assert.True(won.isFree);
            ItemPlayer.Use(hero, won.gameObject);
            Assert.Equal(4, pack.ownedRelics.Count);
            Assert.Equal(790, pack.coin);

            // the relic inventory: a relic lying in the world shows its buy prompt in its reach, refuses a
            // buyer short of coins with a text, and is bought with E (legacy input)
            var world = ItemPlayer.Put(hero, Content.InvestmentAgreement.worldRelicPrefab);
            hero.transform.position = world.transform.position;
            GameHost.Run(0.2f);
            pack.coin = 0;
            HeroPlayer.Press(Key.E);
            var texts = SceneBuilder.InGameUI.damageTextRoot.GetComponentsInChildren<DamageShower>().Select(d => d.textBrowser.text);
            Assert.Contains("按E购买 " + Content.InvestmentAgreement.relicName, texts);
            Assert.Contains("金币不足！", texts);
            Assert.Empty(EngineLoop.Exceptions);
            pack.coin = 790;
            HeroPlayer.Press(Key.E);
            Assert.Equal(640, pack.coin);
            Assert.Equal(1, hero.GetComponent<Basic_RelicInventory>().ownedRelics[Content.InvestmentAgreement]);
            Assert.NotNull(hero.buffManager.FindBuff("RelicBuff_InvestmentAgreement"));

            // the next map: each meat can heals 20, each ammo box refills a fifth of every magazine, each agreement
            // in the backpack pays 5% interest (at least one coin, so also for the inventory's agreement)
            int Count(int id) => pack.ownedRelics.Count(r => r.nameID == id);
            hero.healthReal = 40;
            var gun = hero.weapon_Scr[0];
            gun.Dofire.ammoRoomNow = 1;
            int coins = pack.coin;
            map.enemyPutter.putDoors(1, new List<Vector2>());
            WorldJobTests.TakePortal();
            Assert.Equal(Mathf.Min(hero.healthMax, 40 + 20 * Count(7020)), hero.healthReal);
            Assert.Equal(Mathf.Min(gun.Dofire.ammoRoom, 1 + Mathf.RoundToInt(gun.Dofire.ammoRoom * 0.2f * Count(7021))), gun.Dofire.ammoRoomNow);
            Assert.Equal(coins + Mathf.Max(1, Mathf.FloorToInt(coins * 0.05f * Count(7037))), pack.coin);

            // the pause menu lists one icon per kind of relic owned
            GameHost.Run(1f);
            HeroPlayer.Press(Key.Escape);
            GameHost.RunUntil(() => GamePlaySettings.isPause, 1f, "the pause menu");
            var icons = UnityEngine.Object.FindObjectOfType<Relic_Display_Manager>().GetComponentsInChildren<PauseRelicOne>();
            Assert.Equal(pack.ownedRelics.Select(r => r.nameID).Distinct().Count(), icons.Length);
        }

        [Fact]
        public void J16_a_dropped_weapon_has_a_quality_its_card_shows_it_the_hero_takes_it_swaps_it_and_upgrades_it()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();

            // a shotgun on the ground: its quality is rolled and its damage scaled by it
            var shotgun = ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8089]).GetComponent<Item_Weapon>();
            Assert.InRange(shotgun.level, 0, 4);
            Assert.Equal(8, shotgun.ammo);

            // beside it the card pops up with its stats; E takes it into the free slot 2
            hero.transform.position = shotgun.transform.position + Vector3.right;
            GameHost.Run(0.3f);
            var card = hero.itemGetter.weaponInfo;
            Assert.True(card.weaponInfoRoot.gameObject.activeSelf, "the weapon card shows");
            Assert.Equal($"Attack:{shotgun.writeDamage}×5", card.getWeapon.Atk.text);
            int level = shotgun.level;
            HeroPlayer.Press(Key.E);
            Assert.Equal(1, hero.weapon_Active);
            Assert.Equal(8089, ItemPlayer.Held(hero).weaponID);
            Assert.Equal(level, ItemPlayer.Held(hero).Dofire.level);

            // a rifle fills slot 3; then an SMG is swapped for the rifle in hand, which is thrown down
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8090]));
            Assert.Equal(new[] { 8088, 8089, 8090 }, hero.weapon_Scr.Select(w => w.weaponID));
            var smg = ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8091]).GetComponent<Item_Weapon>();
            ItemPlayer.Use(hero, smg.gameObject);
            Assert.Equal(8091, ItemPlayer.Held(hero).weaponID);
            Assert.Equal(8090, smg.weaponData.id);

            // the upgrade station: coins for one quality step, damage rolled for the new quality
            hero.backPackScr.coin = 1000;
            var held = ItemPlayer.Held(hero);
            int before = held.Dofire.level;
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["WeaponUpgradeStation"]));
            Assert.Equal(before + 1, held.Dofire.level);
            Assert.Equal(1000 - new[] { 150, 200, 300, 400 }[before], hero.backPackScr.coin);
        }
    

        [Fact]
        public void J17_mods_are_bought_dragged_or_submitted_into_a_weapon_and_taken_out_and_each_changes_the_shots()
        {
            // a player on the pad from the title on (the menus, and so the pause menu, follow it), the mouse beside it
            MenuPlayer.BootWithSave(("beginner", 1));
            var pad = InputTestDriver.AddGamepad();
            GameHost.RunUntil(() => InGameData.nowProgress == 1, 5f, "the any-key screen");
            MenuPlayer.Hold(pad.buttonSouth);
            GameHost.RunUntil(() => MenuPlayer.Selected == "StartButton", 2f, "the main menu");
            MenuPlayer.Hold(pad.buttonSouth);
            MenuPlayer.WaitForHeroSelect();
            MenuPlayer.Hold(pad.buttonSouth);
            MenuPlayer.Hold(pad.buttonSouth);
            MenuPlayer.WaitForRun();
            var hero = ItemPlayer.Map.hero1Scr;
            ItemPlayer.Seed();
            var pack = hero.backPackScr;
            pack.coin = 1000;
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8089]));
            var shotgun = hero.weapon_Scr[1];
            var pistol = hero.weapon_Scr[0];

            // bought off the ground for their price, into the backpack
            foreach (var mod in new[] { Content.TwinBarrel, Content.HomingChip, Content.DrillBullet }) ItemPlayer.BuyMod(hero, mod);
            Assert.Equal(1000 - 100 - 120 - 120, pack.coin);
            Assert.Equal(3, pack.ownedWeaponMods.Count);

            // pause menu, mouse: the twin barrel dragged onto the shotgun's first slot (+50% magazine), the drill onto its second
            HeroPlayer.Press(Key.Escape);
            GameHost.RunUntil(() => GamePlaySettings.isPause, 1f, "the pause menu");
            var Slot = (Func<int, int, UI_WeaponModSlot>)ItemPlayer.ModSlot;
            var Icon = (Func<WeaponModSO, PauseWeaponModOne>)ItemPlayer.ModIcon;
            UIInput.Drag(Icon(Content.TwinBarrel).gameObject, Slot(1, 0).gameObject);
            UIInput.Drag(Icon(Content.DrillBullet).gameObject, Slot(1, 1).gameObject);
            Assert.Equal(new[] { Content.TwinBarrel, Content.DrillBullet, null, null }, shotgun._modManager.slots);
            Assert.Equal(12, shotgun.Dofire.ammoRoom);
            Assert.Equal(new[] { Content.HomingChip }, pack.ownedWeaponMods);

            // gamepad: the pause menu again on Start, right from Resume to the chip; A on it jumps to the first free slot, A there installs it
            HeroPlayer.Press(Key.Escape);
            GameHost.RunUntil(() => !GamePlaySettings.isPause, 1f, "the game again");
            MenuPlayer.Hold(pad.startButton);
            GameHost.RunUntil(() => GamePlaySettings.isPause, 1f, "the pause menu");
            MenuPlayer.Hold(pad.dpad.right);
            Assert.Equal(Icon(Content.HomingChip).gameObject, EventSystem.current.currentSelectedGameObject);
            MenuPlayer.Hold(pad.buttonSouth);
            var chipSlot = EventSystem.current.currentSelectedGameObject.GetComponent<UI_WeaponModSlot>();
            MenuPlayer.Hold(pad.buttonSouth);
            var chipped = chipSlot.GetWeapon();
            Assert.Equal(Content.HomingChip, chipped._modManager.slots[chipSlot.slotIndex]);
            Assert.Empty(pack.ownedWeaponMods);
            HeroPlayer.Press(Key.Escape);
            GameHost.RunUntil(() => !GamePlaySettings.isPause, 1f, "the game again");

            // twin barrel: each trigger pull fires a second shot (twice the pellets) and spends a second round
            var enemy = HeroPlayer.Enemy(hero, 9f, hp: 2000);
            HeroPlayer.Aim(enemy.transform.position);
            int ammo = shotgun.Dofire.ammoRoomNow;
            HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
            Assert.Equal(10, ItemPlayer.Map.bullets.GetComponentsInChildren<Bullet_Basic>().Length);
            Assert.Equal(ammo - 2, shotgun.Dofire.ammoRoomNow);

            // drill: a pellet that hits stays in the enemy (off the map) and bites it again every 0.25 s
            EngineLoop.RunUntil(() => enemy.healthReal < 2000, 1f);
            ItemPlayer.ShootUntil(() => enemy.healthReal < 2000, "a pellet to hit");
            Assert.Contains(ItemPlayer.Map.bullets.GetComponentsInChildren<Bullet_Basic>(), b => b.transform.position.x == -999f);
            int hp = enemy.healthReal;
            GameHost.Run(0.6f);
            Assert.True(enemy.healthReal < hp, "the drill keeps biting");

            // homing chip: the chipped weapon's bullets track
            GameHost.Run(1.5f);
            HeroPlayer.Press(chipped == pistol ? Key.Digit1 : Key.Digit2);
            HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
            Assert.All(ItemPlayer.Map.bullets.GetComponentsInChildren<Bullet_Basic>(), b => Assert.True(b.isTracking));

            // gamepad X on a filled slot takes the mod back out: the magazine is as before
            MenuPlayer.Hold(pad.startButton);
            GameHost.RunUntil(() => GamePlaySettings.isPause, 1f, "the pause menu");
            MenuPlayer.Hold(pad.dpad.right);
            MenuPlayer.Hold(pad.dpad.down);
            Assert.Equal(Slot(1, 0).gameObject, EventSystem.current.currentSelectedGameObject);
            MenuPlayer.Hold(pad.buttonWest);
            Assert.Null(shotgun._modManager.slots[0]);
            Assert.Equal(8, shotgun.Dofire.ammoRoom);
            Assert.Equal(new[] { Content.TwinBarrel }, pack.ownedWeaponMods);
        }

        [Fact]
        public void J17_every_mod_logic_is_a_mod_of_the_start_and_changes_the_fire_mode_the_shots_or_what_a_hit_does()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();
            hero.backPackScr.coin = 5000;
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8089]));
            var gun = hero.weapon_Scr[1];
            var enemy = HeroPlayer.Enemy(hero, 9f, hp: 100000);
            var installed = new List<string>();

            // the start's mod running the logic (one the shops, chests and warehouse offer), bought and dragged in the
            // pause menu onto the shotgun's first slot
            WeaponModSO Install(string logic)
            {
                var mod = Content.Mods.Single(m => m.logicScriptNames.Contains(logic));
                ItemPlayer.BuyMod(hero, mod);
                HeroPlayer.Press(Key.Escape);
                GameHost.RunUntil(() => GamePlaySettings.isPause, 1f, "the pause menu");
                UIInput.Drag(ItemPlayer.ModIcon(mod).gameObject, ItemPlayer.ModSlot(1, 0).gameObject);
                HeroPlayer.Press(Key.Escape);
                GameHost.RunUntil(() => !GamePlaySettings.isPause, 1f, "the game again");
                Assert.Same(mod, gun._modManager.slots[0]);
                installed.Add(logic);
                HeroPlayer.Aim(enemy.transform.position);
                gun.Dofire.ammoRoomNow = gun.Dofire.ammoRoom;
                GameHost.Run(0.7f);
                return mod;
            }
            int Fire(float hold)
            {
                int before = gun.Dofire.ammoRoomNow;
                HeroPlayer.Hold(HeroPlayer.Fire, hold);
                GameHost.Run(0.7f);
                return before - gun.Dofire.ammoRoomNow;
            }
            bool Spawned(Func<BulletsCreate, bool> match) => UnityEngine.Object.FindObjectsOfType<BulletsCreate>(true).Any(match);

            Install("Mod_AutoFire");                                 // automatic: fires while held
            Assert.Equal(2, gun.Dofire.FireMode);
            Assert.True(Fire(0.7f) >= 2);
            Install("Mod_ChargeBurstSeven");                         // seven more rounds after each shot
            Assert.Equal(8, Fire(0.05f));
            Install("Mod_ChargeDelayedTwin");                        // a twin round 0.125 s after each shot
            Assert.Equal(2, Fire(0.05f));
            Install("Mod_ChargeConverter");                          // a charge gun with no charge time gets 0.75 s
            Assert.Equal(0.75f, gun.Dofire.ChargeTime);
            Assert.Equal(0, Fire(0.1f));
            Assert.Equal(1, Fire(0.5f));
            Install("Mod_Gatlin");                                   // a gatling with no spin-up gets 0.5 s
            Assert.Equal((5, 0.5f), (gun.Dofire.FireMode, gun.Dofire.ChargeTime));
            Install("Mod_ElectromagneticCoil");                      // charge on release, one more round per 0.25 s held
            Assert.Equal(6, gun.Dofire.FireMode);
            Assert.True(Fire(1.1f) >= 4);
            Install("Mod_ParticleCompression");                      // charge: more damage and a bigger bullet per 0.2 s held
            HeroPlayer.Hold(HeroPlayer.Fire, 0.5f);
            var launcher = gun.Dofire.nowBulletLuncher.GetComponent<BulletsCreate>();
            Assert.True(launcher.Damage > gun.Dofire.writeDamage && launcher.scale > 1f, "a compressed shot");
            Install("Mod_GamblerResort");                            // the magazine's last round never misses
            gun.Dofire.ammoRoomNow = 1;
            HeroPlayer.Hold(HeroPlayer.Fire, 0.05f);
            Assert.True(gun.Dofire.nowBulletLuncher.GetComponent<BulletsCreate>().sureStrike);
            var sound = Install("Mod_ExtraSoundLogic").extraFireSounds[0]; // the mod's own fire sound with each shot
            Fire(0.05f);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(true), a => a.clip == sound);

            // on a hit: split shots that spare the enemy hit, a gravity shot at the hit point with the action's damage
            Install("Mod_AssassinAmmo");
            ItemPlayer.ShootUntil(() => Spawned(b => b.ignoreTargetOnce == enemy.gameObject && b.isChildBullet), "a split shot");
            var gravity = Install("Mod_GravitySuppression").effectGroups.SelectMany(g => g.actions).Single(a => a.type == ModActionType.CustomLogic);
            ItemPlayer.ShootUntil(() => Spawned(b => b.Damage == (int)gravity.value && b.scale == 0.5f && b.isChildBullet), "a gravity shot");

            // with the twin barrel, homing chip and drill of the test above, every Mod_ logic of the game
            var logics = typeof(IWeaponModLogic).Assembly.GetTypes().Where(t => t.Name.StartsWith("Mod_")).Select(t => t.Name);
            Assert.Equal(logics.OrderBy(n => n), installed.Concat(new[] { "Mod_TwinBarrel", "Mod_HomingChip", "Mod_DrillBullet" }).OrderBy(n => n));
        }

        [Fact]
        public void J18_every_chest_throws_out_an_item_of_its_table_or_pool_and_the_loot_history_counts_it()
        {
            var map = WorldJobTests.StartStage();
            var hero = map.hero1Scr;
            ItemPlayer.Seed();
            var table = Tables.Master().Where(r => r.Level.Split('|').Contains("1") && r.Type != "Hero" && r.Type != "Mutation"
                && UnlockDataManager.Instance.IsUnlockedByAddress(r.SOAddress)).Select(r => r.Global_ID).ToList();
            List<int> Open(string chest) { ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs[chest])); var ids = ItemPlayer.DroppedIds(); foreach (Transform t in map.dropThings.transform) UnityEngine.Object.Destroy(t.gameObject); return ids; }

            // the master table's chest: one unlocked item of this chapter's rows, recorded in the loot history (its weight halves)
            var fromTable = Assert.Single(Open("DataTableChest"));
            Assert.Contains(fromTable, table);
            var row = Tables.Master().First(r => r.Global_ID == fromTable);
            Assert.Equal(row.Weight * 0.5f, LootManager.Instance.GetDynamicWeight(fromTable, row.Type, row.Weight));

            // the weighted chest: two draws from its own list (shotgun, meat can, health potion)
            var weighted = Open("CustomWeightedChest");
            Assert.Equal(2, weighted.Count);
            Assert.All(weighted, id => Assert.Contains(id, new[] { 8089, 7020, 7101 }));

            // the universal chest: one of its relics, weapons, mods or usable items
            var pools = Content.Relics.Select(r => r.nameID).Concat(Content.Weapons.Select(w => w.id)).Concat(Content.Mods.Select(m => m.modID)).Concat(new[] { 7101, 7102 }).ToList();
            Assert.Contains(Assert.Single(Open("UniversalChest")), pools);

            // the item chest: one of its prefabs, and a research point
            int points = GamePlaySettings.inGameEvents.rPointSave;
            Assert.Contains(Assert.Single(Open("Item_Chest")), Content.Weapons.Select(w => w.id).Append(7101));
            Assert.Equal(points + 1, GamePlaySettings.inGameEvents.rPointSave);

            // the challenge chest: E calls the chapter's elites; once they and every living body near it (the hero too:
            // one layer holds heroes and enemies; the stage's enemies too, as any may walk in) are dead or gone, it opens by itself
            var challenge = ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["ChestChallenge"]);
            int enemies = map.enemyPutter.inGameEnemy.Count;
            ItemPlayer.Use(hero, challenge);
            Assert.Empty(ItemPlayer.DroppedIds());
            Assert.Equal(enemies + 6, map.enemyPutter.inGameEnemy.Count);
            Assert.All(map.enemyPutter.inGameEnemy.Skip(enemies), e => Assert.Equal(Basic_CharactorController.unitType.Elite, e.GetComponent<Basic_CharactorController>().myUnitType));
            foreach (var e in map.enemyPutter.inGameEnemy.Where(e => e != null).ToList())
                WorldJobTests.HitUntil(e.GetComponent<Basic_CharactorController>(), () => !e.GetComponent<Basic_CharactorController>().isAlive);
            hero.transform.position = HeroPlayer.Spot(challenge.transform.position, 17f);
            GameHost.RunUntil(() => challenge.GetComponent<ChestChallenge>().isFinished, 2f, "the challenge to end");
            Assert.Contains(Assert.Single(ItemPlayer.DroppedIds()), pools);
        }

        [Fact]
        public void J19_the_merchant_the_cloud_shop_and_the_gacha_machines_take_coins_for_items_and_refuse_too_few()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();
            var pack = hero.backPackScr;
            var map = ItemPlayer.Map;

            // the merchant lays out goods from the master table on its mat, priced for the chapter
            var store = ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["StoreManager"], 8f);
            GameHost.Run(0.5f);
            var goods = store.GetComponentsInChildren<StoreItem>();
            Assert.Equal(3, goods.Length);
            int refused = 0, sold = 0;
            var merchant = store.GetComponent<MerchantController>();
            merchant.OnPurchaseFailNotEnoughMoney += () => refused++;
            merchant.OnPurchaseSuccess += () => sold++;

            // too few coins: refused, nothing changes hands
            pack.coin = 0;
            ItemPlayer.Use(hero, goods[0].gameObject);
            Assert.Equal(1, refused);
            Assert.True(goods[0] != null && goods[0].GetComponent<BeOperational>().canBeOption);

            // enough: the price is paid and the item is thrown out
            pack.coin = 500;
            int price = goods[0].finalPrice;
            ItemPlayer.Use(hero, goods[0].gameObject);
            Assert.Equal(500 - price, pack.coin);
            Assert.Equal(1, sold);
            Assert.Single(ItemPlayer.DroppedIds());

            // the gacha machine: 50 coins a pull, then 75; a pull it cannot pay is refused
            pack.coin = 200;
            var gacha = ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["GachaMachine"]);
            ItemPlayer.Use(hero, gacha);
            Assert.Equal(150, pack.coin);
            ItemPlayer.Use(hero, gacha);
            Assert.Equal(75, pack.coin);
            pack.coin = 100;
            ItemPlayer.Use(hero, gacha);
            Assert.Equal(100, pack.coin);
            Assert.Equal(3, ItemPlayer.DroppedIds().Count);

            // the table gacha: one pull for 50 coins gives a table item (or its fallback potion)
            foreach (Transform t in map.dropThings.transform) UnityEngine.Object.Destroy(t.gameObject);
            var tableGacha = ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["GachaTableMachine"]);
            ItemPlayer.Use(hero, tableGacha);
            Assert.Equal(50, pack.coin);
            var pulled = Assert.Single(ItemPlayer.DroppedIds());
            Assert.Contains(pulled, Tables.Master().Select(r => r.Global_ID));

            // the cloud shop (a reward chest): three cards roll with the game paused; the first card's item is given free
            foreach (Transform t in map.dropThings.transform) UnityEngine.Object.Destroy(t.gameObject);
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["Item_RelicRewardChest"]));
            Assert.True(GamePlaySettings.isPause);
            var shop = GamePlaySettings.inGameEvents.inGameUI.rewardUIRoot.GetComponentInChildren<DataTableStoreManager>();
            GameHost.RunUntil(() => shop.recycleButton.gameObject.activeSelf, 8f, "the cards to stop");
            UIInput.Click(shop.uiSlots[0].selectButton.gameObject);
            Assert.False(GamePlaySettings.isPause);
            Assert.Contains(Assert.Single(ItemPlayer.DroppedIds()), Tables.Master().Select(r => r.Global_ID));
            Assert.Equal(50, pack.coin);
        }

        [Fact]
        public void J20_items_go_into_the_bag_are_chosen_used_and_thrown_and_a_partner_is_revived()
        {
            MenuPlayer.BootWithSave(("beginner", 1));
            MenuPlayer.ToMenu();
            MenuPlayer.StartRun(players: 2);
            GamePlaySettings.SetEnemyCanAttack(true);
            GameHost.Run(3.2f);
            var map = ItemPlayer.Map;
            var (p1, p2) = (map.hero1Scr, map.hero2Scr);
            var bag = p1.itemManager;
            GameObject Item(GameObject use)
            {
                var c = ItemPlayer.Put(p1, SceneBuilder.Gpc.itemContainerPrefab);
                c.GetComponent<ItemContainer>().itemPrefab = use;
                c.GetComponent<ItemContainer>().Initialize();
                return c;
            }
            void Key(Key k) => HeroPlayer.Press(k);

            // the bag: a potion and a grenade picked up with E; the first is chosen; R and Q move the choice
            ItemPlayer.Use(p1, Item(SceneBuilder.HealthPotionItem));
            ItemPlayer.Use(p1, Item(SceneBuilder.GrenadeItem));
            Assert.Equal(new[] { SceneBuilder.HealthPotionItem, SceneBuilder.GrenadeItem }, bag.items);
            Assert.Equal(0, bag.currentSelectedItemIndex);
            Key(UnityEngine.InputSystem.Key.R);
            Assert.Equal(1, bag.currentSelectedItemIndex);
            Key(UnityEngine.InputSystem.Key.Q);
            Assert.Equal(0, bag.currentSelectedItemIndex);

            // use (F): the potion heals 30 and leaves the bag
            p1.healthReal = 40;
            Key(UnityEngine.InputSystem.Key.F);
            Assert.Equal(70, p1.healthReal);
            Assert.Equal(new[] { SceneBuilder.GrenadeItem }, bag.items);

            // throw (F): the grenade flies toward the aim and blows up beside the enemy there
            var enemy = HeroPlayer.Enemy(p1, 9f, hp: 200);
            HeroPlayer.Aim(enemy.transform.position);
            Key(UnityEngine.InputSystem.Key.F);
            Assert.Empty(bag.items);
            Assert.Equal(-1, bag.currentSelectedItemIndex);
            GameHost.RunUntil(() => enemy.healthReal < 200, 2f, "the grenade's blast");

            // a full bag (three items): the fourth takes the chosen slot and the old item is left on the ground
            for (int i = 0; i < 3; i++) ItemPlayer.Use(p1, Item(SceneBuilder.HealthPotionItem));
            var swap = Item(SceneBuilder.GrenadeItem);
            ItemPlayer.Use(p1, swap);
            Assert.Equal(new[] { SceneBuilder.GrenadeItem, SceneBuilder.HealthPotionItem, SceneBuilder.HealthPotionItem }, bag.items);
            Assert.Equal(SceneBuilder.HealthPotionItem, swap.GetComponent<ItemContainer>().itemPrefab);

            // co-op revive: P1 holds E beside the fallen P2 for two seconds; P2 stands up with half its health
            p2.GetInjuerd(10000, enemy, 0f, Vector2.zero, DamageType.Firearm, ElementType.Normal, false, true);
            GameHost.Run(1f);
            Assert.False(p2.isAlive);
            p1.transform.position = p2.transform.position + Vector3.right;
            GameHost.Run(0.3f);
            Assert.StartsWith("[E] Revive P2", p1.itemGetter.promptText.text);
            InputTestDriver.Press(UnityEngine.InputSystem.Key.E);
            GameHost.Run(1.5f);
            Assert.False(p2.isAlive);
            GameHost.Run(0.8f);
            InputTestDriver.Release(UnityEngine.InputSystem.Key.E);
            Assert.True(p2.isAlive);
            Assert.Equal(p2.healthMax / 2, p2.healthReal);
        }
    }
}
