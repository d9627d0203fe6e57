// The start's World area, enemy part: the enemy prefabs the chapters put (table IDs 1001-1004 and
// the bosses 1005-1011, each a Basic_CharactorController on team 2 driven by AIUnit_Basic with a Seeker,
// a weapon firing pooled bullets, AI data, attack and skill managers), the boss's second phase
// and voice, the drops (experience, coins, ammo, hearts in DropPackages) and each chapter's enemy
// data (kinds with their counts and values, its elite's skills, its boss and the value that brings it).
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;

namespace Play
{
    public static partial class SceneBuilder
    {
        /// <summary>The enemy prefabs by table ID (1001-1011; 1005-1011 are the chapters' bosses, 1004 the first chapter's elite).</summary>
        public static readonly Dictionary<int, GameObject> EnemyPrefabs = new Dictionary<int, GameObject>();
        /// <summary>Every enemy and boss skill asset (the Skill_* SkillBase assets), by class name.</summary>
        public static readonly Dictionary<string, SkillBase> EnemySkills = new Dictionary<string, SkillBase>();

        /// <summary>
        /// The enemy build is split in two: ChapterEnemies fills EnemyPrefabs, EnemySkills and the
        /// gun cache, and WorldEnemies.Build only reads them afterwards. So the chapter data has to
        /// be made before this runs.
        /// </summary>
        static partial void BuildEnemies() => WorldEnemies.Build();
    }

    /// <summary>
    /// Keeps its state in three places. SceneBuilder.EnemyPrefabs and SceneBuilder.EnemySkills are
    /// shared with other areas; the guns dictionary is private. ChapterEnemies clears all three
    /// before rebuilding them, and every other factory here hands a key and a builder to
    /// WorldParts.Once.
    /// </summary>
    public static class WorldEnemies
    {
        /// <summary>
        /// LayerMask.NameToLayer returns -1 when no layer has that name. So the Alive, Bullet and
        /// Item layers must exist in the project's layer settings for the layer assignments here to
        /// be meaningful.
        /// </summary>
        static int Layer(string name) => LayerMask.NameToLayer(name);
        /// <summary>
        /// Callers prefix the key by kind ("launcher:", "bullet:", "drops:"), so a launcher, a
        /// bullet and a drop bundle with the same name still get different keys.
        /// </summary>
        static GameObject Once(string name, System.Func<GameObject> make) => WorldParts.Once(name, make);

        public static void Build()
        {
            // the tutorial's spawns (read by the InGame area's TutorialManager); its chest is the Items area's
            var e = SceneBuilder.EnemyPrefabs;
            // The dictionary indexer throws KeyNotFoundException if 1001-1004 are missing, so
            // ChapterEnemies must have filled EnemyPrefabs before Build is called.
            SceneBuilder.TutorialSmallSoldier = e[1001];
            SceneBuilder.TutorialFatSoldier = e[1002];
            SceneBuilder.TutorialBug = e[1003];
            // Seven elites carry NameID 1004, but only the first chapter's one is listed (its Unit
            // call passes listed = i == 0). So this reference is chapter one's "Elite", with the
            // skills chapter one gives it.
            SceneBuilder.TutorialOldSoldier = e[1004];
            // Unlisted (last argument false), so it keeps table ID 1004 without replacing the
            // chapter-one elite in EnemyPrefabs. Skills is never called for it, so it has no
            // AIUnit_SkillManager, only its rifle.
            var undying = Unit(1004, "OldSoldierInvincible", Basic_CharactorController.unitType.Elite, AI("OldSoldierAI", EnemyAIData.AIAttackType.CloseTo), Rifle(), 10f, false);
            // The flag is set on the prefab's controller after Unit returns, so only this copy of
            // the 1004 unit carries it.
            undying.GetComponent<Basic_CharactorController>().unDead = true;
            SceneBuilder.TutorialOldSoldierInvincible = undying;
            SceneBuilder.TutorialPortal = SceneBuilder.PortalPrefab;
            SceneBuilder.TutorialPortalOut = WorldMap.PortalOut();
            // the units were made with the chapter data (BuildMap); the shelf gets its art now
            WorldParts.Fill();
        }

        // ---------------- skills ----------------
        /// <summary>
        /// Every Skill_* asset, made from its class with its own default numbers; art and sound are
        /// placeholders named after the field, prefab slots get the kind of object the skill spawns
        /// (a shot, a thrown bomb, an explosion, a buff, or a warning/effect sprite).
        /// </summary>
        static void MakeSkills()
        {
            // Clearing first means a second build replaces every asset instead of keeping ones
            // made by an earlier run next to the new ones.
            SceneBuilder.EnemySkills.Clear();
            // Only the assembly that declares SkillBase is searched, so a Skill_ class defined in
            // another assembly is never created or registered.
            foreach (var t in typeof(SkillBase).Assembly.GetTypes())
            {
                // IsSubclassOf excludes SkillBase itself. Abstract classes and classes without the
                // "Skill_" prefix are skipped, so the dictionary keys always start with "Skill_".
                if (t.IsAbstract || !t.IsSubclassOf(typeof(SkillBase)) || !t.Name.StartsWith("Skill_")) continue;
                // CreateInstance runs the class's field initializers. The defaults that FillSkill
                // later leaves alone (non-null art, non-empty curves) therefore come from the
                // class itself.
                var skill = (SkillBase)ScriptableObject.CreateInstance(t);
                skill.name = t.Name;
                // Every skill gets the same three-entry cooldown array, replacing whatever its
                // class set; only the values below are tuned per skill.
                skill.cdTime = new[] { 5f, 4f, 3f };
                // The skill is both the object filled and the source of the name prefix, so its
                // placeholder keys read "<ClassName>_<field>".
                FillSkill(skill, skill);
                // Keyed by class name. Cast, chapterUnits and the boss voice lookup all index by
                // these exact names and throw if one is absent.
                SceneBuilder.EnemySkills[t.Name] = skill;
            }
            // These overrides come after FillSkill, so they win over both class defaults and
            // placeholders. The casts throw if the named class is missing or of another type.
            var jump = (Skill_JumpSkill)SceneBuilder.EnemySkills["Skill_JumpSkill"];
            jump.jumpSpeed = 20f;
            jump.maxJumpHeight = 6f;
            jump.randomDistance = 3f;
            jump.explosionRadius = 4f;
            jump.damageAmount = 15;
            jump.forceAmount = 50;
            var multi = (Skill_MultiSprintSkill)SceneBuilder.EnemySkills["Skill_MultiSprintSkill"];
            multi.explosionRadius = 2f;
            multi.damageAmount = 8;
            multi.forceAmount = 30;
            // The phase object is not a SkillBase, so FillSkill walks its own fields with none
            // skipped. It borrows the parent's name, giving keys like
            // "Skill_SequentialPhasedShot_<field>".
            var phased = (Skill_SequentialPhasedShot)SceneBuilder.EnemySkills["Skill_SequentialPhasedShot"];
            var phase = new Skill_SequentialPhasedShot.ShotPhase();
            FillSkill(phase, phased);
            // Replaces any phases the class set up with exactly one filled phase.
            phased.shotPhases = new List<Skill_SequentialPhasedShot.ShotPhase> { phase };
        }

