// The start's stand-in for the out-of-run part of the game's scene, as its inspector wires it: the
// loading screen and curtain, the first language choice, the logo intro (its clip's animation
// events call the game), the any-key title, the main menu (store and community buttons), the
// options (settings toggles, dropdowns, sliders, key rebinding), hero select, and the camp's growth
// panels (meta-progression cards), built in code with placeholder art.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Play.SceneBuilder;

namespace Play
{
    public static partial class SceneBuilder
    {
        // ---- hand-offs to later areas ----
        /// <summary>Hero select slots, in heroNumber order. The Heroes area sets each slot's heroOBJ (the hero object it
        /// stands for), Gpc.selectHeroList (the same objects, parented to Gpc.heroListRoot at Gpc.heroRoot[heroID])
        /// and Gpc.selectHero (the tutorial's hero).</summary>
        public static HeroSlot[] HeroSlots;
        /// <summary>The camp's growth panels with their cards (under the InGame root, each its own canvas); the InGame
        /// area gives them to InGameUIManager as skillGrowthPanel, weaponUpgradePanel and relicUpgradePanel (and may
        /// move them under its canvas).</summary>
        public static BuildingUIPanelController SkillTreePanel, WarehousePanel, RelicResearchPanel;
        public static MenuAnimaController MainMenu, HeroSelectMenu;
        /// <summary>The options UI (OptionManager), also for a pause menu that opens the settings.</summary>
        public static GameObject OptionUI;

        static partial void BuildMenu() => MenuParts.Build(Gpc);
    }

    static class MenuParts
    {
        public static readonly string[] Languages = { "简体中文", "繁體中文", "English", "日本語", "Deutsch", "Русский", "한국어",
            "Português", "Español", "Italiano", "Français", "Polski" };

        public static void Build(GameProgressControll gpc)
        {
            // Scene values: one player until P2 joins; no chapter while in the menu (as ChangeToOutGame leaves it),
            // which goInGameSet needs to start the first run.
            gpc.isSinglePlayer = true;
            gpc.chapterManager.currentChapter = -1;
            // The title's listener sits on the progress object, so GamePlaySettings.Initialize (its Awake) runs
            // before any menu script that reads gameProgressScr.
            var listener = gpc.gameObject.AddComponent<GlobalListener>();
            gpc.globalListener = listener;

            Loading(gpc);

            var menuGo = UI(gpc.outGameRoot, "MenuCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            MenuCanvas = gpc.MenuCanvas = menuGo.GetComponent<Canvas>();
            MenuCanvas.worldCamera = OutCamera;

            // Title: logo per language, "press any key", the menu's fire (lit by the intro).
            var title = UI(menuGo, "Title");
            var logo = UI(title, "TitleLogo", typeof(Image));
            var logoLang = logo.AddComponent<Basic_ImageTransfer>();
            logoLang.toImage = logo.GetComponent<Image>();
            logoLang.image = Array.ConvertAll(Languages, l => Placeholders.Sprite("Title_" + l));
            var anyKey = Label(title, "PressAnyKey", "Press any key").gameObject;
            var fire = UI(title, "MenuFire");
            fire.SetActive(false);

            var mainGo = UI(menuGo, "MainMenu", typeof(CanvasGroup), typeof(HomeUIManager), typeof(CommunityLinks), typeof(SteamStoreOpener));
            // Hero select is shown by its menu's clips, which set the screen active only while it is in (so its
            // scripts' OnEnable and OnDisable run as it opens and closes).
            var heroMenuGo = UI(menuGo, "HeroSelectMenu", typeof(CanvasGroup));
            var heroGo = UI(heroMenuGo, "HeroSelect", typeof(HeroChooseManager));
            var optionGo = UI(menuGo, "OptionUI", typeof(CanvasGroup), typeof(OptionManager));
            optionGo.SetActive(false);
            OptionUI = optionGo;
            var mainGroup = mainGo.GetComponent<CanvasGroup>();
            var heroGroup = heroMenuGo.GetComponent<CanvasGroup>();
            mainGroup.interactable = heroGroup.interactable = false;

            MainMenuPage(gpc, mainGo, optionGo);
            gpc.optionManager = optionGo.GetComponent<OptionManager>();
            var optionFirst = Options(gpc, optionGo, mainGo.GetComponent<HomeUIManager>());
            mainGo.transform.Find("OptionsButton").gameObject.AddComponent<UIButtonMenuSwitcher>().firstButton = optionFirst;
            HeroSelect(gpc, heroGo);
            SceneBuilder.MainMenu = Menu(mainGo, mainGo.transform.Find("StartButton").gameObject, mainGroup, heroGroup);
            HeroSelectMenu = Menu(heroMenuGo, HeroSlots[0].gameObject, heroGroup, mainGroup, heroGo);
            foreach (var s in HeroSlots) s.myMenuAnimaController = HeroSelectMenu;
            heroGo.GetComponent<HeroChooseManager>().heroMainUI = HeroSelectMenu;
            gpc.mainMenuRoot = mainGo;
            gpc.heroSelectRoot = heroGo;
            gpc.outUIMng = menuGo.AddComponent<OutGameUIMng>();
            gpc.outUIMng.heroChooseMng = heroGo.GetComponent<HeroChooseManager>();

            listener.menuAnimaCtl = SceneBuilder.MainMenu;
            listener.heroHomeAnimaCtl = HeroSelectMenu;
            listener.anyKeyObject = anyKey;
            listener.menuListObject = mainGo;

            FirstLanguage(gpc, menuGo);
            gpc.firstLanguageManager.intro = Intro(menuGo, fire);

            // The heroes' stand in the menu (world space): heroes wait at heroRoot[heroID] under heroListRoot.
            var list = Child(gpc.outGameRoot, "HeroList");
            gpc.heroListRoot = list.transform;
            gpc.heroRoot = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                gpc.heroRoot[i] = Child(list, "HeroStand_" + i).transform;
                gpc.heroRoot[i].position = new Vector3(i == 0 ? -3f : 3f, -1f, 0f);
            }

            Growth(gpc);
        }

