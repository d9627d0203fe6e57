// The start's stand-in for the in-run part of the scene: the event manager of a run (InGameEvents),
// the in-run canvas under the InGame root (HUD of each player, damage numbers, HP bars, boss panel,
// pause menu, game-over screen, level-up cards, tutorial UI, growth panels), the hit stop and audio
// links on the managers, the level-up perk cards (one prefab per mutation skill) and the voice
// clips the bosses and the merchant load by address.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Play.SceneBuilder;

namespace Play
{
    public static partial class SceneBuilder
    {
        // ---------------- hand-offs (read by the other areas) ----------------
        public static InGameEvents InGameEventsScr;
        public static InGameUIManager InGameUI;
        public static UpgradeManager UpgradeMng;
        public static TutorialManager TutorialMng;
        /// <summary>The pause menu root, and the roots the Items area fills with weapon-mod slots (one per weapon entry).</summary>
        public static GameObject PauseMenu;
        public static GameObject[] PauseWeaponSlotRoots;
        /// <summary>Tutorial spawns: the World area sets these in its build (it runs before this one).</summary>
        public static GameObject TutorialSmallSoldier, TutorialFatSoldier, TutorialBug, TutorialOldSoldier,
            TutorialOldSoldierInvincible, TutorialChest, TutorialPortal, TutorialPortalOut;
        /// <summary>The level-up card prefab of each mutation skill, by class name (Skill_Rebirth ...).</summary>
        public static readonly Dictionary<string, GameObject> PerkPrefabs = new Dictionary<string, GameObject>();
        /// <summary>Voice lines (base names) registered under the BossVoice addresses; the merchant's are given to the Items area.</summary>
        public static readonly string[] BossVoiceNames = { "Boss_Intro", "Boss_Skill", "Boss_Phase", "Boss_Death", "Boss_Executed" };
        public static readonly string[] MerchantVoiceNames = { "Merchant_Hello", "Merchant_Thanks", "Merchant_NoMoney", "Merchant_Bye" };

        static partial void BuildInGame() => InGameParts.Build();
    }

    /// <summary>The builders of the in-run part of the scene.</summary>

    static class InGameParts
    {
        const string VoicePath = "Assets/_GameAssets/_Audio/SFX/Unit/Enemy/BossVoice/";

