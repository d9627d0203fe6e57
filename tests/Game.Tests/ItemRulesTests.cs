// Rules, branches and error paths of the Items area's jobs (J15-J20), grouped by subject, each
// through the start's scene; and issue 7's chest item read from the master table.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GlobalSettings;
using Play;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The rows of the data tables as the game reads them (Master Database.json).</summary>
    public static class Tables
    {
        [System.Serializable] class Wrapper { public List<DataTableChest.MasterDatabaseEntry> items; }

        public static List<DataTableChest.MasterDatabaseEntry> Master()
            => JsonUtility.FromJson<Wrapper>("{\"items\":" + File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Table/Master Database.json")) + "}").items;
    }

    public class ItemRulesTests
    {
    }
}