        // ---------------- loading ----------------
        static void Loading(GameProgressControll gpc)
        {
            var canvas = CanvasRoot("LoadingCanvas", OutCamera);
            canvas.sortingOrder = 100;
            var screen = UI(canvas.gameObject, "LoadingScreen");
            screen.SetActive(false);
            gpc.loadingRoot = screen;
            gpc.loadingBar = UI<Scrollbar>(screen, "LoadingBar");
            gpc.loadText = Label(screen, "LoadText");

            // The curtain between menu and run: idle (hidden) by default; its out clip ends in the idle state,
            // which InGameEvents.Pause checks.
            var curtain = UI(canvas.gameObject, "LoadingCurtain", typeof(CanvasGroup));
            gpc.loadingAnimator = Menu(curtain, null, curtain.GetComponent<CanvasGroup>(), null);
            var art = UI(curtain, "LoadingArt", typeof(Image), typeof(LoadingShaderEventProxy));
            art.GetComponent<Image>().raycastTarget = false; // art only: clicks go through to the menus below
            gpc.artLoadingScr = art.GetComponent<LoadingShaderEventProxy>();
            gpc.artLoadingScr.loadDrawImage = art.GetComponent<Image>();
        }

        // ---------------- first language, intro ----------------
        static void FirstLanguage(GameProgressControll gpc, GameObject menuGo)
        {
            var go = UI(menuGo, "FirstLanguage", typeof(FirstLanguageManager));
            var flm = go.GetComponent<FirstLanguageManager>();
            var panel = UI(go, "LanguagePanel");
            panel.SetActive(false);
            for (int i = 0; i < Languages.Length; i++)
            {
                int lan = i;
                var b = MenuButton(panel, "Language_" + i, Languages[i], -1, () => flm.ChooseLanguage(lan));
                if (i == 0) flm.firstSelect = b.gameObject;
            }
            Stack(panel);
            flm.languagePanel = panel;
            gpc.firstLanguageManager = flm;
        }

        static Intro Intro(GameObject menuGo, GameObject fire)
        {
            var go = UI(menuGo, "Intro", typeof(Image));
            go.SetActive(false);
            var intro = go.AddComponent<Intro>();
            intro.fireObj = fire;
            // The logo clip lights the menu fire, opens the any-key screen and closes the intro.
            var logo = Clip("Intro_Logo", 3f).WithEvent(1.5f, "OpenFireVfx").WithEvent(2.9f, "GoAnyKey").WithEvent(3f, "CloseSelf");
            intro.fadeClip = Clip("Intro_Fade", 0.5f).WithEvent(0.4f, "GoAnyKey").WithEvent(0.5f, "CloseSelf");
            intro.animator = AnimatorWith(go, logo, intro.fadeClip);
            return intro;
        }