        public static void Build()
        {
            relicIconPrefab = tipPrefab = null;
            shelf = new GameObject("InGamePrefabs");
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
            var events = Root("InGameEvents", true, typeof(InGameEvents), typeof(InGameLogDisplay));
            var ev = InGameEventsScr = events.GetComponent<InGameEvents>();
            Gpc.inGameEvents = ev;
            ev.playerInputActions = Gpc.playerInput.actions;
            if (Gpc.mapCreator != null) Gpc.mapCreator.inGameScr = ev;
            Gpc.audioManager.GetComponent<HitStopController>().ingameEvent = ev;
            WireAudio();

            // ---- the in-run canvas ----
            var canvasGo = UI(Gpc.inGameRoot, "InGameCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = InGameCanvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.worldCamera = UICamera;
            ev.inGameCanvas = (RectTransform)canvasGo.transform;

            var ui = InGameUI = canvasGo.AddComponent<InGameUIManager>();
            ev.inGameUI = ui;
            ui.canvas = canvas;
            ui.canvasRectTransform = ev.inGameCanvas;

            // The fight overlay (stage and time): the game hides it for loading, upgrades and pauses and shows it
            // again only when those close, so the players' HUD blocks sit beside it on the canvas.
            var fight = ev.FightUI = UI(canvasGo, "FightUI");
            ui.stageAndTime = Label(fight, "StageAndTime");
            ui.FPSText = Label(fight, "FPSText");
            ui.crosshair = Rt(fight, "UICrosshair");
            ui.playInGameInfos = new[] { PlayerHud(canvasGo, 0), PlayerHud(canvasGo, 1) };
            ui.damageTextRoot = Rt(canvasGo, "DamageTextRoot");
            ui.rewardUIRoot = Rt(canvasGo, "RewardUIRoot");
            ui.rewardUIRoot.gameObject.SetActive(false);

            var stageShow = UI(canvasGo, "StageShow");
            ui.stageShowText = Label(stageShow, "StageShowText");
            ui.stageShowText.raycastTarget = false;     // the stage's title takes no clicks
            ui.stageShowManager = MenuAnim(stageShow, "StageShow");

            // boss panel, KO banner
            var boss = ui.bossUIObj = UI(canvasGo, "BossUI", typeof(BossUIManager));
            ui.bossUIScr = boss.GetComponent<BossUIManager>();
            ui.BossText = Ltt(boss, "BossText");
            ui.BossSprite = UI<Image>(boss, "BossSprite");
            boss.SetActive(false);
            ui.BossKOUI = UI(canvasGo, "BossKOUI", typeof(CanvasGroup));
            Label(ui.BossKOUI, "KOText", "K.O.");
            ui.BossKOUI.SetActive(false);

            // prefabs: HP bars and floating texts
            ui.enemyHpBar = HpBarPrefab("EnemyHPBar", false);
            ui.heroHpBar = HpBarPrefab("HeroHPBar", true);
            ui.damageText = FloatTextPrefab("DamageText");
            ui.damageTextStrike = FloatTextPrefab("DamageTextStrike");
            ui.slowText = FloatTextPrefab("SlowText");
            ui.normalText = FloatTextPrefab("NormalText");

            // the camp's growth panels (the Menu area builds them under the InGame root)
            var panels = Gpc.inGameRoot.GetComponentsInChildren<BuildingUIPanelController>(true);
            ui.skillGrowthPanel = panels.FirstOrDefault(p => p.name == "SkillTreePanel");
            ui.weaponUpgradePanel = panels.FirstOrDefault(p => p.name == "WarehousePanel");
            ui.relicUpgradePanel = panels.FirstOrDefault(p => p.name == "RelicResearchPanel");

            BuildUpgradeUI(canvasGo, ev);
            BuildPauseMenu(canvasGo, ev);
            BuildGameOver(canvasGo, ev);

            ev.SkillUI = UI(canvasGo, "SkillUI");
            ev.SkillUI.SetActive(false);
            var bossIntro = UI(canvasGo, "BossIntroUI");
            ev.bossIntroUI = MenuAnim(bossIntro, "BossIntro");
            bossIntro.SetActive(false);

            BuildTutorial(canvasGo);
            RegisterVoices();
            FillShelf();
        }

        // ---------------- audio ----------------
        /// <summary>AudioManager's roots (the Music and Sound children of Managers) and the silent fallback source.</summary>
        static void WireAudio()
        {
            var am = Gpc.audioManager;
            am.musicRoot = am.transform.Find("Music").gameObject;
            am.soundRoot = am.transform.Find("Sound").gameObject;
            am.emptySource = Child(am.gameObject, "EmptySource", typeof(AudioSource)).GetComponent<AudioSource>();
            am.emptySource.playOnAwake = false;
        }

        /// <summary>
        /// The voice clips BossVoice and MerchantVoice load by address: the base file and the _EN one, each
        /// clip named as the line (it is played by that name from the "Sound" label). The lines are those
        /// the voices already made name (the bosses of the World area), those given to voices with none,
        /// and MerchantVoiceNames, for the merchant the Items area makes after this area.
        /// </summary>
        static void RegisterVoices()
        {
            var names = new HashSet<string>(BossVoiceNames.Concat(MerchantVoiceNames));
            foreach (var bv in Resources.FindObjectsOfTypeAll<BossVoice>())
            {
                if (bv.introAudioBaseNames == null || bv.introAudioBaseNames.Length == 0) bv.introAudioBaseNames = new[] { BossVoiceNames[0] };
                if (bv.phaseTransitionAudioBaseNames == null || bv.phaseTransitionAudioBaseNames.Length == 0) bv.phaseTransitionAudioBaseNames = new[] { BossVoiceNames[2] };
                if (bv.deathAudioBaseNames == null || bv.deathAudioBaseNames.Length == 0) bv.deathAudioBaseNames = new[] { BossVoiceNames[3] };
                if (bv.excutedAudioBaseNames == null || bv.excutedAudioBaseNames.Length == 0) bv.excutedAudioBaseNames = new[] { BossVoiceNames[4] };
                names.UnionWith(bv.introAudioBaseNames.Concat(bv.phaseTransitionAudioBaseNames).Concat(bv.deathAudioBaseNames).Concat(bv.excutedAudioBaseNames)
                    .Concat(bv.skillVoices.SelectMany(m => m.audioBaseNames ?? new string[0])));
            }
            foreach (var mv in Resources.FindObjectsOfTypeAll<MerchantVoice>())
                names.UnionWith(new[] { mv.openingLineAudioBaseNames, mv.purchaseSuccessAudioBaseNames, mv.purchaseFailAudioBaseNames, mv.departureAudioBaseNames }
                    .Where(a => a != null).SelectMany(a => a));
            foreach (var n in names)
            {
                Content.Add(VoicePath + n + ".WAV", Placeholders.Clip(n, 1.5f));
                Content.Add(VoicePath + n + "_EN.WAV", Placeholders.Clip(n + "_EN", 1.5f));
            }
        }

        // ---------------- HUD of one player ----------------
        static PlayInGameInfo PlayerHud(GameObject parent, int index)
        {
            var go = UI(parent, "P" + (index + 1) + "Info", typeof(PlayInGameInfo));
            var p = go.GetComponent<PlayInGameInfo>();
            var hp = UI(go, "HP");
            p.hpBack = Rt(hp, "HpBack");
            p.hpMask = Rt(hp, "HpMask");
            p.hpWhite = Rt(p.hpMask.gameObject, "HpWhite");
            p.hpContent = Rt(p.hpMask.gameObject, "HpContent");
            p.armorBack = Rt(hp, "ArmorBack");
            p.armorContent = Rt(hp, "ArmorContent");
            p.hpBlack = Rt(hp, "HpBlack");
            p.hpLText = Ltt(hp, "HpText");
            p.hpText = p.hpLText.GetComponent<Text>();
            p.hpTextRect = (RectTransform)p.hpText.transform;

            var weapons = UI(go, "Weapons");
            p.weaponImage = new Image[3];
            p.ammoText = new Text[3];
            for (int i = 0; i < 3; i++)
            {
                p.weaponImage[i] = UI<Image>(weapons, "WeaponImage" + i);
                p.ammoText[i] = Label(weapons, "AmmoText" + i);
            }
            p.ammoUI = new PlayInGameInfo.AmmoUI[2];
            for (int i = 0; i < 2; i++)
                p.ammoUI[i] = new PlayInGameInfo.AmmoUI { imageBack = UI<Image>(weapons, "AmmoBack" + i), image = UI<Image>(weapons, "Ammo" + i) };

            var lv = UI(go, "Level");
            p.lvText = Label(lv, "LvText", "1");
            p.LvNumber = Number(lv, "LvNumber", p.lvText);
            p.expBar = UI<Image>(lv, "ExpBar");

            var slash = UI(go, "Slash");
            p.slashCross = Rt(slash, "SlashCross");
            p.slashEnergy = Label(slash, "SlashEnergy");
            p.slashEnergyUI = Rt(slash, "SlashEnergyUI");
            p.swordUI = Rt(slash, "SwordUI");
            p.swordUIGreen = UI<Image>(p.swordUI.gameObject, "SwordGreen");
            p.swordUIRed = UI<Image>(p.swordUI.gameObject, "SwordRed");
            p.swordCircle = UI<Image>(p.swordUI.gameObject, "SwordCircle");

            p.coin = Label(go, "Coin", "0");
            var items = UI(go, "Items");
            p.itemUI = new PlayerUIManager.ItemUI[3];
            for (int i = 0; i < 3; i++)
            {
                var slot = UI(items, "ItemSlot" + i);
                p.itemUI[i] = new PlayerUIManager.ItemUI { container = slot, image = UI<Image>(slot, "Icon"), name = Label(slot, "Name"), ctrlText = Label(slot, "Keys") };
            }

            // crosshair with its reload ring, the execution frame, the combo counter
            var cross = UI(go, "Crosshair", typeof(CrossHairPlay), typeof(ReloadProgressUI));
            p.crosshair = (RectTransform)cross.transform;
            p.crossHairPlay = cross.GetComponent<CrossHairPlay>();
            p.crossHairPlay.idleClip = Placeholders.Anim("Crosshair_Idle", 0.5f, true);
            p.crossHairPlay.shootClip = Placeholders.Anim("Crosshair_Shoot", 0.1f);
            p.crossHairPlay.animator = AnimatorWith(cross, p.crossHairPlay.idleClip, p.crossHairPlay.shootClip);
            var reload = p.crossHairPlay.myReloadSrc = cross.GetComponent<ReloadProgressUI>();
            reload.crosshairRootObj = UI(cross, "CrossGraphic", typeof(Image));
            reload.reloadRootObj = UI(cross, "ReloadRoot");
            reload.reloadFillImage = UI<Image>(reload.reloadRootObj, "ReloadFill");
            reload.reloadRootObj.SetActive(false);
            reload.slashImage = UI(cross, "SlashImage", typeof(Image));
            reload.slashImage.SetActive(false);
            p.slashcrosshair = Rt(go, "SlashCrosshair");

            var combo = UI(go, "SlashCombo", typeof(SlashComboUIMng));
            var cm = p.slashComboUIMng = combo.GetComponent<SlashComboUIMng>();
            cm.Root = UI(combo, "Root");
            cm.textShower = Ltt(cm.Root, "ComboText");
            cm.show = Placeholders.Anim("Combo_Show", 0.3f);
            cm.newNumber = Placeholders.Anim("Combo_New", 0.2f);
            cm.fade = Placeholders.Anim("Combo_Fade", 0.3f);
            cm.animator = AnimatorWith(combo, cm.show, cm.newNumber, cm.fade);

            p.skillHUD = UI(go, "SkillHUD", typeof(Image), typeof(SkillHUDManager)).GetComponent<SkillHUDManager>();
            p.skillHUD.skillHUDPrefab = UIPrefab("SkillOneHUD", typeof(SkillOneHUD));
            p.relicHUD = UI(go, "RelicHUD", typeof(Image), typeof(RelicHUDManager)).GetComponent<RelicHUDManager>();
            p.relicHUD.relicHUDPrefab = RelicIconPrefab();
            go.SetActive(false);
            return p;
        }

        // ---------------- level-up cards ----------------
        static void BuildUpgradeUI(GameObject canvasGo, InGameEvents ev)
        {
            var up = ev.UpgradeUI = UI(canvasGo, "UpgradeUI", typeof(UpgradeManager));
            var mng = UpgradeMng = ev.upgradeManager = Gpc.upgradeManager = up.GetComponent<UpgradeManager>();
            ev.UpUIAnima = MenuAnim(up, "UpgradeUI");
            mng.titleText = Label(up, "Title");
            mng.lvText = Label(up, "Level");
            mng.hero1Image = UI<Image>(up, "Hero1Image");
            mng.hero2Image = UI<Image>(up, "Hero2Image");
            mng.strainSprite = new[] { Placeholders.Sprite("Strain_Red"), Placeholders.Sprite("Strain_Blue"), Placeholders.Sprite("Strain_Green") };
            var reroll = ButtonOn(up, "RerollButton", () => mng.MoneyFreshPool());
            ((RectTransform)reroll.transform).anchoredPosition = new Vector2(0f, -350f);
            mng.FreshText = Label(reroll.gameObject, "RerollText");
            mng.skillPannels = new SkillPannel[3];
            for (int i = 0; i < 3; i++) mng.skillPannels[i] = Card(up, i, mng);
            up.SetActive(false);
            BuildPerks();
        }

        static SkillPannel Card(GameObject parent, int i, UpgradeManager mng)
        {
            var go = UI(parent, "SkillCard" + i, typeof(Image), typeof(Button), typeof(SkillPannel), typeof(InstantButtonTrigger), typeof(ButtonManager));
            ((RectTransform)go.transform).anchoredPosition = new Vector2((i - 1) * 320f, 0f);   // the three cards side by side
            var trig = go.GetComponent<InstantButtonTrigger>();
            trig.normalClip = Placeholders.Anim("Card_Normal", 0.2f, true);
            trig.highlightedClip = Placeholders.Anim("Card_Highlighted", 0.2f, true);
            trig.selectedClip = Placeholders.Anim("Card_Selected", 0.3f);
            trig.buttonAnimator = AnimatorWith(go, trig.normalClip, trig.highlightedClip, trig.selectedClip, Placeholders.Anim("Normal"),
                Placeholders.Anim("Highlighted"), Placeholders.Anim("Pressed"), Placeholders.Anim("Selected"));
            var bm = go.GetComponent<ButtonManager>();
            bm.buttonTrigger = trig;
            bm.myAnimator = trig.buttonAnimator;
            var c = go.GetComponent<SkillPannel>();
            c.upgradeMng = mng;
            c.btm = bm;
            c.skillNameText = Ltt(go, "SkillName").GetComponent<Text>();
            c.levelText = Label(go, "LevelText");
            c.skillContentText = Ltt(go, "SkillContent").GetComponent<Text>();
            c.strainText = Label(go, "StrainText");
            c.skillIcon = UI<Image>(go, "SkillIcon");
            c.levelImage = Enumerable.Range(0, 3).Select(k => UI<Image>(go, "LevelPip" + k)).ToArray();
            c.levelOnImage = Placeholders.Sprite("LevelPip_On");
            c.levelOffImage = Placeholders.Sprite("LevelPip_Off");
            return c;
        }

        // ---------------- pause menu ----------------
        static void BuildPauseMenu(GameObject canvasGo, InGameEvents ev)
        {
            var pause = PauseMenu = ev.PausUI = UI(canvasGo, "PauseUI", typeof(CanvasGroup), typeof(HomeUIManager), typeof(PauseManager));
            var home = ev.pauseScr = pause.GetComponent<HomeUIManager>();
            var homeGo = UI(pause, "PauseHome", typeof(CanvasGroup));
            home.homeCanvasGroup = homeGo.GetComponent<CanvasGroup>();
            ButtonOn(homeGo, "ResumeButton", () => ev.PauseBack());
            var options = ButtonOn(homeGo, "OptionsButton", () => home.OpenOptionUI());
            home.homeOptionUi = options.gameObject;
            ButtonOn(homeGo, "SkillsButton", () => pause.GetComponent<PauseManager>().OpenskillPanelUI());
            ButtonOn(homeGo, "RestartButton", () => Gpc.Restart());
            ButtonOn(homeGo, "MenuButton", () => Gpc.InGameToMenu());
            MenuParts.Stack(homeGo);
            ((RectTransform)homeGo.transform).anchoredPosition = new Vector2(-300f, 0f);
            // The options in a run: the main menu's, on their own OptionManager (filled from the save when shown). On the
            // tabs Escape is the pause key, which the pause keeps from resuming while they are open (PauseBack).
            home.optionUI = UI(pause, "PauseOptions", typeof(CanvasGroup), typeof(OptionManager));
            options.gameObject.AddComponent<UIButtonMenuSwitcher>().firstButton = MenuParts.Options(Gpc, home.optionUI, home, cancelCloses: false);
            home.optionUI.SetActive(false);
            var pm = pause.GetComponent<PauseManager>();
            pm.skillPanel = UI(pause, "SkillPanel");
            ButtonOn(pm.skillPanel, "SkillPanelBack", () => pm.CloseskillPanelUI());
            pm.skillPanel.SetActive(false);

            // hero portrait, level, active skills
            var info = UI(pause, "CharacterInfo", typeof(PauseMenuCharacterInfo));
            var ci = ev.pauseMng = info.GetComponent<PauseMenuCharacterInfo>();
            ci.heroAvatarImage = UI<Image>(info, "Avatar");
            ci.heroAvatarImageBack = UI<Image>(info, "AvatarBack");
            ci.levelText = Label(info, "Level");
            ci.levelSpriteScr = Number(info, "LevelNumber", ci.levelText);
            ci.skillDisplays = Enumerable.Range(0, 2).Select(k => new PauseMenuCharacterInfo.SkillDisplayUI
            {
                skillIcon = UI<Image>(info, "Skill" + k + "Icon"),
                skillNameText = Ltt(info, "Skill" + k + "Name").GetComponent<Text>(),
                skillContentText = Ltt(info, "Skill" + k + "Content").GetComponent<Text>(),
            }).ToArray();

            // weapons, relics, mods in the backpack
            var overlay = Rt(pause, "WindowsContainer");
            var weapons = UI(pause, "Weapons");
            PauseWeaponSlotRoots = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                var w = UI(weapons, "Weapon" + i, typeof(PauseUI_Weapon)).GetComponent<PauseUI_Weapon>();
                w.number = i;
                w.spr = UI<Image>(w.gameObject, "Icon");
                w.wpName = Ltt(w.gameObject, "Name").GetComponent<Text>();
                w.slotsRoot = PauseWeaponSlotRoots[i] = UI(w.gameObject, "Slots");
            }
            var relics = UI(pause, "Relics", typeof(Relic_Display_Manager)).GetComponent<Relic_Display_Manager>();
            relics.relicIconPrefab = RelicIconPrefab();
            relics.container = relics.transform;
            relics.uiOverlayContainer = overlay;
            var mods = UI(pause, "Mods", typeof(WeaponMod_Display_Manager)).GetComponent<WeaponMod_Display_Manager>();
            // the mods in a row above the weapons' slots; each is selectable, so the pad's navigation reaches them
            MenuParts.Stack(mods.gameObject, row: true);
            ((RectTransform)mods.transform).anchoredPosition = new Vector2(200f, 100f);
            mods.modIconPrefab = UIPrefab("PauseWeaponModOne", typeof(Image), typeof(Selectable), typeof(PauseWeaponModOne));
            var modOne = mods.modIconPrefab.GetComponent<PauseWeaponModOne>();
            modOne.modImage = mods.modIconPrefab.GetComponent<Image>();
            modOne.countText = Label(mods.modIconPrefab, "Count");
            mods.tipPanelPrefab = TipPrefab();
            mods.container = mods.transform;
            mods.uiOverlayContainer = overlay;
            var skillOne = UIPrefab("PauseSkillOne", typeof(Image), typeof(PauseSkillOne)).GetComponent<PauseSkillOne>();
            skillOne.skillImage = skillOne.GetComponent<Image>();
            skillOne.levelImage = Enumerable.Range(0, 3).Select(k => UI<Image>(skillOne.gameObject, "Pip" + k)).ToArray();
            skillOne.tipPanelPrefab = TipPrefab();
            home.optionUI.transform.SetAsLastSibling();     // the options and the skill list open over the rest
            pm.skillPanel.transform.SetAsLastSibling();
            pause.SetActive(false);
        }

