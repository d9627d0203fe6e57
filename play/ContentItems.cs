// The start's stand-in for the item assets of the game's content: the weapon, relic and weapon-mod
// data assets the tables name by SOAddress (addresses, ids and names as in Master Database.json
// and UnlockData.json). Their links to prefabs (bullets, relic buffs) and the GameObject assets
// (usable items, mutations) are made with the scene in SceneItems.cs, under the prefab root.
using System.Collections.Generic;
using UnityEngine;

namespace Play
{
    public static partial class Content
    {
        public static WeaponScriptObject Shotgun, Rifle, SMG;
        public static RelicData MeatCan, AmmoBox, InvestmentAgreement;
        public static WeaponModSO TwinBarrel, HomingChip, DrillBullet;

        static partial void RegisterItems()
        {
            // fireMode 1 single, 2 automatic, 3 burst (WeaponScriptObject tooltips).
            Shotgun = Weapon("Weapon/Shotgun", 8089, WeaponType.Shotgun, 1, 2, 8, 6, 0.6f, 12f, 5);
            Rifle = Weapon("Weapon/Rifle", 8090, WeaponType.PrecisionRifle, 3, 0, 24, 14, 0.45f, 2f, 1);
            Rifle.burstCount = 3;
            Rifle.burstCDMx = 0.08f;
            SMG = Weapon("Weapon/SMG", 8091, WeaponType.SMG, 2, 1, 40, 5, 0.09f, 6f, 1);

            // The buffs read their own field when their Modifiers are empty; effectValue is the {0}
            // of the description (nameID*10+1), below 1 shown as a percent.
            MeatCan = Relic("Relic/MeatCan", 7020, 80, 20f);
            AmmoBox = Relic("Relic/AmmoBox", 7021, 80, 0.2f);
            InvestmentAgreement = Relic("Relic/InvestmentAgreement", 7037, 150, 0.05f);

            // Drill needs a bullet that still pierces after its first hit (Mod_DrillBullet checks
            // penetrateTime 1 once the hit has used one), so it brings two pierces.
            TwinBarrel = Mod("WeaponMod/TwinBarrel", 6001, 100, ModSlotType.Mechanism, "Mod_TwinBarrel",
                Stat(WeaponStatType.ammoDelta, 0.5f, true));
            HomingChip = Mod("WeaponMod/HomingChip", 6002, 120, ModSlotType.Bullet, "Mod_HomingChip");
            DrillBullet = Mod("WeaponMod/DrillBullet", 6003, 120, ModSlotType.Bullet, "Mod_DrillBullet",
                Stat(WeaponStatType.penetrateTime, 2f, false));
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
            w.strkRt = 0.05f;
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

        static WeaponModSO Mod(string address, int modID, int price, ModSlotType slot, string logic, params ModAttrData[] constantStats)
        {
            var m = ScriptableObject.CreateInstance<WeaponModSO>();
            m.name = address;
            m.modID = modID;
            m.modName = address.Substring(address.IndexOf('/') + 1);
            m.price = price;
            m.slotType = slot;
            m.icon = Placeholders.Sprite(m.modName);
            m.logicScriptNames = new List<string> { logic };
            m.effectGroups = new List<ModEffectGroup>();
            if (constantStats.Length > 0)
                m.effectGroups.Add(new ModEffectGroup
                {
                    groupName = m.modName,
                    condition = new ModConditionConfig { type = ModConditionType.Constant },
                    actions = new List<ModActionConfig> { new ModActionConfig { type = ModActionType.ModifyStats, statChanges = new List<ModAttrData>(constantStats) } },
                });
            m.extraFireSounds = new AudioClip[0];
            Add(address, m);
            return m;
        }
    }
}