        // ---------------- main menu ----------------
        static void MainMenuPage(GameProgressControll gpc, GameObject main, GameObject optionGo)
        {
            var home = main.GetComponent<HomeUIManager>();
            var links = main.GetComponent<CommunityLinks>();
            var store = main.GetComponent<SteamStoreOpener>();
            store.gameAppId = new AppId_t(480); // placeholder app id (Steamworks' test app)

            var start = MenuButton(main, "StartButton", null, -1, gpc.goHeroSelect);
            var startLabel = UI<TextMeshProUGUI>(start.gameObject, "Label");
            var startText = startLabel.gameObject.AddComponent<TextTransfer>();
            startText._currentID = 6;
            SetField(startText, "_uiText", startLabel);
            var options = MenuButton(main, "OptionsButton", "Options", -1, home.OpenOptionUI);
            MenuButton(main, "StoreButton", "Store", -1, store.OpenGameStorePage);
            MenuButton(main, "DiscordButton", "Discord", -1, links.OnClickDiscord);
            MenuButton(main, "XButton", "X", -1, links.OnClickX);
            MenuButton(main, "BilibiliButton", "Bilibili", -1, links.OnClickBilibili);
            MenuButton(main, "QQButton", "QQ", -1, links.OnClickQQ);
            MenuButton(main, "QuitButton", "Quit", -1, gpc.quitGame);
            Stack(main);
            ((RectTransform)main.transform).anchoredPosition = new Vector2(-600f, 0f);   // to the left, clear of hero select

            home.homeCanvasGroup = main.GetComponent<CanvasGroup>();
            home.homeOptionUi = options.gameObject;
            home.optionUI = optionGo;
        }

        // ---------------- options ----------------
        /// <summary>Builds the options on optionGo's OptionManager (the main menu's, or the pause menu's in a run), closed by
        /// home's CloseOptionUI (and by Cancel on the tabs if cancelCloses), and returns the control selected when they open.</summary>
        internal static GameObject Options(GameProgressControll gpc, GameObject optionGo, HomeUIManager home, bool cancelCloses = true)
        {
            var om = optionGo.GetComponent<OptionManager>();
            var root = UI(optionGo, "RootPanel");
            om.rootPanel = root;
            string[] pages = { "Display", "Game", "Audio", "Controls" };
            om.Panel = new GameObject[pages.Length];
            var tabs = new Button[pages.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                int n = i;
                om.Panel[i] = UI(optionGo, pages[i] + "Panel");
                om.Panel[i].SetActive(false);
                tabs[i] = MenuButton(root, pages[i] + "Tab", pages[i], -1, () => om.OpenPanelAndCloseRoot(n));
            }
            var rootBack = MenuButton(root, "BackButton", "Back", -1, home.CloseOptionUI);
            if (cancelCloses) rootBack.gameObject.AddComponent<CancelButtonHandler>();

            // Display
            var display = om.Panel[0];
            om.languageDropdown = Dropdown(display, "LanguageDropdown", Languages, gpc.OnLanguageDropdownChanged);
            om.resolutionDropdown = Dropdown(display, "ResolutionDropdown",
                new[] { "3840x2160", "2560x1440", "1920x1080", "1600x900", "1366x768", "1280x720", "1024x768", "960x540", "800x600" }, gpc.SetResolution);
            om.fullscreenToggle = Toggle(display, "FullscreenToggle");
            om.fullscreenToggle.onValueChanged.AddListener(gpc.SetFullScreen);
            om.fpsDropdown = Dropdown(display, "FpsDropdown", new[] { "30", "60", "120", "144", "Unlimited" }, gpc.OnFpsChanged);
            om.vSyncToggle = BoolOption(display, "VSyncToggle", "VSync", 400);
            om.cameraShakeToggle = BoolOption(display, "CameraShakeToggle", "CameraShake", 401);
            MenuButton(display, "ApplyButton", "Apply", -1, om.OnManualScreenSettingChanged);

            // Game: difficulty and fire style (one toggle per value), auto switch to the handgun
            var game = om.Panel[1];
            IntOptions(game, "Difficulty", new[] { "Easy", "Normal", "Hard" }, 402);
            IntOptions(game, "FireStyle", new[] { "Manual", "AutoPress", "AutoAim" }, 405);
            var autoWeapon = Toggle(game, "AutoWeaponToggle");
            var autoOption = autoWeapon.gameObject.AddComponent<OptionUIBool>();
            autoOption.settingKey = "OutChangeToBaseWeapon";
            autoOption.descriptionID = 408;
            autoWeapon.onValueChanged.AddListener(gpc.SetAutoChangeToBaseWeapon);

            // Audio
            var audio = om.Panel[2];
            om.musicSlider = Slider(audio, "MusicSlider", gpc.SetMusicVolume);
            om.sfxSlider = Slider(audio, "SoundSlider", gpc.SetSoundVolume);

            // Controls: one rebind row per action for the player shown, reset
            var controls = om.Panel[3];
            var smu = controls.AddComponent<SettingsMenuUI>();
            smu.P1UI = (RectTransform)MenuButton(controls, "P1Tab", "P1", -1, smu.SwitchToPlayer1).transform;
            smu.P2UI = (RectTransform)MenuButton(controls, "P2Tab", "P2", -1, smu.SwitchToPlayer2).transform;
            var rows = UI(controls, "Rows", typeof(LayoutElement));   // a column of its own, right of the page's controls
            rows.GetComponent<LayoutElement>().ignoreLayout = true;
            Stack(rows);
            ((RectTransform)rows.transform).anchoredPosition = new Vector2(400f, 0f);
            MenuButton(controls, "ResetButton", "Reset", -1, smu.OnResetButtonClicked);
            SetField(smu, "contentParent", rows.transform);
            SetField(smu, "rebindRowPrefab", RebindRow());
            SetField(smu, "separatorPrefab", UI(PrefabRoot.gameObject, "Separator", typeof(Image)));

            // Each page: the first control is selected on opening; Back (or Cancel) returns to the tabs. The tabs and each
            // page's controls stand in a column.
            Stack(root);
            GameObject[] firsts = { om.languageDropdown.gameObject, game.transform.GetChild(0).GetChild(0).gameObject, om.musicSlider.gameObject, smu.P1UI.gameObject };
            for (int i = 0; i < pages.Length; i++)
            {
                tabs[i].gameObject.AddComponent<UIButtonMenuSwitcher>().firstButton = firsts[i];
                var back = MenuButton(om.Panel[i], "BackButton", "Back", -1, om.BackToRootPanel);
                back.gameObject.AddComponent<UIButtonMenuSwitcher>().firstButton = tabs[i].gameObject;
                // On the key page Escape cancels a rebind (RebindActionUI), so Cancel does not also leave the page.
                if (om.Panel[i] != controls) back.gameObject.AddComponent<CancelButtonHandler>();
                Stack(om.Panel[i]);
            }
            return tabs[0].gameObject;
        }

