// The rules and error paths the menu jobs rest on: save migration and bad saves, missing settings
// and strings, rebinding cancel/reset and the player-2 page, leaving hero select with player 2
// half joined, the pity unlock.
using System.IO;
using GlobalSettings;
using Play;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Each test boots the game host afresh; tests that feed a save boot once, overwrite the file
    /// on disk, then boot again with wipeSaves false so the game reads what was written.
    /// </summary>
    public class MenuRulesTests
    {
        /// <summary>
        /// The global settings save, written to directly so the next boot has to parse it.
        /// </summary>
        static string SavePath => Path.Combine(GamePlaySettings.GetSaveFolderPath(), "GlobalSetting.json");

        [Fact]
        public void A_save_from_an_old_version_is_migrated_and_its_unlocks_reset()
        {
            GameHost.Boot();
            // An item is unlocked before the old save is written, so the later check shows that
            // the migration reset the unlocks.
            UnlockDataManager.Instance.ExecUnlockByAddress("Weapon/SMG");
            // A save whose version is older than the one expected after migration, holding a key
            // that the current table lacks.
            File.WriteAllText(SavePath, "[{\"setting\":\"version\",\"value\":\"021\"},{\"setting\":\"language\",\"value\":\"0\"},{\"setting\":\"OldKey\",\"value\":\"1\"}]");

            // With wipeSaves false, the file written above is kept, so this boot reads and
            // migrates it.
            GameHost.Boot(wipeSaves: false);
            string save = File.ReadAllText(SavePath);
            // The version is raised to "022", while the old save's language value of 0 is kept.
            Assert.Equal(("022", 0), (GamePlaySettings.GetSettingValue("version"), GamePlaySettings.language));
            Assert.DoesNotContain("OldKey", save);
            // Keys absent from the old save are added by the migration.
            Assert.Contains("GrowPoint", save);
            Assert.False(UnlockDataManager.Instance.IsUnlockedByAddress("Weapon/SMG"));
            GamePlaySettings.WriteSetting("music", "0.3");   // a key the migration added, changed, then the save reset: its default again
            SceneBuilder.Gpc.DeletePlayerSave();
            Assert.Equal("0.8", GamePlaySettings.GetSettingValue("music"));
        }

        [Fact]
        public void A_broken_save_or_value_falls_back_to_the_defaults()
        {
            GameHost.Boot();
            // Text that is not a valid save: the boot still succeeds, and language and version
            // come back at their defaults.
            File.WriteAllText(SavePath, "not a save");
            GameHost.Boot(wipeSaves: false);
            Assert.Equal(("2", "022"), (GamePlaySettings.GetSettingValue("language"), GamePlaySettings.GetSettingValue("version")));

            // A value that cannot be read as a number; the next boot restores "0.8", and one
            // second of running lets the audio manager apply it.
            GamePlaySettings.WriteSetting("music", "loud");
            GameHost.Boot(wipeSaves: false);
            GameHost.Run(1f);
            Assert.Equal(("0.8", 0.8f), (GamePlaySettings.GetSettingValue("music"), SceneBuilder.Gpc.audioManager.bgmVolume));
        }

        [Fact]
        public void Settings_and_strings_missing_from_the_tables()
        {
            GameHost.Boot();
            // An unknown key is dropped: reading it gives the literal "null", and it never reaches
            // the save file.
            GamePlaySettings.WriteSetting("NoSuchKey", 5);
            Assert.Equal("null", GamePlaySettings.GetSettingValue("NoSuchKey"));
            Assert.DoesNotContain("NoSuchKey", File.ReadAllText(SavePath));
            // An unknown string id yields a marker with the id appended.
            Assert.Equal("#MISSING_999999", GamePlaySettings.GetGameString(999999));
        }

        [Fact]
        public void Rebinding_is_cancelled_by_escape_shows_player_2_keys_and_is_reset()
        {
            GameHost.Boot();
            MenuPlayer.ToMenu();
            MenuPlayer.OpenOptions("Controls");
            // The row is looked up again at each use rather than held, so each read sees its
            // current label.
            RebindActionUI Reload() => Script.FindActive("Rows").transform.GetChild(2).GetComponent<RebindActionUI>();
            string before = Reload().keyboardText.text;
            MenuPlayer.Click(Reload().rebindButton.gameObject);
            // Escape during a rebind cancels it, so the label must match the text read before.
            MenuPlayer.Tap(Key.Escape);
            Assert.Equal(before, Reload().keyboardText.text);

            // The player-2 tab shows the same row with player 2's keys; 0.1 s lets the page
            // refresh.
            MenuPlayer.Click("P2Tab");
            GameHost.Run(0.1f);
            Assert.Contains("Numpad", Reload().keyboardText.text);
            MenuPlayer.Click("P1Tab");
            GameHost.Run(0.1f);
            MenuPlayer.Click(Reload().rebindButton.gameObject);
            // G replaces the player-1 binding; the reset then restores the label and removes the
            // stored rebinds from PlayerPrefs.
            MenuPlayer.Tap(Key.G);
            MenuPlayer.Click("ResetButton");
            GameHost.Run(0.1f);
            Assert.Equal(before, Reload().keyboardText.text);
            Assert.False(PlayerPrefs.HasKey("inputRebinds"));
        }

        [Fact]
        public void Leaving_hero_select_drops_a_half_joined_player_2_and_the_main_menu_keeps_the_selection()
        {
            MenuPlayer.BootWithSave(("beginner", 1));
            MenuPlayer.ToMenu();
            MenuPlayer.Hold(Key.Enter);
            MenuPlayer.WaitForHeroSelect();
            // Right shift half-joins player 2, which already clears isSinglePlayer.
            MenuPlayer.Tap(Key.RightShift);
            Assert.False(MenuPlayer.Gpc.isSinglePlayer);
            // Escape leaves hero select; half a second later, single-player is set again and
            // StartButton is selected.
            MenuPlayer.Tap(Key.Escape);
            GameHost.Run(0.5f);
            Assert.Equal((true, "StartButton"), (MenuPlayer.Gpc.isSinglePlayer, MenuPlayer.Selected));
        }

        [Fact]
        public void The_pity_unlock_pulls_only_next_level_items_forward_and_marks_them_new()
        {
            GameHost.Boot();
            var unlocks = UnlockDataManager.Instance;
            // The return value counts the items unlocked; the mod becomes a new discovery at zero
            // unlock points, while the relic stays unseen.
            Assert.Equal(1, unlocks.ExecutePityUnlock(3));  // farLevel 0: the mod of level 1, not the relic of level 2
            Assert.Equal((true, 0, false), (unlocks.IsNewDiscovery("WeaponMod/DrillBullet"), unlocks.GetUnlockPointByAddress("WeaponMod/DrillBullet"),
                unlocks.IsNewDiscovery("Relic/InvestmentAgreement")));
            // The new mark survives a reboot without wiping, and a second pity call now returns 0.
            GameHost.Boot(wipeSaves: false);
            Assert.True(UnlockDataManager.Instance.HasNewItemsInCategories(new System.Collections.Generic.List<string> { "WeaponMod" }));
            Assert.Equal(0, UnlockDataManager.Instance.ExecutePityUnlock(3));
        }
    }
}
