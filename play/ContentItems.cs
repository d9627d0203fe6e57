// The start's stand-in for the item assets of the game's content: the weapon, relic and weapon-mod
// data assets the tables name by SOAddress (addresses, ids and names as in Master Database.json
// and UnlockData.json). Their links to prefabs (bullets, relic buffs) and the GameObject assets
// (usable items, mutations) are made with the scene in SceneItems.cs, under the prefab root.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LitJson;
using UnityEngine;

namespace Play
{
    public static partial class Content
    {
        public static WeaponScriptObject Shotgun, Rifle, SMG, Blade, Minigun, Railgun, Revolver;
        public static RelicData MeatCan, AmmoBox, InvestmentAgreement;
        public static WeaponModSO TwinBarrel, HomingChip, DrillBullet;
        /// <summary>The tables' weapons, relics and weapon mods, in table order: what drops, shops, chests and the camp's screens offer.</summary>
        public static List<WeaponScriptObject> Weapons;
        public static List<RelicData> Relics;
        public static List<WeaponModSO> Mods;
        /// <summary>The mutations of Master Database.json in table order: address and skill number (Global_ID 2000 + n; names 2000 + n, texts (3000 + n) * 10 + level).</summary>
        public static List<(string address, int skillNum)> Mutations;

        static partial void RegisterItems()
        {
            // fireMode 1 single, 2 automatic, 3 burst, 4 melee, 5 gatling (fires once spun up), 6 charge
            // (fires on release), 7 revolver (fires once charged) (WeaponScriptObject tooltips, Basic_Weapon).
            Shotgun = Weapon("Weapon/Shotgun", 8089, WeaponType.Shotgun, 1, 2, 8, 6, 0.6f, 12f, 5);
            Rifle = Weapon("Weapon/Rifle", 8090, WeaponType.PrecisionRifle, 3, 0, 24, 14, 0.45f, 2f, 1);
            Rifle.burstCount = 3;
            Rifle.burstCDMx = 0.08f;
            SMG = Weapon("Weapon/SMG", 8091, WeaponType.SMG, 2, 1, 40, 5, 0.09f, 6f, 1);
            Blade = Weapon("Weapon/Blade", 8092, WeaponType.Melee, 4, 0, 30, 20, 0.4f, 0f, 1);
            Blade.damageType = DamageType.Melee;
            Minigun = Weapon("Weapon/Minigun", 8093, WeaponType.MachineGun, 5, 1, 60, 6, 0.08f, 8f, 1);
            Charge(Minigun, 0.6f, 0.2f);
            Railgun = Weapon("Weapon/Railgun", 8094, WeaponType.Energy, 6, 0, 6, 40, 0.6f, 0f, 1);
            Charge(Railgun, 1f, 0.4f);
            Revolver = Weapon("Weapon/Revolver", 8095, WeaponType.Pistol, 7, 0, 6, 18, 0.3f, 1f, 1);
            Charge(Revolver, 0.5f, 0.3f);
            Weapons = new List<WeaponScriptObject> { Shotgun, Rifle, SMG, Blade, Minigun, Railgun, Revolver };

            // The buffs read their own field when their Modifiers are empty; effectValue is the {0}
            // of the description (nameID*10+1), below 1 shown as a percent.
            MeatCan = Relic("Relic/MeatCan", 7020, 80, 20f);
            AmmoBox = Relic("Relic/AmmoBox", 7021, 80, 0.2f);
            InvestmentAgreement = Relic("Relic/InvestmentAgreement", 7037, 150, 0.05f);
            Relics = new List<RelicData> { MeatCan, AmmoBox, InvestmentAgreement };

            // Drill needs a bullet that still pierces after its first hit (Mod_DrillBullet checks
            // penetrateTime 1 once the hit has used one), so it brings two pierces.
            TwinBarrel = Mod("WeaponMod/TwinBarrel", 6001, 100, ModSlotType.Mechanism, "Mod_TwinBarrel",
                new[] { Stat(WeaponStatType.ammoDelta, 0.5f, true) });
            HomingChip = Mod("WeaponMod/HomingChip", 6002, 120, ModSlotType.Bullet, "Mod_HomingChip");
            DrillBullet = Mod("WeaponMod/DrillBullet", 6003, 120, ModSlotType.Bullet, "Mod_DrillBullet",
                new[] { Stat(WeaponStatType.penetrateTime, 2f, false) });
            // One mod for each of the other Mod_* logics: a fire mode it sets, the shot it spawns on a hit
            // (the heroes' shot, linked in SceneItems) with its damage, or the sound it adds.
            Mods = new List<WeaponModSO>
            {
                TwinBarrel, HomingChip, DrillBullet,
                Mod("WeaponMod/AutoFire", 6004, 100, ModSlotType.Mechanism, "Mod_AutoFire", mode: 2),
                Mod("WeaponMod/ChargeBurstSeven", 6005, 140, ModSlotType.Mechanism, "Mod_ChargeBurstSeven"),
                Mod("WeaponMod/ChargeDelayedTwin", 6006, 110, ModSlotType.Mechanism, "Mod_ChargeDelayedTwin"),
                Mod("WeaponMod/ChargeConverter", 6007, 100, ModSlotType.Mechanism, "Mod_ChargeConverter", mode: 6),
                Mod("WeaponMod/Gatlin", 6008, 120, ModSlotType.Mechanism, "Mod_Gatlin", mode: 5),
                Mod("WeaponMod/ElectromagneticCoil", 6009, 130, ModSlotType.Mechanism, "Mod_ElectromagneticCoil"),
                Mod("WeaponMod/ParticleCompression", 6010, 130, ModSlotType.Mechanism, "Mod_ParticleCompression"),
                Mod("WeaponMod/GamblerResort", 6011, 90, ModSlotType.Bullet, "Mod_GamblerResort"),
                Mod("WeaponMod/ExtraSound", 6012, 60, ModSlotType.Stats, "Mod_ExtraSoundLogic", sound: true),
                Mod("WeaponMod/AssassinAmmo", 6013, 120, ModSlotType.Bullet, "Mod_AssassinAmmo", hitShotValue: 0f),
                Mod("WeaponMod/GravitySuppression", 6014, 120, ModSlotType.Bullet, "Mod_GravitySuppression", hitShotValue: 7f),
            };
            Mutations = MasterRows().Where(r => (string)r["Type"] == "Mutation").Select(r => ((string)r["SOAddress"], (int)r["Global_ID"] - 2000)).ToList();
        }