        static void BuildGameOver(GameObject canvasGo, InGameEvents ev)
        {
            var go = ev.GameOverMenu = UI(canvasGo, "GameOverMenu", typeof(GameOverUIManager));
            var g = go.GetComponent<GameOverUIManager>();
            g.loseTitle = Label(go, "LoseTitle", "Defeat").gameObject;
            g.winTitle = Label(go, "WinTitle", "Victory").gameObject;
            g.firstSelect = ButtonOn(go, "RestartButton", () => Gpc.Restart()).gameObject;
            ButtonOn(go, "MenuButton", () => Gpc.InGameToMenu());
            MenuParts.Stack(go);
            go.SetActive(false);
        }

        // ---------------- tutorial ----------------
        static void BuildTutorial(GameObject canvasGo)
        {
            var go = UI(canvasGo, "Tutorial", typeof(TutorialManager));
            var t = TutorialMng = Gpc.tutorialMng = go.GetComponent<TutorialManager>();
            t.tutorialUIParent = UI(go, "TutorialUI");
            t.infoPanel = UI(t.tutorialUIParent, "InfoPanel");
            t.tutorialInfoText = Label(t.infoPanel, "TutorialInfoText");
            t.speakTextRoot = UI(t.tutorialUIParent, "SpeakRoot");
            t.speakText = Label(t.speakTextRoot, "SpeakText");
            t.tabText = Label(t.tutorialUIParent, "TabText");
            t.tutorialUIParent.SetActive(false);
            var input = Gpc.playerInput.actions;
            t.pickItemAction = InputActionReference.Create(input.FindAction("Player/Option"));
            t.skipTextAction = InputActionReference.Create(input.FindAction("UI/Submit"));
            t.skipAllDialogues = true;
            t.tutorialSteps = new[]
            {
                Step(TutorialManager.TutorialTaskType.CompleteBasicMovement, 2, 0, 100101, input, "Player/Move"),
                Step(TutorialManager.TutorialTaskType.KillEnemyWithPistol, 1, 0, 100102, input, "Player/Fire"),
                Step(TutorialManager.TutorialTaskType.UseSkill, 2, 0, 100103, input, "Player/Skill1"),
            };
            t.milestones = new TutorialManager.MilestoneData[0];
            // the World area's units and portal unless it hands the tutorial its own; the way out is that portal
            // leading back to the start of the game (Door_Basic.backToMenu)
            GameObject Unit(int id) => EnemyPrefabs.TryGetValue(id, out var u) ? u : null;
            t.smallSoldier = TutorialSmallSoldier ?? Unit(1001);
            t.fatSoldier = TutorialFatSoldier ?? Unit(1002);
            t.bug = TutorialBug ?? Unit(1003);
            t.oldSoldier = TutorialOldSoldier ?? Unit(1004);
            t.oldSoldierInvicible = TutorialOldSoldierInvincible ?? Unit(1004);
            t.chest = TutorialChest;
            t.portal = TutorialPortal ?? PortalPrefab;
            t.portalOut = TutorialPortalOut;
            if (t.portalOut == null && PortalPrefab != null)
            {
                t.portalOut = UnityEngine.Object.Instantiate(PortalPrefab, shelf.transform);
                t.portalOut.name = "Door_TutorialOut";
                t.portalOut.GetComponent<Door_Basic>().backToMenu = true;
            }

            // the opening comic: plays its clip, whose last frame calls FinishComic
            var comic = t.comicUIPrefab = UIPrefab("ComicUI", typeof(ComicUISrc));
            AnimatorWith(comic, Placeholders.Anim("Comic_Play", 3f).WithEvent(3f, "FinishComic"));
        }

