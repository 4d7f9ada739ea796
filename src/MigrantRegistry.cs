/*
 * Keeps every registered wanderer tag in two static collections that Add, Remove and Clear update
 * together. A dictionary keyed by the tag's AI gives constant-time lookup through Get. A list
 * keeps insertion order for iteration through All and for Leader's linear scan.
 */
using System.Collections.Generic;

namespace MigratingCreatures
{
    /// <summary>Wanderers that currently exist in this instance, for the per-frame drive loop.</summary>
    internal static class MigrantRegistry
    {
        /// <summary>How many wanderers this instance is currently carrying.</summary>
        internal static int Count { get { return all.Count; } }

        internal static IReadOnlyList<MigrantTag> All { get { return all; } }

        internal static void Add(MigrantTag tag)
        {
            // A tag with no AI cannot be keyed, and a second tag for an AI already present is
            // ignored, so the list holds at most one entry per AI.
            if (tag == null || tag.AI == null || byAi.ContainsKey(tag.AI))
            {
                return;
            }

            byAi[tag.AI] = tag;
            all.Add(tag);
        }

        internal static void Remove(MigrantTag tag)
        {
            if (tag == null)
            {
                return;
            }

            if (tag.AI != null)
            {
                byAi.Remove(tag.AI);
            }

            // The list entry is removed even when the tag's AI is null and no dictionary entry
            // could be matched.
            all.Remove(tag);
        }

        internal static MigrantTag Get(BaseAI ai)
        {
            return ai != null && byAi.TryGetValue(ai, out MigrantTag tag) ? tag : null;
        }

        /// <summary>The living member of a group with the lowest member index.</summary>
        internal static MigrantTag Leader(int groupId)
        {
            // Group id 0 is treated as "no group", so it never has a leader.
            if (groupId == 0)
            {
                return null;
            }

            MigrantTag chosen = null;
            for (int i = 0; i < all.Count; i++)
            {
                MigrantTag t = all[i];
                if (t == null || !t.InGroup || t.GroupId != groupId || !t.Alive)
                {
                    continue;
                }

                // Strict less-than keeps the earliest match in list order on a tie. With living
                // members at indices 3, 1, 1, the first tag with index 1 wins.
                if (chosen == null || t.MemberIndex < chosen.MemberIndex)
                {
                    chosen = t;
                }
            }

            return chosen;
        }

        internal static void Clear()
        {
            byAi.Clear();
            all.Clear();
        }

        private static readonly Dictionary<BaseAI, MigrantTag> byAi = new Dictionary<BaseAI, MigrantTag>();
        private static readonly List<MigrantTag> all = new List<MigrantTag>();
    }
}