        static Dropdown Dropdown(GameObject parent, string name, string[] options, UnityEngine.Events.UnityAction<int> onChange)
        {
            var d = UI<Dropdown>(parent, name);
            d.captionText = Label(d.gameObject, "Label");
            d.AddOptions(new List<string>(options));
            d.onValueChanged.AddListener(onChange);
            return d;
        }

        /// <summary>A slider as the editor makes one: the background, the fill in its area, the handle in its slide area (a
        /// drag sets the value along that area).</summary>
        static Slider Slider(GameObject parent, string name, UnityEngine.Events.UnityAction<float> onChange)
        {
            var s = UI<Slider>(parent, name);
            ((RectTransform)s.transform).sizeDelta = new Vector2(160f, 20f);
            Area(s.gameObject, "Background", new Vector2(0f, 0.25f), new Vector2(1f, 0.75f), Vector2.zero).gameObject.AddComponent<Image>();
            var fillArea = Area(s.gameObject, "Fill Area", new Vector2(0f, 0.25f), new Vector2(1f, 0.75f), new Vector2(-20f, 0f));
            fillArea.anchoredPosition = new Vector2(-5f, 0f);
            s.fillRect = (RectTransform)UI(fillArea.gameObject, "Fill", typeof(Image)).transform;
            s.fillRect.sizeDelta = new Vector2(10f, 0f);
            var slideArea = Area(s.gameObject, "Handle Slide Area", Vector2.zero, Vector2.one, new Vector2(-20f, 0f));
            s.handleRect = (RectTransform)UI(slideArea.gameObject, "Handle", typeof(Image)).transform;
            s.handleRect.sizeDelta = new Vector2(20f, 0f);
            s.targetGraphic = s.handleRect.GetComponent<Image>();
            s.onValueChanged.AddListener(onChange);
            return s;
        }

        static RectTransform Area(GameObject parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta)
        {
            var rt = (RectTransform)UI(parent, name).transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.sizeDelta = sizeDelta;
            return rt;
        }