        static TutorialManager.TutorialStep Step(TutorialManager.TutorialTaskType type, int countMax, int typeID, int textID, InputActionAsset input, string action)
            => new TutorialManager.TutorialStep
            {
                taskType = type, countMax = countMax, typeID = typeID, titleTextID = 93, goalTextID = textID, infoTextID = textID * 10 + 1,
                inputAction = new[] { InputActionReference.Create(input.FindAction(action)) }, speakTextID = new int[0],
            };

        // ---------------- small builders ----------------
        static RectTransform Rt(GameObject parent, string name) => (RectTransform)UI(parent, name).transform;

        /// <summary>A Text with its language script (the game sets such texts by string id).</summary>
        static LegacyTextTransfer Ltt(GameObject parent, string name)
            => UI(parent, name, typeof(Text), typeof(LegacyTextTransfer)).GetComponent<LegacyTextTransfer>();

        static SpriteNumber Number(GameObject parent, string name, Text text)
        {
            var n = UI(parent, name, typeof(SpriteNumber)).GetComponent<SpriteNumber>();
            n.Text = text;
            n.numberImage = UI<Image>(n.gameObject, "Ones");
            n.numberImage2 = UI<Image>(n.gameObject, "Tens");
            n.sprData = ScriptableObject.CreateInstance<SpriteNumberDATA>();
            n.sprData.name = "SpriteNumberData";
            n.sprData.numberSprite = Enumerable.Range(0, 10).Select(d => Placeholders.Sprite("Number_" + d)).ToArray();
            return n;
        }