        /// <summary>Fills the art, sound and prefab slots of a skill (or of a part of one) by their type and name.</summary>
        static void FillSkill(object target, SkillBase skill)
        {
            // GetFields with these flags also returns public instance fields inherited from base
            // classes. That is why SkillBase's own fields show up and need the filter below.
            foreach (var f in target.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Fields declared on SkillBase are left as they are, except actionAudio and icon.
                // Fields declared by the concrete skill class, or by a nested part like ShotPhase,
                // are always considered.
                if (f.DeclaringType == typeof(SkillBase) && f.Name != "actionAudio" && f.Name != "icon") continue;
                string key = skill.name + "_" + f.Name;
                // Each branch below first tests the current value with `as` and Unity's == on the
                // cast type. Unassigned or destroyed references count as empty, and anything
                // already set is kept.
                object current = f.GetValue(target);
                // Matching uses the exact field type, so subclasses or other array types fall
                // through untouched. AudioClip[] is the one branch that replaces the value even
                // when it already holds clips.
                if (f.FieldType == typeof(AnimationClip) && current as AnimationClip == null) f.SetValue(target, Placeholders.Anim(key, 0.5f));
                else if (f.FieldType == typeof(AudioClip) && current as AudioClip == null) f.SetValue(target, Placeholders.Clip(key, 0.5f));
                else if (f.FieldType == typeof(AudioClip[])) f.SetValue(target, new[] { Placeholders.Clip(key, 0.5f) });
                else if (f.FieldType == typeof(Sprite) && current as Sprite == null) f.SetValue(target, Placeholders.Sprite(key));
                else if (f.FieldType == typeof(AnimationCurve) && (current == null || ((AnimationCurve)current).length == 0))
                    f.SetValue(target, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                else if (f.FieldType == typeof(GameObject) && current as GameObject == null) f.SetValue(target, SkillPrefab(f.Name));
            }
        }

        /// <summary>The object a skill's prefab slot spawns, told by the slot's name.</summary>
        static GameObject SkillPrefab(string field)
        {
            // Lowercasing makes the checks case-insensitive, and the first match wins. A slot
            // named "grenadeExplosion" gets the grenade, not the blast; "fishBullet" gets a thrown
            // bomb, because "fish" is tested before "bullet".
            string n = field.ToLowerInvariant();
            if (n.Contains("defense")) return ShieldBuff();
            if (n.Contains("speedbuff")) return SpeedBuff();
            if (n.Contains("grenade")) return GrenadePrefab();
            if (n.Contains("bomb") || n.Contains("projectile") || n.Contains("fish")) return ThrownBomb();
            if (n.Contains("explosion") || n.Contains("flameprefab") || n.Contains("fireprefab")) return Explosion();
            // Every bullet-named slot of every skill uses the same "SkillShot" launcher key: one
            // emitter, speed 45, radius 0.6, fly time 1.2.
            if (n.Contains("bullet")) return Launcher("SkillShot", Bullet("SkillBullet", 45f, 0.6f, 1.2f));
            // A slot matching none of the words gets a generic effect named "Skill_<field>".
            return WorldParts.Effect("Skill_" + field, 0.6f);
        }

        /// <summary>A blast: an AreaDamage that hurts every other team in its radius once, then fades.</summary>
        public static GameObject Explosion() => Once("Explosion", () =>
        {
            // This is the shared blast: ThrownBomb lands into it, the grenade's lifetime ends in
            // it, and any skill slot named for an explosion, flame prefab or fire prefab gets it.
            var go = WorldParts.Prefab("Explosion", typeof(AreaDamage), typeof(FxLifeTime), typeof(RecyclableObject), typeof(SpriteRenderer));
            var a = go.GetComponent<AreaDamage>();
            a.explosionRadius = 3f;
            a.damageAmount = 10;
            a.forceAmount = 20;
            a.breakWall = false;
            a.damageFriend = false;
            // Team 2 is the enemy team that Unit passes to Body. With damageFriend off, the blast
            // spares enemy units.
            a.team = 2;
            a.spawnMode = AreaDamage.EffectSpawnMode.None;
            go.GetComponent<FxLifeTime>().lifeTime = 0.6f;
            return go;
        });

        /// <summary>A bomb thrown in an arc (ProjectileMotion) that blows up where it lands.</summary>
        static GameObject ThrownBomb() => Once("ThrownBomb", () =>
        {
            // Basic_OwnerCreate sits next to the arc motion. With maxBounces 0 and
            // landEffectPrefab set to Explosion, the bomb's landing effect is the shared blast.
            var go = WorldParts.Prefab("ThrownBomb", typeof(ProjectileMotion), typeof(FxLifeTime), typeof(RecyclableObject), typeof(Basic_OwnerCreate));
            var m = go.GetComponent<ProjectileMotion>();
            m.maxBounces = 0;
            m.landEffectPrefab = Explosion();
            m.sprTransform = WorldParts.Sprite(go, "Spr").transform;
            // Its lifetime is 10 s, against the blast's 0.6 s.
            go.GetComponent<FxLifeTime>().lifeTime = 10f;
            return go;
        });

        /// <summary>A grenade (the game's Grenade item thrown by Throw_Basic) that blows up after its fuse.</summary>
        static GameObject GrenadePrefab() => Once("EnemyGrenade", () =>
        {
            // The grenade moves through Throw_Basic on its "Trans" child. The drawn sprite is a
            // child of that, so the sprite follows the moving transform.
            var go = WorldParts.Prefab("EnemyGrenade", typeof(Throw_Basic), typeof(Grenade), typeof(FxLifeTime), typeof(RecyclableObject));
            var t = go.GetComponent<Throw_Basic>();
            t.transObj = SceneBuilder.Child(go, "Trans");
            t.sprite_render = WorldParts.Sprite(t.transObj, "GrenadeSprite");
            t.sprite_renders = new SpriteRenderer[0];
            t.simuG = 30f;
            t.groundDrag = 3f;
            t.k = new Vector2(0.3f, 0.5f);
            t.stopV = 1f;
            t.dropAudio = new[] { Placeholders.Clip("GrenadeBounce", 0.2f) };
            var fx = go.GetComponent<FxLifeTime>();
            // The 1.2 s lifetime paired with deadCreate = Explosion is the fuse: the blast is the
            // grenade's dead-create object.
            fx.lifeTime = 1.2f;
            fx.deadCreate = Explosion();
            return go;
        });

        /// <summary>
        /// Given to skill prefab slots whose name contains "defense": a two-second ParryBuff with
        /// no stat modifiers.
        /// </summary>
        static GameObject ShieldBuff() => Once("EnemyShield", () =>
        {
            var go = WorldParts.Prefab("EnemyShield", typeof(ParryBuff));
            var b = go.GetComponent<ParryBuff>();
            b.buffId = "EnemyShield";
            b.duration = 2f;
            b.Modifiers = new StatModifier[0];
            return go;
        });

        /// <summary>
        /// Given to slots containing "speedbuff": for two seconds, a flat +10 added to the
        /// MoreSpeed stat.
        /// </summary>
        static GameObject SpeedBuff() => Once("EnemySpeed", () =>
        {
            var go = WorldParts.Prefab("EnemySpeed", typeof(ValueBuff));
            var b = go.GetComponent<ValueBuff>();
            b.buffId = "EnemySpeed";
            b.duration = 2f;
            b.Modifiers = new[] { new StatModifier { TargetStat = StatType.MoreSpeed, Type = ModifierType.FlatAdd, Value = 10f } };
            return go;
        });

        /// <summary>
        /// Defaults are state 1, weight 10 and a 6 s cooldown. The name must be a key in
        /// EnemySkills (a Skill_ class found by MakeSkills), or the indexer throws. Each config
        /// gets its own empty condition list.
        /// </summary>
        static SkillConfig Cast(string skill, int state = 1, int weight = 10, float cooldown = 6f)
            => new SkillConfig { skill = SceneBuilder.EnemySkills[skill], cooldown = cooldown, weight = weight, state = state, conditions = new List<ConditionType>() };

        /// <summary>
        /// Gives a unit skills (AIUnit_SkillManager) and adds the skills' clips to its character's
        /// animator, so the states they play exist.
        /// </summary>
        public static AIUnit_SkillManager Skills(GameObject unit, bool useState, params SkillConfig[] skills)
        {
            // With a plain SkillConfig[] argument this resolves to the two-argument overload
            // below, not back to this one.
            var m = Skills(unit, skills);
            m.useState = useState;
            var c = unit.GetComponent<Basic_CharactorController>();
            // Expects the character child from Body, with an Animator whose controller is already
            // set. The clip list is read from that controller, and a null controller here throws.
            var anim = c.aniCharactor.GetComponent<Animator>();
            // Starting from the current clips keeps the body's states, and for a boss the
            // second-phase clips Boss already added.
            var clips = new List<AnimationClip>(anim.runtimeAnimatorController.animationClips);
            // Only public fields typed exactly AnimationClip on the skill itself are collected.
            // Clip arrays and clips inside nested parts such as ShotPhase are not added. The
            // Contains check keeps a clip shared by two fields from being listed twice.
            foreach (var sc in skills)
                foreach (var f in sc.skill.GetType().GetFields())
                    if (f.FieldType == typeof(AnimationClip) && f.GetValue(sc.skill) is AnimationClip clip && !clips.Contains(clip)) clips.Add(clip);
            // The controller is rebuilt under the unit's name, carrying the previous clips plus
            // the skill clips.
            anim.runtimeAnimatorController = Placeholders.Controller(unit.name, clips.ToArray());
            return m;
        }

        // ---------------- chapter enemy data ----------------
        /// <summary>
        /// Each chapter's own elite and boss (with its two phases' skills), among the small enemies all chapters
        /// share. Chapter 1 has the elite (table 1004) and the Iron Warden (1005); the others have bosses 1006-1011.
        /// </summary>
        static readonly (string[] elite, int bossId, string boss, string[] phase1, string[] phase2)[] chapterUnits =
        {
            (new[] { "Skill_SprintSkill", "Skill_AI_ThrowGrenade_V2", "Skill_AI_RaiseShield" }, 1005, "IronWarden",
                new[] { "Skill_MachineGunSweep", "Skill_RocketLauncher", "Skill_JumpSkill", "Skill_BulletRain" },
                new[] { "Skill_AdvancedBladeStorm", "Skill_UltimateJump", "Skill_TripleRocketLauncher", "Skill_WaterExplosion" }),
            (new[] { "Skill_BackstepAttack", "Skill_CastingShot" }, 1006, "SkyMarshal",
                new[] { "Skill_StrafingRun", "Skill_AirstrikeJump" }, new[] { "Skill_EdgeBombardment", "Skill_HoverBoatOrbit" }),
            (new[] { "Skill_ComboSlash", "Skill_DragSwordSlash" }, 1007, "SandReaver",
                new[] { "Skill_BladeStorm", "Skill_MultiThrust_WithDash" }, new[] { "Skill_ComboDiveAttack", "Skill_SweepingBurstShot" }),
            (new[] { "Skill_FrostChargeShot", "Skill_SnowWolfAssault" }, 1008, "FrostTyrant",
                new[] { "Skill_ChargedBurstShot", "Skill_MobileChargedShot" }, new[] { "Skill_SequentialPhasedShot", "Skill_RandomBarrage" }),
            (new[] { "Skill_FishJump", "Skill_LobsterPincerWave" }, 1009, "TideLord",
                new[] { "Skill_MobileContinuousThrow", "Skill_SingleFootExplosion" }, new[] { "Skill_PushFireSkill" }),
            (new[] { "Skill_CommandAttack", "Skill_MultiSprintSkill" }, 1010, "StormKnight",
                new[] { "Skill_LightningSlash", "Skill_Teleport" }, new[] { "Skill_InfernalShadowBlink_V2" }),
            (new[] { "Skill_FireSprint", "Skill_SectorFlame" }, 1011, "FlameWarlord",
                new[] { "Skill_FlameHammer", "Skill_FlameMultiSlash" }, new[] { "Skill_CrossFlameHammer" }),
        };

        /// <summary>The enemy data of each chapter, in chapter order.</summary>
        public static ChapterEnemyData[] ChapterEnemies()
        {
            // Resets the registries and the gun cache, so everything below is made fresh. Build
            // reads what this leaves in EnemyPrefabs.
            SceneBuilder.EnemyPrefabs.Clear();
            guns.Clear();
            // Must come before any Cast call, since Cast looks skills up in the dictionary this
            // fills.
            MakeSkills();
            // The three small kinds are made once and shared by every chapter's data. They differ
            // by AI attack type, gun and move speed (11, 10, 14).
            var grunt = Unit(1001, "Grunt", Basic_CharactorController.unitType.Malou, AI("GruntAI", EnemyAIData.AIAttackType.CloseTo), Pistol(), 11f);
            var rifle = Unit(1002, "Rifleman", Basic_CharactorController.unitType.Malou, AI("RiflemanAI", EnemyAIData.AIAttackType.KeepDistance), Rifle(), 10f);
            var charger = Unit(1003, "Charger", Basic_CharactorController.unitType.Malou, AI("ChargerAI", EnemyAIData.AIAttackType.DirectClose), Pistol(), 14f);
            // One data asset per chapterUnits entry, seven in all, in the table's order.
            var data = new ChapterEnemyData[chapterUnits.Length];
            for (int i = 0; i < data.Length; i++)
            {
                var u = chapterUnits[i];
                // Each chapter gets its own elite object, named "Elite" for the first chapter and
                // "Elite2" to "Elite7" for the rest. Rifle() returns the cached gun, so all of
                // them share one WeaponScriptObject.
                var elite = Unit(1004, i == 0 ? "Elite" : "Elite" + (i + 1), Basic_CharactorController.unitType.Elite, AI("EliteAI", EnemyAIData.AIAttackType.RandomStill), Rifle(), 10f, i == 0);
                // Elites use useState = false, and all their configs carry Cast's default state 1.
                Skills(elite, false, u.elite.Select(k => Cast(k)).ToArray());
                var boss = Boss(u.bossId, u.boss);
                // Phase-one skills get state 1 and phase-two skills state 2, with useState on. For
                // TideLord that gives three configs: two of state 1 and one of state 2.
                Skills(boss, true, u.phase1.Select(k => Cast(k, 1)).Concat(u.phase2.Select(k => Cast(k, 2))).ToArray());
                var voice = boss.GetComponent<BossVoice>();
                // Only the first phase-one skill gets a voice mapping, such as
                // Skill_MachineGunSweep for IronWarden. The list exists because Boss creates it
                // empty.
                voice.skillVoices.Add(new BossVoice.SkillVoiceMapping { skill = SceneBuilder.EnemySkills[u.phase1[0]], audioBaseNames = new[] { "Boss_Skill" } });
                data[i] = ScriptableObject.CreateInstance<ChapterEnemyData>();
                data[i].name = "ChapterEnemies" + (i + 1);
                // Arguments are value, min count, max count. Grunts are worth 1 (2-6), riflemen 1
                // (1-5), chargers 1.5 (1-4), and the elite 4 (0-1) with the elite flag, the same
                // in every chapter.
                data[i].enemiesSet = new[]
                {
                    Kind(grunt, 1f, 2, 6), Kind(rifle, 1f, 1, 5), Kind(charger, 1.5f, 1, 4), Kind(elite, 4f, 0, 1, true),
                };
                data[i].BossType = boss;
                // Both numbers are the same for all seven chapters; only the elite, the boss and
                // their skills differ between chapters.
                data[i].BossComingVaule = 20f;
                data[i].EnemyCountRate = 0.4f;
            }
            return data;
        }

        /// <summary>
        /// Maps straight onto enemySetting's fields, with the field names spelled as the type
        /// declares them.
        /// </summary>
        static ChapterEnemyData.enemySetting Kind(GameObject unit, float value, int min, int max, bool elite = false)
            => new ChapterEnemyData.enemySetting { enmeyType = unit, value = value, minCount = min, maxCount = max, isElite = elite };

        static EnemyAIData AI(string name, EnemyAIData.AIAttackType attack)
        {
            // Each call makes a new asset, so BossAI can change its copy without touching any
            // other unit's data.
            var d = ScriptableObject.CreateInstance<EnemyAIData>();
            d.name = name;
            d.refreshFrameRate = 3;
            d.myAIFreeType = EnemyAIData.AIFreeType.RandomPatrol;
            // Only the name and the attack type vary between calls; every other value below is the
            // same for all units.
            d.myAIAttackType = attack;
            d.myAIAlertType = EnemyAIData.AIAlertType.GoCheck;
            d.myEyeSightType = EnemyAIData.EyeSightType.Circle;
            d.attackBufferTime = 0.3f;
            d.findWayPatient = 3f;
            d.holdTime1 = new Vector2(0.8f, 1.6f);
            d.holdTime2 = new Vector2(0.5f, 1.2f);
            d.attackTimeMaxMax = 3f;
            d.attackTimeMax = 1f;
            d.attackAim = true;
            d.eyeSightRange = 45;
            d.hangRange = new Vector2(4f, 12f);
            d.crawDis = 10f;
            d.aimSpeed = 10f;
            d.attackRange = 30;
            d.attackDesire = 60f;
            d.fireValue = 5f;
            d.backFireTime = 1.5f;
            return d;
        }

        // ---------------- units ----------------
        /// <summary>
        /// An enemy unit: body on the Alive layer (capsule, trigger circle, rigidbody), an animated
        /// character child, one weapon on a weapon root, AI with seeker and destination setter,
        /// attack and skill managers, water splashes, and its drops.
        /// </summary>
        static GameObject Unit(int id, string name, Basic_CharactorController.unitType type, EnemyAIData ai, WeaponScriptObject weapon, float speed, bool listed = true)
        {
            // Every unit made here is on team 2 with exactly one weapon. The extra components are
            // added after the common set that Body creates.
            var go = Body(name, 2, type, new[] { weapon }, speed, typeof(AIUnit_Basic), typeof(Seeker), typeof(AIDestinationSetter),
                typeof(AI_AttackManager), typeof(CharacterWaterEffects));
            var c = go.GetComponent<Basic_CharactorController>();
            c.NameID = id;
            c.isAI = true;
            // Regular deaths drop experience (2-4), coins (1-3) and ammo (1-2). Executions use the
            // separate bundle from ExecutionDrops.
            c.expPackage = Drops("ExpPackage", ExpPrefab(), 2, 4);
            c.coinPackage = Drops("CoinPackage", CoinPrefab(), 1, 3);
            c.ammoPackage = Drops("AmmoPackage", AmmoPrefab(), 1, 2);
            c.excuteDropThings = ExecutionDrops();
            // MoveOption is created inside Body, so this has to come after the Body call.
            c.MoveOption.seekerScript = go.GetComponent<Seeker>();
            // The single weapon Body made from the one-element array.
            var w = c.weapon_Scr[0];

            var aiScr = go.GetComponent<AIUnit_Basic>();
            // The controller, the weapon and the AI each get references to one another. Skills
            // relies on c.aIBasic being set here.
            c.aIBasic = aiScr;
            w.aiBasic = aiScr;
            aiScr.myAIData = ai;
            aiScr.controllerScript = c;
            aiScr.basicWp = new[] { w };
            aiScr.seeker = go.GetComponent<Seeker>();
            aiScr.desSetter = go.GetComponent<AIDestinationSetter>();
            aiScr.attackManager = go.GetComponent<AI_AttackManager>();
            aiScr.searchTime = 0.3f;
            aiScr.reachDistanceThreshold = 2f;
            aiScr.turnDelataTimeMax = 0.3f;
            // An empty boss-attack list; any skills come from AIUnit_SkillManager instead.
            go.GetComponent<AI_AttackManager>().attack = new AI_AttackManager.bossAttack[0];
            var water = go.GetComponent<CharacterWaterEffects>();
            water.walkSplashPrefab = WorldParts.Effect("WalkSplash");
            water.idleSplashPrefab = WorldParts.Effect("IdleSplash");
            // Unlisted units still carry their table ID, but they never replace the entry in
            // EnemyPrefabs.
            if (listed) SceneBuilder.EnemyPrefabs[id] = go;
            return go;
        }

        /// <summary>
        /// Gives a unit its skills: an AIUnit_SkillManager casting them (a unit without skills has
        /// none, as one with an empty list would seal its plain attacks after six idle seconds).
        /// </summary>
        public static AIUnit_SkillManager Skills(GameObject unit, params SkillConfig[] skills)
        {
            var c = unit.GetComponent<Basic_CharactorController>();
            // Reuses the manager GetComponent finds, or adds one. The skill list assigned below
            // replaces any previous one rather than adding to it.
            var m = unit.GetComponent<AIUnit_SkillManager>() ?? unit.AddComponent<AIUnit_SkillManager>();
            m.self = unit;
            m.controllerScript = c;
            m.aiBasic = c.aIBasic;
            // c.aIBasic is dereferenced here, so this only works on units built by Unit, which
            // sets that reference.
            c.aIBasic.aiSkillManager = m;
            // Copies the params array into a new list.
            m.skills = new List<SkillConfig>(skills);
            return m;
        }

        /// <summary>
        /// A unit's body: the controller on the Alive layer (capsule, trigger circle, rigidbody,
        /// buff manager), an animated character child, and its weapons on a weapon root.
        /// </summary>
        public static GameObject Body(string name, int team, Basic_CharactorController.unitType type, WeaponScriptObject[] weapons, float speed,
            params System.Type[] extra)
        {
            // Every body, enemy or not, starts from this component set; team and unit type come
            // from the caller.
            var go = WorldParts.Prefab(name, typeof(Basic_CharactorController), typeof(Basic_BuffManager), typeof(Rigidbody2D),
                typeof(CapsuleCollider2D), typeof(CircleCollider2D), typeof(RecyclableObject));
            foreach (var t in extra) go.AddComponent(t);
            go.layer = Layer("Alive");
            var rb = go.GetComponent<Rigidbody2D>();
            // Zero gravity keeps the body from falling in the 2D physics world, and drag 5 slows
            // it once forces stop.
            rb.gravityScale = 0f;
            rb.drag = 5f;
            var body = go.GetComponent<CapsuleCollider2D>();
            // A solid 1.6 x 2.4 capsule for the body, plus a 1.4-radius trigger circle wired as
            // the controller's trigger2d.
            body.size = new Vector2(1.6f, 2.4f);
            var hit = go.GetComponent<CircleCollider2D>();
            hit.isTrigger = true;
            hit.radius = 1.4f;

            var c = go.GetComponent<Basic_CharactorController>();
            c.myUnitType = type;
            c.team = team;
            c.canMove = true;
            c.rig2D = rb;
            c.collider2d = body;
            c.trigger2d = hit;
            c.aSpeed = 5f;
            c.desTime = 3f;
            c.deadCreateDelay = 0.3f;
            c.teeteredTime = 3f;
            c.teeterHPRate = 0.3f;
            // Maximum and current health are both 60, so every unit starts at full health.
            c.healthMax = 60;
            c.healthReal = 60;
            c.slashOffSet = 2f;
            c.bladeGiveRate = 1f;
            // Starts at 1, the same number Cast gives phase-one skills.
            c.bossState = 1;
            c.UISprite = Placeholders.Sprite(name + "_UI");
            c.icon = Placeholders.Sprite(name + "_Icon");
            c.hitFx = new[] { WorldParts.Effect("HitFx") };
            c.deadThings = new GameObject[0];
            c.hittedAudio = new[] { Placeholders.Clip("UnitHit", 0.2f) };
            c.deadAudio = new[] { Placeholders.Clip("UnitDead", 0.5f) };
            c.excuteKilledAudio = new[] { Placeholders.Clip("UnitExecuted", 0.5f) };
            c.spuerShootedAudio = new[] { Placeholders.Clip("UnitSuperShot", 0.5f) };
            c.excutedAudio = new[] { Placeholders.Clip("UnitExecute", 0.5f) };
            c.deadBlood = WorldParts.Effect("Blood", 5f);
            c.deadFx = WorldParts.Effect("DeadFx");

            // the animated character (AnimationManager clips are the animator's states)
            c.charBody = SceneBuilder.Child(go, "Body");
            // The character sprite and its AnimationManager sit under "Body". Skills and Boss
            // later find the Animator on this same child through aniCharactor.
            var ani = SceneBuilder.Child(c.charBody, "Character", typeof(SpriteRenderer), typeof(AnimationManager));
            ani.GetComponent<SpriteRenderer>().sprite = Placeholders.Sprite(name);
            c.aniCharactor = ani;
            var am = ani.GetComponent<AnimationManager>();
            am.idleClip = Placeholders.Anim(name + "_Idle", 1f, true);
            am.walkClip = Placeholders.Anim(name + "_Walk", 0.6f, true);
            am.walkBackClip = Placeholders.Anim(name + "_WalkBack", 0.6f, true);
            am.hittedClip = Placeholders.Anim(name + "_Hitted", 0.3f);
            am.shootClip = Placeholders.Anim(name + "_Shoot", 0.3f);
            am.deadClip = Placeholders.Anim(name + "_Dead", 0.6f);
            am.teeterClip = Placeholders.Anim(name + "_Teeter", 0.6f, true);
            am.introShowClip = Placeholders.Anim(name + "_Intro", 0.5f);
            am.isWeaponRootOpen = true;
            am.ExcuteClip = new AnimationManager.ExcuteAnimationClip[0];
            am.chopClip = new AnimationClip[0];
            // The eight base clips feed the animator. Skills reads this Animator's controller
            // clips, so its first call expects a controller to be here.
            SceneBuilder.AnimatorWith(ani, am.idleClip, am.walkClip, am.walkBackClip, am.hittedClip, am.shootClip, am.deadClip,
                am.teeterClip, am.introShowClip);
            c.headRoot = SceneBuilder.Child(c.charBody, "Head").transform;

            // weapons
            c.weaponRootObj = SceneBuilder.Child(go, "WeaponRoot");
            // Both arrays are sized to the weapon list and filled in step, with children named
            // Weapon1, Weapon2 and so on.
            c.weapon_obj = new GameObject[weapons.Length];
            c.weapon_Scr = new Basic_Weapon[weapons.Length];
            for (int i = 0; i < weapons.Length; i++)
            {
                c.weapon_Scr[i] = Weapon(c, c.weaponRootObj, weapons[i], "Weapon" + (i + 1));
                c.weapon_obj[i] = c.weapon_Scr[i].gameObject;
            }
            // A fresh MoveOps carrying the caller's speed. Unit then adds the seeker to it.
            c.MoveOption = new Basic_CharactorController.MoveOps
            {
                moveSpeed = speed, charactor_Obj = go, basicController = c, PlayMoveOpsAnim = true,
            };

            var buffs = go.GetComponent<Basic_BuffManager>();
            buffs.baseScr = c;
            // The buff manager is given the 0.3 s invincibility prefab.
            buffs.buff = InvinciblePrefab();
            return go;
        }

        /// <summary>A chapter's boss (table 1005, "Iron Warden", and 1006-1011): a heavier unit with a second phase and voice lines.</summary>
        static GameObject Boss(int id, string name)
        {
            // Goes through Unit, so the boss is listed under its ID, gets the usual drops and AI
            // links, and uses the boss AI, a rifle and speed 9.
            var go = Unit(id, name, Basic_CharactorController.unitType.Boss, BossAI(), Rifle(), 9f);
            var c = go.GetComponent<Basic_CharactorController>();
            // Scales x and y by 1.6, leaving z at 1.
            go.transform.localScale = new Vector3(1.6f, 1.6f, 1f);
            c.shoutAudio = Placeholders.Clip("BossShout", 1f);
            c.BossTempToTeeterDeltaHp = 200f;
            // Twice the 3 set in Body for other units.
            c.desTime = 6f;
            var phase = go.AddComponent<Boss_2rdState>();
            c.boss2rdState = phase;
            phase.controllerScript = c;
            phase.aiBasic = c.aIBasic;
            phase.hpRate = 1.5f;
            phase.phaseChangeDuration = 2f;
            phase.DeltaSpeed = 2f;
            phase.slashOffSet = 2.5f;
            phase.phaseChangeClip = Placeholders.Anim(name + "_PhaseChange", 2f);
            phase.transAudio = Placeholders.Clip("BossTransform", 1f);
            // Second-phase clip names insert "2_", so "Walk" on IronWarden becomes
            // "IronWarden2_Walk".
            AnimationClip Phase2(string clip, float seconds, bool loop = false) => Placeholders.Anim(name + "2_" + clip, seconds, loop);
            phase.walkClip = Phase2("Walk", 0.6f, true);
            phase.walkBackClip = Phase2("WalkBack", 0.6f, true);
            phase.idleClip = Phase2("Idle", 1f, true);
            phase.hittedClip = Phase2("Hitted", 0.3f);
            phase.shootClip = Phase2("Shoot", 0.3f);
            phase.deadClip = Phase2("Dead", 1f);
            phase.teeterClip = Phase2("Teeter", 0.6f, true);
            phase.VFX = WorldParts.Effect("BossPhaseFx", 1f);
            // The phase change has its own drop counts, 5 experience bundles and 3 ammo bundles,
            // separate from the drops the controller already has.
            phase.dropExp = Drops("ExpPackage", ExpPrefab(), 2, 4);
            phase.dropExpCount = 5;
            phase.drapAmmo = Drops("AmmoPackage", AmmoPrefab(), 1, 2);
            phase.dropAmmoCount = 3;
            phase.hidableParts = new List<PhaseChangeHidablePart>();
            var anim = c.aniCharactor.GetComponent<Animator>();
            var am = c.aniCharactor.GetComponent<AnimationManager>();
            // Replaces the controller Body made with 16 clips: the 8 base clips and the 8 phase
            // clips. Skills later reads these and adds the skill clips on top.
            anim.runtimeAnimatorController = Placeholders.Controller(name, am.idleClip, am.walkClip, am.walkBackClip, am.hittedClip,
                am.shootClip, am.deadClip, am.teeterClip, am.introShowClip, phase.phaseChangeClip, phase.walkClip, phase.walkBackClip,
                phase.idleClip, phase.hittedClip, phase.shootClip, phase.deadClip, phase.teeterClip);
            var voice = go.AddComponent<BossVoice>();
            voice.baseScr = c;
            // the voice lines the InGame area registers under the BossVoice addresses
            voice.introAudioBaseNames = new[] { "Boss_Intro" };
            voice.phaseTransitionAudioBaseNames = new[] { "Boss_Phase" };
            voice.deathAudioBaseNames = new[] { "Boss_Death" };
            voice.excutedAudioBaseNames = new[] { "Boss_Executed" };
            // Starts empty; ChapterEnemies adds the one skill mapping after Skills.
            voice.skillVoices = new List<BossVoice.SkillVoiceMapping>();
            return go;
        }

        static EnemyAIData BossAI()
        {
            // Builds on a fresh AI asset: sight 60 instead of 45, attack range 40 instead of 30,
            // and the Unshaded sight type.
            var d = AI("BossAI", EnemyAIData.AIAttackType.CloseTo);
            d.eyeSightRange = 60;
            d.attackRange = 40;
            d.myEyeSightType = EnemyAIData.EyeSightType.Unshaded;
            return d;
        }

        // ---------------- weapons and bullets ----------------
        static Basic_Weapon Weapon(Basic_CharactorController owner, GameObject root, WeaponScriptObject data, string name)
        {
            // The weapon lives on a named child of the weapon root and points back to its owner
            // through both the object and the controller.
            var go = SceneBuilder.Child(root, name, typeof(Basic_Weapon));
            var w = go.GetComponent<Basic_Weapon>();
            w.charactor_Obj = owner.gameObject;
            w.controllerScript = owner;
            w.isAim = true;
            w.Dofire.weaponData = data;
            w.Dofire.BasicWp = w;
            w.Dofire.Self = go;
            w.Dofire.level = 1;
            // With no weapon data, the fire sound falls back to a single placeholder clip. The
            // animator clips at the end of this method take the same branch.
            w.Dofire.ActiveAudio = data != null ? data.fireAudio : new[] { Placeholders.Clip("EmptyFire", 0.1f) };
            w.gunTrans = SceneBuilder.Child(go, "GunTrans");
            w.gunRdr = WorldParts.Sprite(w.gunTrans, "Gun");
            w.gun = w.gunRdr.gameObject;
            // The gun sprite and both hand sprites each get a Basic_BodyManager tied to the owner.
            w.gunMng = BodyPart(w.gun, owner);
            w.leftHandRdr = WorldParts.Sprite(w.gunTrans, "LeftHandBound");
            w.leftHandMng = BodyPart(w.leftHandRdr.gameObject, owner);
            w.leftHandPos = w.leftHandRdr.gameObject;
            w.rightHandRdr = WorldParts.Sprite(w.gunTrans, "RightHandBound");
            w.rightHandMng = BodyPart(w.rightHandRdr.gameObject, owner);
            w.rightHandPos = w.rightHandRdr.gameObject;
            w.firePos = SceneBuilder.Child(w.gunTrans, "FirePos");
            // The muzzle point sits 1.5 units along negative x on the gun transform.
            w.firePos.transform.localPosition = new Vector3(-1.5f, 0f, 0f);
            w.shellPos = SceneBuilder.Child(w.gunTrans, "ShellPos");
            w.enemy = new List<GameObject>();
            if (data != null) SceneBuilder.AnimatorWith(go, data.idleClip, data.standFireClip, data.moveFireClip, data.reloadClip, data.chargeClip);
            else SceneBuilder.AnimatorWith(go, Placeholders.Anim("WeaponIdle", 1f, true), Placeholders.Anim("WeaponReload", 0.5f));
            w.weaponAnimator = go.GetComponent<Animator>();
            return w;
        }

        static Basic_BodyManager BodyPart(GameObject go, Basic_CharactorController owner)
        {
            var b = go.AddComponent<Basic_BodyManager>();
            b.charactor_Obj = owner.gameObject;
            b.basicCtrlr = owner;
            b.spriteRenderer = go.GetComponent<SpriteRenderer>();
            return b;
        }

        /// <summary>
        /// Pistol: id 9001, fire mode 1, 0.8 s fire cooldown, 12 rounds, 10 damage, bullet speed
        /// 60. Rifle: id 9002, mode 3, 1.6 s, 18 rounds, 8 damage, speed 75.
        /// </summary>
        public static WeaponScriptObject Pistol() => Gun("EnemyPistol", 9001, 1, 0.8f, 12, 10, 60f);
        static WeaponScriptObject Rifle() => Gun("EnemyRifle", 9002, 3, 1.6f, 18, 8, 75f);

        /// <summary>
        /// Cleared by ChapterEnemies. Within one build, every Pistol() or Rifle() call returns the
        /// same asset.
        /// </summary>
        static readonly Dictionary<string, WeaponScriptObject> guns = new Dictionary<string, WeaponScriptObject>();

        /// <summary>An enemy gun: fire mode 1 (single) or 3 (burst of three), its own bullet.</summary>
        static WeaponScriptObject Gun(string name, int id, int mode, float cd, int ammo, int damage, float bulletSpeed)
        {
            // The cache is skipped when its entry is null by Unity's ==, such as a destroyed
            // asset, and a new one is made.
            if (guns.TryGetValue(name, out var g) && g != null) return g;
            var d = ScriptableObject.CreateInstance<WeaponScriptObject>();
            d.name = name;
            d.id = id;
            d.type = WeaponType.Pistol;
            d.weaponSprite = Placeholders.Sprite(name);
            d.weaponSpriteAnim = new[] { Placeholders.Sprite(name + "_Empty"), Placeholders.Sprite(name) };
            // Each gun gets a one-emitter launcher over its own bullet, e.g. "EnemyRifle_Shot"
            // firing "EnemyRifle_Bullet" at speed 75 with the default radius 0.5 and fly time 1.5.
            d.bullet = Launcher(name + "_Shot", Bullet(name + "_Bullet", bulletSpeed));
            d.gunFire = WorldParts.Effect("GunFire", 0.1f);
            d.fireMode = mode;
            d.ammoCost = 1;
            d.ammoRoom = ammo;
            d.canReload = true;
            d.reloadTime = 1.5f;
            d.fireCDMx = cd;
            // Both guns get a burst of 3 at 0.15 s spacing; the fire mode decides whether that
            // burst is used.
            d.burstCount = 3;
            d.burstCDMx = 0.15f;
            d.fireRandomRange = 4f;
            d.multibullets = 1;
            d.damageType = DamageType.Firearm;
            d.bulletDamage = damage;
            d.fireValue = 5f;
            d.flyTimeScale = 1f;
            d.bulletSpeedScale = 1f;
            d.fireAudio = new[] { Placeholders.Clip(name + "_Fire", 0.2f) };
            d.standFireClip = Placeholders.Anim(name + "_StandFire", 0.2f);
            d.moveFireClip = Placeholders.Anim(name + "_MoveFire", 0.2f);
            d.idleClip = Placeholders.Anim(name + "_Idle", 1f, true);
            d.chargeClip = Placeholders.Anim(name + "_Charge", 0.5f);
            d.reloadClip = Placeholders.Anim(name + "_Reload", 0.5f);
            d.intrinsicMods = new WeaponModSO[0];
            d.initialMods = new WeaponModSO[0];
            guns[name] = d;
            return d;
        }

        /// <summary>A shot: the pooled emitter group the weapon spawns (BulletsCreate with one BulletCreate, or several spread all round).</summary>
        public static GameObject Launcher(string name, GameObject bullet, int around = 1) => Once("launcher:" + name, () =>
        {
            // The group is pooled as a whole. Its emitters are children that all fire the same
            // bullet prefab.
            var go = WorldParts.Prefab(name, typeof(BulletsCreate), typeof(RecyclableObject));
            var group = go.GetComponent<BulletsCreate>();
            group.bullets = new List<GameObject>();
            group.bounceTime = -1;
            for (int i = 0; i < around; i++)
            {
                var emitter = SceneBuilder.Child(go, "Emitter", typeof(BulletCreate)).GetComponent<BulletCreate>();
                // Emitters are spread evenly round a circle: around = 4 gives 0, 90, 180 and 270
                // degrees. Zero or a negative count makes no emitters, and the division never
                // runs.
                emitter.transform.localRotation = Quaternion.Euler(0f, 0f, i * 360f / around);
                emitter.fatherScr = group;
                emitter.bullet = bullet;
            }
            return go;
        });

        /// <summary>A pooled bullet on the Bullet layer that flies straight and hits bodies and walls.</summary>
        public static GameObject Bullet(string name, float speed, float radius = 0.5f, float flyTime = 1.5f) => Once("bullet:" + name, () =>
        {
            // Bullets go on the Bullet layer, separate from the Alive bodies they hit.
            var go = WorldParts.Prefab(name, typeof(Bullet_Basic), typeof(RecyclableObject), typeof(SpriteRenderer));
            go.layer = Layer("Bullet");
            var b = go.GetComponent<Bullet_Basic>();
            b.spriteRenderer = go.GetComponent<SpriteRenderer>();
            b.speed = speed;
            b.speedScale = 1f;
            b.bulletSpeedScale = 1f;
            b.flyTime = flyTime;
            b.flyTimeScale = 1f;
            b.lifeTimeScale = 1f;
            // The radius argument: 0.5 for gun bullets, 0.6 for skill shots.
            b.R = radius;
            b.maxEnvironmentR = 2f;
            b.bodyColliderEpx = true;
            b.wallColliderEpx = true;
            b.canHitWallJump = false;
            b.canHitLiveJump = false;
            b.pushForce = 1f;
            b.uopTime = 0.1f;
            b.damageType = DamageType.Firearm;
            b.elementType = ElementType.Normal;
            b.hitDust = WorldParts.Effect("BulletDust", 0.2f);
            b.hitEnemyEf = WorldParts.Effect("BulletHit", 0.2f);
            // Starts with empty lists for the enemy and hit records.
            b.enemy = new List<GameObject>();
            b.hittedOthers = new List<Bullet_Basic.otherHit>();
            return go;
        });

        // ---------------- buffs ----------------
        static GameObject InvinciblePrefab() => Once("EnemyInvincible", () =>
        {
            var go = WorldParts.Prefab("EnemyInvincible", typeof(InvincibleBuff));
            var b = go.GetComponent<InvincibleBuff>();
            // Body hands this to every unit's buff manager: id "Invincible", 0.3 s, no stat
            // modifiers.
            b.buffId = "Invincible";
            b.duration = 0.3f;
            b.Modifiers = new StatModifier[0];
            return go;
        });

        static GameObject HealPrefab() => Once("HeartHeal", () =>
        {
            var go = WorldParts.Prefab("HeartHeal", typeof(HealthBuff));
            var b = go.GetComponent<HealthBuff>();
            b.buffId = "HeartHeal";
            b.duration = 0.1f;
            // Restores 20 health over 0.1 s; HeartPickup uses it as its healing buff.
            b.healthToRestore = 20;
            b.Modifiers = new StatModifier[0];
            return go;
        });

        // ---------------- drops ----------------
        /// <summary>A drop bundle: scatters count pickups around where it is spawned, then recycles.</summary>
        public static GameObject Drops(string name, GameObject pickup, int min, int max) => Once("drops:" + name, () =>
        {
            var go = WorldParts.Prefab(name, typeof(DropPackage), typeof(RecyclableObject));
            // A single setting per bundle: between min and max copies of the pickup, rate 100,
            // each offset within ±1.5 units on x and y.
            go.GetComponent<DropPackage>().dropSet = new[]
            {
                new DropPackage.dropSetting
                {
                    objType = pickup, minCount = min, maxCount = max, createRate = 100, pushForce = 1f,
                    xOffsetRange = new Vector2(-1.5f, 1.5f), yOffsetRange = new Vector2(-1.5f, 1.5f),
                },
            };
            return go;
        });

        /// <summary>What an executed enemy drops: ammo (scaled by the executor's excuteDropAmmoRate) and a heart.</summary>
        static GameObject ExecutionDrops() => Once("drops:Execution", () =>
        {
            // Starts from an ordinary bundle of 2-3 ammo pickups under its own key, then adds the
            // heart setting.
            var go = Drops("ExecutionDrops", AmmoPrefab(), 2, 3);
            var p = go.GetComponent<DropPackage>();
            var heart = p.dropSet[0];
            heart.objType = HeartPrefab();
            // The heart setting's count is fixed at one, with min and max both 1.
            heart.minCount = heart.maxCount = 1;
            p.dropSet = new[] { p.dropSet[0], heart };
            return go;
        });

        static GameObject Pickup(string name, System.Type kind)
        {
            // Every pickup shares this setup and differs only by the kind component passed in.
            var go = WorldParts.Prefab(name, typeof(DropItemController), typeof(RecyclableObject), typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(CircleCollider2D), kind);
            go.layer = Layer("Item");
            // A trigger collider with no gravity, so pickups are touched rather than collided with
            // and stay where they are scattered.
            go.GetComponent<CircleCollider2D>().isTrigger = true;
            go.GetComponent<Rigidbody2D>().gravityScale = 0f;
            var d = go.GetComponent<DropItemController>();
            // Attraction tuning shared by all pickups: acceleration 5, top speed 60, and a 1-unit
            // distance at which the pickup is destroyed.
            d.disableAdhesionTime = 0.5f;
            d.acceleration = 5f;
            d.maxSpeed = 60f;
            d.minDistanceToDestroy = 1f;
            return go;
        }

        public static GameObject ExpPrefab() => Once("ExpPickup", () =>
        {
            var go = Pickup("ExpPickup", typeof(Exp_Basic));
            var e = go.GetComponent<Exp_Basic>();
            // Each experience pickup is worth 5; a regular death drops 2-4 of them.
            e.expValue = 5;
            e.dropScr = go.GetComponent<DropItemController>();
            return go;
        });

        public static GameObject CoinPrefab() => Once("CoinPickup", () =>
        {
            var go = Pickup("CoinPickup", typeof(Coin_Basic));
            var c = go.GetComponent<Coin_Basic>();
            c.coinValue = 1;
            c.dropScr = go.GetComponent<DropItemController>();
            return go;
        });

        public static GameObject AmmoPrefab() => Once("AmmoPickup", () =>
        {
            var go = Pickup("AmmoPickup", typeof(Ammo_Basic));
            var a = go.GetComponent<Ammo_Basic>();
            // Ammo of type 1, 20 per pickup.
            a.ammoType = 1;
            a.ammoValue = 20;
            a.dropScr = go.GetComponent<DropItemController>();
            return go;
        });

        public static GameObject HeartPrefab() => Once("HeartPickup", () =>
        {
            var go = Pickup("HeartPickup", typeof(HeartPickup));
            var h = go.GetComponent<HeartPickup>();
            h.dropScr = go.GetComponent<DropItemController>();
            // The heart carries both a health value of 20 and the HeartHeal buff, which also
            // restores 20.
            h.healingBuffPrefab = HealPrefab();
            h.healthValue = 20;
            return go;
        });
    }
}
