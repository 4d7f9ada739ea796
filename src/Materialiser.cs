/*
 * Turns a stored migration group into real networked creatures near its stored position, and later
 * turns them back into stored data. Materialise creates one ZDO per member. It writes the route,
 * the travel parameters and the hand-over state into each ZDO and records each ZDO id against its
 * member index in the group's Live map. ReadBack, Dematerialise, Drift, AnyMemberSimulated and
 * DestroyMembers all reach the creatures through that map. While the group is real, its State
 * reads Materialised and the state it will carry on with is kept in ResumeState. Dematerialise
 * reads positions, health and route progress back before destroying the ZDOs, while Drift reads
 * back once without destroying and then advances the group as if stored, shifting the member ZDOs
 * that no connected peer runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>Materialising a group and putting it back into storage.</summary>
    internal static class Materialiser
    {
        /// <summary>Keeps the group clear of wherever the players stand.</summary>
        private const float MinPlayerGap = 30f;

        /// <summary>
        /// Returns false and creates nothing when no member is left or no standing spot is found.
        /// Otherwise it returns true after creating one ZDO per remaining member and saving. The
        /// players' Vector2 positions use y as world z, as every position here does.
        /// </summary>
        internal static bool Materialise(MigrationGroup group, IReadOnlyList<Vector2> players)
        {
            // Cache from prefab name to kind, null kinds included, so each distinct prefab is
            // looked up once. Later steps read it again for the swim check, the factions and the
            // per-member data.
            var kinds = new Dictionary<string, MemberKind>();
            // Walks backwards so RemoveAt does not shift members that have not been visited yet.
            for (var i = group.Members.Count - 1; i >= 0; i--)
            {
                var prefab = group.PrefabOf(group.Members[i]);
                MemberKind kind;
                if (!kinds.TryGetValue(prefab, out kind))
                {
                    kind = MemberKind.For(prefab);
                    kinds[prefab] = kind;
                }

                if (kind == null)
                {
                    Plugin.LogOnce("prefab-" + prefab,
                        "Migrating Creatures: '" + prefab + "' is no longer a creature prefab; group " +
                        group.GroupId + " goes on without it.");
                    // The member is removed from the stored group itself, not just skipped for
                    // this materialisation.
                    group.Members.RemoveAt(i);
                }
            }

            if (group.Members.Count == 0)
            {
                group.ExpiryDay = 0; // the next pass dissolves what is left of it
                return false;
            }

            // The group may stand in deep water only if every member can swim.
            var crossesWater = true;
            var factions = new HashSet<Character.Faction>();
            foreach (var kind in kinds.Values)
            {
                if (kind != null)
                {
                    // An AND over the kinds: a single non-swimming kind makes the whole group need
                    // shallow ground. Kinds cached as null are skipped because their members were
                    // removed above.
                    crossesWater &= kind.Character.m_canSwim;
                    factions.Add(kind.Character.m_faction);
                }
            }

            // Members of different factions share a group name, so they treat each other as one group.
            var bandGroup = factions.Count > 1 ? "mc_band" + group.GroupId : null;

            Vector2 spot;
            // crossesWater goes in as FindStandingSpot's canSwim. On failure nothing is created
            // and the group stays stored.
            if (!FindStandingSpot(group, players, crossesWater, out spot))
            {
                return false;
            }

            // Members face the last waypoint once the route has been walked, otherwise the
            // waypoint ahead.
            var target = group.Arrived ? group.Route[group.Route.Count - 1] : group.NextWaypoint;
            var heading = target - spot;
            // Below 0.1 m the direction means nothing and would normalise to a zero vector, so the
            // group faces +x instead.
            if (heading.sqrMagnitude < 0.01f)
            {
                heading = Vector2.right;
            }

            // The heading's y becomes world z, and every member gets this same rotation.
            var rotation = Quaternion.LookRotation(new Vector3(heading.x, 0, heading.y).normalized);

            // The waypoints are written into every member's ZDO so that the whole group can carry on without the plugin
            // after a restart: the next materialisation reads them back from there.
            var routeRecord = TravelRules.EncodeRoute(group.Route);
            // Encoded once here, the same route and travel-parameter records go into every member.
            var paramsRecord = TravelParams.ForGroup(group).Encode();

            // The state the members carry on with while the group is real.
            var handOverState = group.State == GroupState.Materialised ? group.ResumeState : group.State;

            // The stop centre is handed over in 3D, with the ground height at that point.
            var handOverCenter = new Vector3(group.StopCenter.x,
                WorldSampler.StandHeight(group.StopCenter), group.StopCenter.y);

            // Live maps each new ZDO id to its member index; ids from any earlier materialisation
            // are dropped first.
            group.Live.Clear();
            var members = new List<GroupMember>(group.Members);

            // A sorted copy leaves Members unchanged. Sorting by Index makes formation slot n
            // follow member order, so the lowest index stands on the spot itself, and ReadBack
            // treats that member as the leader.
            members.Sort((a, b) => a.Index.CompareTo(b.Index));
            for (var n = 0; n < members.Count; n++)
            {
                var member = members[n];
                // Never null here, because members whose kind was null were removed above.
                var kind = kinds[group.PrefabOf(member)];
                var position = spot + FormationOffset(n);
                // FindStandingSpot checked only the spot, so every formation slot of a non-swimmer
                // is checked again against the wade depth.
                if (!kind.Character.m_canSwim && WorldSampler.Depth(position) > McConfig.WadeDepth.Value)
                {
                    // A member that cannot swim is moved onto the spot itself rather than left on the water.
                    position = spot;
                }

                // Placed half a metre above the standing height at its XZ position.
                var pos = new Vector3(position.x, WorldSampler.StandHeight(position) + 0.5f, position.y);

                // The ZDO takes its persistence, type and distant flags from the prefab's
                // ZNetView.
                var zdo = ZDOMan.instance.CreateNewZDO(pos, kind.Hash);
                zdo.Persistent = kind.View.m_persistent;
                zdo.Type = kind.View.m_type;
                zdo.Distant = kind.View.m_distant;
                zdo.SetPrefab(kind.Hash);
                zdo.SetRotation(rotation);

                // Stored levels below 1 count as 1. Max health scales linearly: a base of 200 at
                // level 3 gives 600.
                var level = Mathf.Max(1, member.Level);
                var maxHealth = kind.BaseHealth * level;
                zdo.Set(ZDOVars.s_level, level);
                zdo.Set(ZDOVars.s_maxHealth, maxHealth);
                // Health is written only for a wounded member. A stored -1 (full), 0, or a value
                // within 0.01 of max leaves the key unset.
                if (member.Health > 0 && member.Health < maxHealth - 0.01f)
                {
                    zdo.Set(ZDOVars.s_health, member.Health);
                }

                // The creation position is also recorded as the spawn point.
                zdo.Set(ZDOVars.s_spawnPoint, pos);
                zdo.Set(ZDOVars.s_sleeping, false);
                // Derived from the world seed, group id and member index, so a member gets the
                // same seed each time it is materialised.
                zdo.Set(ZDOVars.s_seed, SeedFor(group.GroupId, member.Index));
                // The override is keyed by the AI component's runtime type name and field name,
                // with both HasFields flags set. Prefabs without a MonsterAI get none.
                if (kind.AiTypeName != null && McConfig.NoStructureDamage.Value)
                {
                    zdo.Set("HasFields", true);
                    zdo.Set("HasFields" + kind.AiTypeName, true);
                    zdo.Set(kind.AiTypeName + ".m_attackPlayerObjects", false);
                }

                // Only groups of more than one faction get the shared group name, written under
                // the character component's type name.
                if (bandGroup != null)
                {
                    zdo.Set("HasFields", true);
                    zdo.Set("HasFields" + kind.CharacterTypeName, true);
                    zdo.Set(kind.CharacterTypeName + ".m_group", bandGroup);
                }

                // The migration state, read back when the group is dematerialised or found again.
                zdo.Set(ZdoKeys.Migrant, 1);
                // ReadBack and MemberResolver map a ZDO back to its group and member through the
                // Group and MemberIndex keys.
                zdo.Set(ZdoKeys.Group, group.GroupId);
                zdo.Set(ZdoKeys.MemberIndex, member.Index);
                zdo.Set(ZdoKeys.Route, routeRecord);
                // The reroute count is stored under Generation.
                zdo.Set(ZdoKeys.Generation, group.Reroutes);
                zdo.Set(ZdoKeys.Travel, paramsRecord);
                zdo.Set(ZdoKeys.RouteIndex, group.RouteIndex);
                zdo.Set(ZdoKeys.State, (int)handOverState);
                zdo.Set(ZdoKeys.StateUntil, (float)group.StateUntil);
                zdo.Set(ZdoKeys.Center, handOverCenter);
                zdo.Set(ZdoKeys.Mode, (int)group.Mode);
                zdo.Set(ZdoKeys.LegSwitched, group.LegSwitched ? 1 : 0);
                zdo.Set(ZdoKeys.Snap, 1);
                group.Live[zdo.m_uid] = member.Index;
            }

            // The state to carry on with is set aside while State reads Materialised;
            // Dematerialise and Drift restore it from here.
            group.ResumeState = handOverState;
            group.State = GroupState.Materialised;
            group.DormantTicks = 0;
            group.Dormant = false;
            // The centre is set to the spot, not to the average of the placed formation slots.
            group.MemberCentroid = spot;
            group.WorldPos = spot;
            Director.MaterialisedThisSession++;
            if (Plugin.LogEvents)
            {
                Plugin.Event("materialised group " + group.GroupId + ": " + Director.Describe(group) +
                    " at " + Director.Fmt(spot) + " " + WorldSampler.Biome(spot) +
                    ", nearest player " + Director.NearestPlayer(spot).ToString("0") + " m, waypoint " +
                    group.RouteIndex + "/" + (group.Route.Count - 1) + ", " + handOverState +
                    (handOverState == GroupState.Travelling ? " " + group.Mode : "") +
                    ", health " + Healths(group));
            }

            Director.Save();
            return true;
        }

        /// <summary>Puts the group back into storage: their positions, health and place in the route are read back first.</summary>
        internal static void Dematerialise(MigrationGroup group)
        {
            // Reading back must come before Live is cleared, since ReadBack finds the ZDOs through
            // Live. With destroy set, it also removes them.
            ReadBack(group, true);
            group.Live.Clear();
            group.Dormant = false;
            group.DormantTicks = 0;
            // A resume state of Materialised is not kept for a stored group; it becomes
            // Travelling.
            group.State = group.ResumeState == GroupState.Materialised ? GroupState.Travelling : group.ResumeState;
            Director.DematerialisedThisSession++;
            if (Plugin.LogEvents)
            {
                Plugin.Event("dematerialised group " + group.GroupId + ": " + Director.Describe(group) +
                    " at " + Director.Fmt(group.WorldPos) + ", waypoint " + group.RouteIndex + "/" +
                    (group.Route.Count - 1) + ", " + group.State + ", health " + Healths(group));
            }

            Director.Save();
        }

        /// <summary>
        /// Reads the members back: positions, health and where along the route they stand, plus the travel state
        /// recorded in their ZDOs while the group was real.
        /// </summary>
        private static void ReadBack(MigrationGroup group, bool destroy)
        {
            // The member with the lowest index speaks for the state the group was left in.
            ZDO leader = null;
            // Starts at int.MaxValue so the first valid member becomes the leader.
            var leaderIndex = int.MaxValue;
            var center = Vector2.zero;
            var positions = 0;
            // Iterates over a copy of the ids; with destroy set, ZDOs are destroyed during the
            // loop.
            var uids = new List<ZDOID>(group.Live.Keys);
            for (var i = 0; i < uids.Count; i++)
            {
                var zdo = ZDOMan.instance.GetZDO(uids[i]);
                // Missing or invalid ZDOs add nothing to the centre and cannot become the leader.
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                var memberIndex = group.Live[uids[i]];
                var member = group.FindMember(memberIndex);
                if (member != null)
                {
                    // A member present in both Live and Members gets its level back, at least 1,
                    // and its health. An unset health reads as -1, which means full.
                    member.Level = Mathf.Max(1, zdo.GetInt(ZDOVars.s_level, member.Level));
                    member.Health = zdo.GetFloat(ZDOVars.s_health, -1);
                }

                var pos = zdo.GetPosition();
                center += new Vector2(pos.x, pos.z);
                positions++;
                if (memberIndex < leaderIndex)
                {
                    leaderIndex = memberIndex;
                    leader = zdo;
                }

                if (destroy)
                {
                    Destroy(zdo);
                }
            }

            // If no member is left in the world, position, route and state all stay as stored.
            if (positions == 0)
            {
                return;
            }

            // Centroid of the surviving members: members at (0,0) and (10,4) give (5,2).
            var actual = center / positions;
            group.WorldPos = actual;
            group.MemberCentroid = actual;

            var seenIndex = leader != null ? leader.GetInt(ZdoKeys.RouteIndex, group.RouteIndex) : group.RouteIndex;
            // Route progress never goes back. The highest of the stored index, the leader's
            // recorded index and the index implied by the centroid is taken, then clamped to
            // 1..Route.Count. For example, stored 2, recorded 3 and progress 2 give 3.
            group.RouteIndex = Mathf.Clamp(Mathf.Max(group.RouteIndex, seenIndex,
                TravelRules.ProgressIndex(group.Route, actual, group.RouteIndex)), 1, group.Route.Count);
            // LinePos becomes the centroid's closest point on the current leg, or the final
            // waypoint once arrived.
            group.LinePos = group.Arrived
                ? group.Route[group.Route.Count - 1]
                : TravelRules.ClosestOnLeg(group.Route, group.RouteIndex, actual);

            if (leader == null)
            {
                return;
            }

            // State and mode are clamped to 0..2 and 0..1. When a key is missing, the stored value
            // is used instead.
            group.ResumeState = (GroupState)Mathf.Clamp(leader.GetInt(ZdoKeys.State, (int)group.ResumeState), 0, 2);
            group.StateUntil = leader.GetFloat(ZdoKeys.StateUntil, (float)group.StateUntil);
            var center3 = leader.GetVec3(ZdoKeys.Center, new Vector3(actual.x, 0, actual.y));
            group.StopCenter = new Vector2(center3.x, center3.z);
            // Equality means the leader's recorded leg is still the current one.
            if (group.RouteIndex == seenIndex)
            {
                // Still the same leg: the recorded travel mode stays.
                group.Mode = (TravelMode)Mathf.Clamp(leader.GetInt(ZdoKeys.Mode, (int)group.Mode), 0, 1);
                group.LegSwitched = leader.GetInt(ZdoKeys.LegSwitched, group.LegSwitched ? 1 : 0) == 1;
            }
            else if (!group.Arrived)
            {
                // It was turned onto a fresh leg while it was real.
                group.Mode = TravelRules.ModeFor(Director.WorldSeed, group.GroupId, group.Reroutes, group.RouteIndex,
                    TravelParams.FromConfig());
                // A fresh leg starts unswitched, with its mode derived above from the world seed,
                // group id, reroute count and leg index.
                group.LegSwitched = false;
            }
        }

        /// <summary>
        /// Whether any member of the group is being simulated: by a connected peer, or locally as a live instance.
        /// </summary>
        internal static bool AnyMemberSimulated(MigrationGroup group)
        {
            // Owners are compared against this session's id.
            var me = ZDOMan.GetSessionID();
            foreach (var uid in group.Live.Keys)
            {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                var owner = zdo.GetOwner();
                // Owned by another session that is a connected peer: that peer runs the member.
                if (owner != 0 && owner != me && ZNet.instance != null && ZNet.instance.GetPeer(owner) != null)
                {
                    return true;
                }

                // Owned here and instantiated in the local scene: this session runs it. An unowned
                // ZDO, or one owned by a peer that is no longer connected, counts as not
                // simulated.
                if (owner == me && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps a materialised group that nobody simulates travelling: it is advanced like a stored group and its
        /// members' ZDOs are moved by the same offset.
        /// </summary>
        internal static void Drift(MigrationGroup group, double now, double dt)
        {
            // Reads back once on becoming dormant, without destroying anything; later calls work
            // from the stored values.
            if (!group.Dormant)
            {
                ReadBack(group, false);
                group.Dormant = true;
                if (Plugin.LogEvents)
                {
                    Plugin.Event("group " + group.GroupId + " is real but nobody runs it yet; " +
                        "it keeps travelling on the map");
                }
            }

            // Values from before the advance, used to measure what changed.
            var lineAt = group.LinePos;
            var at = group.WorldPos;
            var stateAt = group.ResumeState;
            var atIndex = group.RouteIndex;

            // Advanced as a stored group would be.
            group.State = group.ResumeState == GroupState.Materialised ? GroupState.Travelling : group.ResumeState;
            // State is swapped to the resume state around AdvanceGroup so the group advances as a
            // stored one. The result then goes into ResumeState, and State returns to
            // Materialised.
            Director.AdvanceGroup(group, now, dt);
            group.ResumeState = group.State;
            group.State = GroupState.Materialised;

            // Members are shifted by the change in LinePos, the group's point on the route.
            var delta = group.LinePos - lineAt;
            // Under 0.1 m of movement with the same state and leg, no ZDO is touched.
            if (delta.sqrMagnitude < 0.01f && group.ResumeState == stateAt && group.RouteIndex == atIndex)
            {
                return; // nothing changed
            }

            var me = ZDOMan.GetSessionID();
            var handOverCenter = new Vector3(group.StopCenter.x,
                WorldSampler.StandHeight(group.StopCenter), group.StopCenter.y);
            foreach (var uid in group.Live.Keys)
            {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                var owner = zdo.GetOwner();
                if (owner != 0 && owner != me && ZNet.instance != null && ZNet.instance.GetPeer(owner) != null)
                {
                    continue; // that member runs itself from here now
                }

                // Unowned ZDOs, and those owned by disconnected peers, are taken over so this
                // session can move them.
                if (owner != me)
                {
                    zdo.SetOwner(me);
                }

                var pos = zdo.GetPosition();
                // Each member keeps its offset from the others: it moves by delta in XZ and is set
                // at standing height plus 0.5.
                var moved = new Vector2(pos.x + delta.x, pos.z + delta.y);
                zdo.SetPosition(new Vector3(moved.x, WorldSampler.StandHeight(moved) + 0.5f, moved.y));
                zdo.Set(ZdoKeys.Snap, 1);
                // The hand-over keys are refreshed so whoever simulates the member next reads the
                // advanced state.
                zdo.Set(ZdoKeys.RouteIndex, group.RouteIndex);
                zdo.Set(ZdoKeys.State, (int)group.ResumeState);
                zdo.Set(ZdoKeys.StateUntil, (float)group.StateUntil);
                zdo.Set(ZdoKeys.Center, handOverCenter);
                zdo.Set(ZdoKeys.Mode, (int)group.Mode);
                zdo.Set(ZdoKeys.LegSwitched, group.LegSwitched ? 1 : 0);
            }

            // WorldPos and MemberCentroid move by the same delta as the members, starting from the
            // values held before the advance.
            group.WorldPos = at + delta;
            group.MemberCentroid += delta;
        }

        /// <summary>
        /// Destroys every creature of the group that still exists. Only ZDOs that carry this group's marker are touched.
        /// </summary>
        internal static void DestroyMembers(MigrationGroup group)
        {
            foreach (var uid in group.Live.Keys)
            {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo != null && zdo.IsValid() && zdo.GetInt(ZdoKeys.Group, 0) == group.GroupId)
                {
                    Destroy(zdo);
                }
            }

            // Live is emptied even of ids that were skipped.
            group.Live.Clear();
        }

        private static void Destroy(ZDO zdo)
        {
            // Ownership is taken first so the destroy is issued by this session.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>Chooses where to place the group: near its spot, needed water depth checked, clear of the players.</summary>
        private static bool FindStandingSpot(MigrationGroup group, IReadOnlyList<Vector2> players,
            bool canSwim, out Vector2 spot)
        {
            // Starts at the stored position and pushes the spot out to exactly MinPlayerGap from
            // each player that is too close, one player after another. A player 10 m away moves
            // the spot along the same direction to 30 m; below 0.1 m the push goes along +x.
            spot = group.WorldPos;
            for (var i = 0; i < players.Count; i++)
            {
                var away = spot - players[i];
                var distance = away.magnitude;
                if (distance < MinPlayerGap)
                {
                    spot = players[i] + (distance > 0.1f ? away / distance : Vector2.right) * MinPlayerGap;
                }
            }

            // Swimmers accept any depth; the others need a depth no greater than the wade depth.
            if (canSwim || WorldSampler.Depth(spot) <= McConfig.WadeDepth.Value)
            {
                return true;
            }

            // Otherwise it tries six rings from 8 to 48 m, nearest first, each with eight
            // directions 45 degrees apart. The first shallow enough candidate wins; if none is
            // found, the caller creates nothing.
            for (var radius = 8f; radius <= 48f; radius += 8f)
            {
                for (var i = 0; i < 8; i++)
                {
                    var candidate = spot + new Vector2(Mathf.Cos(i * Mathf.PI / 4), Mathf.Sin(i * Mathf.PI / 4)) * radius;
                    if (WorldSampler.Depth(candidate) <= McConfig.WadeDepth.Value)
                    {
                        spot = candidate;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Slot 0 is the centre. Slot k sits 137.5·k degrees round at radius 2.5 + 1.5·sqrt(k), so
        /// slot 1 is 4 m out and slot 4 is 5.5 m out.
        /// </summary>
        private static Vector2 FormationOffset(int k)
        {
            if (k == 0)
            {
                return Vector2.zero;
            }

            // Sunflower layout, so the ring is a disc of any size without overlaps.
            var angle = k * 137.5f * Mathf.PI / 180f;
            var radius = 2.5f + 1.5f * Mathf.Sqrt(k);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        private static int SeedFor(int groupId, int memberIndex)
        {
            // Masked to non-negative, with 0 replaced by 1, so the seed is always positive.
            var s = (int)(DetRandom.Seed(Director.WorldSeed, groupId, "seed", memberIndex) & 0x7FFFFFFF);
            return s == 0 ? 1 : s;
        }

        /// <summary>
        /// Prefab health, multiplied by the world level and the game's enemy HP multiplier when the
        /// world level is above 0. For example, 100 at world level 2 with multiplier 1.5 gives 300.
        /// </summary>
        private static float MaxHealthBase(Character character)
        {
            var health = character.m_health;
            if (Game.m_worldLevel > 0 && Game.instance != null)
            {
                health *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
            }

            return health;
        }

        /// <summary>
        /// Per-prefab data that Materialise needs, built once per prefab in each call.
        /// </summary>
        private sealed class MemberKind
        {
            internal int Hash;
            internal ZNetView View;
            internal Character Character;
            internal float BaseHealth;
            internal string AiTypeName;
            internal string CharacterTypeName;

            /// <summary>
            /// Returns null when the scene is not ready, the prefab is unknown, or it lacks a
            /// ZNetView or Character; Materialise drops members of such prefabs.
            /// </summary>
            internal static MemberKind For(string name)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (view == null || character == null)
                {
                    return null;
                }

                // AiTypeName stays null without a MonsterAI, which turns off the structure-damage
                // override for that kind.
                var ai = prefab.GetComponent<MonsterAI>();
                return new MemberKind
                {
                    Hash = prefab.name.GetStableHashCode(),
                    View = view,
                    Character = character,
                    BaseHealth = MaxHealthBase(character),
                    AiTypeName = ai != null ? ai.GetType().Name : null,
                    CharacterTypeName = character.GetType().Name
                };
            }
        }

        /// <summary>
        /// Member healths in member order: negative values read as full, the rest are shown to one
        /// decimal in invariant culture, so 152.37 becomes 152.4.
        /// </summary>
        internal static string Healths(MigrationGroup group)
        {
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < group.Members.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                var h = group.Members[i].Health;
                sb.Append(h < 0 ? "full" : h.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }
    }
}