        static Toggle Toggle(GameObject parent, string name)
        {
            var t = UI(parent, name, typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
            Label(t.gameObject, "Label", name.Replace("Toggle", ""));
            return t;
        }

        /// <summary>A toggle that writes a "True"/"False" setting itself (OptionUIBool.WriteSet); selected, it shows its description.</summary>
        static Toggle BoolOption(GameObject parent, string name, string key, int descriptionID)
        {
            var t = Toggle(parent, name);
            var o = t.gameObject.AddComponent<OptionUIBool>();
            o.settingKey = key;
            o.descriptionID = descriptionID;
            t.onValueChanged.AddListener(o.WriteSet);
            return t;
        }

        /// <summary>One toggle per value of an int setting, in a group: the one turned on writes its value; each shows its description (from the first number on).</summary>
        static void IntOptions(GameObject parent, string key, string[] names, int firstDescriptionID)
        {
            var group = UI(parent, key + "Group", typeof(ToggleGroup));
            for (int i = 0; i < names.Length; i++)
            {
                int value = i;
                var t = Toggle(group, key + "_" + names[i]);
                t.group = group.GetComponent<ToggleGroup>();
                var o = t.gameObject.AddComponent<OptionUIBool>();
                o.settingKey = key;
                o.myInt = value;
                o.descriptionID = firstDescriptionID + i;
                t.onValueChanged.AddListener(_ => o.WriteSetInt(value));
            }
            Stack(group, row: true);
        }

        static GameObject RebindRow()
        {
            var row = UI(PrefabRoot.gameObject, "RebindRow", typeof(RebindActionUI));
            var r = row.GetComponent<RebindActionUI>();
            r.rebindButton = ButtonOn(row, "RebindButton", null);
            r.keyboardText = Label(row, "KeyboardText");
            r.gamepadText = Label(row, "GamepadText");
            var waiting = UI(row, "WaitingOverlay");
            SetField(r, "actionNameText", Label(row, "ActionName"));
            SetField(r, "waitingText", Label(waiting, "WaitingText"));
            SetField(r, "waitingForInputOverlay", waiting);
            waiting.SetActive(false);
            foreach (RectTransform t in row.transform) t.sizeDelta = new Vector2(140f, 40f);
            Stack(row, row: true);                      // the button beside the key texts and the action's name, in a low row
            return row;
        }

        // ---------------- hero select ----------------
        static void HeroSelect(GameProgressControll gpc, GameObject hs)
        {
            var hcm = hs.GetComponent<HeroChooseManager>();

            var go = MenuButton(hs, "GoButton", "", 6, gpc.goInGameSet);
            hcm.goMng = go.gameObject.AddComponent<GoButtonMng>();
            hcm.goMng.textTrf = go.transform.Find("Label").GetComponent<LegacyTextTransfer>();
            var tip = Label(go.gameObject, "StartTip").gameObject.AddComponent<UIActionTipLabel>();
            tip.actionReference = InputActionReference.Create(gpc.playerInput.actions.FindAction("UI/Submit"));
            tip.stringID = 6;

            var slots = UI(hs, "Slots");
            HeroSlots = new HeroSlot[Content.HeroUIData.Length];
            for (int i = 0; i < HeroSlots.Length; i++)
            {
                HeroSlot slot = null;
                var b = MenuButton(slots, "HeroSlot_" + (i + 1), null, -1, () => slot.ClickButton());
                slot = b.gameObject.AddComponent<HeroSlot>();
                slot.btMng = b.GetComponent<ButtonManager>();
                slot.heroChooseManager = hcm;
                slot.data = Content.HeroUIData[i];
                slot.heroIcon = UI<Image>(b.gameObject, "Icon");
                slot.NameText = TextLabel(b.gameObject, "Name", -1);
                slot.GoButton = go.gameObject;
                HeroSlots[i] = slot;
            }
            hcm.heroSlots = HeroSlots;
            Stack(slots, row: true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -150f);

            var info = UI(hs, "HeroInfo");
            hcm.heroInformation = info;
            hcm.heroNameText = TextLabel(info, "HeroName", -1, true);
            hcm.heroInfoText = TextLabel(info, "HeroInfoText", -1);
            hcm.heroShow = UI<Image>(info, "HeroShow");
            hcm.skill1Sprite = UI<Image>(info, "Skill1Icon");
            hcm.skill1Name = TextLabel(info, "Skill1Name", -1);
            hcm.skill1Info = TextLabel(info, "Skill1Info", -1);
            hcm.skill2Sprite = UI<Image>(info, "Skill2Icon");
            hcm.skill2Name = TextLabel(info, "Skill2Name", -1);
            hcm.skill2Info = TextLabel(info, "Skill2Info", -1);
            hcm.heroLock = UI(hs, "HeroLock");
            hcm.heroLockString = TextLabel(hcm.heroLock, "LockText", -1);
            hcm.heroLock.SetActive(false);
            hcm.p1Marker = (RectTransform)UI(hs, "P1Marker", typeof(Image)).transform;
            hcm.p2Marker = (RectTransform)UI(hs, "P2Marker", typeof(Image)).transform;
            hcm.p1Marker.GetComponent<Image>().raycastTarget = hcm.p2Marker.GetComponent<Image>().raycastTarget = false;   // they follow the selection and take no clicks

            var p2 = Label(hs, "P2JoinText").gameObject.AddComponent<P2JoinTextController>();
            p2.heroChooseManager = hcm;
            p2.targetText = p2.GetComponent<Text>();
            p2.p2JoinActionRef = JoinAction();
            p2.unityPlayerInput = gpc.playerInput;

            var back = MenuButton(hs, "BackButton", "Back", -1, () => { HeroSelectMenu.ShowOut(); SceneBuilder.MainMenu.ShowIn(); });
            back.gameObject.AddComponent<CancelButtonHandler>();
            ((RectTransform)back.transform).anchoredPosition = new Vector2(0f, -300f);
        }

        /// <summary>The join key of player 2 (right Shift, or the pad's right stick press).</summary>
        static InputActionReference JoinAction()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "HeroSelectInput";
            var join = asset.AddActionMap("HeroSelect").AddAction("JoinP2", InputActionType.Button);
            join.AddBinding("<Keyboard>/rightShift", groups: "Keyboard");
            join.AddBinding("<Gamepad>/rightStickPress", groups: "Gamepad");
            return InputActionReference.Create(join);
        }

