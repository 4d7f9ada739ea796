/*
 * Matches members of stored groups to the creature ZDOs left in the world after a load, one prefab
 * at a time spread over several calls. Request fills a queue of prefab names and clears the record
 * of scanned names. Tick advances an iterative scan of the first queued prefab. When that scan
 * completes, Tick adopts each marked ZDO into its group's Live map or destroys it as a stray. Once
 * every prefab of a group that needs resolving has been scanned, members with no found ZDO are
 * dropped. All state is static and shared between calls, and Reset clears it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// Finds the real ZDOs of materialised groups after a restart, spreading the work over frames.
    /// </summary>
    internal static class MemberResolver
    {
        /// <summary>
        /// Prefab names still to scan; the first entry is the one being scanned.
        /// </summary>
        private static readonly List<string> queue = new List<string>();
        /// <summary>
        /// ZDOs collected for the current prefab across calls.
        /// </summary>
        private static readonly List<ZDO> found = new List<ZDO>();
        /// <summary>
        /// Names whose scan has completed since the last Request.
        /// </summary>
        private static readonly HashSet<string> scanned = new HashSet<string>();
        /// <summary>
        /// Cursor of the iterative scan, kept between calls.
        /// </summary>
        private static int index;
        private static bool scanning;

        /// <summary>
        /// Running count of ZDOs destroyed as strays.
        /// </summary>
        internal static int StraysRemoved;

        internal static bool Busy { get { return queue.Count > 0; } }

        internal static void Reset()
        {
            queue.Clear();
            found.Clear();
            scanned.Clear();
            index = 0;
            scanning = false;
        }

        /// <summary>Queues the prefabs of the given groups, of the migration table and of the bands.</summary>
        internal static void Request(List<MigrationGroup> groups)
        {
            // Scanned is cleared but the queue is not, so names already queued stay and are not
            // added twice. Group prefab names are queued as given, while table and band names go
            // through Queue.
            scanned.Clear();
            for (var g = 0; g < groups.Count; g++)
            {
                var prefabs = groups[g].Prefabs();
                for (var i = 0; i < prefabs.Count; i++)
                {
                    if (!queue.Contains(prefabs[i]))
                    {
                        queue.Add(prefabs[i]);
                    }
                }
            }

            var entries = MigrationTable.Entries;
            for (var e = 0; e < entries.Count; e++)
            {
                Queue(entries[e].Prefab);
            }

            var bands = BandTable.Bands;
            for (var b = 0; b < bands.Count; b++)
            {
                for (var m = 0; m < bands[b].Members.Count; m++)
                {
                    Queue(bands[b].Members[m].Prefab);
                }
            }
        }

        private static void Queue(string name)
        {
            // Names go through the scene's prefab lookup, so unknown names are skipped and the
            // prefab's own name is what gets queued.
            if (ZNetScene.instance == null)
            {
                return;
            }

            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null && !queue.Contains(prefab.name))
            {
                queue.Add(prefab.name);
            }
        }

        internal static void Tick()
        {
            if (queue.Count == 0 || ZDOMan.instance == null || Director.State == null)
            {
                return;
            }

            var name = queue[0];
            // A new prefab's scan starts at index 0 with an empty list.
            if (!scanning)
            {
                scanning = true;
                index = 0;
                found.Clear();
            }

            // Returns false while the scan is incomplete; the next call resumes it from the same
            // index.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, found, ref index))
            {
                return;
            }

            scanning = false;
            queue.RemoveAt(0);
            var state = Director.State;
            // Each ZDO is handled once, even if the list holds it twice.
            var seen = new HashSet<ZDOID>();
            var sessionId = ZDOMan.GetSessionID();
            var hash = name.GetStableHashCode();
            for (var i = 0; i < found.Count; i++)
            {
                var zdo = found[i];
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == hash && seen.Add(zdo.m_uid))
                {
                    var groupId = zdo.GetInt(ZdoKeys.Group, 0);
                    if (groupId != 0 && zdo.GetInt(ZdoKeys.Migrant, 0) == 1)
                    {
                        var owner = state.Find(groupId);
                        // A ZDO already in its group's Live map needs nothing more.
                        if (owner == null || !owner.Live.ContainsKey(zdo.m_uid))
                        {
                            var memberIndex = zdo.GetInt(ZdoKeys.MemberIndex, -1);
                            var member = owner != null ? owner.FindMember(memberIndex) : null;
                            // Adopted only while the group is resolving, its member index exists,
                            // the prefab matches and no other ZDO has claimed that index. The
                            // first ZDO to claim an index wins, and later ones are strays, as are
                            // ZDOs of groups that are gone or no longer resolving.
                            if (owner != null && owner.NeedsResolve && member != null &&
                                owner.PrefabOf(member) == name && !owner.Live.ContainsValue(memberIndex))
                            {
                                owner.Live[zdo.m_uid] = memberIndex;
                            }
                            else
                            {
                                // A leftover that no group claims: it is destroyed.
                                zdo.SetOwner(sessionId);
                                ZDOMan.instance.DestroyZDO(zdo);
                                StraysRemoved++;
                                if (Plugin.LogEvents)
                                {
                                    Plugin.Event("removed a stray " + name + " of group " + groupId +
                                        " member " + memberIndex + " left over from the last save");
                                }
                            }
                        }
                    }
                }
            }

            scanned.Add(name);

            // Once every prefab a group needed has been looked at, only the members that were really found remain.
            for (var g = 0; g < state.Groups.Count; g++)
            {
                var group = state.Groups[g];
                if (group.NeedsResolve && AllScanned(group))
                {
                    group.NeedsResolve = false;
                    // Walks backwards so RemoveAt does not skip members.
                    for (var i = group.Members.Count - 1; i >= 0; i--)
                    {
                        if (!group.Live.ContainsValue(group.Members[i].Index))
                        {
                            group.Members.RemoveAt(i);
                        }
                    }

                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("group " + group.GroupId + " found " + group.Live.Count +
                            " of its creatures after the world loaded");
                    }
                }
            }

            // Cleared so the next prefab's scan starts empty.
            found.Clear();
        }

        /// <summary>
        /// True once every prefab of the group, its own included, has been scanned since the last
        /// Request.
        /// </summary>
        private static bool AllScanned(MigrationGroup group)
        {
            var prefabs = group.Prefabs();
            for (var i = 0; i < prefabs.Count; i++)
            {
                if (!scanned.Contains(prefabs[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