        /// <summary>The rows of Master Database.json (the table the draw, shops and research screens read).</summary>
        static IEnumerable<JsonData> MasterRows()
        {
            var rows = JsonMapper.ToObject(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json")));
            for (int i = 0; i < rows.Count; i++) yield return rows[i];
        }

        static void Charge(WeaponScriptObject w, float time, float min)
        {
            w.chargeTime = time;
            w.minChargeTime = min;
            string n = w.name.Substring(w.name.IndexOf('/') + 1);
            w.chargeClip = Placeholders.Anim(n + "_Charge", 0.5f);
        }

        static WeaponScriptObject Weapon(string address, int id, WeaponType type, int fireMode, int ammoType, int ammoRoom,
            int damage, float fireCD, float spread, int bullets)
        {
            var w = ScriptableObject.CreateInstance<WeaponScriptObject>();
            w.name = address;
            w.id = id;
            w.type = type;
            w.fireMode = fireMode;
            w.ammoType = ammoType;
            w.ammoCost = 1;
            w.ammoRoom = ammoRoom;
            w.canReload = true;
            w.reloadTime = 1.2f;
            w.fireCDMx = fireCD;
            w.fireRandomRange = spread;
            w.multibullets = bullets;
            w.bulletDamage = damage;
            w.damageType = DamageType.Firearm;
            w.strkRt = 5f;
            w.strkAmt = 1.5f;
            w.fireValue = 1f;
            w.enemyPretect = 0.1f;
            w.bulletSpeedScale = 1f;
            w.flyTimeScale = 1f;
            w.shockDr = 5f;
            w.shockDis = 0.3f;
            string n = address.Substring(address.IndexOf('/') + 1);
            w.weaponSprite = Placeholders.Sprite(n);
            w.weaponSpriteAnim = new[] { Placeholders.Sprite(n + "_Empty"), w.weaponSprite };
            w.fireAudio = new[] { Placeholders.Clip(n + "_Fire") };
            w.standFireClip = Placeholders.Anim(n + "_Fire", 0.2f);
            w.moveFireClip = Placeholders.Anim(n + "_MoveFire", 0.2f);
            w.idleClip = Placeholders.Anim(n + "_Idle", 1f, true);
            w.reloadClip = Placeholders.Anim(n + "_Reload", 1f);
            w.intrinsicMods = new WeaponModSO[0];
            w.initialMods = new WeaponModSO[0];
            Add(address, w);
            return w;
        }

        static RelicData Relic(string address, int nameID, int price, float effectValue)
        {
            var r = ScriptableObject.CreateInstance<RelicData>();
            r.name = address;
            r.nameID = nameID;
            r.relicID = nameID;
            r.relicName = address.Substring(address.IndexOf('/') + 1);
            r.price = price;
            r.effectValue = effectValue;
            r.icon = Placeholders.Sprite(r.relicName);
            Add(address, r);
            return r;
        }

        static ModAttrData Stat(WeaponStatType type, float value, bool percent)
            => new ModAttrData { statType = type, value = value, isPercent = percent };

        static WeaponModSO Mod(string address, int modID, int price, ModSlotType slot, string logic, ModAttrData[] constantStats = null,
            int mode = -1, bool sound = false, float? hitShotValue = null)
        {
            var m = ScriptableObject.CreateInstance<WeaponModSO>();
            m.name = address;
            m.modID = modID;
            m.logicStringID = modID * 10 + 1;
            m.overrideFireMode = mode;
            m.modName = address.Substring(address.IndexOf('/') + 1);
            m.price = price;
            m.slotType = slot;
            m.icon = Placeholders.Sprite(m.modName);
            m.logicScriptNames = new List<string> { logic };
            m.effectGroups = new List<ModEffectGroup>();
            if (constantStats != null)
                m.effectGroups.Add(new ModEffectGroup
                {
                    groupName = m.modName,
                    condition = new ModConditionConfig { type = ModConditionType.Constant },
                    actions = new List<ModActionConfig> { new ModActionConfig { type = ModActionType.ModifyStats, statChanges = new List<ModAttrData>(constantStats) } },
                });
            if (hitShotValue is float damage)
                m.effectGroups.Add(new ModEffectGroup
                {
                    groupName = m.modName,
                    condition = new ModConditionConfig { type = ModConditionType.OnHitEnemy },
                    actions = new List<ModActionConfig> { new ModActionConfig { type = ModActionType.CustomLogic, value = damage } },
                });
            m.extraFireSounds = sound ? new[] { Placeholders.Clip(m.modName + "_Fire") } : new AudioClip[0];
            Add(address, m);
            return m;
        }
    }
}