        static MenuAnimaController MenuAnim(GameObject go, string prefix)
        {
            var m = go.AddComponent<MenuAnimaController>();
            m.outIdleClip = Placeholders.Anim(prefix + "_OutIdle", 0.1f, true);
            m.inClip = Placeholders.Anim(prefix + "_In", 0.25f);
            m.quickInClip = Placeholders.Anim(prefix + "_QuickIn", 0.1f);
            m.outClip = Placeholders.Anim(prefix + "_Out", 0.25f);
            m.freshClip = Placeholders.Anim(prefix + "_Fresh", 0.25f);
            m.animator = AnimatorWith(go, m.outIdleClip, m.inClip, m.quickInClip, m.outClip, m.freshClip);
            return m;
        }

        /// <summary>A UI prefab (with a RectTransform) under the prefab root.</summary>
        static GameObject UIPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(PrefabRoot, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        static GameObject HpBarPrefab(string name, bool hero)
        {
            var go = UIPrefab(name, typeof(RecyclableObject), typeof(EnemyHPBar));
            var b = go.GetComponent<EnemyHPBar>();
            b.isHeroBar = hero;
            b.uiTrans = (RectTransform)go.transform;
            b.root = UI(go, "Root");
            b.nameText = Label(b.root, "Name");
            b.blackBar = UI<Image>(b.root, "BlackBar");
            b.healthBarInner = UI<Image>(b.root, "Inner");
            b.healthBarWhite = UI<Image>(b.root, "White");
            b.healthBarRed = UI<Image>(b.root, "Red");
            b.hpValueText = Label(b.root, "HpValue");
            b.hpValueTextShadow = Label(b.root, "HpValueShadow");
            b.layerText = Label(b.root, "Layers");
            b.breakLine = Rt(b.root, "BreakLine");
            b.armorRoot = Rt(b.root, "Armor");
            b.armorBackRect = Rt(b.armorRoot.gameObject, "ArmorBack");
            b.armorFrontRect = Rt(b.armorRoot.gameObject, "ArmorFront");
            return go;
        }

        static GameObject FloatTextPrefab(string name)
        {
            var go = UIPrefab(name, typeof(Text), typeof(LegacyTextTransfer), typeof(DamageShower));
            var d = go.GetComponent<DamageShower>();
            d.textBrowser = go.GetComponent<Text>();
            d.textShower = go.GetComponent<LegacyTextTransfer>();
            d.uiTrans = (RectTransform)go.transform;
            d.offSet = new Vector2(0.5f, 0.5f);
            return go;
        }

        static GameObject relicIconPrefab, tipPrefab;
        static GameObject RelicIconPrefab()
        {
            if (relicIconPrefab != null) return relicIconPrefab;
            var go = relicIconPrefab = UIPrefab("PauseRelicOne", typeof(Image), typeof(PauseRelicOne));
            var r = go.GetComponent<PauseRelicOne>();
            r.relicImage = go.GetComponent<Image>();
            r.countText = Label(go, "Count");
            r.tipPanelPrefab = TipPrefab();
            return go;
        }

        static GameObject TipPrefab()
        {
            if (tipPrefab != null) return tipPrefab;
            tipPrefab = UIPrefab("TipPanel", typeof(Image));
            Label(tipPrefab, "TitleText");
            Label(tipPrefab, "ContentText");
            return tipPrefab;
        }

        // ---------------- perks ----------------
        /// <summary>
        /// One level-up card prefab per mutation skill (UpgradeSkill_Basic subclass): the skill with its
        /// pointer, its values per level and the prefabs it spawns or gives (buffs, effects, drops, units),
        /// kept inactive as SkillPannel.SetSlot expects (it wires the clone, then shows it), registered under
        /// its address ("Mutation/&lt;name&gt;") with the skill number the master table gives it.
        /// </summary>
        static void BuildPerks()
        {
            PerkPrefabs.Clear();
            var types = typeof(UpgradeSkill_Basic).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(UpgradeSkill_Basic))).OrderBy(t => t.Name);
            var tableNums = Content.Mutations.ToDictionary(m => m.address, m => m.skillNum);
            foreach (var t in types)
            {
                string shortName = t.Name.Substring("Skill_".Length);
                var go = ShelfPrefab("Perk_" + shortName, typeof(UpgradeSkill_Pointer));
                go.SetActive(false);
                var skill = (UpgradeSkill_Basic)go.AddComponent(t);
                var pointer = go.GetComponent<UpgradeSkill_Pointer>();
                pointer.myCode = skill;
                skill.pointerSrc = pointer;
                skill.skillNum = tableNums["Mutation/" + shortName];
                skill.myStrain = (strain)(47 + skill.skillNum % 3);
                skill.skillElementType = ElementOf(shortName);
                skill.skillIcon = Placeholders.Sprite("PerkIcon_" + shortName);
                skill.mySOAddress = "Mutation/" + shortName;
                PerkValues(skill, shortName);
                PerkPrefabSlots(skill, shortName);
                PerkPrefabs[t.Name] = go;
                Content.Add(skill.mySOAddress, go);
            }
            // the Menu area's research tree shows these cards; a card's neighbours (the draw's second card) are the nodes beside it there
            foreach (var node in Gpc.inGameRoot.GetComponentsInChildren<UnlockNodeUI>(true))
            {
                if (node.skillPrefab == null && PerkPrefabs.TryGetValue("Skill_" + node.soAddress.Replace("Mutation/", ""), out var card)) node.skillPrefab = card;
                node.SyncNeighborsToSkill();
            }
        }

