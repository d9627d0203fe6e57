/*
 * Boots on a clean machine, then checks that one save file holding a version entry was written and
 * that the settings read back version and language.
 */
using System.IO;
using System.Linq;
using GlobalSettings;
using Xunit;

namespace Game.Tests
{
    public class BootTests
    {
        [Fact]
        public void Boot_on_a_clean_machine_loads_the_tables_and_writes_the_player_save()
        {
            GameHost.Boot();
            // Single throws unless exactly one GlobalSetting.json exists anywhere under the save
            // folder.
            var save = Directory.GetFiles(GameHost.SaveFolder, "GlobalSetting.json", SearchOption.AllDirectories).Single();
            Assert.Contains("\"version\"", File.ReadAllText(save));
            Assert.Equal("022", GamePlaySettings.GetSettingValue("version"));
            Assert.Equal(2, GamePlaySettings.language);
        }
    }
}
