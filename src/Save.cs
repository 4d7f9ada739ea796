using System;
using System.Collections.Generic;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// A member of a group as stored between sessions.
    /// <para>
    /// The prefab is stored per member because a band is not always made of one kind of creature.
    /// </para>
    /// </summary>
    internal sealed class GroupMember
    {
        /// <summary>
        /// Identifies the member within its group. It stays fixed as members are removed, and it is
        /// the value stored in Live and under the MemberIndex key.
        /// </summary>
        internal int Index;

        /// <summary>Which prefab this member is. Empty for a member that is of its group's Prefab.</summary>
        internal string Prefab;

        internal int Level = 1;
        /// <summary>
        /// -1 means full health. ReadBack also sets it to -1 when the creature carries no health
        /// key.
        /// </summary>
        internal float Health = -1;
    }

    /// <summary>
    /// One migration: a group of members that travels together along a fixed route.
    /// </summary>
    internal sealed class MigrationGroup
    {
        internal int GroupId;
        internal string Prefab;
        internal GroupKind Kind;
        internal readonly List<GroupMember> Members = new List<GroupMember>();

        /// <summary>The centre of the group. While the group is materialised, the average of its members' positions.</summary>
        internal Vector2 WorldPos;
        /// <summary>
        /// The point on the route the group has reached. Drift moves the creatures by however much
        /// it changes.
        /// </summary>
        internal Vector2 LinePos;
        internal float Speed;
        internal GroupState State;
        /// <summary>
        /// While the group is Materialised, this is the state its members carry on with.
        /// Materialised itself is never restored from it.
        /// </summary>
        internal GroupState ResumeState;

        /// <summary>Time when the current state ends.</summary>
        internal double StateUntil;

        /// <summary>Where the group is while it stays together: the centre of its stay.</summary>
        internal Vector2 StopCenter;

        /// <summary>The world clock, in days, when the group was made.</summary>
        internal double BornDay;

        /// <summary>
        /// The world clock, in days, from which the group counts as overdue and may be dissolved.
        /// </summary>
        internal double ExpiryDay;
        /// <summary>
        /// RouteIndex starts at 1, so Route[0] is where the group set off.
        /// </summary>
        internal readonly List<Vector2> Route = new List<Vector2>();

        /// <summary>The waypoint the group is walking towards. Route count means the route has been walked.</summary>
        internal int RouteIndex = 1;

        /// <summary>How often the group has been rerouted; written into the members' ZDOs.</summary>
        internal int Reroutes;
        internal Vector2 Destination;

        /// <summary>How the group travels this leg.</summary>
        internal TravelMode Mode = TravelMode.Ranging;
        internal bool LegSwitched;
        internal Heightmap.Biome SourceBiome;
        internal Heightmap.Biome DestBiomes;
        internal Heightmap.Biome AvoidBiomes;
        internal int EscapeLeg;

        /// <summary>The clock window the species is active in.</summary>
        internal ActiveTime Window;

        /// <summary>
        /// The name of the band the group belongs to; empty for an ordinary migration.
        /// </summary>
        internal string BandName = "";

        internal bool StayTogether;
        internal bool Assist;
        internal float AssistRange;
        /// <summary>
        /// ZDO id of each materialised creature, mapped to its member index.
        /// </summary>
        internal readonly Dictionary<ZDOID, int> Live = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Set while Live still has to be rebuilt from the world; MemberResolver clears it.
        /// </summary>
        internal bool NeedsResolve;
        internal bool ExpirePending;
        internal Vector2 MemberCentroid;

        /// <summary>Ticks for which no real member was near.</summary>
        internal int DormantTicks;
        /// <summary>
        /// True while the group is Materialised but moved by Drift because nobody simulates it.
        /// </summary>
        internal bool Dormant;

        internal int Count { get { return Members.Count; } }

        /// <summary>True for a group that belongs to a band.</summary>
        internal bool IsBand { get { return !string.IsNullOrEmpty(BandName); } }

        /// <summary>The prefab this member is: its own for a member that has one, the group's for the rest.</summary>
        internal string PrefabOf(GroupMember member)
        {
            return member == null || string.IsNullOrEmpty(member.Prefab) ? Prefab : member.Prefab;
        }

        /// <summary>The distinct prefabs the group's members are made of, the group's own first.</summary>
        internal List<string> Prefabs()
        {
            // The group's Prefab comes first even when no member uses it, so the resolver scans it
            // too.
            var list = new List<string> { Prefab };
            for (var i = 0; i < Members.Count; i++)
            {
                var prefab = PrefabOf(Members[i]);
                if (!list.Contains(prefab))
                {
                    list.Add(prefab);
                }
            }

            return list;
        }

        /// <summary>
        /// An empty route counts as arrived.
        /// </summary>
        internal bool Arrived { get { return RouteIndex >= Route.Count; } }

        internal Vector2 NextWaypoint
        {
            get
            {
                // After arrival this returns the last waypoint.
                return Route.Count == 0
                    ? WorldPos
                    : Route[UnityEngine.Mathf.Clamp(RouteIndex, 0, Route.Count - 1)];
            }
        }

        internal GroupMember FindMember(int index)
        {
            for (var i = 0; i < Members.Count; i++)
            {
                if (Members[i].Index == index)
                {
                    return Members[i];
                }
            }

            return null;
        }

        internal float RemainingRouteLength()
        {
            if (Arrived || Route.Count == 0)
            {
                return 0;
            }

            // Example: 10 m left to Route[RouteIndex] and one 50 m leg after it give 60.
            var length = UnityEngine.Vector2.Distance(LinePos, Route[RouteIndex]);
            for (var i = RouteIndex; i + 1 < Route.Count; i++)
            {
                length += UnityEngine.Vector2.Distance(Route[i], Route[i + 1]);
            }

            return length;
        }

        internal float TotalRouteLength()
        {
            var s = 0f;
            // Zero for a route with fewer than two waypoints.
            for (var i = 0; i + 1 < Route.Count; i++)
            {
                s += UnityEngine.Vector2.Distance(Route[i], Route[i + 1]);
            }

            return s;
        }
    }
}