        static ElementType ElementOf(string n) =>
            n.Contains("Flame") || n.Contains("Blaz") || n.Contains("Ember") || n.Contains("Rebirth") ? ElementType.Burn :
            n.Contains("Frost") ? ElementType.Ice :
            n.Contains("Lightning") || n.Contains("Storm") || n.Contains("Thunder") || n.Contains("Electr") || n.Contains("Magnetic") ? ElementType.Lightning :
            n.Contains("Corros") || n.Contains("Blight") || n.Contains("Toxic") || n.Contains("Infect") ? ElementType.Nuclear :
            n.Contains("Gale") || n.Contains("Wind") || n.Contains("Void") ? ElementType.Wind : ElementType.Normal;

        static void Set(object o, string field, object value) => o.GetType().GetField(field).SetValue(o, value);

        /// <summary>The per-level values the inspector gives the skills whose arrays have no default.</summary>
        static void PerkValues(UpgradeSkill_Basic s, string n)
        {
            switch (n)
            {
                case "BlazingEdge": Set(s, "trigRate", new[] { 0.3f, 0.4f, 0.5f }); Set(s, "buffTime", new[] { 3f, 4f, 5f }); Set(s, "stackTime", new[] { 3, 4, 5 }); break;
                case "ThunderboltBlade": Set(s, "trigRate", new[] { 0.3f, 0.4f, 0.5f }); Set(s, "linkTime", new[] { 2, 3, 4 }); break;
                case "LightningBurst": Set(s, "chainCount", new[] { 2, 3, 4 }); break;
                case "Singlehanded": Set(s, "ammoUpRate", new[] { 20f, 35f, 50f }); break;
                case "Weaponeer": Set(s, "addRate", new[] { 20f, 30f, 40f }); Set(s, "killCountMax", 3); break;
                case "FlameExecution": Set(s, "pathFireDuration", new[] { 2f, 3f, 4f }); Set(s, "targetLayer", (LayerMask)LayerMask.GetMask("Alive")); break;
                case "MagneticCircuit": Set(s, "itemLayer", (LayerMask)LayerMask.GetMask("Item")); break;
                case "CorrosionBurst": Set(s, "corrosionBuffId", "NucDebuff"); break;
                case "OpportunisticLoot": if (Gpc.burnBuff != null) Set(s, "targetBuffName", Gpc.burnBuff.name); break;
            }
        }

