/*
 * Turns a plain-text bands file into band definitions and one migration entry per band, and
 * supplies the seeded random numbers and game-clock helpers they use. Load clears the shared
 * static lists, makes sure the file exists, then walks the text line by line: a [Name] header
 * starts a band, Key = Value lines go through Apply into that band, and Finish checks each band
 * when the next header or the end of the text is reached. Finish fills in defaults and widens
 * Avoid from Enters. It then adds the band and its MigrationEntry to the two lists together, so
 * Bands and Entries keep the same order. When a band is rolled, its members are drawn from a
 * DetRandom, so the same seed gives the same creatures.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MigratingCreatures;

/// <summary>
/// One member of a band: how many of which prefab it rolls when the leader is spawned, and whether it
/// comes along at all. Count is either Min-Max or a set of Choices to pick one from, so "1,1,2,3" is
/// "usually alone, sometimes two or three".
/// </summary>
internal sealed class BandMember
{
    /// <summary>
    /// Prefab name copied as written from the Members line; nothing here checks that such a prefab
    /// exists.
    /// </summary>
    internal string Prefab;
    /// <summary>
    /// Min and Max are an inclusive count range, used only when Choices is null or empty;
    /// ParseCount guarantees 0 &lt;= Min &lt;= Max.
    /// </summary>
    internal int Min = 1;
    internal int Max = 1;
    /// <summary>
    /// When set, one entry is picked with equal odds per position, so repeating a value weights it:
    /// {1,1,2,3} gives 1 half the time.
    /// </summary>
    internal int[] Choices;
    /// <summary>
    /// Between 0 and 1; ParseMembers caps larger percentages at 1, and a value of 1 skips the
    /// chance roll entirely.
    /// </summary>
    internal float Chance = 1f;
    internal int Needs;      // this line only comes along when the band already has this many members

    /// <summary>
    /// RangeInt is inclusive at both ends, so RangeInt(0, Length - 1) covers every index: for
    /// {1,1,2,3} an index of 0-3 is drawn, and 0 or 1 both give a count of 1.
    /// </summary>
    internal int RollCount(DetRandom rng) =>
        Choices != null && Choices.Length > 0 ? Choices[rng.RangeInt(0, Choices.Length - 1)] : rng.RangeInt(Min, Max);

    /// <summary>
    /// Rebuilds the Members syntax for display, e.g. "GoblinBrute 1 30% needs 3", or "Goblin 2-5"
    /// for a range; the percent and needs parts appear only when they differ from the defaults.
    /// </summary>
    internal string Describe()
    {
        // A list is shown as written, a one-value range as a single number, otherwise as Min-Max.
        string count = Choices != null ? string.Join(",", System.Array.ConvertAll(Choices, c => c.ToString(CultureInfo.InvariantCulture)))
            : Min == Max ? Min.ToString(CultureInfo.InvariantCulture) : Min + "-" + Max;
        return Prefab + " " + count + (Chance < 1f ? " " + System.Math.Round(Chance * 100f).ToString(CultureInfo.InvariantCulture) + "%" : "") + (Needs > 0 ? " needs " + Needs : "");
    }
}

/// <summary>
/// A travelling band from the bands file: a mixed group that sets out together from its Home biome,
/// walks towards a destination in its Heads biomes within its own routing rules, and is run through
/// a migration entry built for it.
/// </summary>
internal sealed class BandDefinition
{
    internal string Name;
    internal readonly List<BandMember> Members = new List<BandMember>();
    /// <summary>
    /// Becomes the entry's Frequency in Finish; 0 is accepted and, per the file text, switches the
    /// band off.
    /// </summary>
    internal float Weight = 1f;
    /// <summary>
    /// Exactly one biome; Apply rejects a value with more than one flag set, and Finish skips a
    /// band whose Home is still None.
    /// </summary>
    internal Heightmap.Biome Home = Heightmap.Biome.None;
    internal Heightmap.Biome Enters = Heightmap.Biome.None;     // walkable if set; Home and Heads always are
    internal Heightmap.Biome Heads = Heightmap.Biome.None;       // where its destination may be; defaults to Enters or Home
    /// <summary>
    /// Finish adds every land biome outside Home, Enters and Heads to this when Enters is set; the
    /// widened mask goes to the entry, while this field keeps the value read from the file.
    /// </summary>
    internal Heightmap.Biome Avoid = Heightmap.Biome.None;
    internal ActiveTime Time = ActiveTime.Any;
    internal int Tier = -1;                              // -1 = the Home biome's tier, else 0-7 Meadows..Deep North
    internal readonly List<string> RequiresKeys = new List<string>();   // global keys that must all be set
    internal float Speed = 1.3f;
    /// <summary>
    /// Left at 0 when their keys are absent; Finish only makes sure each max is at least its min.
    /// </summary>
    internal float MinRoute, MaxRoute;
    internal float MinLifetime, MaxLifetime;
    internal bool StayTogether = true;
    internal bool Assist = true;
    internal float AssistRange = 30f;
    /// <summary>
    /// One-based position of the [Name] header in the file, used in warnings and copied into the
    /// entry.
    /// </summary>
    internal int Line;

    /// <summary>
    /// Stays null for bands that Finish rejects; such bands are never added to Bands.
    /// </summary>
    internal MigrationEntry Entry;                       // the migration entry that runs this band

    /// <summary>
    /// Tier -1 means "not set", so the tier is then taken from the Home biome through
    /// Progression.BiomeTier.
    /// </summary>
    internal int EffectiveTier => Tier >= 0 ? Tier : Progression.BiomeTier(Home);

    /// <summary>
    /// Rolls the creatures this band sends off. Each member line comes along when its Chance roll
    /// succeeds and the band already has at least Needs members, up to cap creatures in all. When
    /// nothing came along, the first member line's prefab is added so a band is never empty.
    /// </summary>
    internal void Roll(DetRandom rng, int cap, List<string> into)
    {
        into.Clear();
        for (int i = 0; i < Members.Count; i++)
        {
            BandMember member = Members[i];
            // Lines at 100% take no random number; other lines draw one value each, whatever the
            // outcome.
            bool comesAlong = member.Chance >= 1f || rng.Next() < member.Chance;
            // The count is drawn even for a line that stays behind, so the rolls for later lines
            // do not shift with whether earlier ones came along.
            int count = member.RollCount(rng);
            // Needs is checked against creatures already added, not member lines: with "Goblin
            // 2-5; GoblinBrute 1 30% needs 3", two goblins keep the brute out even when its 30%
            // roll succeeds, while three or more let it join.
            if (comesAlong && into.Count >= member.Needs)
                for (int n = 0; n < count && into.Count < cap; n++)
                    into.Add(member.Prefab);
        }
        // A lead creature is added even when cap is 0.
        if (into.Count == 0 && Members.Count > 0) into.Add(Members[0].Prefab);
    }

    /// <summary>
    /// One-line summary of a band, e.g. "GreydwarfScouts: Greydwarf 1-3, BlackForest -&gt; Meadows
    /// via BlackForest, Meadows, Any, weight 1.5, tier 0"; Heads is printed as Finish left it, so
    /// it shows the default when the file gave none.
    /// </summary>
    internal string Describe()
    {
        var parts = new List<string>();
        for (int i = 0; i < Members.Count; i++) parts.Add(Members[i].Describe());
        return Name + ": " + string.Join("; ", parts.ToArray()) + ", " + Home + " -> " + Heads +
            (Enters != Heightmap.Biome.None ? " via " + Enters : "") + ", " + Time + ", weight " + Weight.ToString("0.##", CultureInfo.InvariantCulture) +
            ", tier " + EffectiveTier + (RequiresKeys.Count > 0 ? ", needs " + string.Join("+", RequiresKeys.ToArray()) : "");
    }
}

/// <summary>
/// Reads the bands file from the BepInEx config folder, writing the built-in default there first when
/// it is missing. When the file cannot be read, the built-in bands are used.
/// </summary>
internal static class BandTable
{
    /// <summary>
    /// File name inside the BepInEx config folder; PathOnDisk joins the two.
    /// </summary>
    internal const string FileName = "kestrel.valheim.migratingcreatures.bands.txt";
    /// <summary>
    /// Mask of land biomes that Finish uses to turn Enters into avoided biomes; Ocean is listed
    /// separately in the file's biome names.
    /// </summary>
    private const Heightmap.Biome AllLand = (Heightmap.Biome)639; // every land biome

    /// <summary>
    /// Written to disk when the file is missing and parsed directly when it cannot be read, so it
    /// must itself be valid bands syntax.
    /// </summary>
    private const string DefaultText =
        "# Migrating Creatures - travelling bands. A band is a mixed group, usually enemies, that travels the\n" +
        "# world like the migration table's creatures: war parties, packs, night raids.\n" +
        "#\n" +
        "# One [Name] line per band, then Key = Value lines. Lines starting with # are comments. mc_reload in the\n" +
        "# console re-reads this file; mc_bands shows every band and how likely it is in this world right now.\n" +
        "#\n" +
        "# Members      who travels, separated by ; (the first line leads the band):\n" +
        "#                Prefab Count [Chance%] [needs N]\n" +
        "#              Count    a number (2), a range (2-5), or a list to pick one from (1,1,2,3 = alone half the time)\n" +
        "#              Chance%  the chance this line comes along at all (default 100%)\n" +
        "#              needs N  this line only comes along when the band already has N or more members\n" +
        "#              e.g.  Goblin 2-5; GoblinBrute 1 30% needs 3\n" +
        "# Home         the one biome the band starts in.\n" +
        "# Enters       biomes the band may walk through (comma separated). Its route never touches a biome that\n" +
        "#              is not Home, Enters or Heads. Empty = no limit (only Avoid applies).\n" +
        "# Heads        biomes its destination may be in (default: Enters, or Home when Enters is empty).\n" +
        "# Avoid        biomes the route must never enter, on top of Enters.\n" +
        "# Time         Any, Day or Night: when the band sets out and when it travels. Outside that time it holds\n" +
        "#              where it is, so give a night band a short Lifetime: it is gone by the next night.\n" +
        "# Weight       how often it is picked, against the other bands and the migration table's Frequency.\n" +
        "#              0 switches the band off.\n" +
        "# Tier         0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountain, 4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North.\n" +
        "#              Default: the Home biome's. For every boss the world is short of the tier (ProgressionKeys\n" +
        "#              in the .cfg: Eikthyr opens tier 1, The Elder 2, Bonemass 3, Moder 4, Yagluth 5, The Queen 6,\n" +
        "#              Fader 7), the weight is multiplied by EarlyTierFactor (0.15 by default): a tier 4 band in a\n" +
        "#              fresh world is about 2000 times rarer than once Moder is dead.\n" +
        "# RequiresKeys global keys that must ALL be set before the band can set out at all (e.g. defeated_bonemass).\n" +
        "# Speed        metres per second while travelling with purpose.\n" +
        "# RouteLength  straight distance from start to destination in metres, min-max (default: the .cfg's).\n" +
        "# Lifetime     game days, min-max (default: the .cfg's). 1 game day = 30 minutes.\n" +
        "# StayTogether yes: a member that fights stays in the band and travels on afterwards. no: it leaves the\n" +
        "#              band for good and stays where it fought, like the migration table's creatures.\n" +
        "# Assist       yes: when one member fights, pack-mates within AssistRange metres join in against that foe.\n" +
        "# AssistRange  metres (default 30).\n" +
        "#\n" +
        "# Biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean\n" +
        "# Members fight players and other creatures as they always do. They never target buildings.\n" +
        "\n" +
        "# A fuling war party passing through, now and then with a berserker or a shaman.\n" +
        "[FulingWarband]\n" +
        "Members = Goblin 2-5; GoblinBrute 1 30% needs 3; GoblinShaman 1 20% needs 2\n" +
        "Home = Plains\n" +
        "Enters = Plains, BlackForest, Mountain, Meadows\n" +
        "Heads = BlackForest, Mountain, Meadows\n" +
        "Time = Any\n" +
        "Weight = 1\n" +
        "Speed = 1.5\n" +
        "\n" +
        "# Trolls wandering alone or in twos and threes.\n" +
        "[TrollWanderers]\n" +
        "Members = Troll 1,1,2,3\n" +
        "Home = BlackForest\n" +
        "Enters = BlackForest, Meadows, Swamp\n" +
        "Heads = BlackForest, Meadows\n" +
        "Time = Any\n" +
        "Weight = 0.8\n" +
        "Tier = 2\n" +
        "Speed = 1.4\n" +
        "\n" +
        "# Greydwarfs and their brutes roaming out of the forest after dark.\n" +
        "[GreydwarfNightRaid]\n" +
        "Members = Greydwarf 2-4; Greydwarf_Elite 1-2 70%; Greydwarf_Shaman 1 30%\n" +
        "Home = BlackForest\n" +
        "Enters = BlackForest, Meadows\n" +
        "Heads = Meadows\n" +
        "Time = Night\n" +
        "Weight = 1.2\n" +
        "Tier = 1\n" +
        "Speed = 1.4\n" +
        "RouteLength = 300-1200\n" +
        "Lifetime = 0.3-0.5\n" +
        "\n" +
        "# A few greydwarfs scouting the meadows: the common early traveller.\n" +
        "[GreydwarfScouts]\n" +
        "Members = Greydwarf 1-3\n" +
        "Home = BlackForest\n" +
        "Enters = BlackForest, Meadows\n" +
        "Heads = Meadows\n" +
        "Time = Any\n" +
        "Weight = 1.5\n" +
        "Tier = 0\n" +
        "RouteLength = 400-1500\n" +
        "\n" +
        "# Draugr walking out of the swamp into the forest at night.\n" +
        "[DraugrNightPatrol]\n" +
        "Members = Draugr 2-3; Draugr_Elite 1 25% needs 2\n" +
        "Home = Swamp\n" +
        "Enters = Swamp, BlackForest\n" +
        "Heads = BlackForest\n" +
        "Time = Night\n" +
        "Weight = 0.6\n" +
        "Tier = 2\n" +
        "Speed = 1.2\n" +
        "RouteLength = 400-1500\n" +
        "Lifetime = 0.4-0.8\n" +
        "\n" +
        "# A fenring coming down off the mountain on a night hunt.\n" +
        "[FenringNightHunt]\n" +
        "Members = Fenring 1\n" +
        "Home = Mountain\n" +
        "Enters = Mountain, BlackForest\n" +
        "Heads = BlackForest\n" +
        "Time = Night\n" +
        "Weight = 0.4\n" +
        "Speed = 1.8\n" +
        "RouteLength = 400-1500\n" +
        "Lifetime = 0.3-0.5\n";

    /// <summary>
    /// Shared by every reader and rebuilt in place by each Load, so anything holding these lists
    /// sees the new contents after a reload.
    /// </summary>
    private static readonly List<BandDefinition> bands = new List<BandDefinition>();
    private static readonly List<MigrationEntry> entries = new List<MigrationEntry>();

    internal static IReadOnlyList<BandDefinition> Bands => bands;
    internal static IReadOnlyList<MigrationEntry> Entries => entries;
    /// <summary>
    /// Set at the end of Load, e.g. "6 band(s)" or "5 band(s), 1 skipped".
    /// </summary>
    internal static string LastLoadSummary { get; private set; }
    internal static string PathOnDisk => global::System.IO.Path.Combine(BepInEx.Paths.ConfigPath, FileName);

    /// <summary>
    /// Case-insensitive and linear; returns null when absent. During Load it sees only bands that
    /// have already passed Finish.
    /// </summary>
    internal static BandDefinition Find(string name)
    {
        for (int i = 0; i < bands.Count; i++)
            if (string.Equals(bands[i].Name, name, System.StringComparison.OrdinalIgnoreCase)) return bands[i];
        return null;
    }

    // ============================================================================================
    //  Loading
    // ============================================================================================

    internal static void Load()
    {
        // Both lists are emptied before anything is read, so a reload replaces every band, not
        // just changed ones.
        bands.Clear();
        entries.Clear();

        string path = PathOnDisk;
        string text;
        try
        {
            // Written as UTF-8 without a byte-order mark, so the first header line starts with '['
            // and not with a stray BOM character.
            if (!global::System.IO.File.Exists(path)) System.IO.File.WriteAllText(path, DefaultText, new System.Text.UTF8Encoding(false));
            text = System.IO.File.ReadAllText(path);
        }
        catch (System.Exception ex)
        {
            // Logged under one key, so repeated reloads that fail the same way do not flood the
            // log; the built-in bands take over.
            Plugin.LogOnce("bands-io", "Migrating Creatures: could not read " + path + " (" + ex.Message + "); using the built-in bands.");
            text = DefaultText;
        }

        int skipped = 0;
        BandDefinition band = null;
        // Carriage returns are stripped first, so files with Windows line endings split the same
        // as Unix ones.
        string[] lines = text.Replace("\r", "").Split(new[] { '\n' });
        for (int line = 0; line < lines.Length; line++)
        {
            string raw = lines[line].Trim();
            if (raw.Length == 0 || raw.StartsWith("#", System.StringComparison.Ordinal)) continue;
            if (raw.StartsWith("[", System.StringComparison.Ordinal))
            {
                // The band being built is finished only when the next header appears; a rejected
                // band counts as skipped.
                if (band != null && !Finish(band)) skipped++;
                // Brackets and spaces are trimmed from both ends, so "[ Fulings ]" becomes
                // "Fulings".
                string name = raw.Trim('[', ']', ' ');
                band = new BandDefinition { Name = name, Line = line + 1 };
                // These characters are refused in names; an invalid header sets band to null, so
                // every key line up to the next header is silently dropped.
                if (name.Length == 0 || name.IndexOfAny(new[] { '|', ';', ':', ' ' }) >= 0)
                {
                    Plugin.Log.LogWarning("Migrating Creatures: bands line " + (line + 1) + ": a band name must be one word without | ; or : ('" + name + "'); band skipped.");
                    band = null; skipped++;
                }
                else if (Find(name) != null)
                {
                    Plugin.Log.LogWarning("Migrating Creatures: bands line " + (line + 1) + ": a second band called " + name + "; skipped.");
                    band = null; skipped++;
                }
                continue;
            }
            if (band == null) continue;

            // Split at the first '=', so a value may itself contain '='; eq of 0 means a line like
            // "= 5" with no key.
            int eq = raw.IndexOf('=');
            if (eq <= 0) { Plugin.Log.LogWarning("Migrating Creatures: bands line " + (line + 1) + " has no '=' and was ignored: " + raw); continue; }
            string issue = Apply(band, raw.Substring(0, eq).Trim(), raw.Substring(eq + 1).Trim());
            if (issue != null) Plugin.Log.LogWarning("Migrating Creatures: bands line " + (line + 1) + " (" + band.Name + ") ignored: " + issue + "  [" + raw + "]");
        }
        // The last band in the file has no following header, so it is finished here.
        if (band != null && !Finish(band)) skipped++;
        LastLoadSummary = bands.Count + " band(s)" + (skipped > 0 ? ", " + skipped + " skipped" : "");
    }

    /// <summary>
    /// A band is valid when it has members, a home, and a destination its Avoid leaves open. When Enters
    /// is set, every land biome outside Home, Enters and Heads is added to Avoid.
    /// </summary>
    private static bool Finish(BandDefinition band)
    {
        string error = null;
        if (band.Members.Count == 0) error = "no Members";
        else if (band.Home == Heightmap.Biome.None) error = "no Home biome";
        if (error != null) { Plugin.Log.LogWarning("Migrating Creatures: band " + band.Name + " (line " + band.Line + ") skipped: " + error + "."); return false; }

        // Defaults Heads to Enters, or to Home when Enters is also empty; GreydwarfScouts sets
        // Heads, so its own Meadows is kept.
        if (band.Heads == Heightmap.Biome.None) band.Heads = band.Enters != Heightmap.Biome.None ? band.Enters : band.Home;

        Heightmap.Biome avoid = band.Avoid;
        // GreydwarfScouts has Home BlackForest, Enters BlackForest and Meadows, Heads Meadows, so
        // every other land biome in AllLand is added to its avoid mask.
        if (band.Enters != Heightmap.Biome.None) avoid |= AllLand & ~(band.Home | band.Enters | band.Heads);

        // Rejects a band that avoids its own Home or leaves no Heads biome open, e.g. Heads =
        // Meadows together with Avoid = Meadows.
        if ((avoid & band.Home) != 0 || (band.Heads & ~avoid) == 0)
        {
            Plugin.Log.LogWarning("Migrating Creatures: band " + band.Name + " (line " + band.Line + ") skipped: Avoid shuts out its Home or every Heads biome.");
            return false;
        }
        // Range already refuses max below min, so these only matter when the fields were changed
        // some other way.
        if (band.MaxLifetime < band.MinLifetime) band.MaxLifetime = band.MinLifetime;
        if (band.MaxRoute < band.MinRoute) band.MaxRoute = band.MinRoute;

        // One migration entry per band, led by the first member's prefab and pointing back to the band.
        band.Entry = new MigrationEntry
        {
            Prefab = band.Members[0].Prefab,
            Source = band.Home, Destinations = band.Heads & ~avoid,
            MinCount = 1, MaxCount = 12, Speed = band.Speed, Frequency = band.Weight,
            SeasonWindow = "Always", Avoid = avoid,
            Tier = band.EffectiveTier, MinRoute = band.MinRoute, MaxRoute = band.MaxRoute,
            Band = band, Line = band.Line
        };
        // The band and its entry are added together and only here, so Bands[i].Entry is
        // Entries[i].
        bands.Add(band);
        entries.Add(band.Entry);
        return true;
    }

    private static string Apply(BandDefinition band, string key, string value)
    {
        // Keys match case-insensitively; a later line with the same key overwrites the earlier
        // value.
        switch (key.ToLowerInvariant())
        {
            case "members": return ParseMembers(band, value);
            case "home":
            {
                // (home & (home - 1)) clears the lowest flag bit, so it is non-zero only when more
                // than one biome was named, e.g. "Plains, Swamp".
                if (!MigrationTable.TryBiome(value, out Heightmap.Biome home) || home == Heightmap.Biome.None || (home & (home - 1)) != 0) return "Home must be one biome";
                band.Home = home;
                return null;
            }
            // An empty value resets the field to None through Biomes; for Enters that means no
            // walking limit.
            case "enters": return Biomes(value, out band.Enters);
            case "heads": return Biomes(value, out band.Heads);
            case "avoid": return Biomes(value, out band.Avoid);
            case "time":
            {
                // An empty value counts as Any.
                if (string.Equals(value, "any", System.StringComparison.OrdinalIgnoreCase) || value.Length == 0) { band.Time = ActiveTime.Any; return null; }
                if (string.Equals(value, "day", System.StringComparison.OrdinalIgnoreCase)) { band.Time = ActiveTime.Day; return null; }
                if (string.Equals(value, "night", System.StringComparison.OrdinalIgnoreCase)) { band.Time = ActiveTime.Night; return null; }
                return "Time must be Any, Day or Night";
            }
            case "tier":
            {
                if (value.Length == 0 || string.Equals(value, "auto", System.StringComparison.OrdinalIgnoreCase)) { band.Tier = -1; return null; }
                // TryParse writes into band.Tier even on failure, so it is set back to -1 (auto)
                // before the error is returned.
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out band.Tier) || band.Tier < 0 || band.Tier > Progression.MaxTier) { band.Tier = -1; return "Tier must be 0-" + Progression.MaxTier + " or auto"; }
                return null;
            }
            case "requireskeys": case "requireskey":
            {
                band.RequiresKeys.Clear();
                // Replaces any earlier list; names are trimmed and lowercased, empty entries such
                // as a trailing comma are dropped, and "requirekey" is accepted as another
                // spelling.
                foreach (string required in value.Split(new[] { ',' })) if (required.Trim().Length > 0) band.RequiresKeys.Add(required.Trim().ToLowerInvariant());
                return null;
            }
            case "speed":
            {
                if (!McConfig.TryFloat(value, out float speed) || speed <= 0f) return "Speed must be a positive number";
                band.Speed = speed;
                return null;
            }
            // Metres; "300-1200" gives 300 and 1200, and a single "500" gives 500 for both.
            case "routelength": return Range(value, 50f, 10000f, out band.MinRoute, out band.MaxRoute);
            // Game days between 0.05 and 100; "0.3-0.5" gives a lifetime of 0.3 to 0.5 days.
            case "lifetime": return Range(value, 0.05f, 100f, out band.MinLifetime, out band.MaxLifetime);
            case "weight":
            {
                if (!McConfig.TryFloat(value, out float w) || w < 0f) return "Weight must be 0 or more";
                band.Weight = w;
                return null;
            }
            case "staytogether":
            {
                if (!Bool(value, out bool stay)) return "StayTogether must be yes or no";
                band.StayTogether = stay;
                return null;
            }
            case "assist":
            {
                if (!Bool(value, out bool assist)) return "Assist must be yes or no";
                band.Assist = assist;
                return null;
            }
            case "assistrange":
            {
                if (!McConfig.TryFloat(value, out float range) || range < 0f) return "AssistRange must be 0 or more";
                band.AssistRange = range;
                return null;
            }
        }
        return "unknown key '" + key + "'";
    }

    /// <summary>
    /// Syntax for Members, one line:   Prefab Count [Chance%] [needs N], separated by ';'.
    /// Count: "2" is exactly 2, "2-5" is 2 to 5, "1,1,2,3" is one of those four. Chance: "50%". Needs:
    /// the line is left out when the band has fewer members than that, e.g. "GreydwarfShaman 1 30% needs 2".
    /// </summary>
    private static string ParseMembers(BandDefinition band, string value)
    {
        // A second Members line replaces the first rather than adding to it.
        band.Members.Clear();
        foreach (string part in value.Split(new[] { ';' }))
        {
            // Parts split on spaces or tabs; an empty part, such as one after a trailing ';', is
            // skipped.
            string[] words = part.Trim().Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // The first word is always the prefab; the words after it may come in any order, and a
            // later count word overrides an earlier one.
            var member = new BandMember { Prefab = words[0] };
            for (int w = 1; w < words.Length; w++)
            {
                string word = words[w];
                if (word.EndsWith("%", System.StringComparison.Ordinal))
                {
                    if (!McConfig.TryFloat(word.TrimEnd('%'), out float percent) || percent < 0f) return "bad chance '" + word + "' for " + member.Prefab;
                    // Chances over 100% are capped: "150%" gives 1, the same as leaving the chance
                    // out.
                    member.Chance = System.Math.Min(1f, percent / 100f);
                }
                else if (string.Equals(word, "needs", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Needs must be followed by a non-negative whole number, which is consumed
                    // here so it is not read again as a count.
                    if (w + 1 >= words.Length || !int.TryParse(words[w + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out member.Needs) || member.Needs < 0)
                        return "'needs' must be followed by a number for " + member.Prefab;
                    w++;
                }
                else if (!ParseCount(word, member))
                    return "bad count '" + word + "' for " + member.Prefab + " (a number, a range like 2-5 or a list like 1,1,2)";
            }
            band.Members.Add(member);
        }
        // A line with only separators, e.g. "Members = ;", leaves no members and is reported.
        return band.Members.Count > 0 ? null : "no members";
    }

    private static bool ParseCount(string word, BandMember member)
    {
        // A comma makes the word a list; empty entries are skipped, so "1,,2" gives {1,2} and ","
        // alone fails.
        if (word.IndexOf(',') >= 0)
        {
            string[] parts = word.Split(new[] { ',' });
            var choices = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 0) return false;
                choices.Add(n);
            }
            if (choices.Count == 0) return false;
            // Min and Max are left as they were, since RollCount ignores them while Choices is
            // set.
            member.Choices = choices.ToArray();
        }
        else
        {
            int dash = word.IndexOf('-');
            int low, high;
            // dash must be above 0, so a leading minus like "-2" goes to the plain-number branch
            // and is rejected as negative.
            if (dash > 0)
            {
                if (!int.TryParse(word.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out low) ||
                    !int.TryParse(word.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out high) || low < 0 || high < low) return false;
            }
            else if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out low) || low < 0) return false;
            else high = low;
            // Choices is cleared so that a range written after a list wins.
            member.Min = low; member.Max = high; member.Choices = null;
        }
        return true;
    }

    private static string Biomes(string value, out Heightmap.Biome biomes)
    {
        // An empty value sets None with no error, which is how a key is cleared.
        if (value.Length == 0) { biomes = Heightmap.Biome.None; return null; }
        return MigrationTable.TryBiomes(value, out biomes) ? null : "unknown biome in '" + value + "'";
    }

    private static string Range(string value, float floor, float ceiling, out float min, out float max)
    {
        // Outputs are zeroed before parsing and again on failure, so a bad value leaves the band's
        // range at 0-0.
        min = max = 0f;
        int dash = value.IndexOf('-');
        // With no dash, both halves are the whole value, giving min = max.
        string a = dash > 0 ? value.Substring(0, dash) : value;
        string b = dash > 0 ? value.Substring(dash + 1) : value;
        if (!McConfig.TryFloat(a, out min) || !McConfig.TryFloat(b, out max) || min < floor || max > ceiling || max < min)
        { min = max = 0f; return "must be min-max between " + floor.ToString(CultureInfo.InvariantCulture) + " and " + ceiling.ToString(CultureInfo.InvariantCulture); }
        return null;
    }

    private static bool Bool(string value, out bool result)
    {
        // Accepts yes/true/on/1 and no/false/off/0 in any case; anything else fails and the band
        // keeps its setting.
        switch (value.Trim().ToLowerInvariant())
        {
            case "yes": case "true": case "on": case "1": result = true; return true;
            case "off": case "no": case "false": case "0": result = false; return true;
            default: result = false; return false;
        }
    }
}

/// <summary>
/// SplitMix64 keyed by seed + salt + index, so the same question in the same world always gets the
/// same numbers.
/// </summary>
internal sealed class DetRandom
{
    private ulong state;

    /// <summary>
    /// Each DetRandom is an independent stream; the same seed always gives the same sequence.
    /// </summary>
    internal DetRandom(ulong seed) { state = seed; }

    /// <summary>
    /// The seed for one roll about one thing in one world: world seed, a group id, a salt and an index.
    /// </summary>
    internal static ulong Seed(long worldSeed, int groupId, string salt, int index) =>
        Mix(Mix(Mix(Mix((ulong)(worldSeed ^ unchecked((long)0x9E3779B97F4A7C15UL))) ^ (uint)groupId) ^ (uint)StableHash(salt)) ^ (uint)index);

    /// <summary>A uniform 0-1 for one roll about one thing.</summary>
    internal static float Roll(long worldSeed, int groupId, string salt, int index) => ToUnit(Mix(Seed(worldSeed, groupId, salt, index)));

    /// <summary>
    /// Advances the state by a fixed step and mixes it, so each call returns the next value in the
    /// sequence.
    /// </summary>
    internal ulong NextULong() { state += 0x9E3779B97F4A7C15UL; return Mix(state); }
    internal float Next() => ToUnit(NextULong());
    internal float Range(float min, float max) => min + (max - min) * Next();
    /// <summary>
    /// Inclusive on both ends: RangeInt(2, 5) takes the value modulo 4 and adds 2, giving 2-5; max
    /// &lt;= min returns min without drawing.
    /// </summary>
    internal int RangeInt(int min, int max) => max <= min ? min : min + (int)(NextULong() % (ulong)(max - min + 1));
    /// <summary>
    /// The square root of a uniform radius spreads points evenly over the disc's area instead of
    /// bunching them at the centre.
    /// </summary>
    internal Vector2 InsideUnitCircle() { float angle = Next() * Mathf.PI * 2f, d = Mathf.Sqrt(Next()); return new Vector2(Mathf.Cos(angle) * d, Mathf.Sin(angle) * d); }

    /// <summary>
    /// The top 24 bits divided by 2^24 (16777216) give a value from 0 up to just under 1, matching
    /// the precision a float can hold.
    /// </summary>
    private static float ToUnit(ulong value) => (value >> 40) / (float)(1UL << 24);

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    private static int StableHash(string text)
    {
        // Null and empty salts both hash to 0.
        if (string.IsNullOrEmpty(text)) return 0;
        // Computed from the characters alone, so the same salt gives the same value on every run
        // and machine.
        unchecked { uint hash = 2166136261; for (int i = 0; i < text.Length; i++) { hash = (hash ^ text[i]) * 16777619; } return (int)hash; }
    }
}

/// <summary>
/// The game clock in seconds and days.
/// </summary>
internal static class GameTime
{
    /// <summary>
    /// Used when EnvMan is missing or reports no day length; 1800 seconds is the 30-minute day the
    /// bands file describes.
    /// </summary>
    private const double FallbackDayLength = 1800f;

    /// <summary>World seconds since the game clock started.</summary>
    internal static double NowSeconds => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0f;
    /// <summary>Seconds in one game day; read from EnvMan, which owns it.</summary>
    internal static double DayLength => EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L ? EnvMan.instance.m_dayLengthSec : FallbackDayLength;
    /// <summary>Days since the game clock started.</summary>
    internal static double NowDay => NowSeconds / DayLength;
    /// <summary>days as world seconds</summary>
    internal static double DaysToSeconds(double days) => days * DayLength;
}

/// <summary>
/// Display hints read by the configuration manager through reflection: the field names and types must
/// not be renamed.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Each hint is nullable so an unset hint stays null.
    /// </summary>
    public int? Order;
    public bool? IsAdvanced;
    public bool? Browsable;
    public string DispName;
    public bool? ShowRangeAsPercent;
    public bool? ReadOnly;
}
