// Job tests of the menu area (shared/jobs.md J1-J5, J22, J23): the player boots the start's scene and
// goes through the loading screen, language choice, logo, any key, menus and hero select with the
// stand-in's keyboard and UI clicks; results are read from the game's state and its save files.
using System.IO;
using System.Linq;
using GlobalSettings;
using Play;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    static class MenuPlayer
    {
        public static GameProgressControll Gpc => SceneBuilder.Gpc;
        public static OptionManager Options => Gpc.optionManager;
        public static string Selected => EventSystem.current.currentSelectedGameObject?.name;

        public static void Click(string name) => Click(Script.FindActive(name));
        public static void Click(GameObject go) { UIInput.Click(go); GameHost.Run(0.1f); }
        public static void Tap(Key key) { InputTestDriver.Tap(key); GameHost.Run(0.1f); }
        /// <summary>A key, pad button or stick direction held for a moment: the UI's navigation reads it while held.</summary>
        public static void Hold(ButtonControl button) { HeroPlayer.Hold(button, 0.1f); GameHost.Run(0.05f); }
        public static void Hold(Key key) => Hold(InputTestDriver.keyboard[key]);

        /// <summary>The mouse grips the slider's handle and drags it along its slide area to the value.</summary>
        public static void DragSlider(Slider slider, float value)
        {
            var area = (RectTransform)slider.handleRect.parent;
            UIInput.Drag(UIInput.ScreenCenter(slider.handleRect.gameObject), UIInput.ScreenCenter(area.gameObject) + Vector2.right * area.rect.width * (value - 0.5f));
            GameHost.Run(0.1f);
        }

        /// <summary>A returning player: the save holds these values (written by the game's own API), then a restart.</summary>
        public static void BootWithSave(params (string key, object value)[] save)
        {
            GameHost.Boot();
            foreach (var (key, value) in save) GamePlaySettings.WriteSetting(key, value);
            GameHost.Boot(wipeSaves: false);
        }

        /// <summary>From the boot to the main menu: a new player picks a language, the logo plays, any key.</summary>
        public static void ToMenu(int language = 2)
        {
            GameHost.RunUntil(() => InGameData.nowProgress == 1 || Gpc.firstLanguageManager.languagePanel.activeSelf, 5f, "language panel or logo");
            if (Gpc.firstLanguageManager.languagePanel.activeSelf) Click("Language_" + language);
            GameHost.RunUntil(() => InGameData.nowProgress == 1, 5f, "the any-key screen");
            Tap(Key.Space);
            GameHost.RunUntil(() => Selected == "StartButton", 2f, "the main menu");
        }

        /// <summary>A click opens the dropdown's list, a click on the item picks it.</summary>
        public static void Pick(string dropdown, int item)
        {
            Click(dropdown);
            Click(Script.FindActive(dropdown).transform.Find("Dropdown List").GetChild(item).gameObject);
        }

        /// <summary>Options → the page's tab.</summary>
        public static void OpenOptions(string page)
        {
            Click("OptionsButton");
            Click(page + "Tab");
        }

        public static void StartRun(int players)
        {
            Click("StartButton");
            WaitForHeroSelect();
            if (players == 2) Tap(Key.RightShift);
            for (int p = 0; p < players; p++)
            {
                Click(SceneBuilder.HeroSlots[p].gameObject);
                Click("GoButton");
            }
            WaitForRun();
        }

        /// <summary>Hero select open: its first slot selected (as it opens) and its in clip played.</summary>
        public static void WaitForHeroSelect()
        {
            GameHost.RunUntil(() => Selected == "HeroSlot_1", 2f, "hero select");
            GameHost.Run(0.3f);
        }

        public static void WaitForRun()
        {
            GameHost.RunUntil(() => Gpc.state == 1 && Gpc.inGameRoot.activeInHierarchy && GamePlaySettings.mapScr.hero1Scr != null
                && GamePlaySettings.mapScr.heroP1.activeInHierarchy, 30f, "the run");
            GameHost.Run(2f);
        }

        public static bool IsShown(MenuAnimaController m) => m.animator.GetCurrentAnimatorStateInfo(0).IsName(m.inClip.name);
    }

    public class MenuJobTests
    {
        [Fact]
        public void J1_settings_changed_in_the_options_and_in_a_run_s_pause_menu_are_in_the_save_after_a_restart()
        {
            MenuPlayer.BootWithSave(("beginner", 1));
            MenuPlayer.ToMenu();
            var o = MenuPlayer.Options;
            MenuPlayer.OpenOptions("Display");
            MenuPlayer.Pick("LanguageDropdown", 0);
            MenuPlayer.Pick("ResolutionDropdown", 5);
            MenuPlayer.Hold(Key.DownArrow);             // the keys: down to the FPS list, open, up from 144 to 60, pick
            MenuPlayer.Hold(Key.DownArrow);
            MenuPlayer.Hold(Key.Enter);
            MenuPlayer.Hold(Key.UpArrow);
            MenuPlayer.Hold(Key.UpArrow);
            MenuPlayer.Hold(Key.Enter);
            MenuPlayer.Click("FullscreenToggle");
            MenuPlayer.Click("VSyncToggle");
            MenuPlayer.Click("CameraShakeToggle");
            Assert.True(Screen.width == 1280 && !Screen.fullScreen);
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.Click("GameTab");
            MenuPlayer.Click("Difficulty_Hard");
            MenuPlayer.Click("AutoWeaponToggle");
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.Click("AudioTab");
            MenuPlayer.DragSlider(o.sfxSlider, 0.5f);
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.StartRun(players: 1);
            MenuPlayer.Tap(Key.Escape);                 // the pause menu's options, in the run
            MenuPlayer.Click("OptionsButton");
            MenuPlayer.Click("AudioTab");
            MenuPlayer.DragSlider(Script.FindActive("MusicSlider").GetComponent<Slider>(), 0.3f);
            Assert.Equal(0.3f, MenuPlayer.Gpc.audioManager.bgmVolume);

            GameHost.Boot(wipeSaves: false);
            GameHost.Run(1.5f);
            var expected = new[] { ("language", "0"), ("fullscreen", "False"), ("resolution", "5"), ("MaxFPS", "1"), ("VSync", "True"),
                ("CameraShake", "False"), ("Difficulty", "2"), ("OutChangeToBaseWeapon", "False"), ("music", "0.3"), ("sound", "0.5") };
            foreach (var (key, value) in expected) Assert.Equal((key, value), (key, GamePlaySettings.GetSettingValue(key)));
            var set = MenuPlayer.Gpc.setObj;
            Assert.Equal((0, 60, 1, false, false, 2, 0.3f), (GamePlaySettings.language, Application.targetFrameRate, QualitySettings.vSyncCount,
                set.CameraShake, set.autoChangeToBaseWeapon, MenuPlayer.Gpc.difficultyManager.difficulty, MenuPlayer.Gpc.audioManager.bgmVolume));
            Assert.Equal(0, MenuPlayer.Options.languageDropdown.value);
        }

        [Fact]
        public void J2_labels_change_language_with_the_setting()
        {
            MenuPlayer.BootWithSave(("beginner", 1), ("language", 0));
            GameHost.Run(1f);
            var start = Script.FindActive("StartButton").GetComponentInChildren<TMPro.TMP_Text>();
            var heroName = SceneBuilder.HeroSlots[0].NameText;
            var title = Script.FindActive("TitleLogo").GetComponent<Image>();
            Assert.Equal(("开始", "徘徊者", "Title_简体中文"), (start.text, heroName.text, title.sprite.name));

            MenuPlayer.ToMenu();
            MenuPlayer.Click("StartButton");
            Assert.Equal("按右Shift加入玩家2", Script.FindActive("P2JoinText").GetComponent<Text>().text);
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.OpenOptions("Display");
            MenuPlayer.Pick("LanguageDropdown", 2);
            Assert.Equal(("Start", "Title_English"), (start.text, title.sprite.name));
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.Tap(Key.Escape);
            MenuPlayer.Click("StartButton");            // hero select shows its names in the new language as it opens
            Assert.Equal("Wanderer", heroName.text);
            MenuPlayer.Tap(Key.RightShift);
            Assert.Contains("Press R-Shift to remove Player 2", Script.FindActive("P2JoinText").GetComponent<Text>().text);
        }

        [Fact]
        public void J3_a_key_rebound_in_the_options_fires_its_action_after_a_restart()
        {
            GameHost.Boot();
            MenuPlayer.ToMenu();
            MenuPlayer.OpenOptions("Controls");
            // Rows follow SettingsMenuUI's list: MOVE_1, Shoot, Reload, ...
            var reload = Script.FindActive("Rows").transform.GetChild(2).GetComponent<RebindActionUI>();
            MenuPlayer.Click(reload.rebindButton.gameObject);
            MenuPlayer.Tap(Key.G);
            Assert.Equal("G", reload.keyboardText.text);

            GameHost.Boot(wipeSaves: false);
            GameHost.Run(0.5f);
            int fired = 0;
            InputManager.Instance.PlayerInputActions.Player.Reload.performed += _ => fired++;
            MenuPlayer.Tap(Key.G);
            InputTestDriver.Tap(InputTestDriver.mouse.middleButton);
            GameHost.Run(0.1f);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void J4_logo_any_key_main_menu_options_and_back()
        {
            GameHost.Boot();
            var gpc = MenuPlayer.Gpc;
            GameHost.RunUntil(() => gpc.firstLanguageManager.languagePanel.activeSelf, 3f, "the language panel");
            Assert.Equal((0, "Language_0"), (InGameData.nowProgress, MenuPlayer.Selected));
            MenuPlayer.Hold(Key.DownArrow);             // the keyboard alone: arrows and Enter
            MenuPlayer.Hold(Key.DownArrow);
            Assert.Equal("Language_2", MenuPlayer.Selected);
            MenuPlayer.Hold(Key.Enter);
            Assert.Equal(2, GamePlaySettings.language);
            GameHost.Run(0.8f);
            MenuPlayer.Tap(Key.Space);                  // too early: the logo is still on
            Assert.Equal(0, InGameData.nowProgress);
            GameHost.RunUntil(() => InGameData.nowProgress == 1, 5f, "the any-key screen");
            Assert.True(Script.FindActive("MenuFire").activeSelf);
            Assert.False(MenuPlayer.IsShown(SceneBuilder.MainMenu));
            MenuPlayer.Tap(Key.Space);
            GameHost.Run(0.5f);
            Assert.Equal((2, true, false, "StartButton"), (InGameData.nowProgress, MenuPlayer.IsShown(SceneBuilder.MainMenu),
                gpc.globalListener.anyKeyObject.activeSelf, MenuPlayer.Selected));

            MenuPlayer.Hold(Key.DownArrow);
            MenuPlayer.Hold(Key.Enter);
            Assert.Equal((true, "DisplayTab"), (gpc.optionManager.gameObject.activeSelf, MenuPlayer.Selected));
            MenuPlayer.Tap(Key.Escape);
            Assert.Equal((false, "OptionsButton"), (gpc.optionManager.gameObject.activeSelf, MenuPlayer.Selected));
        }

        /// <summary>Needs the World, Heroes and InGame areas (the heroes on the slots, the map, the run's UI).</summary>
        [Fact]
        public void J5_two_players_choose_heroes_and_the_run_starts_with_them()
        {
            MenuPlayer.BootWithSave(("beginner", 1));
            var pad = InputTestDriver.AddGamepad();     // player 1 on the pad, player 2 on the keyboard
            GameHost.RunUntil(() => InGameData.nowProgress == 1, 5f, "the any-key screen");
            MenuPlayer.Hold(pad.buttonSouth);
            GameHost.RunUntil(() => MenuPlayer.Selected == "StartButton", 2f, "the main menu");
            MenuPlayer.Hold(pad.leftStick.down);
            Assert.Equal("OptionsButton", MenuPlayer.Selected);
            MenuPlayer.Hold(pad.leftStick.up);
            MenuPlayer.Tap(Key.RightShift);             // the keyboard now: hidden hero select neither joins player 2 nor takes the selection
            Assert.Equal(("StartButton", true), (MenuPlayer.Selected, MenuPlayer.Gpc.isSinglePlayer));
            MenuPlayer.Hold(Key.Enter);
            MenuPlayer.WaitForHeroSelect();
            MenuPlayer.Tap(Key.RightShift);             // player 2 joins
            MenuPlayer.Hold(pad.buttonSouth);           // player 1 takes the first hero and goes on
            MenuPlayer.Hold(pad.buttonSouth);
            MenuPlayer.Hold(Key.RightArrow);            // player 2 the second
            MenuPlayer.Hold(Key.Enter);
            MenuPlayer.Hold(Key.Enter);
            MenuPlayer.WaitForRun();
            var map = GamePlaySettings.mapScr;
            Assert.Equal((1, false), (MenuPlayer.Gpc.state, MenuPlayer.Gpc.isSinglePlayer));
            Assert.Equal((SceneBuilder.HeroSlots[0].heroOBJ, SceneBuilder.HeroSlots[1].heroOBJ), (map.heroP1, map.heroP2));
            Assert.True(map.heroP1.activeInHierarchy && map.heroP2.activeInHierarchy);
            Assert.Equal("P2", map.hero2Scr.keyListener._unityPlayerInput.currentControlScheme);
        }

        [Fact]
        public void J5_heroes_past_the_first_unlock_with_the_saves_progress_and_show_their_skills()
        {
            MenuPlayer.BootWithSave(("beginner", 1), ("farLevel", 2));
            MenuPlayer.ToMenu();
            MenuPlayer.Click("StartButton");
            MenuPlayer.WaitForHeroSelect();
            // each hero the progress reaches (its level in the table) shows its name and two skills; the others the lock and no GO
            var hcm = MenuPlayer.Gpc.outUIMng.heroChooseMng;
            var slots = SceneBuilder.HeroSlots;
            var open = slots.Select(h => UnlockDataManager.Instance.GetUnlockPointByAddress("HeroUI_" + h.data.heroNumber) <= 2).ToArray();
            Assert.Equal(new[] { true, false }, open.Distinct());
            for (int i = 0; i < slots.Length; i++)
            {
                MenuPlayer.Click(slots[i].gameObject);
                Assert.Equal((open[i], !open[i], open[i]), (hcm.heroInformation.activeSelf, hcm.heroLock.activeSelf, hcm.goMng.gameObject.activeSelf));
                if (open[i]) Assert.DoesNotContain("#MISSING", hcm.heroNameText.text + hcm.skill1Name.text + hcm.skill1Info.text + hcm.skill2Name.text + hcm.skill2Info.text);
            }
            // the last hero reached goes into the run
            var last = slots[System.Array.LastIndexOf(open, true)];
            MenuPlayer.Click(last.gameObject);
            MenuPlayer.Click("GoButton");
            GameHost.RunUntil(() => MenuPlayer.Gpc.state == 1 && GamePlaySettings.mapScr.heroP1 == last.heroOBJ && last.heroOBJ.activeInHierarchy, 30f, "the run");
        }

        /// <summary>Needs the World, Heroes, InGame and Items areas (the camp, the weapon data, the mutations).</summary>
        [Fact]
        public void J22_a_weapon_and_a_locked_mutation_unlocked_with_points_in_the_camp_are_saved_and_badges_show_new_items()
        {
            MenuPlayer.BootWithSave(("beginner", 1), ("GrowPoint", 190));
            MenuPlayer.ToMenu();
            MenuPlayer.StartRun(players: 1);
            var unlocks = UnlockDataManager.Instance;
            Assert.True(unlocks.IsNewDiscovery("Weapon/SMG")); // opening the camp marks the SMG, unlockable now, as new
            var ui = GamePlaySettings.inGameEvents.inGameUI;
            var buildings = Object.FindObjectsOfType<BuildingInteractController>();
            GameHost.Run(1f);
            Assert.True(buildings.Single(b => b.uiType == InGameUIManager.BuildingUIType.Warehouse).newNotifier.activeSelf);
            void HoldOn(GameObject card)                  // the mouse holds a card down until it is bought
            {
                UIInput.PointerDown(UIInput.ScreenCenter(card));
                GameHost.Run(1.6f);
                UIInput.PointerUp(UIInput.ScreenCenter(card));
                GameHost.Run(0.15f);
            }
            UnlockNodeUI mutation = null;
            int price = 0;
            foreach (var type in new[] { InGameUIManager.BuildingUIType.SkillGrowth, InGameUIManager.BuildingUIType.RelicGrowth, InGameUIManager.BuildingUIType.Warehouse })
            {                                           // E at each building of the camp opens its screen; Escape closes it
                Assert.False(ui.IsAnyBuildingUIOpen());
                WorldJobTests.PressE(GamePlaySettings.mapScr.hero1Scr, buildings.Single(b => b.uiType == type).gameObject);
                GameHost.Run(1f);
                Assert.True(ui.GetBuildingUI(type).canvas.enabled && ui.GetBuildingUI(type).gameObject.activeInHierarchy);
                if (type == InGameUIManager.BuildingUIType.SkillGrowth)
                {                                       // a locked mutation beside the unlocked ones
                    mutation = SceneBuilder.SkillTreePanel.GetComponentsInChildren<UnlockNodeUI>().First(n => n.canBeUnlocked && !unlocks.IsUnlockedByAddress(n.soAddress));
                    price = unlocks.GetPriceByAddress(mutation.soAddress);
                    Assert.True(price > 0, "a locked card has its price");
                    HoldOn(mutation.gameObject);
                    Assert.Equal(190 - price, unlocks.currentGrowPoints);
                }
                if (type != InGameUIManager.BuildingUIType.Warehouse) { MenuPlayer.Tap(Key.Escape); GameHost.Run(1f); }
            }
            var panel = SceneBuilder.WarehousePanel.transform;
            Assert.True(panel.Find("WeaponTab/NewBadge").gameObject.activeSelf && !panel.Find("ModTab/NewBadge").gameObject.activeSelf);

            HoldOn(panel.Find("WeaponPage/Card_SMG").gameObject);
            int left = 190 - price - 100;
            Assert.Equal((left.ToString(), left), (GamePlaySettings.GetSettingValue("GrowPoint"), unlocks.currentGrowPoints));

            GameHost.Boot(wipeSaves: false);
            Assert.True(UnlockDataManager.Instance.IsUnlockedByAddress("Weapon/SMG") && UnlockDataManager.Instance.IsUnlockedByAddress(mutation.soAddress));
            Assert.Equal(left, UnlockDataManager.Instance.currentGrowPoints);
        }

        [Fact]
        public void J23_achievements_are_kept_after_a_restart_store_page_and_community_links_open()
        {
            SteamUserStats.ResetAllStats(true);         // a new account on the platform too
            GameHost.Boot();
            MenuPlayer.ToMenu();                        // hero select unlocks the second hero: ACH_2, ACH_25
            foreach (var b in new[] { "StoreButton", "DiscordButton", "XButton", "BilibiliButton", "QQButton" }) MenuPlayer.Click(b);
            Assert.Equal(480u, SteamFriends.StoreOverlayRequests.Single().appId.m_AppId);
            Assert.Equal(4, Application.OpenedURLs.Count);
            Assert.Equal(Object.FindObjectOfType<CommunityLinks>().qqGroupNumber, GUIUtility.systemCopyBuffer);

            GameHost.Boot(wipeSaves: false);
            Assert.Equal((1, 1), (PlayerPrefs.GetInt("Ach_ACH_2"), PlayerPrefs.GetInt("Ach_ACH_25")));
            Assert.True(SteamUserStats.GetAchievement("ACH_2", out bool achieved) && achieved);
        }
    }
}