        // ---------------- camp growth panels (meta-progression) ----------------
        static void Growth(GameProgressControll gpc)
        {
            var growth = UI(gpc.inGameRoot, "GrowthUI");
            var tip = UI(PrefabRoot.gameObject, "TipPanel", typeof(Image), typeof(VerticalLayoutGroup));
            Label(tip, "TitleText");
            Label(tip, "ContentText");
            var bar = UI(PrefabRoot.gameObject, "UnlockProgressBar", typeof(Image));
            UI(bar, "ProgressBarReal", typeof(Image));

            // Mutations: a hex tree from (0,0).
            SkillTreePanel = GrowthPanel(growth, "SkillTreePanel", "Mutation", 334, 357);
            var tree = UI(SkillTreePanel.gameObject, "Tree", typeof(SkillTreeManager));
            tree.GetComponent<SkillTreeManager>().headerUI = SkillTreePanel.GetComponentInChildren<SkillTreeHeaderUI>(true);
            foreach (var m in Content.Mutations)
            {
                var node = Card<UnlockNodeUI>(tree, "Node_" + m.address.Substring(9));
                node.soAddress = m.address;
                node.skillNum = m.skillNum;
                node.skillPrefab = Asset<GameObject>(m.address);
                node.tipPanelPrefab = tip;
                node.progressBarPrefab = bar;
                node.uiOverlayContainer = (RectTransform)SkillTreePanel.transform;
                if (SkillTreePanel.firstButton == null) SkillTreePanel.firstButton = node.gameObject;
            }
            tree.GetComponent<SkillTreeManager>().UpdateEditorLayout();   // the editor's hex layout: each node's q, r and place

            // Warehouse: weapons and weapon mods, one tab each.
            WarehousePanel = GrowthPanel(growth, "WarehousePanel", "Weapon", 336, 61);
            WarehousePanel.gameObject.AddComponent<WeaponUnlockManager>().headerUI = WarehousePanel.GetComponentInChildren<SkillTreeHeaderUI>(true);
            var weaponPage = UI(WarehousePanel.gameObject, "WeaponPage");
            var modPage = UI(WarehousePanel.gameObject, "ModPage", typeof(WeaponModUnlockManager));
            foreach (var a in Content.Weapons.Select(w => w.name))
            {
                var card = Card<WeaponUnlockNodeUI>(weaponPage, "Card_" + a.Substring(7));
                card.weaponData = Asset<WeaponScriptObject>(a);
                card.autoAddress = a;
                card.tipPanelPrefab = tip;
                card.uiOverlayContainer = (RectTransform)WarehousePanel.transform;
                if (WarehousePanel.firstButton == null) WarehousePanel.firstButton = card.gameObject;
            }
            foreach (var a in Content.Mods.Select(m => m.name))
            {
                var card = Card<WeaponModUnlockNodeUI>(modPage, "Card_" + a.Substring(10));
                card.modData = Asset<WeaponModSO>(a);
                card.autoAddress = a;
                card.tipPanelPrefab = tip;
                card.uiOverlayContainer = (RectTransform)WarehousePanel.transform;
            }
            Stack(weaponPage, row: true);
            Stack(modPage, row: true);
            Tab(WarehousePanel.gameObject, "WeaponTab", "Weapon", weaponPage, modPage);
            Tab(WarehousePanel.gameObject, "ModTab", "WeaponMod", modPage, weaponPage);
            modPage.SetActive(false);

            // Relics
            RelicResearchPanel = GrowthPanel(growth, "RelicResearchPanel", "Relic", 338, 193);
            var relicPage = UI(RelicResearchPanel.gameObject, "RelicPage", typeof(RelicUnlockManager));
            relicPage.GetComponent<RelicUnlockManager>().headerUI = RelicResearchPanel.GetComponentInChildren<SkillTreeHeaderUI>(true);
            foreach (var a in Content.Relics.Select(r => r.name))
            {
                var card = Card<RelicUnlockNodeUI>(relicPage, "Card_" + a.Substring(6));
                card.relicData = Asset<RelicData>(a);
                card.autoAddress = a;
                card.tipPanelPrefab = tip;
                card.uiOverlayContainer = (RectTransform)RelicResearchPanel.transform;
                if (RelicResearchPanel.firstButton == null) RelicResearchPanel.firstButton = card.gameObject;
            }
            Stack(relicPage, row: true);
            Tab(RelicResearchPanel.gameObject, "RelicTab", "Relic", relicPage, null);
        }