        /// <summary>
        /// The prefab slots of a skill: buffs (a slot named for a buff), ally units (worms), drops (packages of
        /// ammo, health, shield, crystal pickups), the weapon drop, and the effects it spawns (one named prefab
        /// per slot; level arrays hold it at every level).
        /// </summary>
        static void PerkPrefabSlots(UpgradeSkill_Basic s, string n)
        {
            foreach (var f in s.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (f.FieldType == typeof(GameObject)) f.SetValue(s, PerkSlot(n, f.Name));
                else if (f.FieldType == typeof(GameObject[])) { var p = PerkSlot(n, f.Name); f.SetValue(s, new[] { p, p, p }); }
            }
        }

        static GameObject PerkSlot(string perk, string field)
        {
            string name = "Perk_" + perk + "_" + field;
            string lf = field.ToLowerInvariant();
            if (lf.Contains("buff")) return PerkBuff(perk, name);
            if (lf.Contains("worm")) return AllyUnit();
            if (lf.Contains("dropweapon")) return Gpc.weaponPrefab;
            if (lf.StartsWith("ammo") || lf.StartsWith("health") || lf.StartsWith("shield") || lf.StartsWith("crystal") || lf.StartsWith("drop"))
                return PerkDrop(name, lf.StartsWith("health") ? typeof(HeartPickup) : lf.StartsWith("shield") ? typeof(InstantBuffPickup) : typeof(Ammo_Basic));
            if (aimedShots.Contains(perk) || waves.Contains(perk)) return PerkShot(name, ElementOf(perk), waves.Contains(perk) ? 12 : 1);
            var fx = ShelfPrefab(name, typeof(RecyclableObject), typeof(FxLifeTime), typeof(SpriteRenderer));
            fx.GetComponent<FxLifeTime>().lifeTime = 0.5f;
            if (perk == "ElectromagneticRetribution") fx.AddComponent<LightningGenerator>().targetLayerMask = LayerMask.GetMask("Alive");
            else if (perk == "Intimidation") fx.AddComponent<Fear_Effect>().aliveMask = LayerMask.GetMask("Alive");
            else if (perk == "WarCry") fx.AddComponent<WarCry_Effect>();
            else if (lf.EndsWith("fx") || lf.StartsWith("groundfire")) fx.AddComponent<Basic_OwnerCreate>();   // only shown: the code hands it no owner
            else PerkBlast(fx, ElementOf(perk));
            return fx;
        }

        /// <summary>The skills whose effect slots the code fires as shots (it sets up the BulletsCreate it spawns): along the aim, or all round (waves, whirls).</summary>
        static readonly string[] aimedShots = { "BlazingShockwave", "ElectricGathering", "FinalSweep", "FrostBurst", "FrostSlam", "LightningExecution", "PursuitLightning", "StormChainBurst", "WrathfulStrike" };
        static readonly string[] waves = { "CorrosiveWhirl", "Rebirth", "StormBurst", "StormExecution" };

        /// <summary>A skill's shot: the World area's emitter group with the heroes' bullet, carrying the skill's element.</summary>
        static GameObject PerkShot(string name, ElementType element, int around)
        {
            var bullet = HeroParts.Bullet("PerkBullet", 45f, 1f, 0.8f, DamageType.Energy);
            var group = WorldEnemies.Launcher(name, bullet, around).GetComponent<BulletsCreate>();
            group.Damage = 10;
            if (around > 1) group.penetrateTime = 5;   // a wave goes on through the enemies in its way
            group.burnRate = element == ElementType.Burn ? 1f : 0f;
            group.iceRate = element == ElementType.Ice ? 1f : 0f;
            group.lightRate = element == ElementType.Lightning ? 1f : 0f;
            group.nucRate = element == ElementType.Nuclear ? 1f : 0f;
            return group.gameObject;
        }

        /// <summary>
        /// A blast or field the skill hands its owner (BufferExplode reads it): it hurts the other team in its reach once,
        /// then gives them the skill's element for as long as it lasts.
        /// </summary>
        static void PerkBlast(GameObject fx, ElementType element)
        {
            fx.GetComponent<FxLifeTime>().lifeTime = 1f;
            var b = fx.AddComponent<BufferExplode>();
            b.maxRadius = b.explosionRadius = 5f; b.fieldDuration = 0.2f; b.reapplyInterval = 0.5f;
            b.isKeepEffect = b.applyInitialDamage = true; b.damageAmount = 10;
            b.forceAmount = b.pauseTime = 0f;      // no push out of its reach, no hit stop
            b.destroyWall = false;
            b.element = element;
            b.targetLayerMask = LayerMask.GetMask("Alive");
        }

