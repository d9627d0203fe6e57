// The start's stand-in for the game's hero prefabs and what they carry: six heroes (heroNumber 1
// to 6) waiting on the hero stand, each a Basic_CharactorController with its parts (input through
// PlayerInput, three weapon slots with the handgun, slash and execution, skills, buffs, growth, bag,
// its own HUD canvas), the twelve hero active skill assets, and the buff prefabs
// GameProgressControll hands out. Built in code with placeholder art, wired as in the editor.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Play
{
    public static partial class SceneBuilder
    {
        /// <summary>The hero objects in heroNumber order (1-6): the HeroSlots' heroOBJ and Gpc.selectHeroList.</summary>
        public static GameObject[] Heroes;
        /// <summary>The handgun every hero holds in slot 0 (WeaponScriptObject id 8088, pistalWeaponData).</summary>
        public static WeaponScriptObject Handgun;
        /// <summary>The twelve hero active skill assets, by class name; each hero carries two of them (HeroParts.Build).</summary>
        public static readonly Dictionary<string, SkillBase> HeroSkills = new Dictionary<string, SkillBase>();
        /// <summary>A buff prefab for every Basic_Buff subclass, by class name (the ones the heroes, their skills and Gpc use among them).</summary>
        public static readonly Dictionary<string, GameObject> BuffPrefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// The partial method's body is HeroParts.Build, so the hero area's prefabs, assets and
        /// heroes are made when SceneBuilder invokes BuildHeroes.
        /// </summary>
        static partial void BuildHeroes() => HeroParts.Build();
    }

    /// <summary>The hero area's prefabs and assets. Prefabs sit on their own inactive shelf, so the
    /// scene's auto-wiring does not put placeholder children into their prefab slots.</summary>
    static class HeroParts
    {
        /// <summary>
        /// Parent of every prefab that Prefab and UIPrefab make. Build creates it inactive, and
        /// FillShelf walks only its children.
        /// </summary>
        static GameObject shelf;
        /// <summary>
        /// Cache for Once, keyed by prefab name, so shared effects, icons and the heart are built
        /// one time and every hero reuses them.
        /// </summary>
        static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();
        /// <summary>
        /// Returns -1 when no layer has that name; the code passes the result straight to
        /// GameObject.layer.
        /// </summary>
        static int Layer(string name) => LayerMask.NameToLayer(name);
        static AnimationClip Anim(string name, float seconds = 0.5f, bool loop = false) => Placeholders.Anim(name, seconds, loop);
        static AudioClip Clip(string name) => Placeholders.Clip(name, 0.3f);

        /// <summary>
        /// Order matters: buffs come first because the Gpc fields, the heart, the slash and the
        /// skills look prefabs up by key in BuffPrefabs. Handgun and skills must exist before the
        /// heroes that hold them. FillShelf comes last, after every prefab has been made.
        /// </summary>
        public static void Build()
        {
            // Empties the caches so a second Build makes fresh prefabs under the new shelf instead
            // of handing back ones from an earlier shelf.
            made.Clear();
            SceneBuilder.BuffPrefabs.Clear();
            SceneBuilder.HeroSkills.Clear();
            // The shelf is inactive, so prefabs built under it are inactive in the hierarchy and
            // their scripts do not run until copies are made. DontDestroyOnLoad keeps it across
            // scene loads.
            shelf = new GameObject("HeroPrefabs");
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);

            var gpc = SceneBuilder.Gpc;
            // Fills BuffPrefabs; a key that Buffs did not register would make the indexers below
            // throw KeyNotFoundException.
            Buffs();
            gpc.invicibleNoEffect = SceneBuilder.BuffPrefabs["InvincibleBuff"];
            gpc.burnBuff = SceneBuilder.BuffPrefabs["BurningBuff"];
            gpc.iceBuff = SceneBuilder.BuffPrefabs["ValueBuff_FreezeLowSpeed"];
            gpc.icefrozenBuff = SceneBuilder.BuffPrefabs["FreezeBuff"];
            gpc.lightBuff = SceneBuilder.BuffPrefabs["LightningBuff"];
            gpc.nucBuff = SceneBuilder.BuffPrefabs["NucDebuff"];
            gpc.forceBuff = SceneBuilder.BuffPrefabs["Buff_FadingForce"];
            gpc.lvUpBuff = SceneBuilder.BuffPrefabs["ValueBuff_LevelUp"];
            gpc.burnIcon = Placeholders.Sprite("BurnIcon");
            gpc.iceIcon = Placeholders.Sprite("IceIcon");
            gpc.lightIcon = Placeholders.Sprite("LightIcon");
            gpc.nucIcon = Placeholders.Sprite("NucIcon");
            gpc.windIcon = Placeholders.Sprite("WindIcon");
            gpc.normalIcon = Placeholders.Sprite("NormalIcon");

            // Built before Skills and the heroes: Hero puts this asset in pistalWeaponData and in
            // weapon slot 0.
            SceneBuilder.Handgun = HandgunData();
            Skills();

            // The hero stand (heroListRoot, heroRoot[heroID]): a root of its own, active during a run too, because
            // MapCreator.ResetMapFunc pairs a hero's input while the hero still waits there (the out-game root is off by then).
            var list = SceneBuilder.Root("HeroList");
            // Saves the old stand array before it is replaced, so the loop can keep any stand
            // positions already assigned.
            var stands = gpc.heroRoot;
            gpc.heroListRoot = list.transform;
            // One stand per HeroUIData entry. Hero indexes both heroRoot and HeroUIData with
            // number - 1, so both need at least six entries.
            gpc.heroRoot = new Transform[Content.HeroUIData.Length];
            for (int i = 0; i < gpc.heroRoot.Length; i++)
            {
                gpc.heroRoot[i] = SceneBuilder.Child(list, "HeroStand_" + i).transform;
                // Reuses an old stand's position when there is one at that index. Otherwise the
                // stands are spaced 6 apart along x: i = 0 gives x = -3, i = 1 gives 3, i = 5
                // gives 27, all at y = -1.
                gpc.heroRoot[i].position = stands != null && i < stands.Length && stands[i] != null ? stands[i].position : new Vector3(i * 6f - 3f, -1f, 0f);
            }
            // Skill looks up these keys by each skill's class name, so a misspelt key here throws
            // when the hero array is built.
            var s = SceneBuilder.HeroSkills;
            SceneBuilder.Heroes = new[]
            {
                Hero(1, "Hero_1", 100, 2, 16f, s["HeroSkill_Roll"], s["HeroSkill_FullFire_Refactored"]),
                Hero(2, "Hero_2", 120, 3, 14f, s["HeroSkill_RaiseShield"], s["HeroSkill_DemonSlayerSlash"]),
                Hero(3, "Hero_3", 90, 2, 17f, s["HeroSkill_FireShot"], s["HeroSkill_TimeStop"]),
                Hero(4, "Hero_4", 100, 2, 16f, s["HeroSkill_DashFire"], s["HeroSkill_CycloneBurst"]),
                Hero(5, "Hero_5", 130, 4, 13f, s["HeroSkill_ArmorBurst"], s["HeroSkill_ScrapStorm"]),
                Hero(6, "Hero_6", 95, 2, 17f, s["HeroSkill_DashThenShootVFX"], s["HeroSkill_MagneticOverload"]),
            };
            // The hero objects serve directly as the selectable list. The first hero (heroNumber
            // 1) is the default pick.
            gpc.selectHeroList = SceneBuilder.Heroes;
            gpc.selectHero = SceneBuilder.Heroes[0];

            // The Menu area's hero slots (built before this area, in heroNumber order) stand for these heroes.
            if (SceneBuilder.HeroSlots != null)
                for (int i = 0; i < SceneBuilder.HeroSlots.Length && i < SceneBuilder.Heroes.Length; i++)
                    SceneBuilder.HeroSlots[i].heroOBJ = SceneBuilder.Heroes[i];

            // Runs after the heroes, because Hero adds effects, launchers, bullets and the heart
            // to the shelf through Effect, Launcher and Heart.
            FillShelf();
        }

        // ---------------- the hero ----------------
        static GameObject Hero(int number, string name, int hp, int armor, float speed, SkillBase skill1, SkillBase skill2)
        {
            // Needs heroListRoot and heroRoot from Build, and number must be 1 to 6, because it
            // indexes heroRoot, the colour table and HeroUIData with number - 1.
            var gpc = SceneBuilder.Gpc;
            var go = new GameObject(name);
            // The object starts inactive, so the components added below do not wake before their
            // fields are wired; it stays inactive until other code activates it.
            go.SetActive(false);
            // Parenting with worldPositionStays false, then setting the world position, places the
            // hero exactly on its own stand.
            go.transform.SetParent(gpc.heroListRoot, false);
            go.transform.position = gpc.heroRoot[number - 1].position;
            go.tag = "Player";
            // The hero sits on the same "Alive" layer that the burning, lightning and frost-aura
            // buffs use as their targetLayerMask.
            go.layer = Layer("Alive");

            var buffs = go.AddComponent<Basic_BuffManager>();
            var c = go.AddComponent<Basic_CharactorController>();
            var rb = go.AddComponent<Rigidbody2D>();
            var body = go.AddComponent<CapsuleCollider2D>();
            var hit = go.AddComponent<CircleCollider2D>();
            var input = go.AddComponent<PlayerInput>();
            var keys = go.AddComponent<PlayerKeyListener>();
            var slash = go.AddComponent<SlashManager>();
            var skills = go.AddComponent<HeroSkillManager>();
            var growth = go.AddComponent<Basic_HeroGrowth>();
            var pack = go.AddComponent<Basic_HeroBackPack>();
            var items = go.AddComponent<ItemManager>();
            var getter = go.AddComponent<Item_Getter>();
            var aim = go.AddComponent<AutoAimForGamePad>();

            // No gravity, because movement is on the plane. The high drag stops the body soon
            // after a push. The solid capsule and the larger trigger circle are separate
            // colliders, handed to the controller as collider2d and trigger2d.
            rb.gravityScale = 0f;
            rb.drag = 25f;
            body.size = new Vector2(1.4f, 2.2f);
            hit.isTrigger = true;
            hit.radius = 1.2f;

            // With InvokeCSharpEvents, PlayerInput raises C# events instead of sending messages.
            // Each hero gets its own GameInput object for its action asset, starting on the
            // "Player" map.
            input.notificationBehavior = PlayerNotifications.InvokeCSharpEvents;
            input.defaultActionMap = "Player";
            input.actions = new GameInput().asset;
            keys.chrScr = c;
            keys._unityPlayerInput = input;
            // The player index matches heroID (number - 1), so hero 1 uses index 0.
            keys._playerIndex = number - 1;
            keys.autoAimScr = aim;
            aim.controllerScript = c;

            // identity and stats
            c.NameID = 11000 + number;
            c.heroID = number - 1;
            // The colour table has six entries, one per heroNumber; a number above 6 would go out
            // of range.
            c.styeColor = new[] { new Color(1f, 0.6f, 0.2f), new Color(0.3f, 0.7f, 1f), new Color(0.9f, 0.3f, 0.3f), new Color(0.4f, 0.9f, 0.4f),
                new Color(0.8f, 0.5f, 1f), new Color(1f, 0.9f, 0.3f) }[number - 1];
            c.myUnitType = Basic_CharactorController.unitType.Hero;
            c.team = 1;
            // The chained assignments start each hero at full health and armour: hero 5 gets 130 /
            // 130 and 4 / 4.
            c.healthMax = c.healthReal = hp;
            c.armorMax = c.armorReal = armor;
            c.canMove = true;
            c.aSpeed = 6f;
            c.desTime = 3f;
            c.slashOffSet = 2f;
            c.teeteredTime = 1f;
            c.bladeGiveRate = 1f;
            c.keyListener = keys;
            c.rig2D = rb;
            c.collider2d = body;
            c.trigger2d = hit;
            c.buffManager = buffs;
            c.slashManager = slash;
            c.skillMng = skills;
            c.heroGrowthScr = growth;
            c.backPackScr = pack;
            c.itemManager = items;
            c.itemGetter = getter;
            // The same asset that weapon slot 0 is given below, so the controller's pistol data
            // and the slot agree.
            c.pistalWeaponData = SceneBuilder.Handgun;
            // Clip names carry the hero's name, so each hero's sounds are separate clips. The
            // effects below go through Once and are shared by all six heroes.
            c.hittedAudio = new[] { Clip(name + "_Hitted") };
            c.deadAudio = new[] { Clip(name + "_Dead") };
            c.excuteKilledAudio = new[] { Clip(name + "_Executed") };
            c.spuerShootedAudio = new[] { Clip(name + "_SuperShot") };
            c.excutedAudio = new[] { Clip(name + "_ExecutedVoice") };
            c.hitFx = new[] { Effect("HeroHitFx") };
            c.deadThings = new GameObject[0];
            c.deadFx = Effect("HeroDeadFx");
            c.moveVFX = Effect("HeroDust");
            buffs.baseScr = c;
            buffs.buff = SceneBuilder.BuffPrefabs["InvincibleBuff"];
            growth.lvMax = 8;
            // Seven thresholds against lvMax 8.
            growth.expLv = new[] { 10, 20, 30, 45, 60, 80, 100 };
            items.owner = c;
            getter.baseChar = c;
            getter.R = 3f;

            // body, character animation and weapons
            c.charBody = SceneBuilder.Child(go, "Body");
            var ani = SceneBuilder.Child(c.charBody, "Character", typeof(SpriteRenderer), typeof(AnimationManager), typeof(Basic_BodyManager));
            ani.GetComponent<SpriteRenderer>().sprite = Placeholders.Sprite(name);
            // Character already has a Basic_BodyManager from Child, so BodyPart only wires it to
            // this controller and the Character sprite.
            BodyPart(ani, c);
            c.aniCharactor = ani;
            c.headRoot = SceneBuilder.Child(ani, "Head").transform;
            var am = ani.GetComponent<AnimationManager>();
            am.introShowClip = Anim(name + "_Intro");
            am.walkClip = Anim(name + "_Walk", 0.6f, true);
            am.walkBackClip = Anim(name + "_WalkBack", 0.6f, true);
            am.idleClip = Anim(name + "_Idle", 1f, true);
            am.hittedClip = Anim(name + "_Hitted", 0.3f);
            am.shootClip = Anim(name + "_Shoot", 0.2f);
            am.deadClip = Anim(name + "_Dead", 0.8f);
            am.teeterClip = Anim(name + "_Teeter", 0.6f, true);
            // Two execution variants, each a short wind-up clip followed by the strike clip.
            am.ExcuteClip = new[]
            {
                new AnimationManager.ExcuteAnimationClip { excutePreClip = Anim(name + "_ExecutePre1", 0.2f), excuteDoClip = Anim(name + "_Execute1", 0.5f) },
                new AnimationManager.ExcuteAnimationClip { excutePreClip = Anim(name + "_ExecutePre2", 0.2f), excuteDoClip = Anim(name + "_Execute2", 0.5f) },
            };
            am.chopClip = new[] { Anim(name + "_Chop1", 0.3f), Anim(name + "_Chop2", 0.3f) };
            am.isWeaponRootOpen = true;
            // The hands hang under HandsOnBody, which starts hidden. All three weapon slots share
            // these same two hand objects as their rightHand and leftHand.
            am.linkObj = SceneBuilder.Child(ani, "HandsOnBody");
            am.linkObj.SetActive(false);
            am.link2Obj = SceneBuilder.Child(ani, "HandsOnWeapon");
            var rightHand = SceneBuilder.Child(am.linkObj, "RightHand", typeof(SpriteRenderer));
            var leftHand = SceneBuilder.Child(am.linkObj, "LeftHand", typeof(SpriteRenderer));

            // Must be set before Weapon, which parents each slot under weaponRootObj.
            c.weaponRootObj = SceneBuilder.Child(go, "WeaponRoot");
            c.weapon_obj = new GameObject[3];
            c.weapon_Scr = new Basic_Weapon[3];
            for (int i = 0; i < 3; i++)
            {
                // Only slot 0 gets weapon data (the handgun); slots 1 and 2 start with null data
                // and are switched off.
                var w = Weapon(c, i == 0 ? SceneBuilder.Handgun : null, "Weapon" + (i + 1), rightHand, leftHand);
                c.weapon_Scr[i] = w;
                c.weapon_obj[i] = w.gameObject;
                if (i > 0) w.gameObject.SetActive(false);
            }
            // Only the handgun slot gets this flag.
            c.weapon_Scr[0].hindRealHands = true;
            c.MoveOption = new Basic_CharactorController.MoveOps
            {
                moveSpeed = speed, charactor_Obj = go, basicController = c, PlayMoveOpsAnim = true,
            };

            // Must follow the SlashManager assignment above, because it reads c for charScr and
            // parents SlashRoot and SlashTrail under the hero.
            Slash(c, slash, name);

            // skills: slot 0 on Skill1 (ready at the start), slot 1 the ultimate on Skill2; hero select shows their
            // names and texts (string numbers 2000 + n and 3000 + n, n = the skill's nameID - 2000)
            var ui = Content.HeroUIData[number - 1];
            // Example: HeroSkill_Roll has nameID 2101, so skill1_StringNumber becomes 101. This
            // writes into the shared HeroUIData entry for this hero.
            ui.skill1_StringNumber = skill1.nameID - 2000;
            ui.skill2_StringNumber = skill2.nameID - 2000;
            skills.baseScr = c;
            skills.completeAudio = Clip("SkillReady");
            // Hud reads slashManager, itemGetter, backPackScr and heroGrowthScr from c, so those
            // assignments must come first. It returns the "Skills" container that the two
            // SkillSlot icons are made under.
            var hud = Hud(c, name);
            // Slot order matters: index 0 is the Skill1 input and index 1 is the Skill2 input.
            skills.skills = new List<HeroSkillManager.SkillConfig>
            {
                SkillSlot(skill1, "Skill1", hud, 0),
                SkillSlot(skill2, "Skill2", hud, 1),
            };

            // every clip the hero's scripts play is a state of the character's animator
            var clips = new List<AnimationClip> { am.idleClip, am.introShowClip, am.walkClip, am.walkBackClip, am.hittedClip, am.shootClip,
                am.deadClip, am.teeterClip };
            // Each execution variant contributes two clips, its wind-up and its strike.
            foreach (var e in am.ExcuteClip) { clips.Add(e.excutePreClip); clips.Add(e.excuteDoClip); }
            clips.AddRange(am.chopClip);
            // Every hero's animator gets the clips of all twelve skills, not just its own two,
            // gathered through ClipsOf.
            foreach (var skill in SceneBuilder.HeroSkills.Values) clips.AddRange(ClipsOf(skill));
            SceneBuilder.AnimatorWith(ani, clips.ToArray());
            return go;
        }

        /// <summary>
        /// Uses the Basic_BodyManager already on go or adds one, then ties it to the owner and to
        /// go's SpriteRenderer, which may be absent.
        /// </summary>
        static void BodyPart(GameObject go, Basic_CharactorController owner)
        {
            var b = go.GetComponent<Basic_BodyManager>() ?? go.AddComponent<Basic_BodyManager>();
            b.charactor_Obj = owner.gameObject;
            b.basicCtrlr = owner;
            b.spriteRenderer = go.GetComponent<SpriteRenderer>();
        }

        static SpriteRenderer Sprite(GameObject parent, string name)
        {
            // Makes a child with a SpriteRenderer and gives it the sprite named like the child.
            var sr = SceneBuilder.Child(parent, name, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            sr.sprite = Placeholders.Sprite(name);
            return sr;
        }

        /// <summary>A weapon slot: the gun, its bound hands, muzzle and shell port, and an animator with every weapon clip.</summary>
        static Basic_Weapon Weapon(Basic_CharactorController owner, WeaponScriptObject data, string name, GameObject rightHand, GameObject leftHand)
        {
            // Hierarchy per slot: WeaponN > GunTrans > Gun (sprite, body manager) > LeftHandBound,
            // RightHandBound, FirePos, ShellPos.
            var go = SceneBuilder.Child(owner.weaponRootObj, name, typeof(Basic_Weapon));
            var w = go.GetComponent<Basic_Weapon>();
            w.charactor_Obj = owner.gameObject;
            w.controllerScript = owner;
            w.isAim = true;
            // Dofire carries the shot settings. data is null for the empty slots 2 and 3.
            w.Dofire.weaponData = data;
            w.Dofire.BasicWp = w;
            w.Dofire.Self = go;
            w.Dofire.level = 1;
            w.Dofire.outAmmoAudio = Clip("OutOfAmmo");
            w.Dofire.ReloadAudio = Clip("Reload");
            w.Dofire.weaponEnable = Clip("WeaponEnable");
            w.gunTrans = SceneBuilder.Child(go, "GunTrans");
            w.gunRdr = Sprite(w.gunTrans, "Gun");
            w.gun = w.gunRdr.gameObject;
            // Adds the manager first; BodyPart then finds it through GetComponent instead of
            // adding a second one.
            w.gunMng = w.gun.AddComponent<Basic_BodyManager>();
            BodyPart(w.gun, owner);
            w.leftHandRdr = Sprite(w.gun, "LeftHandBound");
            w.leftHandMng = w.leftHandRdr.gameObject.AddComponent<Basic_BodyManager>();
            BodyPart(w.leftHandRdr.gameObject, owner);
            w.leftHandPos = w.leftHandRdr.gameObject;
            w.rightHandRdr = Sprite(w.gun, "RightHandBound");
            w.rightHandMng = w.rightHandRdr.gameObject.AddComponent<Basic_BodyManager>();
            BodyPart(w.rightHandRdr.gameObject, owner);
            w.rightHandPos = w.rightHandRdr.gameObject;
            w.rightHand = rightHand;
            w.leftHand = leftHand;
            w.firePos = SceneBuilder.Child(w.gun, "FirePos");
            // The muzzle sits 1.5 units along the gun's negative local x.
            w.firePos.transform.localPosition = new Vector3(-1.5f, 0f, 0f);
            w.shellPos = SceneBuilder.Child(w.gun, "ShellPos");
            w.enemy = new List<GameObject>();
            // Every slot gets Weapon_Idle; a slot with weapon data also gets that weapon's idle,
            // stand-fire, move-fire, reload and charge clips.
            var clips = new List<AnimationClip> { Anim("Weapon_Idle", 1f, true) };
            if (data != null) clips.AddRange(new[] { data.idleClip, data.standFireClip, data.moveFireClip, data.reloadClip, data.chargeClip });
            SceneBuilder.AnimatorWith(go, clips.ToArray());
            // The Animator that AnimatorWith left on the slot object.
            w.weaponAnimator = go.GetComponent<Animator>();
            return w;
        }

        /// <summary>Melee chop, the execution dash and its chain (SlashManager).</summary>
        static void Slash(Basic_CharactorController c, SlashManager s, string name)
        {
            // Distances, times and energy values for the chop and the execution dash. Walls are
            // the obstacle mask.
            s.charScr = c;
            s.R = 16f;
            s.closeRangeRadius = 8f;
            s.angleWidth = 60f;
            s.spd = 12f;
            s.dis = 3f;
            s.quickSlashArea = 14f;
            s.chopDamage = 12;
            s.chopTime = 0.35f;
            s.normalAttackTime = 0.3f;
            s.slashEnergyMax = 10f;
            s.slashEnergyReduce = 2f;
            s.slashEnergySaveTime = 5;
            s.buffTime = 0.5f;
            s.stopFrame = 0.05f;
            s.obstacleLayerMask = LayerMask.GetMask("Wall");
            s.buff = SceneBuilder.BuffPrefabs["InvincibleBuff"];
            s.lowSpeedBuff = SceneBuilder.BuffPrefabs["ValueBuff_ChopSlow"];
            // The normal and full-energy chop waves are separate launchers with their own melee
            // bullets; both keep Launcher's default damage of 0.
            s.chopCreate = Launcher("ChopWave", Bullet("ChopWaveBullet", 50f, 1.5f, 0.2f, DamageType.Melee));
            var fullWave = Bullet("ChopWaveFullBullet", 60f, 2.5f, 0.3f, DamageType.Melee);
            fullWave.GetComponent<Bullet_Basic>().areaDamage = true;   // the full-energy wave hits all in its reach
            s.chopCreateFullEnergy = Launcher("ChopWaveFull", fullWave);
            // Once makes one heart prefab, so all six heroes share it.
            s.healHeart = Heart();
            s.excuteAudio = new[] { Clip("Execute") };
            s.chopAudio = new[] { Clip("Chop") };
            s.slashWoosh = new[] { Clip("SlashWoosh") };
            s.clothesWoosh = Clip("ClothesWoosh");
            s.comboAudio = Clip("Combo");
            s.slashRoot = SceneBuilder.Child(c.gameObject, "SlashRoot");
            // The trail starts hidden. Its TrailRenderer is also kept in trailRenderer.
            s.Trail = SceneBuilder.Child(c.gameObject, "SlashTrail", typeof(TrailRenderer));
            s.Trail.SetActive(false);
            s.trailRenderer = s.Trail.GetComponent<TrailRenderer>();
            s.pretarget = new List<GameObject>();
            // The highlight prefab carries a URP Light2D and lives on the shelf with the other
            // prefabs.
            s.highlightLightPrefab = Prefab("SlashHighlight", typeof(UnityEngine.Rendering.Universal.Light2D), typeof(RecyclableObject));
        }

        /// <summary>The hero's own HUD canvas: crosshairs, reload ring, combo counter, relic and mutation rows, skill icons, pickup prompt
        /// (PlayerUIManager keeps these across runs; the run's HUD block gives it the rest).</summary>
        static Transform Hud(Basic_CharactorController c, string name)
        {
            // The canvas is a child of the hero and draws as a screen-space overlay, so each hero
            // carries its own HUD.
            var canvasGo = SceneBuilder.Child(c.gameObject, "HeroCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(PlayerUIManager));
            canvasGo.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var ui = canvasGo.GetComponent<PlayerUIManager>();
            c.playerUIManager = ui;
            ui.controllerScr = c;
            ui.heroObj = c.gameObject;
            ui.slashScr = c.slashManager;
            ui.itemGetter = c.itemGetter;
            ui.backPackScr = c.backPackScr;
            ui.heroGrowthScr = c.heroGrowthScr;
            ui.slashEnergyUIVec = new Vector2(1.5f, 2.5f);

            // One Crosshair object holds both the crosshair animation and the reload progress, and
            // each is linked to the other through play.myReloadSrc.
            var cross = SceneBuilder.UI(canvasGo, "Crosshair", typeof(CrossHairPlay), typeof(ReloadProgressUI));
            ui.crosshair = cross.GetComponent<RectTransform>();
            var play = cross.GetComponent<CrossHairPlay>();
            play.idleClip = Anim("Crosshair_Idle", 1f, true);
            play.shootClip = Anim("Crosshair_Shoot", 0.15f);
            // AnimatorWith returns the Animator it sets up with the two crosshair clips.
            play.animator = SceneBuilder.AnimatorWith(cross, play.idleClip, play.shootClip);
            var reload = cross.GetComponent<ReloadProgressUI>();
            reload.characterController = c;
            reload.crosshairRootObj = SceneBuilder.UI(cross, "CrossImage", typeof(Image));
            reload.reloadRootObj = SceneBuilder.UI(cross, "ReloadRoot");
            reload.reloadFillImage = SceneBuilder.UI<Image>(reload.reloadRootObj, "ReloadFill");
            reload.reloadFillImage.type = Image.Type.Filled;
            // The reload ring starts hidden; the filled image under it shows the reload progress.
            reload.reloadRootObj.SetActive(false);
            reload.slashImage = SceneBuilder.UI(cross, "SlashReady", typeof(Image));
            play.myReloadSrc = reload;
            ui.crossHairPlay = play;
            ui.slashcrosshair = SceneBuilder.UI(canvasGo, "SlashCrosshair", typeof(Image)).GetComponent<RectTransform>();

            // The combo counter is a legacy Text label wrapped by LegacyTextTransfer. It has show,
            // new-number and fade clips on its own animator.
            var combo = SceneBuilder.UI(canvasGo, "SlashCombo", typeof(SlashComboUIMng));
            var cm = combo.GetComponent<SlashComboUIMng>();
            cm.Root = SceneBuilder.UI(combo, "ComboRoot");
            var text = SceneBuilder.Label(cm.Root, "ComboNumber");
            cm.textShower = text.gameObject.AddComponent<LegacyTextTransfer>();
            cm.textShower._legacyText = text;
            cm.show = Anim("Combo_Show", 0.3f);
            cm.newNumber = Anim("Combo_NewNumber", 0.2f);
            cm.fade = Anim("Combo_Fade", 0.5f);
            cm.animator = SceneBuilder.AnimatorWith(combo, cm.show, cm.newNumber, cm.fade);
            ui.slashComboUIMng = cm;

            var relics = SceneBuilder.UI(canvasGo, "RelicHUD", typeof(Image), typeof(HorizontalLayoutGroup), typeof(RelicHUDManager));
            ui.relicHUD = relics.GetComponent<RelicHUDManager>();
            // One relic icon prefab and one mutation icon prefab, through Once, serve every hero's
            // rows.
            ui.relicHUD.relicHUDPrefab = RelicIcon();
            var mutations = SceneBuilder.UI(canvasGo, "SkillHUD", typeof(Image), typeof(HorizontalLayoutGroup), typeof(SkillHUDManager));
            ui.skillHUD = mutations.GetComponent<SkillHUDManager>();
            ui.skillHUD.skillHUDPrefab = MutationIcon();

            // the slash gauge's blade segments
            var blades = SceneBuilder.UI(canvasGo, "SlashBlades");
            // Exactly three blade images, stored on the SlashManager rather than on the UI
            // manager.
            c.slashManager.slashPointFx = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                var img = SceneBuilder.UI<Image>(blades, "Blade" + (i + 1));
                img.type = Image.Type.Filled;
                c.slashManager.slashPointFx[i] = img;
            }
            c.slashManager.sowrdMatieralIdle = Placeholders.Material("SwordIdle");
            c.slashManager.sowrdMatieralActive = Placeholders.Material("SwordActive");

            // the pickup prompt (Item_Getter)
            var getter = c.itemGetter;
            // The prompt label holds the text and its back image. It starts hidden, as does the
            // weapon-pickup image.
            getter.promptTextFather = SceneBuilder.Label(canvasGo, "Prompt");
            getter.promptText = SceneBuilder.Label(getter.promptTextFather.gameObject, "PromptText");
            getter.promptTextBack = SceneBuilder.UI(getter.promptTextFather.gameObject, "PromptBack", typeof(Image)).GetComponent<RectTransform>();
            getter.getWeaponUI = SceneBuilder.UI(canvasGo, "GetWeapon", typeof(Image)).GetComponent<RectTransform>();
            getter.promptTextFather.gameObject.SetActive(false);
            getter.getWeaponUI.gameObject.SetActive(false);

            // Skill icons go under this container, made last on the canvas.
            return SceneBuilder.UI(canvasGo, "Skills").transform;
        }

        static HeroSkillManager.SkillConfig SkillSlot(SkillBase skill, string action, Transform hud, int index)
        {
            // Each slot is an icon with a filled cooldown image and a key label inside it, named
            // after the input action (e.g. Skill1_Icon, Skill1_CD, Skill1_Key).
            var icon = SceneBuilder.UI<Image>(hud.gameObject, action + "_Icon");
            var cd = SceneBuilder.UI<Image>(icon.gameObject, action + "_CD");
            cd.type = Image.Type.Filled;
            return new HeroSkillManager.SkillConfig
            {
                skill = skill, level = 0, inputActionName = action, icon = icon, cdUi = cd,
                keyName = SceneBuilder.Label(icon.gameObject, action + "_Key"),
            };
        }

        static GameObject RelicIcon() => Once("RelicIcon", () =>
        {
            // A UI prefab on the shelf: an Image that shows the relic plus a Count label.
            var go = UIPrefab("RelicIcon", typeof(Image), typeof(PauseRelicOne));
            var r = go.GetComponent<PauseRelicOne>();
            r.relicImage = go.GetComponent<Image>();
            r.countText = SceneBuilder.Label(go, "Count");
            return go;
        });

        static GameObject MutationIcon() => Once("MutationIcon", () =>
        {
            var go = UIPrefab("MutationIcon", typeof(SkillOneHUD));
            var s = go.GetComponent<SkillOneHUD>();
            s.skillIcon = SceneBuilder.UI<Image>(go, "Icon");
            s.countText = SceneBuilder.Label(go, "Level");
            return go;
        });

        // ---------------- weapon data and shots ----------------
        /// <summary>The handgun: single fire (mode 1), 12 rounds, reloadable, id 8088 (GameStrings "Handgun").</summary>
        static WeaponScriptObject HandgunData()
        {
            // A runtime ScriptableObject, not an asset on disk. Its name "Handgun" is also the
            // sprite name passed to Placeholders.Sprite.
            var d = ScriptableObject.CreateInstance<WeaponScriptObject>();
            d.name = "Handgun";
            d.id = 8088;
            d.type = WeaponType.Pistol;
            d.weaponSprite = Placeholders.Sprite("Handgun");
            // Two frames: the empty-gun sprite first, then the normal one.
            d.weaponSpriteAnim = new[] { Placeholders.Sprite("Handgun_Empty"), Placeholders.Sprite("Handgun") };
            // By Bullet's parameters, speed 80, radius 0.4 and fly time 0.6, typed as firearm
            // damage. The launcher keeps damage 0; bulletDamage below holds 10.
            d.bullet = Launcher("HandgunShot", Bullet("HandgunBullet", 80f, 0.4f, 0.6f, DamageType.Firearm));
            d.gunFire = Effect("HandgunFire", 0.1f);
            d.fireMode = 1;
            d.ammoCost = 1;
            d.ammoRoom = 12;
            d.canReload = true;
            d.reloadTime = 1.2f;
            d.chargeTime = 0.6f;
            d.minChargeTime = 0.3f;
            d.fireCDMx = 0.25f;
            d.burstCount = 3;
            d.burstCDMx = 0.08f;
            d.fireRandomRange = 2f;
            d.multibullets = 1;
            d.shockDr = 5f;
            d.shockDis = 0.2f;
            d.damageType = DamageType.Firearm;
            d.bulletDamage = 10;
            d.strkRt = 5f;
            d.strkAmt = 1.5f;
            d.fireValue = 2f;
            d.flyTimeScale = 1f;
            d.bulletSpeedScale = 1f;
            d.fireAudio = new[] { Clip("HandgunFire") };
            d.chargeStartAudio = Clip("ChargeStart");
            d.chargeEndAudio = Clip("ChargeEnd");
            d.standFireClip = Anim("Handgun_StandFire", 0.2f);
            d.moveFireClip = Anim("Handgun_MoveFire", 0.2f);
            d.idleClip = Anim("Handgun_Idle", 1f, true);
            d.chargeClip = Anim("Handgun_Charge", 0.5f);
            d.reloadClip = Anim("Handgun_Reload", 0.5f);
            // Empty arrays rather than null, so the handgun has no intrinsic or initial mods.
            d.intrinsicMods = new WeaponModSO[0];
            d.initialMods = new WeaponModSO[0];
            return d;
        }

        /// <summary>A shot: the world's emitter group (WorldEnemies.Launcher), not a mad hit, with the group's damage.</summary>
        static GameObject Launcher(string name, GameObject bullet, int damage = 0)
        {
            // Builds on WorldEnemies' launcher and bullet, then overrides the group's mad-hit flag
            // and damage; damage defaults to 0.
            var group = WorldEnemies.Launcher(name, bullet).GetComponent<BulletsCreate>();
            group.isMadHit = -1;
            group.Damage = damage;
            return group.gameObject;
        }

        /// <summary>The world's pooled bullet (WorldEnemies.Bullet) with a light push, a short pool time and the hero's damage type.</summary>
        public static GameObject Bullet(string name, float speed, float radius, float flyTime, DamageType type)
        {
            // Every hero bullet gets the same push (0.05) and pool time (0.3); only the damage
            // type varies.
            var b = WorldEnemies.Bullet(name, speed, radius, flyTime).GetComponent<Bullet_Basic>();
            b.pushForce = 0.05f;
            b.inPoolTime = 0.3f;
            b.damageType = type;
            return b.gameObject;
        }

        /// <summary>
        /// Keyed by name only: the first call fixes the lifetime. SkillMuzzle is requested by five
        /// skills but built once with life 0.1.
        /// </summary>
        static GameObject Effect(string name, float life = 0.5f) => Once(name, () =>
        {
            var go = Prefab(name, typeof(SpriteRenderer), typeof(RecyclableObject), typeof(FxLifeTime));
            go.GetComponent<FxLifeTime>().lifeTime = life;
            return go;
        });

        /// <summary>The heart an execution may drop (SlashManager.healHeart): thrown, then pulled to the hero, healing through a buff.</summary>
        static GameObject Heart() => Once("ExecuteHeart", () =>
        {
            // The heart is thrown by Throw_Basic (the arc drawn on the Shape child), is pulled in
            // by DropItemController within 5 units, and HeartPickup heals 10 through the
            // HealthBuff prefab.
            var go = Prefab("ExecuteHeart", typeof(DropItemController), typeof(HeartPickup), typeof(Throw_Basic), typeof(Rigidbody2D),
                typeof(CircleCollider2D), typeof(RecyclableObject), typeof(SpriteRenderer));
            // Item layer, the same one MagneticOverload and the scrap-storm buff use as their item
            // mask.
            go.layer = Layer("Item");
            go.GetComponent<Rigidbody2D>().gravityScale = 0f;
            go.GetComponent<CircleCollider2D>().isTrigger = true;
            go.GetComponent<CircleCollider2D>().radius = 0.5f;
            var d = go.GetComponent<DropItemController>();
            d.disableAdhesionTime = 0.5f;
            d.searchRadius = 5f;
            d.acceleration = 5f;
            d.maxSpeed = 60f;
            d.minDistanceToDestroy = 1f;
            var t = go.GetComponent<Throw_Basic>();
            t.transObj = SceneBuilder.Child(go, "Shape");
            t.simuG = 60f;
            t.heightVelocity = 15f;
            t.k = new Vector2(0.3f, 0.5f);
            t.stopV = 1f;
            t.groundDrag = 3f;
            var h = go.GetComponent<HeartPickup>();
            h.dropScr = d;
            h.healthValue = 10;
            h.healingBuffPrefab = SceneBuilder.BuffPrefabs["HealthBuff"];
            return go;
        });

        // ---------------- buffs ----------------
        static T Buff<T>(string key, string id, float duration, Action<T> setup = null, bool negative = false) where T : Basic_Buff
        {
            // Every buff is a shelf prefab registered under key. key is also the prefab's name and
            // the lookup name for Gpc, the skills and other buffs; buffId is a separate string.
            var go = Prefab(key, typeof(T));
            var b = go.GetComponent<T>();
            b.buffId = id;
            b.duration = duration;
            // Defaults come first and setup runs after, so a setup can replace Modifiers or any of
            // these values.
            b.fadeOutLeadTime = 0.1f;
            b.isNegative = negative;
            b.Modifiers = new StatModifier[0];
            b.root = SceneBuilder.Child(go, "Fx").transform;
            setup?.Invoke(b);
            // A repeated key overwrites the earlier entry, and only the last prefab stays in the
            // dictionary.
            SceneBuilder.BuffPrefabs[key] = go;
            return b;
        }

        static StatModifier Mod(StatType stat, ModifierType type, float value) => new StatModifier { TargetStat = stat, Type = type, Value = value };

        /// <summary>
        /// Order matters. FreezeBuff must exist before the slow buff that names it as its synergy
        /// prefab, and ValueBuff_FreezeLowSpeed before the frost aura, which looks it up in
        /// BuffPrefabs.
        /// </summary>
        static void Buffs()
        {
            // Mask of the "Alive" layer, used by the burning, lightning and frost-aura buffs to
            // find targets.
            int alive = LayerMask.GetMask("Alive");
            Buff<InvincibleBuff>("InvincibleBuff", "Invincible", 0.3f);
            Buff<HealthBuff>("HealthBuff", "Heal", 0.1f, b => b.healthToRestore = 10);
            Buff<ArmorBuff>("ArmorBuff", "Armor", 0.1f, b => b.armorToRestore = 1);
            Buff<AddAmmoBuff>("AddAmmoBuff", "AddAmmo", 0.1f, b => { b.ammoRestore = 25; b.coinRestore = 1; });
            Buff<BurningBuff>("BurningBuff", "BurningDeBuff", 3f, b => { b.damagePerTick = 5; b.tickInterval = 1f; b.spreadRadius = 3f; b.targetLayerMask = alive; }, true);
            // Kept in a local because the slow buff below points its synergy at this prefab
            // directly.
            var freeze = Buff<FreezeBuff>("FreezeBuff", "FreezeDebuff", 1.5f, b => { b.bossFreezeTime = 1f; b.heroFreezeTime = 0.5f; }, true);
            // The slow multiplies SpeedRate by 0.7 and stacks up to 3. At 3 stacks
            // (synergyStackThreshold) it calls in the FreezeBuff prefab.
            Buff<ValueBuff>("ValueBuff_FreezeLowSpeed", "FreezeLowSpeedBuff", 2f, b =>
            {
                b.stackingBehavior = Basic_Buff.StackingBehavior.Stackable;
                b.MaxStacks = 3;
                b.Modifiers = new[] { Mod(StatType.SpeedRate, ModifierType.PercentMultiply, 0.7f) };
                b.applySynergyBuff = true;
                b.synergyBuffPrefab = freeze.gameObject;
                b.synergyStackThreshold = 3;
            }, true);
            Buff<LightningBuff>("LightningBuff", "Lightning", 0.5f, b =>
            {
                // Lightning hits 10% of current health and has up to 3 jumps within 12 units. It
                // uses damage decay 0.9, and each application is independent rather than stacking.
                b.currentHealthDamagePercent = 0.1f; b.jumpsLeft = 3; b.damageDecay = 0.9f; b.spreadRadius = 12f; b.targetLayerMask = alive;
                b.stackingBehavior = Basic_Buff.StackingBehavior.Independent;
            }, true);
            Buff<NucDebuff>("NucDebuff", "NucDebuff", 6f, b => { b.damagePerStack = 5; b.tickInterval = 2f; b.MaxStacks = 5; }, true);
            Buff<Buff_FadingForce>("Buff_FadingForce", "Force", 0.25f, b => { b.allowedTargetState = Basic_Buff.TargetStateCondition.Both; b.startForceMagnitude = 20f; });
            Buff<ValueBuff>("ValueBuff_LevelUp", "LevelUp", 1.5f);
            // The chop slow multiplies speed by 0.6 for 0.3 s. The cyclone speed buff below adds
            // 30 as a percent, for the cyclone skill's speedBuff.
            Buff<ValueBuff>("ValueBuff_ChopSlow", "ChopSlow", 0.3f, b => b.Modifiers = new[] { Mod(StatType.SpeedRate, ModifierType.PercentMultiply, 0.6f) });
            Buff<ValueBuff>("ValueBuff_CycloneSpeed", "CycloneSpeed", 3f, b => b.Modifiers = new[] { Mod(StatType.SpeedRate, ModifierType.PercentAdd, 30f) });
            // Registered under the bare key "ValueBuff" with id "Haste". It stacks to 3, each
            // stack adding 2 flat MoreSpeed and 10 percent AtkTotalRate.
            Buff<ValueBuff>("ValueBuff", "Haste", 4f, b =>
            {
                b.stackingBehavior = Basic_Buff.StackingBehavior.Stackable;
                b.MaxStacks = 3;
                b.Modifiers = new[] { Mod(StatType.MoreSpeed, ModifierType.FlatAdd, 2f), Mod(StatType.AtkTotalRate, ModifierType.PercentAdd, 10f) };
            });
            // The roll buff's target layer is "Unbeatable"; HeroSkill_Roll takes this prefab as
            // its buff.
            Buff<RollBuff>("RollBuff", "Roll", 0.4f, b => b.targetLayer = LayerMask.GetMask("Unbeatable"));
            Buff<InfiniteAmmoBuff>("InfiniteAmmoBuff", "FullFire", 6f, b => b.Modifiers = new[] { Mod(StatType.WeaponSpeedRate, ModifierType.PercentMultiply, 1.5f) });
            Buff<ParryBuff>("ParryBuff", "Parry", 0.8f, b => { b.parryRadius = 3f; b.audioClip = Clip("Parry"); });
            Buff<ParryRefreshBuff>("ParryRefreshBuff", "ParryRefresh", 3f, b =>
            {
                // Parries within 3 units, looking for objects on the "Bullet" layer.
                // skillIndexToRefresh 0 points at the first skill slot, the Skill1 one.
                b.parryRadius = 3f; b.bulletLayer = LayerMask.GetMask("Bullet"); b.explosionVFXPrefab = Effect("ParryBurst", 0.3f);
                b.parrySFX = Clip("ParryRefresh"); b.skillIndexToRefresh = 0; b.refreshSeconds = 999f;
            });
            Buff<Buff_BladeLock>("Buff_BladeLock", "BladeLock", 3f);
            // The scrap-storm buff pulls items on the Item layer within 12 units for 10 s;
            // HeroSkill_ScrapStorm holds this prefab.
            Buff<Buff_ScrapStorm>("Buff_ScrapStorm", "ScrapStorm", 10f, b => { b.attractionRadius = 12f; b.itemLayer = LayerMask.GetMask("Item"); });
            Buff<Buff_FrostAura_Hero>("Buff_FrostAura_Hero", "FrostAura", 5f, b =>
            {
                // The aura reapplies the freeze-slow prefab every 0.2 s within 6 units;
                // targetBuffID matches that prefab's buffId "FreezeLowSpeedBuff".
                b.enemyDebuffPrefab = SceneBuilder.BuffPrefabs["ValueBuff_FreezeLowSpeed"]; b.targetBuffID = "FreezeLowSpeedBuff";
                b.auraRadius = 6f; b.targetLayerMask = alive; b.tickInterval = 0.2f;
            });
            Buff<Buff_ArrowRain>("Buff_ArrowRain", "ArrowRain", 3f, b =>
            {
                b.radius = 12f; b.wavesPerSecond = 4f;
                // The arrow-rain launcher carries damage 8, unlike the chop and handgun launchers.
                b.arrowRainPrefab = Launcher("ArrowRain", Bullet("ArrowRainBullet", 1f, 2f, 0.15f, DamageType.Firearm), 8);
            });
            // Along with the buffs marked negative below, it is flagged negative through the last
            // argument.
            Buff<Buff_RebelConversion>("Buff_RebelConversion", "Rebel", 5f, b => b.convertedTeam = 1, true);
            Buff<ImpactStunBuff>("ImpactStunBuff", "ImpactStun", 0.8f, null, true);
            Buff<ParalysisBuff>("ParalysisBuff", "Paralysis", 2f, b => { b.tickInterval = 0.5f; b.damagePercent = 0.05f; b.stunDuration = 0.1f; }, true);
            Buff<WeakDebuff>("WeakDebuff", "Weak", 3f, null, true);
            // relic buffs: their first modifier carries the relic's number (heal, ammo share, interest share); Lucky is read by nothing else
            Buff<RelicBuff_MeatCan>("RelicBuff_MeatCan", "MeatCan", -1f, b => b.Modifiers = new[] { Mod(StatType.Lucky, ModifierType.FlatAdd, 10f) });
            Buff<RelicBuff_AmmoBox>("RelicBuff_AmmoBox", "AmmoBox", -1f, b => b.Modifiers = new[] { Mod(StatType.Lucky, ModifierType.FlatAdd, 0.2f) });
            Buff<RelicBuff_InvestmentAgreement>("RelicBuff_InvestmentAgreement", "Investment", -1f,
                b => b.Modifiers = new[] { Mod(StatType.Lucky, ModifierType.FlatAdd, 0.05f) });
        }

        // ---------------- the twelve hero skills ----------------
        static T Skill<T>(int nameID, float cd, Action<T> setup) where T : SkillBase
        {
            // The asset's name is its class name, and that name is the HeroSkills key Build uses
            // to pick each hero's two skills.
            var s = ScriptableObject.CreateInstance<T>();
            s.name = typeof(T).Name;
            s.nameID = nameID;
            s.icon = Placeholders.Sprite(s.name + "_Icon");
            s.actionAudio = Clip(s.name + "_Cast");
            // Three cooldowns shrinking with level: cd 20 gives {20, 16, 12}, cd 2 gives {2, 1.6,
            // 1.2}.
            s.cdTime = new[] { cd, cd * 0.8f, cd * 0.6f };
            // setup runs after the shared defaults, so it may override icon, audio or cdTime.
            setup(s);
            SceneBuilder.HeroSkills[s.name] = s;
            return s;
        }

        /// <summary>A skill's own shot: skills that fire without a weapon leave the damage the prefab carries.</summary>
        static GameObject SkillShot(string name, float speed = 70f) => Launcher(name, Bullet(name + "Bullet", speed, 0.6f, 0.6f, DamageType.Energy), 15);

        /// <summary>
        /// Runs after Buffs, since skills take buff prefabs from BuffPrefabs, and before the
        /// heroes. Each of the twelve skills is made once and shared by every hero.
        /// </summary>
        static void Skills()
        {
            var b = SceneBuilder.BuffPrefabs;
            // nameIDs run 2101 to 2112. Hero subtracts 2000 for the hero-select string numbers.
            Skill<HeroSkill_Roll>(2101, 2f, s =>
            {
                s.dashAudio = new[] { Clip("RollDash") }; s.canMoveTime = 0.4f; s.rollSpd = 40f; s.buff = b["RollBuff"];
                s.rollVFX = Effect("RollDust", 0.3f); s.rollClip = Anim("Skill_Roll", 0.4f);
            });
            Skill<HeroSkill_FullFire_Refactored>(2102, 20f, s =>
            {
                s.fullFireBuffPrefab = b["InfiniteAmmoBuff"]; s.ammoRate = 1f; s.skillTime = 6f; s.skillAudio = Clip("FullFire");
                s.castAnimation = Anim("Skill_FullFire", 0.3f); s.castDuration = 0.3f;
            });
            Skill<HeroSkill_RaiseShield>(2103, 3f, s =>
            {
                s.minDuration = 0.2f; s.maxDuration = 0.8f; s.raiseShieldAnimation = Anim("Skill_RaiseShield", 0.8f); s.invincibleBuffPrefab = b["ParryBuff"];
            });
            Skill<HeroSkill_DemonSlayerSlash>(2104, 25f, s =>
            {
                s.skillAnimation = Anim("Skill_DemonSlayer", 0.4f); s.invincibleBuffPrefab = b["InvincibleBuff"]; s.duration = 5f; s.empoweredSlashArea = 80f;
            });
            Skill<HeroSkill_TimeStop>(2105, 30f, s =>
            {
                s.stopDuration = 3f; s.timeScaleAmount = 0.1f; s.castLockDuration = 0.3f; s.invincibleBuffPrefab = b["InvincibleBuff"];
                s.castAnimation = Anim("Skill_TimeStop", 0.3f); s.timeStopSFX = Clip("TimeStop");
            });
            Skill<HeroSkill_FireShot>(2106, 4f, s =>
            {
                s.fireClip = Anim("Skill_FireShot", 0.2f); s.fireSFX = Clip("FireShot"); s.bulletPrefab = SkillShot("FireShotShot");
                s.muzzleVFX = Effect("SkillMuzzle", 0.1f); s.burstCount = 3; s.fireInterval = 0.1f; s.actionDuration = 0.4f;
            });
            Skill<HeroSkill_ArmorBurst>(2107, 5f, s =>
            {
                s.armorCost = 1; s.lowArmorSFX = Clip("LowArmor"); s.fireClip = Anim("Skill_ArmorBurst", 0.2f); s.fireSFX = Clip("ArmorBurst");
                s.bulletPrefab = SkillShot("ArmorBurstShot"); s.muzzleVFX = Effect("SkillMuzzle", 0.1f);
                s.smallFireBulletPrefab = SkillShot("SmallFireShot"); s.smallFireSFX = Clip("SmallFire");
            });
            Skill<HeroSkill_CycloneBurst>(2108, 15f, s =>
            {
                s.speedBuff = b["ValueBuff_CycloneSpeed"]; s.buffDuration = 3f; s.rounds = 1f; s.totalDuration = 1f; s.fireInterval = 0.1f;
                s.bulletPrefab = SkillShot("CycloneShot"); s.muzzleVFX = Effect("SkillMuzzle", 0.1f); s.fireSFX = Clip("Cyclone");
            });
            Skill<HeroSkill_DashFire>(2109, 4f, s =>
            {
                s.recoilForce = 3000f; s.lockDuration = 0.05f; s.bulletPrefab = SkillShot("DashFireShot"); s.muzzleVFX = Effect("SkillMuzzle", 0.1f);
                s.fireSFX = Clip("DashFire"); s.fireInterval = 0.12f;
            });
            Skill<HeroSkill_DashThenShootVFX>(2110, 5f, s =>
            {
                s.fireClip = Anim("Skill_DashShoot", 0.3f); s.dashVFX = Effect("DashFx", 0.3f); s.bulletPrefab = SkillShot("DashShootShot");
                s.shootEffectPrefab = Effect("DashShootFx", 0.2f); s.fireSFX = Clip("DashShoot"); s.muzzleFlash = Effect("SkillMuzzle", 0.1f);
                s.dashForce = 4000f; s.dashDuration = 0.2f; s.shootCount = 3; s.fireInterval = 0.08f;
            });
            Skill<HeroSkill_MagneticOverload>(2111, 8f, s =>
            {
                s.fireClip = Anim("Skill_Magnetic", 0.3f); s.fireSFX = Clip("Magnetic"); s.itemLayer = LayerMask.GetMask("Item");
                s.castVFX = Effect("MagneticFx", 0.3f); s.searchRadius = 15f; s.actionDuration = 0.4f;
            });
            Skill<HeroSkill_ScrapStorm>(2112, 20f, s =>
            {
                s.fireClip = Anim("Skill_ScrapStorm", 0.3f); s.startAudio = Clip("ScrapStorm"); s.buffPrefab = b["Buff_ScrapStorm"];
                s.actionDuration = 0.4f; s.skillDuration = 8f;
            });
        }

        static IEnumerable<AnimationClip> ClipsOf(object o)
        {
            // Reads fields of the object's runtime type whose type is exactly AnimationClip,
            // skipping unset ones; clip arrays and lists are not collected.
            foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.FieldType == typeof(AnimationClip) && f.GetValue(o) is AnimationClip c && c != null) yield return c;
        }

        // ---------------- the shelf ----------------
        static GameObject Once(string key, Func<GameObject> make)
        {
            // Unity's overloaded != null also treats a destroyed cached object as missing, so it
            // is rebuilt rather than returned.
            if (made.TryGetValue(key, out var go) && go != null) return go;
            // Stores and returns the new object in one step; make runs only on a cache miss.
            return made[key] = make();
        }

        static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            // Parenting to the shelf without keeping world position leaves the prefab at the
            // shelf's origin and inactive in the hierarchy.
            go.transform.SetParent(shelf.transform, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        static GameObject UIPrefab(string name, params Type[] components)
        {
            // UI prefabs start with a RectTransform so layout groups can place their copies.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(shelf.transform, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>Placeholder art and sound for the shelf's scripts; their prefab slots left unset stay empty.</summary>
        static void FillShelf()
        {
            // Only fields declared in the game's own assembly are filled, so fields inherited from
            // Unity's MonoBehaviour are left alone.
            var game = typeof(GameProgressControll).Assembly;
            // includeInactive is needed because the whole shelf is inactive; without it no
            // component would be found.
            foreach (var mb in shelf.GetComponentsInChildren<MonoBehaviour>(true))
                for (var t = mb.GetType(); t != null && t.Assembly == game; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Follows Unity's serialization rule: public or [SerializeField] fields,
                        // minus [NonSerialized]. DeclaredOnly keeps each class in the base-type
                        // walk from seeing its parents' fields twice.
                        if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || f.IsNotSerialized) continue;
                        // Fields already set are kept; an empty or destroyed reference counts as
                        // unset through Unity's overloaded null check.
                        if (f.GetValue(mb) is UnityEngine.Object o && o != null) continue;
                        // Only fields typed exactly AudioClip, Sprite or Material get filled,
                        // named after the field. GameObject slots and arrays stay as they are.
                        if (f.FieldType == typeof(AudioClip)) f.SetValue(mb, Clip(f.Name));
                        else if (f.FieldType == typeof(Sprite)) f.SetValue(mb, Placeholders.Sprite(f.Name));
                        else if (f.FieldType == typeof(Material)) f.SetValue(mb, Placeholders.Material(f.Name));
                    }
        }
    }
}
