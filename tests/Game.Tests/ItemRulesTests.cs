// Rules, branches and error paths of the Items area's jobs (J15-J20), grouped by subject, each
// through the start's scene; and a chest's item read from the master table.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>The rows of the data tables as the game reads them (Master Database.json).</summary>
    public static class Tables
    {
        [System.Serializable] class Wrapper { public List<DataTableChest.MasterDatabaseEntry> items; }

        public static List<DataTableChest.MasterDatabaseEntry> Master()
            => JsonUtility.FromJson<Wrapper>("{\"items\":" + File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json")) + "}").items;
    }

    public class ItemRulesTests
    {
        static void Clear() { foreach (Transform t in ItemPlayer.Map.dropThings.transform) Object.Destroy(t.gameObject); GameHost.Run(0.05f); }

        /// <summary>What a chest throws out is a row of the master table, loaded by its SOAddress.</summary>
        [Fact]
        public void A_table_chest_throws_out_the_asset_its_master_table_row_names()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();
            var rows = Tables.Master();
            for (int i = 0; i < 3; i++)
            {
                ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["DataTableChest"]));
                GameHost.Run(1.5f);
                var drop = ItemPlayer.Map.dropThings.GetComponentsInChildren<Component>().Single(c => c is Item_Weapon || c is RelicContainer || c is WeaponModContainer || c is ItemContainer);
                var row = rows.Single(r => r.Global_ID == ItemPlayer.IdOf(drop));
                Object asset = drop is Item_Weapon w ? w.weaponData : drop is RelicContainer rc ? rc.relicData : drop is WeaponModContainer m ? m.modData : (Object)((ItemContainer)drop).itemPrefab;
                Assert.Equal(row.SOAddress, asset.name);
                Assert.Equal(row.Type, drop is Item_Weapon ? "Weapon" : drop is RelicContainer ? "Relic" : drop is WeaponModContainer ? "WeaponMod" : "UsableItem");
                Assert.True(UnlockDataManager.Instance.IsUnlockedByAddress(row.SOAddress), row.SOAddress + " is unlocked");
                Assert.Contains("1", row.Level.Split('|'));
                Clear();
            }
        }

        [Fact]
        public void Weapon_rules_handgun_kept_quality_ranges_station_limits_chest_upgrade_and_recycling()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();
            var pack = hero.backPackScr;
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8089]));
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8090]));

            // both slots full and the handgun in hand: a third weapon is not swapped for the handgun
            HeroPlayer.Press(Key.Digit1);
            var smg = ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8091]);
            ItemPlayer.Use(hero, smg);
            Assert.Equal(new[] { 8088, 8089, 8090 }, hero.weapon_Scr.Select(w => w.weaponID));
            Assert.Equal(8091, smg.GetComponent<Item_Weapon>().weaponData.id);

            // each quality scales the base damage within its own band (the SMG's 5: 4-5, 5-6, 6-7, 7-8, 8-10)
            var item = smg.GetComponent<Item_Weapon>();
            for (int q = 0; q <= 4; q++)
            {
                item.InitializeWeaponQuality(q);
                Assert.InRange(item.writeDamage, Mathf.RoundToInt(5 * new[] { 0.8f, 1f, 1.2f, 1.4f, 1.6f }[q]), Mathf.RoundToInt(5 * new[] { 1f, 1.2f, 1.4f, 1.6f, 2f }[q]));
            }

            Object.Destroy(smg);

            // the upgrade station: too few coins or the top quality are refused and cost nothing
            var station = ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["WeaponUpgradeStation"]);
            HeroPlayer.Press(Key.Digit2);
            var held = ItemPlayer.Held(hero);
            int level = held.Dofire.level;
            pack.coin = 10;
            ItemPlayer.Use(hero, station);
            Assert.Equal((level, 10), (held.Dofire.level, pack.coin));
            held.ChangeQuality(4);
            pack.coin = 1000;
            ItemPlayer.Use(hero, station);
            Assert.Equal((4, 1000), (held.Dofire.level, pack.coin));
            Assert.Contains("is at max quality", station.GetComponent<BeOperational>().actionCondition);

            // a table chest that rolls a weapon the hero holds (shotgun, rifle) makes it one quality better (chests are
            // opened until one rolls a held weapon; the others are taken away)
            held.ChangeQuality(2);
            hero.weapon_Scr[1].ChangeQuality(1);
            Item_Weapon upgraded = null;
            for (int i = 0; i < 20 && upgraded == null; i++)
            {
                var chest = ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["DataTableChest"]);
                var only = chest.GetComponent<DataTableChest>();
                only.dropRelic = only.dropMod = only.dropUsable = false;
                ItemPlayer.Use(hero, chest);
                GameHost.Run(1.5f);
                var rolled = ItemPlayer.Map.dropThings.GetComponentsInChildren<Item_Weapon>().Single();
                if (hero.weapon_Scr.Any(w => w.weaponID == rolled.weaponData.id)) upgraded = rolled;
                else { Object.Destroy(rolled.gameObject); GameHost.Run(0.05f); }
            }
            Assert.Equal(hero.weapon_Scr.First(w => w.weaponID == upgraded.weaponData.id).Dofire.level + 1, upgraded.level);

            // holding E on a weapon on the ground recycles it for 80% of its table price (shotgun 120 → 96, rifle 150 → 120)
            int price = upgraded.weaponData.id == 8089 ? 96 : 120;
            pack.coin = 0;
            hero.transform.position = upgraded.transform.position + Vector3.right;
            GameHost.Run(0.3f);
            InputTestDriver.Press(Key.E);
            GameHost.Run(1.5f);
            InputTestDriver.Release(Key.E);
            GameHost.Run(0.1f);
            Assert.Equal(price, pack.coin);
            Assert.True(upgraded == null);
        }

        [Fact]
        public void Relic_rules_prices_refused_or_inclusive_copies_merge_and_multiply_interest_at_least_one()
        {
            var map = WorldJobTests.StartStage();
            var hero = map.hero1Scr;
            ItemPlayer.Seed();
            var pack = hero.backPackScr;
            GameObject Sale(RelicData r) { var go = ItemPlayer.Put(hero, SceneBuilder.Gpc.relicPrefab); go.GetComponent<RelicContainer>().Initialize(r); return go; }

            // too few coins: the relic stays for sale; the exact price buys it
            var can = Sale(Content.MeatCan);
            pack.coin = 79;
            ItemPlayer.Use(hero, can);
            Assert.Empty(pack.ownedRelics);
            Assert.True(can != null);
            pack.coin = 80;
            ItemPlayer.Use(hero, can);
            Assert.Equal(0, pack.coin);

            // the relic chest refuses 49 coins and opens for 50
            var chest = ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["RelicChest"]);
            pack.coin = 49;
            ItemPlayer.Use(hero, chest);
            Assert.Empty(ItemPlayer.Map.dropThings.GetComponentsInChildren<RelicContainer>());
            pack.coin = 50;
            ItemPlayer.Use(hero, chest);
            Assert.Equal(0, pack.coin);
            Assert.Single(ItemPlayer.Dropped<RelicContainer>());

            // a second can merges into the one buff; the agreement pays its minimum coin on zero coins
            pack.coin = 230;
            ItemPlayer.Use(hero, Sale(Content.MeatCan));
            ItemPlayer.Use(hero, Sale(Content.InvestmentAgreement));
            Assert.Equal(0, pack.coin);
            Assert.Single(hero.buffManager.GetActiveBuffs(), b => b.name.StartsWith("RelicBuff_MeatCan"));
            hero.healthReal = 10;
            map.enemyPutter.putDoors(1, new List<Vector2>());
            WorldJobTests.TakePortal();
            Assert.Equal(10 + 2 * 20, hero.healthReal);
            Assert.Equal(1, pack.coin);
        }

        [Fact]
        public void Mod_rules_price_weapon_type_overlimit_slot_replacing_and_moving_between_weapons()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();
            var pack = hero.backPackScr;
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.WeaponDrops[8089]));
            var (pistol, shotgun) = (hero.weapon_Scr[0], hero.weapon_Scr[1]);

            // too few coins: the mod stays on the ground
            var onSale = ItemPlayer.Put(hero, SceneBuilder.Gpc.modPrefab);
            onSale.GetComponent<WeaponModContainer>().Initialize(Content.TwinBarrel);
            pack.coin = 99;
            ItemPlayer.Use(hero, onSale);
            Assert.Empty(pack.ownedWeaponMods);
            pack.coin = 100;
            ItemPlayer.Use(hero, onSale);
            Assert.Equal(new[] { Content.TwinBarrel }, pack.ownedWeaponMods);

            // a shotgun-only mod cannot go into the handgun; a plain mod cannot take the overlimit slot (4th)
            var shotgunOnly = Object.Instantiate(Content.HomingChip);
            shotgunOnly.allowedWeaponTypes = new List<WeaponType> { WeaponType.Shotgun };
            pack.ownedWeaponMods.Add(shotgunOnly);
            HeroPlayer.Press(Key.Escape);
            GameHost.RunUntil(() => GamePlaySettings.isPause, 1f, "the pause menu");
            UI_WeaponModSlot Slot(int weapon, int index) => Object.FindObjectsOfType<UI_WeaponModSlot>().First(x => x.parentWeaponUI.number == weapon && x.slotIndex == index);
            PauseWeaponModOne Icon(WeaponModSO m) => Object.FindObjectsOfType<PauseWeaponModOne>().First(i => i.GetModData() == m);
            UIInput.Drag(Icon(shotgunOnly).gameObject, Slot(0, 0).gameObject);
            UIInput.Drag(Icon(Content.TwinBarrel).gameObject, Slot(1, 3).gameObject);
            Assert.All(pistol._modManager.slots.Concat(shotgun._modManager.slots), Assert.Null);

            // into a filled slot: the mod there goes back to the backpack
            UIInput.Drag(Icon(Content.TwinBarrel).gameObject, Slot(1, 0).gameObject);
            UIInput.Drag(Icon(shotgunOnly).gameObject, Slot(1, 0).gameObject);
            Assert.Equal(shotgunOnly, shotgun._modManager.slots[0]);
            Assert.Equal(new[] { Content.TwinBarrel }, pack.ownedWeaponMods);

            // slot to slot: a mod is moved to another weapon only if it fits that weapon
            UIInput.Drag(Slot(1, 0).gameObject, Slot(0, 1).gameObject);
            Assert.Equal(shotgunOnly, shotgun._modManager.slots[0]);
            shotgun._modManager.TryInstallMod(Content.TwinBarrel, 1);
            UIInput.Drag(Slot(1, 1).gameObject, Slot(0, 1).gameObject);
            Assert.Equal((null, Content.TwinBarrel), (shotgun._modManager.slots[1], pistol._modManager.slots[1]));
            Assert.Equal(18, pistol.Dofire.ammoRoom);
        }

        [Fact]
        public void Shop_and_bag_rules_poor_first_pull_emptied_machines_price_steps_shop_trade_in_and_no_use_when_dead()
        {
            var hero = HeroPlayer.StartRun();
            ItemPlayer.Seed();
            var pack = hero.backPackScr;

            // a player poorer than the first pull pays all their coins for it; after three pulls the machine is spent
            pack.coin = 30;
            var gacha = ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["GachaMachine"]);
            ItemPlayer.Use(hero, gacha);
            Assert.Equal(0, pack.coin);
            pack.coin = 1000;
            ItemPlayer.Use(hero, gacha);
            ItemPlayer.Use(hero, gacha);
            Assert.Equal(1000 - 75 - 113, pack.coin);
            Assert.False(gacha.GetComponent<BeOperational>().canBeOption);
            GameHost.Run(1.5f);
            Clear();
            ItemPlayer.Use(hero, gacha);
            Assert.Equal(1000 - 75 - 113, pack.coin);

            // the table gacha's price steps by ×1.5 from 50, rounded up: 50, 75, 113
            pack.coin = 1000;
            var tableGacha = ItemPlayer.Put(hero, SceneBuilder.ShopPrefabs["GachaTableMachine"]);
            for (int i = 0; i < 3; i++) ItemPlayer.Use(hero, tableGacha);
            Assert.Equal(1000 - 50 - 75 - 113, pack.coin);

            // the cloud shop's trade-in: all three cards for 1.25 × their average table price
            pack.coin = 0;
            ItemPlayer.Use(hero, ItemPlayer.Put(hero, SceneBuilder.ChestPrefabs["Item_RelicRewardChest"]));
            var shop = GamePlaySettings.inGameEvents.inGameUI.rewardUIRoot.GetComponentInChildren<DataTableStoreManager>();
            GameHost.RunUntil(() => shop.recycleButton.gameObject.activeSelf, 8f, "the cards to stop");
            var names = shop.uiSlots.Select(c => c.nameText.text).ToList();
            var prices = Tables.Master().Where(r => names.Contains(GamePlaySettings.GetGameString(r.Global_ID))).Select(r => UnlockDataManager.Instance.GetPriceByAddress(r.SOAddress)).ToList();
            UIInput.Click(shop.recycleButton.gameObject);
            Assert.Equal(Mathf.RoundToInt((float)prices.Average() * 1.25f), pack.coin);
            Assert.False(GamePlaySettings.isPause);

            // the bag: nothing is used while the hero is down; with one item R keeps the choice
            var potion = ItemPlayer.Put(hero, SceneBuilder.Gpc.itemContainerPrefab);
            ItemPlayer.Use(hero, potion);
            HeroPlayer.Press(Key.R);
            Assert.Equal(0, hero.itemManager.currentSelectedItemIndex);
            hero.unoperable = 1f;
            HeroPlayer.Press(Key.F);
            Assert.Single(hero.itemManager.items);
            hero.unoperable = 0f;
            HeroPlayer.Press(Key.F);
            Assert.Empty(hero.itemManager.items);
        }
    }
}