        /// <summary>A building panel as InGameUIManager.Start leaves it (InitializePanel): active, canvas off; its header names the building and the category it counts.</summary>
        static BuildingUIPanelController GrowthPanel(GameObject parent, string name, string dataType, int roomNameID, int categoryNameID)
        {
            var go = UI(parent, name, typeof(Canvas), typeof(GraphicRaycaster), typeof(CanvasGroup), typeof(BuildingUIPanelController));
            var p = go.GetComponent<BuildingUIPanelController>();
            p.canvas = go.GetComponent<Canvas>();
            p.canvas.sortingOrder = 20;
            p.canvas.enabled = false;
            p.canvasGroup = go.GetComponent<CanvasGroup>();
            p.canvasGroup.alpha = 0f;
            p.canvasGroup.interactable = p.canvasGroup.blocksRaycasts = false;
            var header = Label(go, "Header").gameObject.AddComponent<SkillTreeHeaderUI>();
            header.headerText = header.GetComponent<Text>();
            header.dataTypeName = dataType;
            header.roomNameID = roomNameID;
            header.categoryNameID = categoryNameID;
            Label(go, "Points").gameObject.AddComponent<ResearchPointsTextUpdater>()._textComponent = go.transform.Find("Points").GetComponent<Text>();
            var back = MenuButton(go, "BackButton", "Back", -1, p.ClosePanel);
            back.gameObject.AddComponent<CancelButtonHandler>();
            // the header and points above the cards, Back below them
            ((RectTransform)header.transform).anchoredPosition = new Vector2(0f, 450f);
            ((RectTransform)go.transform.Find("Points")).anchoredPosition = new Vector2(0f, 380f);
            ((RectTransform)back.transform).anchoredPosition = new Vector2(0f, -450f);
            return p;
        }

        /// <summary>A category tab: shows its page, and its badge tells of new items of its type.</summary>
        static void Tab(GameObject panel, string name, string type, GameObject open, GameObject close)
        {
            CategoryTabNotifier n = null;
            var b = MenuButton(panel, name, type, -1, () => n.OnTabSelected());
            ((RectTransform)b.transform).anchoredPosition = new Vector2(panel.GetComponentsInChildren<CategoryTabNotifier>(true).Length * 120f - 60f, 280f);   // the tabs in a row above the page
            n = b.gameObject.AddComponent<CategoryTabNotifier>();
            n.targetTypes = new List<string> { type };
            n.newNotifier = UI(b.gameObject, "NewBadge", typeof(Image));
            n.newNotifier.SetActive(false);
            var sw = b.gameObject.AddComponent<UIButtonMenuSwitcher>();
            sw.panelsToOpen = new List<GameObject> { open };
            sw.panelsToClose = close != null ? new List<GameObject> { close } : new List<GameObject>();
        }