        /// <summary>The buff a skill gives: its kind and the stats it changes (the skill's values fill them in order).</summary>
        static GameObject PerkBuff(string perk, string name)
        {
            (Type type, StatType[] stats) spec = perk switch
            {
                "DoubleGuard" => (typeof(InvincibleBuff), new StatType[0]),
                "InfiniteFirepower" when name.Contains("infinite") => (typeof(InfiniteAmmoBuff), new StatType[0]),
                "InstantReflex" => (typeof(Buff_BladeLock), new StatType[0]),
                "RebelConversion" => (typeof(Buff_RebelConversion), new StatType[0]),
                "ThunderboltBlade" => (typeof(ParalysisBuff), new StatType[0]),
                "FrostAura" => (typeof(Buff_FrostAura_Hero), new StatType[0]),
                "Fortitude" or "VitalityEvolution" => (typeof(ValueBuff), new[] { StatType.MoreHp }),
                "Singlehanded" or "LoneRanger" => (typeof(ValueBuff), new[] { StatType.AmmoTotalRate }),
                "Evasion" => (typeof(ValueBuff), new[] { StatType.DodgeTotalRate }),
                "AmmoOverflow" or "LastStand" => (typeof(ValueBuff), new[] { StatType.GunAtk }),
                "AdrenalineRush" => (typeof(ValueBuff), new[] { StatType.MeleeAtk, StatType.GunAtk }),
                "FlamePulse" => (typeof(ValueBuff), new[] { StatType.MeleeAtk }),
                "FlameBurst" or "VoidDash" => (typeof(ValueBuff), new[] { StatType.StrikeRate }),
                "EmergencyResponse" => (typeof(ValueBuff), new[] { StatType.WeaponSpeedRate, StatType.Skill1CdSpeedRate, StatType.Skill2CdSpeedRate }),
                "StormOverflow" => (typeof(ValueBuff), new[] { StatType.WeaponSpeedRate, StatType.SpeedRate }),
                "InfiniteFirepower" or "FrostChainBurst" => (typeof(ValueBuff), new[] { StatType.WeaponSpeedRate }),
                "EnergySiphon" => (typeof(ValueBuff), new[] { StatType.MoreArmor }),
                _ => (typeof(ValueBuff), new[] { StatType.MoreSpeed }),
            };
            var go = ShelfPrefab(name, spec.type);
            var b = (Basic_Buff)go.GetComponent(spec.type);
            b.buffId = name;
            b.duration = 5f;
            b.stackingBehavior = Basic_Buff.StackingBehavior.Unique;
            // a buff the skill gives no value keeps the inspector's
            b.Modifiers = spec.stats.Select(st => new StatModifier { TargetStat = st, Type = ModifierType.FlatAdd, Value = st == StatType.MoreSpeed ? 2f : 0f }).ToArray();
            if (b is Buff_FrostAura_Hero aura) aura.targetLayerMask = LayerMask.GetMask("Alive");
            return go;
        }

        /// <summary>A unit the skill calls to its side: the first small enemy of the first chapter (PutAUnit sets its team).</summary>
        static GameObject AllyUnit()
        {
            var data = Gpc.chapterManager.chapterData;
            return data != null && data.Length > 0 && data[0]?.enemyData?.enemiesSet?.Length > 0 ? data[0].enemyData.enemiesSet[0].enmeyType : null;
        }

        /// <summary>A drop package that scatters a pickup (ammo, or a shield that gives armour) where the skill drops it; a health pack is the heart pickup itself.</summary>
        static GameObject PerkDrop(string name, Type kind)
        {
            var pickup = ShelfPrefab(name + "_Pickup", typeof(DropItemController), typeof(RecyclableObject), typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(CircleCollider2D), kind);
            pickup.layer = LayerMask.NameToLayer("Item");
            pickup.GetComponent<CircleCollider2D>().isTrigger = true;
            pickup.GetComponent<Rigidbody2D>().gravityScale = 0f;
            var d = pickup.GetComponent<DropItemController>();
            d.disableAdhesionTime = 0.5f;
            d.acceleration = 5f;
            d.maxSpeed = 60f;
            d.minDistanceToDestroy = 1f;
            if (pickup.TryGetComponent<Ammo_Basic>(out var a)) { a.ammoType = 1; a.ammoValue = 10; a.dropScr = d; }
            if (pickup.TryGetComponent<HeartPickup>(out var h))
            {
                h.dropScr = d;
                h.healthValue = 10;
                var heal = ShelfPrefab(name + "_Heal", typeof(HealthBuff));
                var hb = heal.GetComponent<HealthBuff>();
                hb.buffId = name + "_Heal";
                hb.duration = 0.1f;
                hb.healthToRestore = 10;
                hb.Modifiers = new StatModifier[0];
                h.healingBuffPrefab = heal;
                var rb = pickup.GetComponent<Rigidbody2D>();
                rb.mass = 30f; rb.drag = 5f;
                return pickup;                     // a health pack is thrown as it is (EmergencyHeal pushes it), not scattered from a package
            }
            if (pickup.TryGetComponent<InstantBuffPickup>(out var shield)) { shield.dropScr = d; shield.buffPrefab = BuffPrefabs["ArmorBuff"]; }
            var go = ShelfPrefab(name, typeof(DropPackage), typeof(RecyclableObject));
            go.GetComponent<DropPackage>().dropSet = new[]
            {
                new DropPackage.dropSetting { objType = pickup, minCount = 1, maxCount = 1, createRate = 100, pushForce = 1f,
                    xOffsetRange = new Vector2(-1f, 1f), yOffsetRange = new Vector2(-1f, 1f) },
            };
            return go;
        }

        // ---------------- the area's prefab shelf ----------------
        static GameObject shelf;

        /// <summary>A prefab on the area's own inactive shelf (the scene's AutoWire does not reach it).</summary>
        static GameObject ShelfPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(shelf.transform, false);
            foreach (var t in components) if (go.GetComponent(t) == null) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Placeholder art and sound for the shelf's scripts; a prefab slot (GameObject field) left unset stays
        /// empty, as in a Unity prefab, instead of holding an empty child the game would spawn.
        /// </summary>
        static void FillShelf()
        {
            foreach (var mb in shelf.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.GetType().Assembly != typeof(GameProgressControll).Assembly) continue;
                var empty = new List<System.Reflection.FieldInfo>();
                for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (f.FieldType == typeof(GameObject) && f.GetValue(mb) as GameObject == null) empty.Add(f);
                AutoWire.Fill(mb);
                foreach (var f in empty)
                {
                    if (f.GetValue(mb) is GameObject child && child != null) UnityEngine.Object.DestroyImmediate(child);
                    f.SetValue(mb, null);
                }
            }
        }
    }
}
