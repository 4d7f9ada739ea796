/*
 * Turns fixed strings into integer keys once, at class initialization, using GetStableHashCode,
 * which gives the same number on every run and machine so stored values can be found again after a
 * restart. Keys are grouped by owner: the herd director, each member instance, the travel order,
 * and per-instance animal state.
 */
using HarmonyLib;

namespace MigratingCreatures
{
    // Every persisted value shares one namespace (setInt/setFloat/setString); "mc_" markers keep the
    // keys disjoint from anything else.
    internal static class ZdoKeys
    {
        // Herd director
        internal static readonly int DirectorMarker = StringExtensionMethods.GetStableHashCode("mc_dir");
        /// <summary>
        /// Editing any of these strings changes its hash, so values already saved under the old key
        /// would no longer be read.
        /// </summary>
        internal static readonly int DirectorState = StringExtensionMethods.GetStableHashCode("mc_dstate");
        internal static readonly int DirectorSequence = StringExtensionMethods.GetStableHashCode("mc_dseq");

        // Per member instance
        internal static readonly int Migrant = StringExtensionMethods.GetStableHashCode("mc_migrant");
        /// <summary>
        /// Correctness depends on every string hashing to a different integer; two equal hashes
        /// would make their values overwrite each other.
        /// </summary>
        internal static readonly int Group = StringExtensionMethods.GetStableHashCode("mc_group");
        internal static readonly int MemberIndex = StringExtensionMethods.GetStableHashCode("mc_idx");
        internal static readonly int Route = StringExtensionMethods.GetStableHashCode("mc_route");
        internal static readonly int Generation = StringExtensionMethods.GetStableHashCode("mc_gen");

        // Travel order
        internal static readonly int Travel = StringExtensionMethods.GetStableHashCode("mc_tp");
        /// <summary>
        /// Short suffixes like "mc_ri" are fine because only the resulting hash is stored, not the
        /// string itself.
        /// </summary>
        internal static readonly int RouteIndex = StringExtensionMethods.GetStableHashCode("mc_ri");
        internal static readonly int LegSwitched = StringExtensionMethods.GetStableHashCode("mc_ls");

        // Per-instance animal state
        internal static readonly int State = StringExtensionMethods.GetStableHashCode("mc_st");
        internal static readonly int StateUntil = StringExtensionMethods.GetStableHashCode("mc_until");
        internal static readonly int Center = StringExtensionMethods.GetStableHashCode("mc_ctr");
        internal static readonly int Mode = StringExtensionMethods.GetStableHashCode("mc_mode");
        internal static readonly int Snap = StringExtensionMethods.GetStableHashCode("mc_snap");
        internal static readonly int LeftReason = StringExtensionMethods.GetStableHashCode("mc_left");
    }
}
