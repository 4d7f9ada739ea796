/*
 * Checks how the plug-in turns its three text files into settings, migration rows and bands. Each
 * test writes files into a fresh config folder through Host, then lets the plug-in read them at
 * load or through mc_reload, and inspects the parsed values and the log text captured from
 * standard output. Bad values are expected to be held to their range or ignored key by key, while
 * bad rows and bands are skipped with a line-numbered message. The last test checks the roll that
 * picks a band's members.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MigratingCreatures.Tests
{
    /// <summary>The settings file, the migration table and the bands file, as the plug-in reads them at load.</summary>
    public class FilesTests
    {
        /// <summary>
        /// Used only as the base that the Raiders' Enters list is removed from when the expected
        /// Avoid mask is built below.
        /// </summary>
        private const Heightmap.Biome AllLand = (Heightmap.Biome)639;

        [Fact]
        public void SettingsComeFromTheFileHeldToTheirRange_AndListEditsReparse()
        {
            // GroupBudget 5 is in range, but 99999 minutes and a radius of 10 are outside theirs
            // and are expected back as 1440 and 40, which the rewritten file must also show.
            string cfg = "[1 - General]\nGroupBudget = 5\nMeanMinutesBetweenGroups = 99999\n[2 - Distances]\nMaterialiseRadius = 10\n";
            using var host = new Host((Plugin.Guid + ".cfg", cfg));
            Assert.Equal(5, McConfig.GroupBudget.Value);
            Assert.Equal(1440f, McConfig.MeanMinutesBetweenGroups.Value);
            Assert.Equal(40f, McConfig.MaterialiseRadius.Value);
            // The plug-in rewrites the file at load, so it now carries each setting's description
            // and range comments and the held value in place of 99999.
            string written = File.ReadAllText(host.PathOf(Plugin.Guid + ".cfg"));
            Assert.Contains("## Most groups travelling at once, world-wide.", written);
            Assert.Contains("# Acceptable value range: From 0 to 64", written);
            Assert.Contains("MeanMinutesBetweenGroups = 1440", written);

            Assert.True(McConfig.CreatureAllowed("Boar"));
            // Assigning a setting's Value is enough for the parsed list to follow, with no reload
            // typed. Matching ignores case and the spaces after commas, and any creature not named
            // is refused.
            McConfig.OnlyCreatures.Value = "Wolf, FulingWarband";
            Assert.True(McConfig.CreatureAllowed("wolf"));
            Assert.True(McConfig.CreatureAllowed("FulingWarband"));
            Assert.False(McConfig.CreatureAllowed("Boar"));
            // The empty entry between the two commas is dropped and the leading space trimmed.
            McConfig.WardPrefabs.Value = "guard_stone,, portal_wood";
            Assert.Equal(new[] { "guard_stone", "portal_wood" }, McConfig.WardPrefabList);
        }

        [Fact]
        public void TableRowsAreParsedAndBadLinesSkippedByLine_AndReloadReadsAnEdit()
        {
            string table = "# comment\n" +
                "Wolf | Mountain | BlackForest, Meadows | 2 | 4 | 1.5 | 3 | Always | Swamp | 2\n" +
                "Boar | Meadows | BlackForest | 0 | -3 | 1.2 | 1 | Always\n" +
                "Troll | Meadows, Swamp | BlackForest | 1 | 2 | 1 | 1 | Always\n" +
                "Neck | Swamp | Lakeside | 1 | 2 | 1 | 1 | Always\n" +
                "Deer | Meadows | BlackForest | one | 3 | 1 | 1 | Always\n" +
                "Lox | Plains | Plains | 1 | 6 | 1.0 | 1 | Always | | auto\n";
            // The Host is built inside Output so the load-time skip messages are captured; the
            // using block below still disposes it.
            Host host = null;
            string log = Host.Output(() => host = new Host((MigrationTable.FileName, table)));
            using (host)
            {
                Assert.Equal(3, MigrationTable.Entries.Count);
                MigrationEntry wolf = MigrationTable.Find("wolf");
                Assert.Equal(Heightmap.Biome.Mountain, wolf.Source);
                Assert.Equal(Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows, wolf.Destinations);
                Assert.Equal((2, 4, 1.5f, 3f), (wolf.MinCount, wolf.MaxCount, wolf.Speed, wolf.Frequency));
                Assert.Equal(Heightmap.Biome.Swamp, wolf.Avoid);
                Assert.Equal(2, wolf.Tier);
                MigrationEntry boar = MigrationTable.Find("Boar");
                // Boar's MinCount 0 and MaxCount -3 come back as 1 and 1, so the row is kept.
                Assert.Equal((1, 1), (boar.MinCount, boar.MaxCount));
                Assert.Equal(-1, MigrationTable.Find("Lox").Tier);
                Assert.Equal("3 row(s), 3 skipped", MigrationTable.LastLoadSummary);
                Assert.Contains("table line 4 skipped: the source must be one biome", log);
                Assert.Contains("table line 5 skipped: unknown destination biome", log);
                Assert.Contains("table line 6 skipped: MinCount/MaxCount must be whole numbers", log);

                // Overwriting the table and typing mc_reload replaces all three old rows with the
                // one new row.
                File.WriteAllText(host.PathOf(MigrationTable.FileName), "Greydwarf | BlackForest | Meadows | 1 | 5 | 1.3 | 2 | Always\n");
                Assert.Contains("Table: 1 row(s) (Greydwarf)", host.TypeText("mc_reload"));
                Assert.Single(MigrationTable.Entries);
            }
        }

        [Fact]
        public void BandsFileThatTheTextsNameIsTheOneRead_WithEveryKeyParsedAndBadBandsSkipped()
        {
            // Raiders sets every key, Homeless lacks Home, the second [Raiders] repeats a name,
            // and Scouts has an unreadable Speed. A member is a count or a min-max range, an
            // optional percent chance, an optional 'needs N', or a comma list of counts to choose
            // from.
            string bands =
                "[Raiders]\n" +
                "Members = Goblin 2-5; GoblinBrute 1 30% needs 3; GoblinShaman 1,1,2 50%\n" +
                "Home = Plains\nEnters = Plains, BlackForest\nHeads = BlackForest\nAvoid = Swamp\nTime = Night\nTier = 4\n" +
                "RouteLength = 300-900\nLifetime = 0.5-1\nStayTogether = no\nAssist = yes\nAssistRange = 20\n" +
                "[Homeless]\nMembers = Troll 1\nEnters = BlackForest\n" +
                "[Raiders]\nMembers = Wolf 1\nHome = Mountain\n" +
                "[Scouts]\nMembers = Greydwarf 1-3\nHome = BlackForest\nHeads = Meadows\nSpeed = fast\n";
            using var host = new Host();
            // The file name the table's own text and the BandsEnabled setting tell the user to edit.
            string named = Regex.Match(File.ReadAllText(host.PathOf(MigrationTable.FileName)), @"[\w.]+\.bands\.txt").Value;
            // The same name must appear in the settings file, so both texts point at the file that
            // mc_reload reads.
            Assert.Contains(named, File.ReadAllText(host.PathOf(Plugin.Guid + ".cfg")));
            File.WriteAllText(host.PathOf(named), bands);
            // The bands text is written after load, so this reload is what parses it, with its
            // messages captured.
            string log = Host.Output(() => host.Type("mc_reload"));

            // Homeless and the duplicate Raiders count as skipped; Scouts is kept despite its bad
            // key.
            Assert.Equal("2 band(s), 2 skipped", BandTable.LastLoadSummary);
            BandDefinition raiders = BandTable.Find("Raiders");
            Assert.Equal(3, raiders.Members.Count);
            Assert.Equal((2, 5), (raiders.Members[0].Min, raiders.Members[0].Max));
            Assert.Equal((0.3f, 3), (raiders.Members[1].Chance, raiders.Members[1].Needs));
            Assert.Equal(new[] { 1, 1, 2 }, raiders.Members[2].Choices);
            Assert.Equal(0.5f, raiders.Members[2].Chance);
            Assert.Equal((ActiveTime.Night, 4, 300f, 900f), (raiders.Time, raiders.EffectiveTier, raiders.MinRoute, raiders.MaxRoute));
            Assert.Equal((0.5f, 1f, false, true, 20f), (raiders.MinLifetime, raiders.MaxLifetime, raiders.StayTogether, raiders.Assist, raiders.AssistRange));
            // Enters shuts out every other land biome; Avoid adds its own.
            Assert.Equal((AllLand & ~(Heightmap.Biome.Plains | Heightmap.Biome.BlackForest)) | Heightmap.Biome.Swamp, raiders.Entry.Avoid);
            // Heads becomes the entry's destinations and Home its source.
            Assert.Equal(Heightmap.Biome.BlackForest, raiders.Entry.Destinations);
            Assert.Equal(Heightmap.Biome.Plains, raiders.Entry.Source);

            BandDefinition scouts = BandTable.Find("Scouts");
            // Scouts keeps a speed of 1.3 after 'fast' is refused. With no Enters or Avoid, its
            // entry avoids nothing, and with no Tier its tier is 1.
            Assert.Equal((1.3f, Heightmap.Biome.None, 1), (scouts.Speed, scouts.Entry.Avoid, scouts.EffectiveTier));
            Assert.Null(BandTable.Find("Homeless"));
            Assert.Contains("band Homeless (line 14) skipped: no Home biome", log);
            Assert.Contains("a second band called Raiders; skipped", log);
            Assert.Contains("(Scouts) ignored: Speed must be a positive number", log);
        }

        [Fact]
        public void BandRollKeepsNeedsAndTheCap_AndNeverSetsOutEmpty()
        {
            // With a cap of 4, A adds its two, B needs 3 and is left out, and C's five are cut to
            // the two places left.
            var band = new BandDefinition { Name = "T" };
            band.Members.Add(new BandMember { Prefab = "A", Min = 2, Max = 2 });
            band.Members.Add(new BandMember { Prefab = "B", Min = 1, Max = 1, Needs = 3 });
            band.Members.Add(new BandMember { Prefab = "C", Min = 5, Max = 5 });
            var into = new System.Collections.Generic.List<string>();
            band.Roll(new DetRandom(1), 4, into);
            Assert.Equal(new[] { "A", "A", "C", "C" }, into);

            band.Members[0].Chance = 0f;
            band.Members[2].Chance = 0f;
            // Only A remains afterwards, so Roll empties the list before filling it. With A and C
            // at zero chance and B still short of its need, a single A is still produced.
            band.Roll(new DetRandom(1), 4, into);
            Assert.Equal(new[] { "A" }, into);
        }
    }
}
