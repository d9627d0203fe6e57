// The start's stand-in for the item prefabs of the game's scene: the drop templates
// GameProgressControll hands out (weapon, relic, mod and usable-item containers), the usable-item
// assets the tables name, the relic buffs, and the chests, shops and machines the map
// places (published in ChestPrefabs and ShopPrefabs for the map's chapter data).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Play
{
    public static partial class SceneBuilder
    {
        public static GameObject HealthPotionItem, GrenadeItem;
        /// <summary>Chests by their script's name: DataTableChest, CustomWeightedChest, UniversalChest, Item_Chest, ChestChallenge, RelicChest, Item_RelicRewardChest, RelicSlotChest.</summary>
        public static Dictionary<string, GameObject> ChestPrefabs;
        /// <summary>Shops by their script's name: StoreManager (the merchant's mat), GachaMachine, GachaTableMachine, WeaponUpgradeStation.</summary>
        public static Dictionary<string, GameObject> ShopPrefabs;
        /// <summary>Weapons lying on the ground, by weapon id (their quality is rolled in Start).</summary>
        public static Dictionary<int, GameObject> WeaponDrops;
        public static GameObject CloudShopUI, RelicSlotMachineUI, PriceLabelUI;

        /// <summary>The item prefabs' own inactive shelf: unlike the scene's prefab root, the auto-wiring leaves
        /// them alone, so a prefab slot left empty (a chest without a reward screen) stays empty.</summary>
        static Transform itemShelf;

        static GameObject Shelf(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(itemShelf, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        static partial void BuildItems()
        {
            var shelf = new GameObject("ItemPrefabs");
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
            itemShelf = shelf.transform;
            var relics = Content.Relics;
            var weapons = Content.Weapons;
            var mods = Content.Mods;

            // ---- relic buffs: permanent, one merged copy; the buff multiplies by the relics owned ----
            Content.MeatCan.buffPrefab = RelicBuff<RelicBuff_MeatCan>("RelicBuff_MeatCan", b => b.healAmount = 20);
            Content.AmmoBox.buffPrefab = RelicBuff<RelicBuff_AmmoBox>("RelicBuff_AmmoBox", b => b.ammoRestorePercent = 0.2f);
            Content.InvestmentAgreement.buffPrefab = RelicBuff<RelicBuff_InvestmentAgreement>("RelicBuff_InvestmentAgreement", b => b.interestPercent = 0.05f);

            // ---- usable items (UsableItem/*) ----
            var heal = Shelf("Buff_HealthPotion", typeof(HealthBuff)).GetComponent<HealthBuff>();
            heal.healthToRestore = 30;
            heal.duration = 0.5f;
            heal.stackingBehavior = Basic_Buff.StackingBehavior.Independent;
            heal.Modifiers = new StatModifier[0];
            HealthPotionItem = Shelf("UsableItem/HealthPotion", typeof(HealthPotion));
            var potion = HealthPotionItem.GetComponent<HealthPotion>();
            potion.nameID = 7101; potion.price = 40; potion.hpPoint = 30; potion.BuffPrefab = heal.gameObject;
            potion.itemSprite = Placeholders.Sprite("HealthPotion");
            Content.Add("UsableItem/HealthPotion", HealthPotionItem);

            var blast = Shelf("Grenade_Explosion", typeof(AreaDamage), typeof(FxLifeTime), typeof(RecyclableObject));
            var area = blast.GetComponent<AreaDamage>();
            area.explosionRadius = 4f; area.damageAmount = 40; area.damageFriend = false; area.breakWall = true;
            blast.GetComponent<FxLifeTime>().lifeTime = 0.5f;
            GrenadeItem = Shelf("UsableItem/Grenade", typeof(Grenade), typeof(Throw_Basic), typeof(FxLifeTime), typeof(RecyclableObject));
            var grenade = GrenadeItem.GetComponent<Grenade>();
            grenade.nameID = 7102; grenade.price = 40; grenade.itemSprite = Placeholders.Sprite("Grenade");
            Thrown(GrenadeItem.GetComponent<Throw_Basic>(), height: 1f, up: 20f);
            // Grenade.UseItem always throws at 4 × its 30 maximum force, so the ground drag sets the range: about 10 units
            GrenadeItem.GetComponent<Throw_Basic>().groundDrag = 12f;
            var fuse = GrenadeItem.GetComponent<FxLifeTime>();
            fuse.lifeTime = 1.2f; fuse.deadCreate = blast;
            Content.Add("UsableItem/Grenade", GrenadeItem);

            // ---- the drop templates GameProgressControll hands to chests, shops and swaps ----
            Gpc.weaponPrefab = WeaponDrop("Item_Weapon", 0);
            Gpc.relicPrefab = RelicDrop("Item_Relic", false, null);
            Gpc.modPrefab = Pickup("Item_WeaponMod", typeof(WeaponModContainer));
            Gpc.modPrefab.GetComponent<WeaponModContainer>().spriteRenderer = Visual(Gpc.modPrefab);
            Gpc.modPrefab.GetComponent<BeOperational>().canRecycle = true;
            Gpc.modPrefab.GetComponent<WeaponModContainer>().acitonAudio = Placeholders.Clip("ModGet");
            // A relic dropped from the inventory (Basic_RelicInventory.DropRelic) lies in the world to be bought back.
            foreach (var r in relics)
            {
                var world = Shelf("WorldRelic_" + r.relicName, typeof(SpriteRenderer), typeof(CircleCollider2D), typeof(WorldRelic));
                world.GetComponent<CircleCollider2D>().isTrigger = true;
                world.GetComponent<CircleCollider2D>().radius = 2f;
                world.GetComponent<SpriteRenderer>().sprite = r.icon;
                world.GetComponent<WorldRelic>().data = r;
                r.worldRelicPrefab = world;
            }
            Gpc.itemContainerPrefab = ItemDrop("Item_Usable", HealthPotionItem);
            WeaponDrops = weapons.ToDictionary(w => w.id, w => WeaponDrop("Drop_" + w.name.Substring(7), w.id));

            // ---- the lists the managers read in Awake ----
            var managers = Gpc.audioManager.gameObject;
            var weaponList = managers.GetComponent<WeaponDataManager>().allWeaponAssets;
            foreach (var w in weapons) if (!weaponList.Contains(w)) weaponList.Add(w);
            managers.GetComponent<WeaponModDatabase>().allMods.AddRange(mods);

            // ---- UI the machines and reward chests open ----
            PriceLabelUI = UI(PrefabRoot.gameObject, "PriceLabel", typeof(RelicUiManager));
            PriceLabelUI.GetComponent<RelicUiManager>().priceText = Label(PriceLabelUI, "Price");
            CloudShopUI = RewardUI<DataTableStoreManager>("ChooseStore", (m, slots) =>
            {
                m.uiSlots = slots;
                m.titleText = Label(m.gameObject, "Title");
                m.recycleButton = ButtonOn(m.gameObject, "Recycle", null);
                ((RectTransform)m.recycleButton.transform).anchoredPosition = new Vector2(0f, -350f);
                m.recycleButtonText = Label(m.recycleButton.gameObject, "RecycleText");
            });
            RelicSlotMachineUI = RewardUI<RelicStoreManager>("RelicSlotMachine", (m, slots) =>
            {
                m.uiSlots = slots;
                m.relicPool = new List<RelicData>(relics);
                m.weaponPool = new List<WeaponScriptObject>();
                m.modPool = new List<WeaponModSO>();
                m.rollingSpriteLibrary = relics.Select(r => r.icon).ToArray();
            });

            // ---- chests ----
            ChestPrefabs = new Dictionary<string, GameObject>();
            var tableChest = Chest<DataTableChest>();
            tableChest.GetComponent<DataTableChest>().chestRenderer = tableChest.GetComponent<SpriteRenderer>();
            // A mutation from a chest is granted through the level-up card's link to the hero,
            // which a chest does not have (GiveSkill finds no hero), so this chest drops items.
            tableChest.GetComponent<DataTableChest>().dropMutation = false;

            var weighted = Chest<CustomWeightedChest>().GetComponent<CustomWeightedChest>();
            weighted.dropCount = 2;
            weighted.dropPool = new List<CustomWeightedChest.DropRewardEntry>
            {
                new CustomWeightedChest.DropRewardEntry { noteName = "Shotgun", globalID = 8089, weight = 100 },
                new CustomWeightedChest.DropRewardEntry { noteName = "MeatCan", globalID = 7020, weight = 60 },
                new CustomWeightedChest.DropRewardEntry { noteName = "HealthPotion", globalID = 7101, weight = 100 },
            };
            var slotChest = Chest<CustomWeightedChest>("RelicSlotChest").GetComponent<CustomWeightedChest>();
            slotChest.dropPool = new List<CustomWeightedChest.DropRewardEntry>();
            slotChest.rewardUIPrefab = RelicSlotMachineUI;

            FillPools(Chest<UniversalChest>().GetComponent<UniversalChest>(), relics, weapons, mods);
            var challenge = Chest<UniversalChest>("ChestChallenge", typeof(ChestChallenge));
            FillPools(challenge.GetComponent<UniversalChest>(), relics, weapons, mods);
            challenge.GetComponent<ChestChallenge>().enemyLayer = LayerMask.GetMask("Alive");
            challenge.GetComponent<ChestChallenge>().obstacleLayer = LayerMask.GetMask("Wall");

            var itemChest = Chest<Item_Chest>().GetComponent<Item_Chest>();
            itemChest.itemName = 198;   // its prompt, "Open": BeOperational copies it from its optionCode in Start
            itemChest.GetComponent<BeOperational>().optionCode = itemChest;
            itemChest.outPutObj = WeaponDrops.Values.Concat(new[] { ItemDrop("Drop_HealthPotion", HealthPotionItem) }).ToArray();

            var relicChest = Chest<RelicChest>().GetComponent<RelicChest>();
            relicChest.uiPrefab = PriceLabelUI;
            relicChest.relicPrefabs = new[] { RelicDrop("Drop_FreeRelic", true, relics) };

            var rewardChest = Chest<Item_RelicRewardChest>().GetComponent<Item_RelicRewardChest>();
            rewardChest.rewardUIPrefab = CloudShopUI;

            // ---- shops ----
            ShopPrefabs = new Dictionary<string, GameObject>();
            var storeItem = Pickup("StoreItem", typeof(StoreItem));
            storeItem.GetComponent<StoreItem>().itemPrefab = HealthPotionItem;
            storeItem.GetComponent<StoreItem>().spriteRenderer = storeItem.AddComponent<SpriteRenderer>();
            storeItem.GetComponent<StoreItem>().failAudio = Placeholders.Clip("BuyFail");
            // the merchant stands on the store's root; its mat below holds the goods (StoreManager lays them out on its bounds)
            var store = Shelf("Store", typeof(SpriteRenderer), typeof(StoreManager), typeof(MerchantController), typeof(MerchantVoice));
            store.GetComponent<SpriteRenderer>().sprite = Placeholders.Sprite("Merchant");
            var mat = Child(store, "Mats", typeof(SpriteRenderer));
            mat.GetComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(300, 230), new Rect(0, 0, 300, 230), new Vector2(0.5f, 0.5f), 100f);
            mat.transform.localPosition = new Vector3(0f, -6f, 0f);
            mat.transform.localScale = new Vector3(4f, 3.524685f, 1f);
            store.GetComponent<StoreManager>().storeItemPrefab = storeItem;
            var voice = store.GetComponent<MerchantVoice>();
            voice.merchantController = store.GetComponent<MerchantController>();
            var lines = Published<string[]>("MerchantVoiceNames") ?? new string[4];
            voice.openingLineAudioBaseNames = new[] { lines[0] };
            voice.purchaseSuccessAudioBaseNames = new[] { lines[1] };
            voice.purchaseFailAudioBaseNames = new[] { lines[2] };
            voice.departureAudioBaseNames = new[] { lines[3] };
            ShopPrefabs["StoreManager"] = store;

            var gacha = Shop<GachaMachine>().GetComponent<GachaMachine>();
            gacha.uiPrefab = PriceLabelUI;
            gacha.relicPool = new List<RelicData>(relics);
            gacha.weaponPool = new List<WeaponScriptObject>(weapons);
            gacha.modPool = new List<WeaponModSO>(mods);
            gacha.usableItemPool = new List<GameObject> { HealthPotionItem, GrenadeItem };
            gacha.machineRenderer = gacha.GetComponent<SpriteRenderer>();
            var tableGacha = Shop<GachaTableMachine>().GetComponent<GachaTableMachine>();
            tableGacha.uiPrefab = PriceLabelUI;
            tableGacha.fallbackPrefab = ItemDrop("Drop_FallbackPotion", HealthPotionItem);
            tableGacha.machineRenderer = tableGacha.GetComponent<SpriteRenderer>();
            tableGacha.dropMutation = false;
            Shop<WeaponUpgradeStation>();

            LinkOtherAreas(weapons, mods);
        }

        /// <summary>A field another area publishes on SceneBuilder, looked up by name so each area also builds alone.</summary>
        static T Published<T>(string field) where T : class
            => typeof(SceneBuilder).GetField(field, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as T;

        /// <summary>The links to the Heroes, World and InGame areas' objects, set from here since Items builds last.</summary>
        static void LinkOtherAreas(List<WeaponScriptObject> weapons, List<WeaponModSO> mods)
        {
            // the shots: the heroes' bullet (the handgun's) fired by each weapon's own emitters, and the handgun's shot spawned by a mod's hit
            var handgun = Published<WeaponScriptObject>("Handgun");
            var bullet = handgun?.bullet?.GetComponentInChildren<BulletCreate>(true)?.bullet;
            foreach (var w in weapons)
            {
                if (bullet != null) w.bullet = Launcher(w.name.Substring(7) + "Shot", bullet, w.multibullets, w.fireRandomRange);
                if (handgun != null) { w.gunFire = handgun.gunFire; w.chargeStartAudio = handgun.chargeStartAudio; w.chargeEndAudio = handgun.chargeEndAudio; }
            }
            foreach (var action in mods.SelectMany(m => m.effectGroups).SelectMany(g => g.actions))
                if (action.type == ModActionType.CustomLogic && handgun != null) action.effectPrefab = handgun.bullet;
            if (handgun != null)
            {
                var list = Gpc.audioManager.GetComponent<WeaponDataManager>().allWeaponAssets;
                if (!list.Contains(handgun)) list.Insert(0, handgun);
            }

            // the heroes' relic inventory and weapon popups (the one on the ground beside the one in hand)
            foreach (var hero in Published<GameObject[]>("Heroes") ?? new GameObject[0])
            {
                if (hero.GetComponent<Basic_RelicInventory>() == null) hero.AddComponent<Basic_RelicInventory>();
                var getter = hero.GetComponent<Item_Getter>();
                if (getter == null || getter.getWeaponUI == null || getter.weaponInfo != null) continue;
                var canvas = getter.getWeaponUI.parent.gameObject;
                var inHand = WeaponInfo(canvas, "WeaponInfo_InHand", getter, true, null);
                getter.weaponInfo = WeaponInfo(canvas, "WeaponInfo_Ground", getter, false, inHand);
            }

            // the map's reward chests, the chests put on each map, the store stage's merchant
            var putter = Published<EnemyPutter>("Putter");
            if (putter != null)
                putter.rewardChests = new[] { "DataTableChest", "CustomWeightedChest", "Item_RelicRewardChest", "RelicSlotChest" }.Select(n => ChestPrefabs[n]).ToArray();
            var chestData = Published<ChapterChestData>("ChestData");
            if (chestData != null)
                chestData.chestSet = chestData.chestSet.Concat(new[] { "UniversalChest", "Item_Chest", "RelicChest", "ChestChallenge" }.Select(n => ChestPrefabs[n])
                    .Concat(new[] { "GachaMachine", "GachaTableMachine", "WeaponUpgradeStation" }.Select(n => ShopPrefabs[n]))
                    .Select(p => new ChapterChestData.chesttSetting
                    {
                        chestType = p, countRange = new Vector2(1, 1), maxCount = 1, birPrc = 2, birPrcFast = 100,
                        mySurroundType = ChapterChestData.chesttSetting.surroundType.无, mapType = ChapterChestData.chesttSetting.surroundType.空地,
                    })).ToArray();
            var npcData = Published<ChapterNPCData>("NpcData");
            if (npcData != null)
                npcData.npcSet = npcData.npcSet.Concat(new[] { new ChapterNPCData.npcSetting { npcType = ShopPrefabs["StoreManager"], value = 1f, minCount = 1, maxCount = 1 } }).ToArray();

            // the pause menu's four mod slots under each weapon entry (slot 3 takes overlimit mods), and its weapon popup
            var slotRoots = Published<GameObject[]>("PauseWeaponSlotRoots") ?? new GameObject[0];
            var pauseMenu = Published<GameObject>("PauseMenu");
            var pauseInfo = pauseMenu != null ? WeaponInfo(pauseMenu, "WeaponInfo_Pause", null, true, null) : null;
            foreach (var root in slotRoots)
            {
                var entry = root.GetComponentInParent<PauseUI_Weapon>(true);
                if (entry == null) continue;
                if (entry.weaponScr == null) entry.weaponScr = pauseInfo;
                for (int i = 0; i < 4; i++)
                {
                    var slot = UI(root, "ModSlot" + i, typeof(Image), typeof(Selectable), typeof(UI_WeaponModSlot)).GetComponent<UI_WeaponModSlot>();
                    slot.parentWeaponUI = entry;
                    slot.slotIndex = i;
                    slot.modIcon = UI<Image>(slot.gameObject, "ModIcon");
                    ((RectTransform)slot.transform).anchoredPosition = new Vector2(120f + 70f * i, -40f - 90f * entry.number);
                }
            }
        }

        /// <summary>A shot: a pooled emitter group with one emitter per bullet, fanned over the weapon's spread.</summary>
        static GameObject Launcher(string name, GameObject bullet, int count, float spread)
        {
            var go = Shelf(name, typeof(BulletsCreate), typeof(RecyclableObject));
            var group = go.GetComponent<BulletsCreate>();
            group.bullets = new List<GameObject>();
            group.bounceTime = -1;
            group.isMadHit = -1;
            for (int i = 0; i < count; i++)
            {
                var emitter = Child(go, "Emitter" + i, typeof(BulletCreate));
                if (count > 1) emitter.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-spread, spread, i / (count - 1f)));
                var e = emitter.GetComponent<BulletCreate>();
                e.fatherScr = group;
                e.bullet = bullet;
                e.randomAngleRange = count > 1 ? spread / count : 0f;
            }
            return go;
        }

        /// <summary>A weapon card: box, quality, name, rarity, picture and the five stat lines.</summary>
        static WeaponInfoUI WeaponInfo(GameObject parent, string name, Item_Getter getter, bool inHand, WeaponInfoUI other)
        {
            var go = UI(parent, name, typeof(WeaponInfoUI));
            var w = go.GetComponent<WeaponInfoUI>();
            w.inhand = inHand;
            w.itemGetter = getter;
            w.weaponInfo_inHand = other;
            w.weaponInfoRoot = UI(go, "Root").GetComponent<RectTransform>();
            var root = w.weaponInfoRoot.gameObject;
            Text Line(string n) => UI(root, n, typeof(Text), typeof(LegacyTextTransfer)).GetComponent<Text>();
            w.getWeapon = new WeaponInfoUI.WeaponInfo
            {
                boxImage = UI<Image>(root, "Box"), qualityImage = UI<Image>(root, "Quality"), Image = UI<Image>(root, "Picture"),
                Name = Line("Name"), Rare = Line("Rare"), Atk = Line("Atk"), Ammo = Line("Ammo"), Interval = Line("Crit"),
                CritAmount = Line("CritAmount"), Scattering = Line("Scattering"), handle = Label(root, "Handle"),
            };
            w.rareSpr = Enumerable.Range(0, 5).Select(q => Placeholders.Sprite("WeaponBox_" + q)).ToArray();
            root.SetActive(false);
            return w;
        }

        // ---------------- helpers ----------------
        static GameObject RelicBuff<T>(string name, Action<T> set) where T : Basic_Buff
        {
            var b = Shelf(name, typeof(T)).GetComponent<T>();
            b.duration = -1f;
            b.stackingBehavior = Basic_Buff.StackingBehavior.Unique;
            b.Modifiers = new StatModifier[0];
            set(b);
            return b.gameObject;
        }

        /// <summary>An object the hero's Item_Getter finds: a trigger on the Item layer with a BeOperational.</summary>
        static GameObject Pickup(string name, params Type[] components)
        {
            var go = Shelf(name, new[] { typeof(BeOperational) }.Concat(components).ToArray());
            go.layer = LayerMask.NameToLayer("Item");
            var col = go.AddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = 1.5f;
            return go;
        }

        /// <summary>A pickup thrown out of a chest (Item_ChestOutPut) with its sprite on a moving child.</summary>
        static SpriteRenderer Visual(GameObject go)
        {
            var visual = Child(go, "Visual", typeof(SpriteRenderer));
            go.AddComponent<RecyclableObject>();
            var t = go.AddComponent<Item_ChestOutPut>();
            t.transObj = visual;
            t.sprite_render = visual.GetComponent<SpriteRenderer>();
            Thrown(t, 0f, 0f);
            return t.sprite_render;
        }

        static void Thrown(Throw_Basic t, float height, float up)
        {
            if (t.transObj == null) t.transObj = Child(t.gameObject, "Visual", typeof(SpriteRenderer));
            t.simuG = 60f; t.groundDrag = 3f; t.k = new Vector2(0.3f, 0.5f); t.stopV = 5f;
            t.height = height; t.heightVelocity = up;
            t.dropAudio = new AudioClip[0];
        }

        static GameObject WeaponDrop(string name, int id)
        {
            var go = Pickup(name, typeof(Item_Weapon));
            var w = go.GetComponent<Item_Weapon>();
            w.itemName = id;
            w.sprRdr = Visual(go);
            w.pickUpAudio = Placeholders.Clip("WeaponPickUp");
            var op = go.GetComponent<BeOperational>();
            op.optionCode = w;
            op.canRecycle = true;
            return go;
        }

        static GameObject RelicDrop(string name, bool free, List<RelicData> pool)
        {
            var go = Pickup(name, typeof(RelicContainer));
            var r = go.GetComponent<RelicContainer>();
            r.spriteRenderer = Visual(go);
            r.isFree = free;
            r.acitonAudio = Placeholders.Clip("RelicGet");
            r.randomRelicPool = pool != null ? new List<RelicData>(pool) : new List<RelicData>();
            go.GetComponent<BeOperational>().canRecycle = !free;
            return go;
        }

        /// <summary>A usable item on the ground; ItemContainer needs its item prefab already in Awake.</summary>
        static GameObject ItemDrop(string name, GameObject item)
        {
            var go = Pickup(name, typeof(ItemContainer));
            var c = go.GetComponent<ItemContainer>();
            c.itemPrefab = item;
            c.acitonAudio = Placeholders.Clip("ItemPickUp");
            c.spriteRenderer = Visual(go);
            return go;
        }

        static GameObject Chest<T>(string name = null, params Type[] extra) where T : MonoBehaviour
        {
            var go = Pickup(name ?? typeof(T).Name, new[] { typeof(SpriteRenderer), typeof(T) }.Concat(extra).ToArray());
            go.GetComponent<SpriteRenderer>().sprite = Placeholders.Sprite(go.name);
            // every chest script names its sprite after opening "openedSprite" and its sound "openAudio"
            typeof(T).GetField("openedSprite")?.SetValue(go.GetComponent<T>(), Placeholders.Sprite(go.name + "_Open"));
            typeof(T).GetField("openAudio")?.SetValue(go.GetComponent<T>(), Placeholders.Clip("ChestOpen"));
            ChestPrefabs[go.name] = go;
            return go;
        }

        static GameObject Shop<T>() where T : MonoBehaviour
        {
            var go = Pickup(typeof(T).Name, typeof(SpriteRenderer), typeof(T));
            go.GetComponent<SpriteRenderer>().sprite = Placeholders.Sprite(go.name);
            ShopPrefabs[go.name] = go;
            return go;
        }

        static void FillPools(UniversalChest c, List<RelicData> relics, List<WeaponScriptObject> weapons, List<WeaponModSO> mods)
        {
            c.relicPool = new List<RelicData>(relics);
            c.weaponPool = new List<WeaponScriptObject>(weapons);
            c.modPool = new List<WeaponModSO>(mods);
            c.dropPackagePool = new List<GameObject>();
            c.usableItemPool = new List<GameObject> { HealthPotionItem, GrenadeItem };
            c.chestRenderer = c.GetComponent<SpriteRenderer>();
        }

        /// <summary>A reward screen of three slot-machine cards; a card's button picks its reward.</summary>
        static GameObject RewardUI<T>(string name, Action<T, RewardUISlot[]> set) where T : MonoBehaviour
        {
            var root = UI(PrefabRoot.gameObject, name, typeof(T));
            var slots = new RewardUISlot[3];
            for (int i = 0; i < 3; i++)
            {
                var card = UI(root, "Card" + i, typeof(Image), typeof(RewardUISlot));
                ((RectTransform)card.transform).anchoredPosition = new Vector2((i - 1) * 320f, 0f);   // the three cards side by side
                slots[i] = card.GetComponent<RewardUISlot>();
                slots[i].backgroundImage = card.GetComponent<Image>();
                slots[i].selectButton = ButtonOn(card, "Select", null);
                ((RectTransform)slots[i].selectButton.transform).anchoredPosition = new Vector2(0f, -150f);   // under the card's texts
                ClickWire.On(slots[i].selectButton, slots[i], nameof(RewardUISlot.OnSlotClicked));
            }
            set(root.GetComponent<T>(), slots);
            return root;
        }
    }

    /// <summary>
    /// The start's stand-in for a button's persistent onClick entry in a prefab: the editor keeps
    /// "call this method on that script" in the prefab, so each copy calls its own script.
    /// </summary>
    public sealed class ClickWire : MonoBehaviour
    {
        public Button button;
        public MonoBehaviour target;
        public string method;

        public static void On(Button button, MonoBehaviour target, string method)
        {
            var w = button.gameObject.AddComponent<ClickWire>();
            w.button = button; w.target = target; w.method = method;
        }

        void Awake()
        {
            button.onClick.AddListener(() => target.SendMessage(method));
        }
    }
}
