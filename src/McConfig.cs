/*
 * Declares and registers every BepInEx setting of the mod and keeps parsed copies of the three
 * comma-separated text settings. Bind must run first. It creates all ConfigEntry fields in
 * numbered sections and gives each an Order value so a configuration manager lists them in the
 * order written here. It also hooks the three text settings to Reparse and fills their lists once.
 * Other code then reads entry Values directly, or the parsed lists through the read-only views,
 * CreatureAllowed and DematerialiseDistance. TryFloat is a standalone helper for reading numbers
 * from text in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace MigratingCreatures
{
    internal static class McConfig
    {
        /// <summary>
        /// Section names start with a number so that sorting sections by name keeps this sequence,
        /// with Debug last.
        /// </summary>
        const string General = "1 - General";
        const string Distances = "2 - Distances";
        const string Composition = "3 - Group size";
        const string Travel = "4 - Travel";
        const string Routes = "5 - Routes";
        const string Safety = "6 - Safety";
        const string Bands = "7 - Bands and progression";
        const string Debug = "9 - Debug";

        /// <summary>
        /// Countdown of ConfigurationManager Order values handed out by B. Bind resets it to 1000
        /// so every bind gives the same numbers.
        /// </summary>
        static int order;

        /// <summary>
        /// Every entry stays null until Bind runs, so reading a Value before that throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// A budget of 0 is allowed by the range, which leaves no room for any group.
        /// </summary>
        public static ConfigEntry<int> GroupBudget;
        public static ConfigEntry<float> MeanMinutesBetweenGroups;
        public static ConfigEntry<float> MinLifetimeDays;
        public static ConfigEntry<float> MaxLifetimeDays;
        public static ConfigEntry<float> DirectorTickSeconds;
        public static ConfigEntry<string> OnlyCreatures;
        public static ConfigEntry<float> SpeedOverride;

        public static ConfigEntry<float> MaterialiseRadius;
        public static ConfigEntry<float> DematerialiseRadius;
        public static ConfigEntry<float> MinStartDistance;
        public static ConfigEntry<float> MaxStartDistance;
        public static ConfigEntry<float> MinRouteLength;
        public static ConfigEntry<float> MaxRouteLength;

        public static ConfigEntry<float> LoneWeight;
        public static ConfigEntry<float> PackWeight;
        public static ConfigEntry<float> HerdWeight;
        public static ConfigEntry<int> MaxMembersPerGroup;

        public static ConfigEntry<float> PurposefulChance;
        public static ConfigEntry<float> MidLegSwitchChance;
        public static ConfigEntry<float> RangingSpeedFactor;
        public static ConfigEntry<float> RangingRadius;
        public static ConfigEntry<float> RestChance;
        public static ConfigEntry<float> MinRestMinutes;
        public static ConfigEntry<float> MaxRestMinutes;
        public static ConfigEntry<float> StopChance;
        public static ConfigEntry<float> MinStopDays;
        public static ConfigEntry<float> MaxStopDays;

        public static ConfigEntry<int> MinWaypoints;
        public static ConfigEntry<int> MaxWaypoints;
        public static ConfigEntry<int> RouteAttempts;
        public static ConfigEntry<float> MaxSlopeDegrees;
        public static ConfigEntry<float> WadeDepth;
        public static ConfigEntry<float> MaxSwimMeters;

        public static ConfigEntry<float> WardExclusionRadius;
        public static ConfigEntry<bool> OnlyActiveWards;
        public static ConfigEntry<string> WardPrefabs;

        public static ConfigEntry<int> MaxStars;
        public static ConfigEntry<float> StarChance;
        public static ConfigEntry<bool> NoStructureDamage;

        public static ConfigEntry<bool> BandsEnabled;
        public static ConfigEntry<int> MaxBands;
        public static ConfigEntry<float> BandWeightScale;
        public static ConfigEntry<float> EarlyTierFactor;
        public static ConfigEntry<string> ProgressionKeys;
        public static ConfigEntry<int> ProgressionOverride;
        public static ConfigEntry<bool> LogEvents;
        public static ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// Parsed copies of OnlyCreatures, WardPrefabs and ProgressionKeys. Reparse rebuilds them
        /// in place. Because the list references are readonly and never replaced, the views below
        /// stay valid across edits.
        /// </summary>
        static readonly List<string> onlyCreatures = new List<string>();
        static readonly List<string> wardPrefabs = new List<string>();
        static readonly List<string> progressionKeys = new List<string>();

        /// <summary>
        /// These views wrap the same list objects, so callers always see Reparse's latest contents
        /// without fetching again.
        /// </summary>
        internal static IReadOnlyList<string> OnlyCreatureList { get { return onlyCreatures; } }
        internal static IReadOnlyList<string> ProgressionKeyList { get { return progressionKeys; } }
        internal static IReadOnlyList<string> WardPrefabList { get { return wardPrefabs; } }

        /// <summary>
        /// Call once with the plugin's ConfigFile before any entry or list is read. Each Bind
        /// returns the value already saved in the .cfg if there is one, otherwise the default given
        /// here. AcceptableValueRange keeps values within the stated bounds.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Restarting the countdown gives Enabled Order 1000, GroupBudget 999, and so on down
            // to the last entry.
            order = 1000;

            Enabled = B(config, General, "Enabled", true, "Master switch for new migrations. Off: no new groups start; groups already travelling carry on until they expire.");
            GroupBudget = B(config, General, "GroupBudget", 12, "Most groups travelling at once, world-wide. Keep it low: most of what a player meets should be a single animal that should not be there.",
                new AcceptableValueRange<int>(0, 64));
            MeanMinutesBetweenGroups = B(config, General, "MeanMinutesBetweenGroups", 15f, "Average minutes of play between new groups while under the budget (world time: sleeping skips it ahead; 1 game day = 30 minutes). The real gap is random, so nobody can tell when the next one is due.",
                new AcceptableValueRange<float>(0.5f, 1440f));
            MinLifetimeDays = B(config, General, "MinLifetimeDays", 3f, "Shortest life of a group in game days. A group never vanishes while a player is near it: it expires when it is next out of sight.", new AcceptableValueRange<float>(0.1f, 100f));
            MaxLifetimeDays = B(config, General, "MaxLifetimeDays", 6f, "Longest life of a group in game days.", new AcceptableValueRange<float>(0.1f, 100f));
            DirectorTickSeconds = B(config, General, "DirectorTickSeconds", 10f, "Seconds between director ticks (server only). Groups only move, appear and disappear on a tick.",
                new AcceptableValueRange<float>(1f, 120f));
            OnlyCreatures = B(config, General, "OnlyCreatures", "", "Testing: comma separated creature prefabs and band names. When set, only these table rows and bands start new groups (e.g. Wolf, FulingWarband).");
            // 0 is the off value. Any positive value replaces every table speed while a group is
            // abstract.
            SpeedOverride = B(config, General, "SpeedOverride", 0f, "Testing: when above 0, every group travels at this many m/s while abstract (e.g. 10 to make tests fast). 0 = the table's speeds.", new AcceptableValueRange<float>(0f, 50f));

            MaterialiseRadius = B(config, Distances, "MaterialiseRadius", 120f, "A group becomes real creatures when a player comes this close to it.", new AcceptableValueRange<float>(40f, 400f));
            // This range alone does not keep the radius above MaterialiseRadius. The 30 m gap is
            // applied when DematerialiseDistance is read.
            DematerialiseRadius = B(config, Distances, "DematerialiseRadius", 180f, "Real creatures go back to being an abstract group when no player is this close to any of them. Must be larger than MaterialiseRadius (it is kept at least 30 m larger) or groups flicker.",
                new AcceptableValueRange<float>(70f, 600f));
            MinStartDistance = B(config, Distances, "MinStartDistance", 400f, "A new group starts at least this far from every player.", new AcceptableValueRange<float>(150f, 5000f));
            MaxStartDistance = B(config, Distances, "MaxStartDistance", 2500f, "A new group starts at most this far from the player it is placed for, so routes cross the land players use.", new AcceptableValueRange<float>(300f, 10000f));
            MinRouteLength = B(config, Distances, "MinRouteLength", 600f, "Shortest straight distance from a route's start to its destination.", new AcceptableValueRange<float>(100f, 5000f));
            MaxRouteLength = B(config, Distances, "MaxRouteLength", 3000f, "Longest straight distance from a route's start to its destination.", new AcceptableValueRange<float>(200f, 10000f));

            LoneWeight = B(config, Composition, "LoneWeight", 70f, "Weight of a lone traveller (1 member).", new AcceptableValueRange<float>(0f, 1000f));
            PackWeight = B(config, Composition, "PackWeight", 25f, "Weight of a pack (2-5 members).", new AcceptableValueRange<float>(0f, 1000f));
            HerdWeight = B(config, Composition, "HerdWeight", 5f, "Weight of a herd (6-12 members, capped by MaxMembersPerGroup). Rare by design.", new AcceptableValueRange<float>(0f, 1000f));
            MaxMembersPerGroup = B(config, Composition, "MaxMembersPerGroup", 8, "Hard cap on members in one group.", new AcceptableValueRange<int>(1, 12));

            PurposefulChance = B(config, Travel, "PurposefulChance", 0.3f, "Chance that a leg of the route is walked with purpose (straight, steady). The rest are ranging: wandering around the route line, pausing, slow net progress.", new AcceptableValueRange<float>(0f, 1f));
            MidLegSwitchChance = B(config, Travel, "MidLegSwitchChance", 0.15f, "Chance that a group re-rolls its travel mode halfway along a leg.", new AcceptableValueRange<float>(0f, 1f));
            RangingSpeedFactor = B(config, Travel, "RangingSpeedFactor", 0.35f, "Net progress along the route while ranging, as a share of the purposeful speed.", new AcceptableValueRange<float>(0.05f, 1f));
            RangingRadius = B(config, Travel, "RangingRadius", 25f, "How far from the route line a ranging group wanders (metres).", new AcceptableValueRange<float>(0f, 100f));
            RestChance = B(config, Travel, "RestChance", 0.35f, "Chance that a group rests at a waypoint (grazing, sniffing).", new AcceptableValueRange<float>(0f, 1f));
            MinRestMinutes = B(config, Travel, "MinRestMinutes", 2f, "Shortest rest in minutes of play.", new AcceptableValueRange<float>(0f, 600f));
            MaxRestMinutes = B(config, Travel, "MaxRestMinutes", 8f, "Longest rest in minutes of play.", new AcceptableValueRange<float>(0f, 600f));
            StopChance = B(config, Travel, "StopChance", 0.04f, "Chance at each waypoint that a group settles where it is for a day or more (a wolf pack that moved into your forest and stayed).", new AcceptableValueRange<float>(0f, 1f));
            MinStopDays = B(config, Travel, "MinStopDays", 1f, "Shortest settled stay in game days.", new AcceptableValueRange<float>(0.05f, 30f));
            MaxStopDays = B(config, Travel, "MaxStopDays", 2.5f, "Longest settled stay in game days.", new AcceptableValueRange<float>(0.05f, 30f));

            MinWaypoints = B(config, Routes, "MinWaypoints", 6, "Fewest intermediate waypoints on a route.", new AcceptableValueRange<int>(1, 30));
            MaxWaypoints = B(config, Routes, "MaxWaypoints", 12, "Most intermediate waypoints on a route.", new AcceptableValueRange<int>(1, 30));
            RouteAttempts = B(config, Routes, "RouteAttempts", 12, "How many start/destination pairs are tried for a new group before it is silently abandoned.", new AcceptableValueRange<int>(1, 100));
            MaxSlopeDegrees = B(config, Routes, "MaxSlopeDegrees", 45f, "Steepest ground a route may cross, in degrees, measured over 24 m of the world's base terrain (the walk goes round anything steeper).", new AcceptableValueRange<float>(10f, 80f));
            WadeDepth = B(config, Routes, "WadeDepth", 1f, "Deepest water (metres) a route may cross on foot.", new AcceptableValueRange<float>(0f, 10f));
            MaxSwimMeters = B(config, Routes, "MaxSwimMeters", 40f, "Creatures that can swim may cross deeper water for at most this many metres at a time. 0 = never.", new AcceptableValueRange<float>(0f, 1000f));

            WardExclusionRadius = B(config, Safety, "WardExclusionRadius", 60f, "Routes never come within this many metres of a player ward (never less than the ward's own radius + 10 m). A migration must not flatten a base while its owner is away.", new AcceptableValueRange<float>(0f, 500f));
            OnlyActiveWards = B(config, Safety, "OnlyActiveWards", false, "Off (default): every placed ward counts, switched on or not. On: only wards that are switched on.");
            WardPrefabs = B(config, Safety, "WardPrefabs", "guard_stone", "Prefab names of the wards routes keep away from (comma separated).");
            MaxStars = B(config, Safety, "MaxStars", 1, "Most stars a migrant can have. A two-star plains creature in the meadows at hour three kills a new character with no counterplay.", new AcceptableValueRange<int>(0, 2));
            StarChance = B(config, Safety, "StarChance", 0.1f, "Chance of each extra star (rolled once per star, like vanilla).", new AcceptableValueRange<float>(0f, 1f));
            NoStructureDamage = B(config, Safety, "NoStructureDamage", true, "Migrants never target player buildings, and their hits do no damage to them.");

            BandsEnabled = B(config, Bands, "BandsEnabled", true, "Bands (kestrel.valheim.migratingcreatures.bands.txt: fuling war parties, trolls, greydwarf night raids...) start alongside the migration table's creatures. Off: only table rows start; bands already travelling carry on.");
            MaxBands = B(config, Bands, "MaxBands", 3, "Most bands travelling at once, world-wide. They count toward GroupBudget too.", new AcceptableValueRange<int>(0, 64));
            BandWeightScale = B(config, Bands, "BandWeightScale", 1f, "Multiplies every band's Weight against the migration table's Frequency. 2 = bands twice as common.", new AcceptableValueRange<float>(0f, 100f));
            EarlyTierFactor = B(config, Bands, "EarlyTierFactor", 0.15f, "For every boss the world is short of a band's (or a hostile table row's) tier, its weight is multiplied by this. 0.15: one boss short = 15%, two = about 2%, four = 0.05%. 1 = progression does not matter.", new AcceptableValueRange<float>(0f, 1f));
            ProgressionKeys = B(config, Bands, "ProgressionKeys", "defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader", "Global keys that count as progress, one per tier (1 Black Forest ... 7 Deep North). The world's level is how many are set, in any order.");
            // The upper bound follows Progression.MaxTier (7), so valid values are -1 to 7, and -1
            // turns the override off.
            ProgressionOverride = B(config, Bands, "ProgressionOverride", -1, "Testing: when 0 or more, the world's level is this instead of its boss keys (e.g. 0 = fresh world, 4 = Moder dead).", new AcceptableValueRange<int>(-1, Progression.MaxTier));

            LogEvents = B(config, Debug, "LogEvents", true, "One [mc] line in LogOutput.log per group created, materialised, dematerialised, rerouted, left or expired.");
            VerboseLogging = B(config, Debug, "VerboseLogging", false, "Extra diagnostics in LogOutput.log.");

            // Re-splitting on SettingChanged keeps the parsed lists in step with edits made while
            // the game runs. The final Reparse fills them from the values just bound.
            OnlyCreatures.SettingChanged += delegate { Reparse(); };
            WardPrefabs.SettingChanged += delegate { Reparse(); };
            ProgressionKeys.SettingChanged += delegate { Reparse(); };
            Reparse();
        }

        /// <summary>
        /// Clears and refills each list from its entry's current text, so it needs Bind first.
        /// Creature and ward names keep their case, because CreatureAllowed compares without case
        /// anyway.
        /// </summary>
        internal static void Reparse()
        {
            Split(OnlyCreatures.Value, onlyCreatures);
            Split(WardPrefabs.Value, wardPrefabs);
            Split(ProgressionKeys.Value, progressionKeys);
            // Progression keys are lowercased after splitting, because Split keeps case:
            // 'Defeated_Eikthyr' becomes 'defeated_eikthyr' before Progression looks it up as a
            // global key.
            for (int i = 0; i < progressionKeys.Count; i++) progressionKeys[i] = progressionKeys[i].ToLowerInvariant();
        }

        /// <summary>
        /// Effective distance at which real creatures turn back into an abstract group: the
        /// configured radius, but never less than MaterialiseRadius + 30. The defaults 120/180 give
        /// max(180, 150) = 180. With MaterialiseRadius 200 it gives max(180, 230) = 230, so the two
        /// thresholds never overlap.
        /// </summary>
        internal static float DematerialiseDistance { get { return Math.Max(DematerialiseRadius.Value, MaterialiseRadius.Value + 30f); } }

        /// <summary>
        /// An empty filter allows every name. Otherwise the name must equal a listed entry,
        /// ignoring case, so 'wolf' passes when the list holds 'Wolf'.
        /// </summary>
        internal static bool CreatureAllowed(string name)
        {
            if (onlyCreatures.Count == 0) return true;
            for (int i = 0; i < onlyCreatures.Count; i++)
                if (string.Equals(onlyCreatures[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Parses with invariant culture so '1.6' means 1.6 on any system locale. Null becomes
        /// empty text, which fails and leaves value at 0. NumberStyles.Float allows a sign, a
        /// decimal point and an exponent but no thousands separator, so '1,6' fails.
        /// </summary>
        internal static bool TryFloat(string text, out float value)
        {
            return float.TryParse(text == null ? "" : text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones: ' Wolf, ,Boar ' gives [Wolf,
        /// Boar]. Duplicates are kept. The target is cleared first, so null or empty text leaves it
        /// empty.
        /// </summary>
        static void Split(string text, List<string> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(text)) return;
            foreach (string part in text.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) into.Add(name);
            }
        }

        /// <summary>
        /// Binds one entry with its description, an optional accepted range, and attributes whose
        /// Order is the current countdown value. The countdown is then decremented so the next
        /// entry is listed below this one.
        /// </summary>
        static ConfigEntry<T> B<T>(ConfigFile config, string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes { Order = order-- };
            return config.Bind(section, key, value, new ConfigDescription(description, range, attributes));
        }
    }
}