        static T Card<T>(GameObject parent, string name) where T : Component
        {
            var go = UI(parent, name, typeof(Image), typeof(Button), typeof(CanvasGroup));
            AnimatorWith(go, ButtonStates());
            SetField(go.AddComponent<ButtonManager>(), "myButton", go.GetComponent<Button>());
            return go.AddComponent<T>();
        }

        /// <summary>The asset the content registered under the address (null if none).</summary>
        static T Asset<T>(string address) where T : UnityEngine.Object
        {
            if (Addressables.LoadResourceLocationsAsync(address, typeof(T)).WaitForCompletion().Count == 0) return null;
            return Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
        }

        // ---------------- helpers ----------------
        /// <summary>A menu animated in and out: idle out of sight by default; the in clips end by selecting its
        /// first button, the out clip by going idle (animation events). A screen (a child of go) is active from the in
        /// clips until shortly before the out clip ends (curves).</summary>
        static MenuAnimaController Menu(GameObject go, GameObject firstButton, CanvasGroup group, CanvasGroup anti, GameObject screen = null)
        {
            var m = go.AddComponent<MenuAnimaController>();
            string n = go.name;
            m.outIdleClip = Clip(n + "_OutIdle", 1f, true);
            m.inClip = Clip(n + "_In", 0.3f);
            m.quickInClip = Clip(n + "_QuickIn", 0.1f);
            m.outClip = Clip(n + "_Out", 0.3f).WithEvent(0.3f, "ShowOutIdle");
            m.freshClip = Clip(n + "_Fresh", 0.3f);
            if (firstButton != null)
            {
                m.firstButton = firstButton;
                m.inClip.WithEvent(0.3f, "SetFirstButton");
                m.quickInClip.WithEvent(0.1f, "SetFirstButton");
            }
            if (screen != null)
            {
                void Shown(AnimationClip c, params Keyframe[] keys) => c.SetCurve(screen.name, typeof(GameObject), "m_IsActive", new AnimationCurve(keys));
                foreach (var c in new[] { m.inClip, m.quickInClip, m.freshClip }) Shown(c, new Keyframe(0f, 1f));
                Shown(m.outIdleClip, new Keyframe(0f, 0f));
                Shown(m.outClip, new Keyframe(0f, 1f), new Keyframe(0.2f, 0f)); // gone before the other menu's in clip selects its first button
            }
            m.myCanvasGroup = group;
            m.antiCanvasGroup = anti;
            m.animator = AnimatorWith(go, m.outIdleClip, m.inClip, m.quickInClip, m.outClip, m.freshClip);
            return m;
        }

        /// <summary>The controls stand in a column (or a row), apart, as the scene places them: navigation finds its
        /// neighbours by position.</summary>
        internal static void Stack(GameObject go, bool row = false)
        {
            var g = row ? (HorizontalOrVerticalLayoutGroup)go.AddComponent<HorizontalLayoutGroup>() : go.AddComponent<VerticalLayoutGroup>();
            g.spacing = 10f;
            g.childAlignment = TextAnchor.MiddleCenter;
            g.childControlWidth = g.childControlHeight = g.childForceExpandWidth = g.childForceExpandHeight = false;
            var fit = go.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        static AnimationClip Clip(string name, float seconds, bool loop = false)
            => new AnimationClip { name = name, length = seconds, isLooping = loop };

        static AnimationClip[] ButtonStates() => new[] { Placeholders.Anim("Normal", 0.1f, true), Placeholders.Anim("Highlighted", 0.1f, true),
            Placeholders.Anim("Pressed", 0.1f, true), Placeholders.Anim("Selected", 0.1f, true) };

        /// <summary>A button with the ButtonManager look (Normal/Highlighted/Pressed/Selected) and a label.</summary>
        static Button MenuButton(GameObject parent, string name, string text, int textId, Action onClick)
        {
            var b = ButtonOn(parent, name, onClick);
            AnimatorWith(b.gameObject, ButtonStates());
            SetField(b.gameObject.AddComponent<ButtonManager>(), "myButton", b); // its Reset() takes the button beside it
            if (text != null) TextLabel(b.gameObject, "Label", textId).text = text;
            return b;
        }

        /// <summary>A label in the current language's font; with an id, its text is that game string.</summary>
        static Text TextLabel(GameObject parent, string name, int textId, bool isTitle = false)
        {
            var t = Label(parent, name);
            var lt = t.gameObject.AddComponent<LegacyTextTransfer>();
            lt._legacyText = t;
            lt._currentID = textId;
            lt.isTitle = isTitle;
            return t;
        }

        /// <summary>A private [SerializeField] as the inspector sets it.</summary>
        static void SetField(object target, string field, object value)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
