/*
 * Holds one population's migration tunables. FromConfig reads the current config and raises each
 * maximum that sits below its minimum. ForGroup overlays a group's window, grouping and assist
 * settings on those config values. Encode writes all thirteen fields to a single
 * semicolon-separated string in a fixed order. Decode reads them back by position, starting from
 * the config values so that any missing or unparsable field keeps its config default.
 */
using System.Globalization;
using BepInEx.Configuration;

namespace MigratingCreatures
{
    /// <summary>
    /// How one population migrates: the configured defaults, plus a group's own activity window and grouping
    /// settings when taken from a group.
    /// </summary>
    internal sealed class TravelParams
    {
        internal float PurposefulChance;
        internal float MidLegSwitchChance;
        internal float RestChance;
        internal float MinRestMinutes;
        internal float MaxRestMinutes;
        internal float StopChance;
        internal float MinStopDays;
        internal float MaxStopDays;
        internal float RangingRadius;
        internal ActiveTime Window;
        internal bool StayTogether;
        internal bool Assist;
        internal float AssistRange;

        /// <summary>The config defaults with a group's window, grouping and assist settings.</summary>
        internal static TravelParams ForGroup(MigrationGroup group)
        {
            // The fields that are not taken from the group still follow whatever the config says
            // at call time.
            TravelParams p = FromConfig();
            p.Window = group.Window;
            p.StayTogether = group.StayTogether;
            p.Assist = group.Assist;
            p.AssistRange = group.AssistRange;
            return p;
        }

        /// <summary>The parameters read from the config.</summary>
        internal static TravelParams FromConfig()
        {
            // A maximum below its minimum is raised to the minimum, so a lerp between them never
            // runs backwards. For example, a minimum rest of 10 and a maximum of 5 gives 10 for
            // both.
            return new TravelParams
            {
                PurposefulChance = McConfig.PurposefulChance.Value,
                MidLegSwitchChance = McConfig.MidLegSwitchChance.Value,
                RestChance = McConfig.RestChance.Value,
                MinRestMinutes = McConfig.MinRestMinutes.Value,
                MaxRestMinutes = McConfig.MaxRestMinutes.Value < McConfig.MinRestMinutes.Value
                    ? McConfig.MinRestMinutes.Value : McConfig.MaxRestMinutes.Value,
                StopChance = McConfig.StopChance.Value,
                MinStopDays = McConfig.MinStopDays.Value,
                MaxStopDays = McConfig.MaxStopDays.Value < McConfig.MinStopDays.Value
                    ? McConfig.MinStopDays.Value : McConfig.MaxStopDays.Value,
                RangingRadius = McConfig.RangingRadius.Value,
            };
        }

        /// <summary>Semicolon separated, culture invariant, single line. Parsed defensively on the way back.</summary>
        internal string Encode()
        {
            // The argument order here fixes the index Decode reads for each field. Window is
            // written as its integer value and the two flags as "1" or "0". Appending new fields
            // at the end leaves the existing indices unchanged.
            return string.Join(";",
                F(PurposefulChance), F(MidLegSwitchChance), F(RestChance), F(MinRestMinutes), F(MaxRestMinutes),
                F(StopChance), F(MinStopDays), F(MaxStopDays), F(RangingRadius), ((int)Window).ToString(
                CultureInfo.InvariantCulture), StayTogether ? "1" : "0", Assist ? "1" : "0", F(AssistRange));
        }

        internal static TravelParams Decode(string text)
        {
            // Starting from config means an empty, short or partly malformed string only overrides
            // the fields it parses.
            TravelParams p = FromConfig();
            if (string.IsNullOrEmpty(text))
            {
                return p;
            }

            // Each index is checked on its own, so one bad entry does not affect its neighbours.
            string[] a = text.Split(';');
            float f;
            if (a.Length > 0 && McConfig.TryFloat(a[0], out f)) { p.PurposefulChance = f; }
            if (a.Length > 1 && McConfig.TryFloat(a[1], out f)) { p.MidLegSwitchChance = f; }
            if (a.Length > 2 && McConfig.TryFloat(a[2], out f)) { p.RestChance = f; }
            if (a.Length > 3 && McConfig.TryFloat(a[3], out f)) { p.MinRestMinutes = f; }
            if (a.Length > 4 && McConfig.TryFloat(a[4], out f)) { p.MaxRestMinutes = f; }
            if (a.Length > 5 && McConfig.TryFloat(a[5], out f)) { p.StopChance = f; }
            if (a.Length > 6 && McConfig.TryFloat(a[6], out f)) { p.MinStopDays = f; }
            if (a.Length > 7 && McConfig.TryFloat(a[7], out f)) { p.MaxStopDays = f; }
            if (a.Length > 8 && McConfig.TryFloat(a[8], out f)) { p.RangingRadius = f; }
            // The window is parsed as a float, truncated, then clamped to 0..2. For example, "5"
            // becomes 2 and "-1" becomes 0.
            if (a.Length > 9 && McConfig.TryFloat(a[9], out f)) { p.Window = (ActiveTime)UnityEngine.Mathf.Clamp((int)f, 0, 2); }
            // Anything other than exactly "1", including "true" or " 1", reads as false.
            if (a.Length > 10) { p.StayTogether = a[10] == "1"; }
            if (a.Length > 11) { p.Assist = a[11] == "1"; }
            if (a.Length > 12 && McConfig.TryFloat(a[12], out f)) { p.AssistRange = f; }
            return p;
        }

        /// <summary>
        /// The "R" format round-trips the float value, and the invariant culture always writes a
        /// '.' decimal point regardless of the player's locale.
        /// </summary>
        private static string F(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    }
}
