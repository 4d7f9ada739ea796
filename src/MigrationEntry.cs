/*
 * Reads the migration table, a pipe-separated text file in the BepInEx config folder, into
 * MigrationEntry rows. Load writes the built-in default text when no file exists and falls back to
 * that text if reading fails. It skips blank and '#' lines and parses each remaining line with
 * Parse, logging and counting the lines that fail. Parse uses TryBiome and TryBiomes for biome
 * columns and McConfig.TryFloat for numbers. Entries holds the result until the next Load replaces
 * it, and Find looks rows up by prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MigratingCreatures
{
    /// <summary>
    /// One migration: a creature heads from one biome to another, authored in
    /// kestrel.valheim.migratingcreatures.table.txt.
    /// </summary>
    internal sealed class MigrationEntry
    {
        internal string Prefab;
        internal Heightmap.Biome Source;
        /// <summary>
        /// A set of biome flags combined with |, e.g. 'BlackForest, Swamp' sets both. Parse never
        /// accepts 0 here.
        /// </summary>
        internal Heightmap.Biome Destinations;
        internal int MinCount;
        internal int MaxCount;
        internal float Speed;
        internal float Frequency;
        internal string SeasonWindow; // reserved; "Always"
        /// <summary>
        /// 0 means the route avoids no biome.
        /// </summary>
        internal Heightmap.Biome Avoid;
        internal int Tier = -1;       // -1: hostile rows use their biome's tier, animals 0
        internal float MinRoute;
        internal float MaxRoute;
        internal BandDefinition Band; // set when this entry is a band
        /// <summary>
        /// Line number in the table file, counting from 1 and including blank and comment lines, so
        /// it matches what an editor shows.
        /// </summary>
        internal int Line;

        /// <summary>
        /// Gives the band's name for bands and the prefab otherwise. Rows built by Load have no
        /// Band, so they give the prefab.
        /// </summary>
        internal string Name { get { return Band != null ? Band.Name : Prefab; } }

        /// <summary>
        /// The default Wolf row gives 'Wolf Mountain -&gt; BlackForest x1-5 1.6 m/s w3 avoid
        /// Meadows'. The avoid and tier parts appear only when set.
        /// </summary>
        internal string Describe()
        {
            if (Band != null) return Band.Describe();
            return Prefab + " " + Source + " -> " + Destinations + " x" + MinCount + "-" + MaxCount +
                " " + Speed.ToString("0.##", CultureInfo.InvariantCulture) + " m/s w" + Frequency.ToString("0.##", CultureInfo.InvariantCulture) +
                (Avoid != 0 ? " avoid " + Avoid : "") + (Tier >= 0 ? " tier " + Tier : "");
        }
    }

    internal static class MigrationTable
    {
        // Config folder, so an admin can edit the table.
        internal const string FileName = "kestrel.valheim.migratingcreatures.table.txt";

        /// <summary>
        /// Written to disk when the file is missing and used directly when reading fails. Its data
        /// rows leave Tier empty, so each row gets -1.
        /// </summary>
        const string DefaultText =
            "# Migrating Creatures - migration table. One migration per line, columns separated by |\n" +
            "#\n" +
            "# CreaturePrefab | SourceBiome | DestBiomes | MinCount | MaxCount | Speed | Frequency | SeasonWindow | AvoidBiomes | Tier\n" +
            "#\n" +
            "# CreaturePrefab  the creature's prefab name (Wolf, Boar, Greydwarf, Lox, Deer, Neck...).\n" +
            "# SourceBiome     where the group starts. DestBiomes: where it is heading (comma separated).\n" +
            "# MinCount/MaxCount  the group size this creature allows. The size type (lone 1, pack 2-5, herd 6-12)\n" +
            "#                 is rolled first and then clamped into this range and the MaxMembersPerGroup cap.\n" +
            "# Speed           metres per second while travelling with purpose (ranging is slower).\n" +
            "# Frequency       relative weight when a new group is created. 0 switches a row off.\n" +
            "# SeasonWindow    reserved for seasons (a later version); write Always.\n" +
            "# AvoidBiomes     optional: biomes the route must never enter (comma separated).\n" +
            "# Tier            optional progression tier, 0 Meadows ... 4 Plains ... 7 Deep North. Empty: a hostile\n" +
            "#                 creature gets its SourceBiome's tier, an animal 0. For every boss the world is short\n" +
            "#                 of it the row's Frequency is multiplied by EarlyTierFactor (see the .cfg).\n" +
            "#\n" +
            "# Mixed groups (war parties, packs, night raids) are in kestrel.valheim.migratingcreatures.bands.txt.\n" +
            "#\n" +
            "# Biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean\n" +
            "\n" +
            "Wolf      | Mountain    | BlackForest | 1 | 5 | 1.6 | 3 | Always | Meadows\n" +
            "Boar      | Meadows     | BlackForest | 1 | 8 | 1.2 | 3 | Always |\n" +
            "Greydwarf | BlackForest | Meadows     | 1 | 5 | 1.3 | 2 | Always | Mountain\n" +
            "Lox       | Plains      | Plains      | 1 | 6 | 1.0 | 1 | Always | Meadows\n";

        internal static IReadOnlyList<MigrationEntry> Entries { get { return entries; } }
        internal static string LastLoadSummary { get; private set; }

        static readonly List<MigrationEntry> entries = new List<MigrationEntry>();

        internal static string PathOnDisk { get { return Path.Combine(BepInEx.Paths.ConfigPath, FileName); } }

        /// <summary>
        /// Clears the list first, so a reload replaces the rows instead of adding to them. After
        /// any read failure, Entries holds the default rows.
        /// </summary>
        internal static void Load()
        {
            entries.Clear();
            string path = PathOnDisk;
            string text;
            try
            {
                if (!File.Exists(path))
                    File.WriteAllText(path, DefaultText, new UTF8Encoding(false));
                text = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("table-io", "Migrating Creatures: could not read " + path + " (" + e.Message + "); using the built-in table.");
                text = DefaultText;
            }

            int bad = 0;
            // Stripping \r makes CRLF files split the same way as LF files. The index i stays tied
            // to the physical line, so i + 1 is the reported line number.
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string error;
                MigrationEntry entry = Parse(line, i + 1, out error);
                if (entry == null)
                {
                    bad++;
                    Plugin.Log.LogWarning("Migrating Creatures: table line " + (i + 1) + " skipped: " + error + "  [" + line + "]");
                    continue;
                }
                entries.Add(entry);
            }
            // For example '4 row(s)', or '3 row(s), 1 skipped' when a line failed.
            LastLoadSummary = entries.Count + " row(s)" + (bad > 0 ? ", " + bad + " skipped" : "");
        }

        /// <summary>
        /// The match ignores case. With duplicate prefab rows the first one wins, and null means no
        /// row matched.
        /// </summary>
        internal static MigrationEntry Find(string prefab)
        {
            for (int i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].Prefab, prefab, StringComparison.OrdinalIgnoreCase)) return entries[i];
            return null;
        }

        // CreaturePrefab | SourceBiome | DestBiomes | MinCount | MaxCount | Speed | Frequency | SeasonWindow | AvoidBiomes | Tier
        static MigrationEntry Parse(string line, int lineNumber, out string error)
        {
            // Columns 0-7 are required. Column 8 (AvoidBiomes) and column 9 (Tier) are optional,
            // and any columns after those are ignored.
            string[] c = line.Split('|');
            if (c.Length < 8) { error = "needs at least 8 columns"; return null; }
            for (int i = 0; i < c.Length; i++) c[i] = c[i].Trim();

            MigrationEntry e = new MigrationEntry();
            e.Prefab = c[0];
            e.Line = lineNumber;
            e.SeasonWindow = c[7];
            if (e.Prefab.Length == 0) { error = "no creature prefab"; return null; }
            // Source must name exactly one biome. x & (x - 1) clears the lowest set bit, so it is
            // nonzero only when two or more bits are set.
            if (!TryBiome(c[1], out e.Source) || e.Source == 0 || (e.Source & (e.Source - 1)) != 0)
            { error = "the source must be one biome ('" + c[1] + "')"; return null; }
            if (!TryBiomes(c[2], out e.Destinations) || e.Destinations == 0) { error = "unknown destination biome in '" + c[2] + "'"; return null; }
            int minCount;
            int maxCount;
            if (!int.TryParse(c[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out minCount) || !int.TryParse(c[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out maxCount))
            { error = "MinCount/MaxCount must be whole numbers"; return null; }
            // Counts are adjusted rather than rejected: '0 | 3' gives 1-3 and '4 | 2' gives 4-4.
            e.MinCount = Math.Max(1, minCount);
            e.MaxCount = Math.Max(e.MinCount, maxCount);
            if (!McConfig.TryFloat(c[5], out e.Speed) || e.Speed <= 0f) { error = "Speed must be a positive number"; return null; }
            if (!McConfig.TryFloat(c[6], out e.Frequency) || e.Frequency < 0f) { error = "Frequency must be 0 or more"; return null; }
            e.Avoid = 0;
            if (c.Length > 8 && c[8].Length > 0 && !TryBiomes(c[8], out e.Avoid)) { error = "unknown avoid biome in '" + c[8] + "'"; return null; }
            e.Tier = -1;
            // An empty Tier or 'auto' (any case) keeps -1. Otherwise the value must be a whole
            // number from 0 to 7.
            if (c.Length > 9 && c[9].Length > 0 && !string.Equals(c[9], "auto", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(c[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Tier) || e.Tier < 0 || e.Tier > Progression.MaxTier)
                { error = "Tier must be 0-" + Progression.MaxTier + ", auto or empty"; return null; }
            }
            error = null;
            return e;
        }

        /// <summary>
        /// Spaces are removed so 'Black Forest' matches BlackForest, and matching ignores case. A
        /// parse exception returns false, and IsDefined rejects any result that is not a named
        /// member.
        /// </summary>
        internal static bool TryBiome(string text, out Heightmap.Biome biome)
        {
            biome = 0;
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim().Replace(" ", "");
            if (string.Equals(t, "Ashlands", StringComparison.OrdinalIgnoreCase)) t = "AshLands";
            try
            {
                biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), t, true);
                return Enum.IsDefined(typeof(Heightmap.Biome), biome);
            }
            catch { return false; }
        }

        /// <summary>
        /// Each non-empty comma part must be a known biome, or the whole call fails. Empty parts
        /// are skipped, so ',' returns true with biomes 0, and Parse then rejects a 0 destination.
        /// </summary>
        internal static bool TryBiomes(string text, out Heightmap.Biome biomes)
        {
            biomes = 0;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Trim().Length == 0) continue;
                Heightmap.Biome one;
                if (!TryBiome(parts[i], out one)) return false;
                biomes |= one;
            }
            return true;
        }
    }
}
