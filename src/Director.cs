/*
 * Runs migrating creature groups on the server: it waits until the world has been ready for a few
 * seconds, loads one stored DirectorState, and then runs a director pass on a timer. Each pass
 * moves groups that exist only as data along their planned routes, follows groups that exist as
 * live creatures, asks for new routes around wards, starts new groups on a random clock, and saves
 * whenever the serialized text has changed. Route planning is split across frames: StepPending
 * gives the one new-group job and one re-plan job a small budget on every Tick. All state is
 * static, and Reset puts it back to the state before loading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace MigratingCreatures
{
    internal static class Director
    {
        /// <summary>
        /// Seconds of Time.time that every world system must stay present before the director does
        /// anything; WorldReady restarts this wait whenever one of them goes missing.
        /// </summary>
        private const float WorldStartDelay = 4f;
        /// <summary>
        /// Positions with a y above this are left out of the player list, so they neither anchor
        /// spawns nor count toward materialising a group.
        /// </summary>
        private const float DungeonHeight = 3000f;
        /// <summary>
        /// Null until Load runs; Running needs both this and loaded.
        /// </summary>
        private static DirectorState state;
        private static bool loaded;
        /// <summary>
        /// -1 means the world is not ready yet; otherwise it holds the Time.time when readiness
        /// began.
        /// </summary>
        private static float readySince = -1f;
        /// <summary>
        /// Time.time at which Tick may next run a full director pass.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// Serialized text last read or written; Save skips the store write when the new text
        /// equals it.
        /// </summary>
        private static string lastSaved;
        private static long cachedSeed;
        private static bool seedCached;
        /// <summary>
        /// -1 never matches a real index version, so the first pass after WardIndex is ready always
        /// checks routes against wards.
        /// </summary>
        private static int lastWardVersion = -1;

        internal static DirectorState State { get { return state; } }
        internal static bool Running { get { return loaded && state != null; } }
        internal static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        // Dedicated server, or the rendering is off: no local Player, no spawning, no drawing.
        internal static bool IsHeadless
        {
            get { return (ZNet.instance != null && ZNet.instance.IsDedicated()) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// Reads the seed the first time WorldGenerator exists and then keeps it until Reset; every
        /// deterministic roll in this class takes it as input.
        /// </summary>
        internal static long WorldSeed
        {
            get
            {
                if (!seedCached && WorldGenerator.instance != null)
                {
                    cachedSeed = WorldGenerator.instance.GetSeed();
                    seedCached = true;
                }
                return cachedSeed;
            }
        }

        /// <summary>
        /// Ground positions as (x, z), rebuilt by CollectPlayers at the start of each director
        /// pass.
        /// </summary>
        internal static IReadOnlyList<Vector2> Players { get { return players; } }

        /// <summary>
        /// True when at least one group currently exists as live creatures.
        /// </summary>
        internal static bool HasMaterialised
        {
            get
            {
                if (state == null) return false;
                for (int i = 0; i < state.Groups.Count; i++)
                    if (state.Groups[i].State == GroupState.Materialised) return true;
                return false;
            }
        }

        /// <summary>
        /// Kept as one instance and refilled in place, so the Players view always shows the latest
        /// pass.
        /// </summary>
        private static readonly List<Vector2> players = new List<Vector2>();

        // A new group's route is planned over several frames, a small time budget each.
        private sealed class PendingGroup
        {
            internal int GroupId;
            internal MigrationEntry Entry;
            internal List<string> Prefabs;
            /// <summary>
            /// The generator created in Prepare is also used in Finish for speed, lifetime and
            /// stars, so draws happen in the same order for the same group id and seed.
            /// </summary>
            internal DetRandom Rng;
            internal RoutePlanner.PlanJob Job;
        }

        // A re-plan in flight, one per group at most: the ward index changes on every piece
        // built, and a burst of building should not plan on the frame.
        private static readonly Dictionary<int, KeyValuePair<RoutePlanner.PlanJob, string>> pendingReroutes = new Dictionary<int, KeyValuePair<RoutePlanner.PlanJob, string>>();
        /// <summary>
        /// Only one new group is planned at a time; MaybeSpawn skips creation while this is set,
        /// and BandCount counts it if it is a band.
        /// </summary>
        private static PendingGroup pending;

        // Per-session counters.
        internal static int CreatedThisSession;
        internal static int AbandonedThisSession;
        internal static int MaterialisedThisSession;
        internal static int DematerialisedThisSession;
        /// <summary>
        /// Wall-clock cost of the last RunTick in milliseconds, measured with a Stopwatch.
        /// </summary>
        internal static double LastTickMs;

        /// <summary>
        /// Returns to the state before loading, so the next Tick searches for stored state again;
        /// the session counters are not cleared here.
        /// </summary>
        internal static void Reset()
        {
            state = null;
            pending = null;
            pendingReroutes.Clear();
            loaded = false;
            readySince = -1f;
            nextTick = 0f;
            lastSaved = null;
            lastWardVersion = -1;
            seedCached = false;
            players.Clear();
            DirectorStore.Reset();
            MemberResolver.Reset();
        }

        /// <summary>
        /// Called repeatedly: the store search, WardIndex, MemberResolver and the planning jobs
        /// advance on every call, but RunTick only runs once nextTick has passed. The interval is
        /// at least one second, so a configured 0.25 s still means 1 s.
        /// </summary>
        internal static void Tick()
        {
            if (!IsServer || !WorldReady()) return;
            if (!loaded)
            {
                // Nothing runs until the stored state has been found.
                DirectorStore.TickSearch();
                if (!DirectorStore.Ready) return;
                // Load sets loaded before it parses anything, so it runs once even when the stored
                // text cannot be read.
                Load();
            }
            WardIndex.Tick();
            MemberResolver.Tick();
            StepPending();
            if (Time.time < nextTick) return;
            nextTick = Time.time + Mathf.Max(1f, McConfig.DirectorTickSeconds.Value);
            RunTick();
        }

        // One pass of the director: the living, then the spawn clock. Time comes from the world
        // (GameTime).
        internal static void RunTick()
        {
            // dt is the game time since the last pass. It is 0 on the first pass after a fresh
            // start, and also 0 if the clock went backwards; for example last 1000 and now 1030
            // give dt 30.
            if (!Running) return;
            Stopwatch clock = Stopwatch.StartNew();
            double now = GameTime.NowSeconds;
            double dt = state.LastTickSeconds < 0.0 ? 0.0 : Math.Max(0.0, now - state.LastTickSeconds);
            state.LastTickSeconds = now;
            CollectPlayers();
            double today = GameTime.NowDay;
            // Walks backwards so RemoveAt does not skip the group that follows the removed one.
            for (int i = state.Groups.Count - 1; i >= 0; i--)
            {
                MigrationGroup g = state.Groups[i];
                if (g.State == GroupState.Materialised)
                {
                    // Materialised groups are not removed by the expiry check below;
                    // TrackMaterialised marks them and ends them once they are out of sight.
                    if (!TrackMaterialised(g, today, now, dt)) state.Groups.RemoveAt(i);
                    continue;
                }
                if (today >= g.ExpiryDay)
                {
                    if (Plugin.LogEvents) Plugin.Event("group " + g.GroupId + " expired on day " + today.ToString("0.00", CultureInfo.InvariantCulture) +
                        " (" + Describe(g) + ")");
                    state.Groups.RemoveAt(i);
                    continue;
                }
                Advance(g, now, dt);
                // With no players NearestPlayer returns float.MaxValue, so nothing materialises.
                if (NearestPlayer(g.WorldPos) <= McConfig.MaterialiseRadius.Value) Materialiser.Materialise(g, players);
            }
            // Routes are checked against wards only when the index version changes, not on every
            // pass.
            if (WardIndex.Ready && WardIndex.Version != lastWardVersion)
            {
                // A ward touching a group's remaining route is re-planned around; a
                // materialised herd is left alone here.
                lastWardVersion = WardIndex.Version;
                for (int i = 0; i < state.Groups.Count; i++)
                {
                    MigrationGroup g = state.Groups[i];
                    if (g.State != GroupState.Materialised && RoutePlanner.RemainingTouchesWard(g)) RequestReroute(g, "a ward on its way");
                }
            }
            // Spawning comes after movement, and the save comes last, so the stored text includes
            // this pass's changes and any group created during it.
            MaybeSpawn(now);
            Save();
            LastTickMs = clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Any missing world system, or a missing local player on a host that renders, resets
        /// readySince, and the start delay begins again.
        /// </summary>
        private static bool WorldReady()
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null ||
                WorldGenerator.instance == null || EnvMan.instance == null)
            {
                readySince = -1f;
                return false;
            }
            if (!IsHeadless && Player.m_localPlayer == null)
            {
                readySince = -1f;
                return false;
            }
            // Example: first ready at Time.time 10 with the 4 s delay, WorldReady returns true
            // from 14 on.
            if (readySince < 0f) readySince = Time.time;
            return Time.time - readySince >= WorldStartDelay;
        }

        private static void Load()
        {
            loaded = true;
            string text = DirectorStore.Read();
            DirectorState parsed;
            string error = null;
            // Expects Read to return a string, with empty text meaning no saved state.
            if (text.Length > 0 && DirectorState.TryDeserialize(text, out parsed, out error))
            {
                state = parsed;
                for (int i = 0; i < state.Groups.Count; i++)
                {
                    // Live creatures cannot be tracked by ZDOID until they have been resolved
                    // again after loading; TrackMaterialised leaves a group alone while this flag
                    // is set.
                    if (state.Groups[i].State == GroupState.Materialised) state.Groups[i].NeedsResolve = true;
                }
                MemberResolver.Request(state.Groups);
                if (Plugin.LogEvents) Plugin.Event("director loaded " + state.Groups.Count + " group(s) from the world");
            }
            else
            {
                // Text that cannot be parsed is only logged. Because lastSaved keeps that text,
                // the first Save writes the fresh state over it.
                if (text.Length > 0) Plugin.Log.LogWarning("Migrating Creatures: the saved director state could not be read (" + error +
                    "); starting fresh.");
                state = new DirectorState();
                MemberResolver.Request(state.Groups);
                if (Plugin.LogEvents) Plugin.Event("director started fresh" + (DirectorStore.PrefabRegistered ? "" : " (holder prefab missing: state not saved)"));
            }
            lastSaved = text;
            // The first director pass runs about one second after loading.
            nextTick = Time.time + 1f;
        }

        internal static void Save()
        {
            if (!Running) return;
            string text = state.Serialize();
            // Serializes on every call but writes to the store only when the text differs from the
            // last read or write.
            if (text == lastSaved) return;
            DirectorStore.Write(text);
            lastSaved = text;
        }

        private static void CollectPlayers()
        {
            players.Clear();
            // Peers that are not ready, and any above DungeonHeight, are skipped; the local player
            // is added only when there is one to render.
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null || !peer.IsReady() || peer.m_refPos.y > DungeonHeight) continue;
                players.Add(new Vector2(peer.m_refPos.x, peer.m_refPos.z));
            }
            if (!IsHeadless && Player.m_localPlayer != null)
            {
                Vector3 lp = Player.m_localPlayer.transform.position;
                if (lp.y <= DungeonHeight) players.Add(new Vector2(lp.x, lp.z));
            }
        }

        /// <summary>
        /// Flat distance on the ground plane; returns float.MaxValue when the list is empty.
        /// </summary>
        internal static float NearestPlayer(Vector2 p)
        {
            float nearest = float.MaxValue;
            for (int i = 0; i < players.Count; i++) nearest = Mathf.Min(nearest, Vector2.Distance(players[i], p));
            return nearest;
        }

        // The travel clock alone, for Drift: the same code the director runs.
        internal static void AdvanceGroup(MigrationGroup group, double now, double dt) { Advance(group, now, dt); }

        /// <summary>
        /// Spends dt as walking time along the route. Each leg is split at its midpoint, where a
        /// seeded roll may switch between Purposeful and Ranging, and each waypoint reached runs
        /// ArriveAtWaypoint. Example: speed 2 and dt 30 give 60 m; on a 100 m leg starting at its
        /// start, the first half takes 25 s, and the remaining 5 s then move the group 10 m, ending
        /// 60 m along.
        /// </summary>
        private static void Advance(MigrationGroup group, double now, double dt)
        {
            // Outside its time window a group does not move.
            if (!TimeWindow.Open(group.Window)) return;
            TravelParams travel = TravelParams.FromConfig();
            double remaining = dt;
            if (group.State == GroupState.Resting || group.State == GroupState.Stopped)
            {
                if (now < group.StateUntil) return;
                // Only the part of dt after the pause ends counts as travel. Example: StateUntil
                // 1000, now 1010, dt 30 give remaining 10.
                remaining = Math.Min(dt, Math.Max(0.0, now - group.StateUntil));
                group.State = GroupState.Travelling;
            }
            if (group.Arrived) { Settle(group, now); return; }
            // A positive SpeedOverride replaces every group's own speed.
            float speed = McConfig.SpeedOverride.Value > 0f ? McConfig.SpeedOverride.Value : group.Speed;
            int guard = 0;
            // At most 64 passes per call; any time still left after that is dropped.
            while (remaining > 0.0 && !group.Arrived && group.State == GroupState.Travelling && guard++ < 64)
            {
                float legSpeed = group.Mode == TravelMode.Purposeful ? speed : speed * McConfig.RangingSpeedFactor.Value;
                // A speed of about zero ends the loop at once, so the group stays where it is.
                if (legSpeed <= 0.001f) break;
                // Needs RouteIndex from 1 up to the last waypoint; Finish and ApplyReroute both
                // start at 1.
                Vector2 target = group.Route[group.RouteIndex];
                Vector2 legStart = group.Route[group.RouteIndex - 1];
                float toTarget = Vector2.Distance(group.LinePos, target);
                float legLength = Vector2.Distance(legStart, target);
                // First half of the leg: the switch roll has not been made yet and more than half
                // the leg is still ahead.
                if (!group.LegSwitched && toTarget > legLength * 0.5f)
                {
                    float firstHalf = toTarget - legLength * 0.5f;
                    double firstTime = firstHalf / legSpeed;
                    if (firstTime > remaining)
                    {
                        Step(group, target, (float)(legSpeed * remaining));
                        remaining = 0.0;
                        break;
                    }
                    Step(group, target, firstHalf);
                    remaining -= firstTime;
                    group.LegSwitched = true;
                    // The roll is seeded by world, group, reroute count and leg, so replaying the
                    // same route gives the same switches.
                    if (TravelRules.SwitchesMidLeg(WorldSeed, group.GroupId, group.Reroutes, group.RouteIndex, travel))
                        group.Mode = group.Mode == TravelMode.Purposeful ? TravelMode.Ranging : TravelMode.Purposeful;
                }
                else
                {
                    // A leg entered already past its midpoint skips the switch roll.
                    if (!group.LegSwitched) group.LegSwitched = true;
                    double legTime = toTarget / legSpeed;
                    if (legTime > remaining)
                    {
                        Step(group, target, (float)(legSpeed * remaining));
                        remaining = 0.0;
                        break;
                    }
                    group.LinePos = target;
                    remaining -= legTime;
                    // The moment the waypoint was reached. Example: now 1000 with 12 s left after
                    // the leg gives 988.
                    double when = now - remaining;
                    ArriveAtWaypoint(group, when, travel);
                    // Example: when 988, a rest until 995 and 12 s remaining give 995 - 988 = 7 <
                    // 12, so the group walks on with 5 s. A Stopped state is never shortened here.
                    if (group.State == GroupState.Resting && group.StateUntil - when < remaining)
                    {
                        // The pause may end before this tick does; no idling away the remainder.
                        remaining -= group.StateUntil - when;
                        group.State = GroupState.Travelling;
                    }
                }
            }
            group.WorldPos = group.LinePos;
            // Ranging groups are drawn at a seeded offset around their line position, but only
            // where that point is shallow enough, outside wards and outside avoided biomes;
            // otherwise they stay on the line.
            if (group.State == GroupState.Travelling && group.Mode == TravelMode.Ranging)
            {
                Vector2 off = TravelRules.RangingOffset(WorldSeed, group.GroupId, now, travel.RangingRadius);
                Vector2 wander = group.LinePos + off;
                if (WorldSampler.Depth(wander) < McConfig.WadeDepth.Value && !WardIndex.Excluded(wander) &&
                    (group.AvoidBiomes == 0 || (WorldSampler.Biome(wander) & group.AvoidBiomes) == 0))
                    group.WorldPos = wander;
            }
            if (group.Arrived) Settle(group, now);
        }

        /// <summary>
        /// Moves LinePos toward the waypoint by the given metres; it snaps onto the waypoint when
        /// it is that close or closer, which also avoids dividing by a near-zero distance.
        /// </summary>
        private static void Step(MigrationGroup group, Vector2 waypoint, float metres)
        {
            Vector2 gap = waypoint - group.LinePos;
            float dist = gap.magnitude;
            if (dist <= metres || dist < 0.001f) { group.LinePos = waypoint; return; }
            group.LinePos = group.LinePos + gap / dist * metres;
        }

        // The draws and pause lengths happen here, in order, whether the group travels on paper
        // or drifts while real.
        private static void ArriveAtWaypoint(MigrationGroup group, double when, TravelParams travel)
        {
            int index = group.RouteIndex;
            double until;
            GroupState state = TravelRules.OnArrive(WorldSeed, group.GroupId, group.Reroutes, index, travel,
                when, out until);
            group.RouteIndex = index + 1;
            group.LegSwitched = false;
            if (!group.Arrived) group.Mode = TravelRules.ModeFor(WorldSeed, group.GroupId, group.Reroutes, group.RouteIndex, travel);
            // A rest or stop stores its end time and the point it is centred on.
            if (state != GroupState.Travelling)
            {
                group.State = state;
                group.StateUntil = until;
                group.StopCenter = group.LinePos;
                if (Plugin.LogEvents && state == GroupState.Stopped) Plugin.Event("group " + group.GroupId + " settles at waypoint " +
                    index + " for " + ((until - when) / GameTime.DayLength).ToString("0.0", CultureInfo.InvariantCulture) + " day(s)");
            }
        }

        /// <summary>
        /// Later calls return early while the stop is still running. The stop lasts 60 s past the
        /// expiry day's start, so the expiry check in RunTick ends the group before the stop runs
        /// out.
        /// </summary>
        private static void Settle(MigrationGroup group, double now)
        {
            if (group.State == GroupState.Stopped && group.StateUntil > now) return;
            group.State = GroupState.Stopped;
            group.StateUntil = GameTime.DaysToSeconds(group.ExpiryDay) + 60.0;
            group.StopCenter = group.LinePos;
            group.WorldPos = group.LinePos;
            if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " reached its destination " + Fmt(group.LinePos) + " and stays until it expires");
        }

        // A materialised group's truth is its live creatures. Returns false when every member is
        // gone.
        private static bool TrackMaterialised(MigrationGroup group, double today, double now, double dt)
        {
            // Unresolved groups are kept as they are, with no position update and no removals.
            if (group.NeedsResolve) return true;
            if (today >= group.ExpiryDay) group.ExpirePending = true;
            // The keys are copied first because entries are removed from Live inside the loop.
            List<ZDOID> ids = new List<ZDOID>(group.Live.Keys);
            Vector2 sum = Vector2.zero;
            int alive = 0;
            float nearest = float.MaxValue;
            for (int i = 0; i < ids.Count; i++)
            {
                ZDOID id = ids[i];
                int index = group.Live[id];
                ZDO z = ZDOMan.instance.GetZDO(id);
                // A missing or invalid ZDO counts as a member that is gone for good.
                if (z == null || !z.IsValid())
                {
                    group.Live.Remove(id);
                    RemoveMember(group, index);
                    if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " member " + index + " is gone (killed or removed); " + group.Count + " left");
                    continue;
                }
                if (z.GetInt(ZdoKeys.Group, 0) != group.GroupId)
                {
                    // The creature no longer belongs to this group; it stays in the world as a
                    // local creature, and its record keeps the reason it left.
                    group.Live.Remove(id);
                    RemoveMember(group, index);
                    if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " member " + index + " left the herd (" + z.GetString(ZdoKeys.LeftReason, "?") +
                        "); it stays as a local creature; " + group.Count + " left");
                    continue;
                }
                Vector3 pos = z.GetPosition();
                Vector2 p = new Vector2(pos.x, pos.z);
                sum += p;
                alive++;
                nearest = Mathf.Min(nearest, NearestPlayer(p));
            }
            // Returning false makes RunTick remove the group.
            if (alive == 0 || group.Count == 0)
            {
                if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " is over: no members left in the herd");
                return false;
            }
            // The group's position becomes the centroid of its surviving members.
            group.MemberCentroid = sum / alive;
            group.WorldPos = group.MemberCentroid;
            if (nearest > McConfig.DematerialiseDistance)
            {
                Materialiser.Dematerialise(group);
                // A group that expired while in view ends as soon as it is handed back to paper.
                if (group.ExpirePending)
                {
                    if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " expired (out of sight now)");
                    return false;
                }
                if (RoutePlanner.RemainingTouchesWard(group)) RequestReroute(group, "a ward on its way");
                return true;
            }
            // Drift starts once no member has been simulated for three passes in a row, and it
            // runs on every pass after that until a member is simulated again.
            if (Materialiser.AnyMemberSimulated(group)) { group.DormantTicks = 0; group.Dormant = false; }
            else if (++group.DormantTicks >= 3) Materialiser.Drift(group, now, dt);
            return true;
        }

        /// <summary>
        /// Removes every member record with that index, walking backwards so the removals do not
        /// skip entries.
        /// </summary>
        private static void RemoveMember(MigrationGroup group, int index)
        {
            for (int i = group.Members.Count - 1; i >= 0; i--)
                if (group.Members[i].Index == index) group.Members.RemoveAt(i);
        }

        /// <summary>
        /// The mean gap is at least 30 s; for example 20 minutes gives 1200 s. The first call only
        /// schedules. A full budget or no players retries after at most 120 s. Otherwise the clock
        /// moves on even if a plan is already in flight.
        /// </summary>
        private static void MaybeSpawn(double now)
        {
            if (!McConfig.Enabled.Value) return;
            double mean = Math.Max(30.0, McConfig.MeanMinutesBetweenGroups.Value * 60.0);
            if (state.NextSpawnSeconds < 0.0) state.NextSpawnSeconds = now + NextGap(mean);
            if (now < state.NextSpawnSeconds) return;
            if (state.Groups.Count >= McConfig.GroupBudget.Value || players.Count == 0)
            {
                state.NextSpawnSeconds = now + Math.Min(mean, 120.0);
                return;
            }
            state.NextSpawnSeconds = now + NextGap(mean);
            if (pending != null) return;
            string reason;
            pending = Prepare(null, null, 0, out reason);
        }

        /// <summary>
        /// Inverse-transform draw from an exponential distribution; the roll is capped at 0.999 so
        /// the log stays finite, and the result is clamped to 0.2–4 times the mean. Example: mean
        /// 1200 s and roll 0.5 give about 832 s. The roll depends on SpawnCounter, which only
        /// Prepare increments.
        /// </summary>
        private static double NextGap(double mean)
        {
            float roll = DetRandom.Roll(WorldSeed, 0, "spawngap", state.SpawnCounter);
            double gap = -Math.Log(1.0 - Math.Min(0.999, roll)) * mean;
            return Math.Max(mean * 0.2, Math.Min(mean * 4.0, gap));
        }

        /// <summary>
        /// Synchronous path that skips the spawn clock, the group budget and the pending slot, and
        /// plans in one Step with an unlimited budget.
        /// </summary>
        internal static MigrationGroup TryCreateGroup(MigrationEntry forced, Vector2? anchor, int forcedCount,
            out string reason)
        {
            PendingGroup plan = Prepare(forced, anchor, forcedCount, out reason);
            if (plan == null) return null;
            plan.Job.Step(double.MaxValue);
            return Finish(plan, out reason);
        }

        /// <summary>
        /// Uses up a group id and a spawn counter even when it fails, and every failure goes
        /// through Abandon. The seeded draws come in a fixed order: entry, then members or count,
        /// then the anchor player.
        /// </summary>
        private static PendingGroup Prepare(MigrationEntry forced, Vector2? anchor, int forcedCount,
            out string reason)
        {
            reason = null;
            if (!Running) { reason = "the director is not running (host/server only, after the world has loaded)"; return null; }
            state.SpawnCounter++;
            int groupId = state.NextGroupId++;
            DetRandom rng = new DetRandom(DetRandom.Seed(WorldSeed, groupId, "group", 0));
            MigrationEntry entry = forced ?? PickEntry(rng);
            if (entry == null) { reason = "no usable table row or band (check OnlyCreatures, Frequency/Weight, prefab names, the time of day and progression: mc_bands)"; Abandon(groupId, reason); return null; }
            int cap = Mathf.Max(1, McConfig.MaxMembersPerGroup.Value);
            List<string> prefabs = new List<string>();
            if (entry.Band != null)
            {
                List<string> names = new List<string>();
                // A forced count still obeys MaxMembersPerGroup for bands; names that are not
                // creature prefabs are dropped one by one, with one log line each.
                entry.Band.Roll(rng, forcedCount > 0 ? Mathf.Min(cap, forcedCount) : cap, names);
                for (int i = 0; i < names.Count; i++)
                {
                    GameObject bp = ZNetScene.instance.GetPrefab(names[i]);
                    if (!IsCreaturePrefab(bp)) { Plugin.LogOnce("band-prefab-" + names[i], "Migrating Creatures: band " + entry.Band.Name + ": '" + names[i] + "' is not a creature prefab; the band goes without it."); continue; }
                    prefabs.Add(Utils.GetPrefabName(bp));
                }
                if (prefabs.Count == 0) { reason = "band " + entry.Band.Name + ": none of its members is a creature prefab"; Abandon(groupId, reason); return null; }
            }
            else
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(entry.Prefab);
                if (!IsCreaturePrefab(prefab)) { reason = "'" + entry.Prefab + "' is not a creature prefab"; Abandon(groupId, reason); return null; }
                int n = forcedCount > 0 ? forcedCount : RollCount(rng, entry);
                // Example: a roll of 9 with a cap of 6 gives 6 members, all using the canonical
                // prefab name.
                n = Mathf.Clamp(n, 1, cap);
                string canonical = Utils.GetPrefabName(prefab);
                for (int i = 0; i < n; i++) prefabs.Add(canonical);
            }
            // Where the line starts: the given anchor, or a player picked by the roll.
            Vector2 spawn;
            if (anchor.HasValue) spawn = anchor.Value;
            else if (players.Count > 0) spawn = players[rng.RangeInt(0, players.Count - 1)];
            else { reason = "no player to place a group for"; Abandon(groupId, reason); return null; }
            RoutePlanner.Request request = new RoutePlanner.Request
            {
                Entry = entry, GroupId = groupId, Generation = 0, Anchor = spawn,
                Players = new List<Vector2>(players), CanSwim = AllCanSwim(prefabs)
            };
            return new PendingGroup { GroupId = groupId, Entry = entry, Prefabs = prefabs, Rng = rng, Job = new RoutePlanner.PlanJob(request) };
        }

        private static bool IsCreaturePrefab(GameObject prefab)
        {
            // A creature prefab has a Character, a BaseAI and a ZNetView.
            return prefab != null && prefab.GetComponent<Character>() != null &&
                prefab.GetComponent<BaseAI>() != null && prefab.GetComponent<ZNetView>() != null;
        }

        // Swimming is a property of every member, read from the prefab.
        internal static bool AllCanSwim(List<string> prefabs)
        {
            // An empty list, or a missing scene, counts as unable to swim.
            if (prefabs == null || prefabs.Count == 0 || ZNetScene.instance == null) return false;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabs[i]);
                Character c = prefab != null ? prefab.GetComponent<Character>() : null;
                if (c == null || !c.m_canSwim) return false;
            }
            return true;
        }

        /// <summary>
        /// A failed plan is abandoned, with its planning cost in the reason. Otherwise the group is
        /// built with the same generator Prepare used: speed within ±10% of the entry's (3 m/s
        /// gives 2.7–3.3) and a lifetime in days from the band or the config.
        /// </summary>
        private static MigrationGroup Finish(PendingGroup plan, out string reason)
        {
            RoutePlanner.PlanJob job = plan.Job;
            RoutePlanner.Result r = job.Result;
            string cost = r.AttemptsUsed + " attempts, " + r.Samples + " samples, " + r.Expansions + " steps, " +
                job.Milliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
            if (!job.Ok) { reason = plan.Entry.Prefab + ": " + job.Reason + " (" + cost + "; " + r.Rejections() + ")"; return Abandon(plan.GroupId, reason); }
            reason = null;
            DetRandom rng = plan.Rng;
            BandDefinition band = plan.Entry.Band;
            MigrationGroup group = new MigrationGroup
            {
                GroupId = plan.GroupId,
                Prefab = plan.Prefabs[0],
                Speed = plan.Entry.Speed * rng.Range(0.9f, 1.1f),
                BornDay = GameTime.NowDay,
                Destination = r.Destination
            };
            float lifeMin = band != null && band.MinLifetime > 0f ? band.MinLifetime : McConfig.MinLifetimeDays.Value;
            float lifeMax = band != null && band.MaxLifetime > 0f ? band.MaxLifetime : McConfig.MaxLifetimeDays.Value;
            // The maximum is raised to at least the minimum; for example min 2 and max 1 give
            // exactly 2 days.
            group.ExpiryDay = group.BornDay + rng.Range(lifeMin, Mathf.Max(lifeMin, lifeMax));
            group.Route.AddRange(r.Route);
            // The group stands on Route[0] and walks its first leg toward Route[1].
            group.RouteIndex = 1;
            group.LinePos = group.Route[0];
            group.WorldPos = group.Route[0];
            group.Mode = TravelRules.ModeFor(WorldSeed, group.GroupId, 0, 1, TravelParams.FromConfig());
            group.State = GroupState.Travelling;
            // Each member starts at level 1 and gains a level for each passed StarChance roll, up
            // to the clamped MaxStars. With 2 stars and a chance of 0.1, level 3 comes up 1% of
            // the time.
            int stars = Mathf.Clamp(McConfig.MaxStars.Value, 0, 2);
            int total = plan.Prefabs.Count;
            for (int i = 0; i < total; i++)
            {
                int level = 1;
                while (level - 1 < stars && rng.Next() < McConfig.StarChance.Value) level++;
                string pf = plan.Prefabs[i];
                // Prefab is left null for members that match the group's main prefab.
                group.Members.Add(new GroupMember { Index = i, Level = level, Health = -1f, Prefab = pf == group.Prefab ? null : pf });
            }
            // One member is Lone, two to five are a Pack, more are a Herd.
            group.Kind = total == 1 ? GroupKind.Lone : total <= 5 ? GroupKind.Pack : GroupKind.Herd;
            group.SourceBiome = plan.Entry.Source;
            group.DestBiomes = plan.Entry.Destinations;
            group.AvoidBiomes = plan.Entry.Avoid;
            if (band != null)
            {
                group.BandName = band.Name;
                group.Window = band.Time;
                group.StayTogether = band.StayTogether;
                group.Assist = band.Assist;
                group.AssistRange = band.AssistRange;
            }
            state.Groups.Add(group);
            CreatedThisSession++;
            if (Plugin.LogEvents) Plugin.Event("created group " + group.GroupId + ": " + Describe(group) + ", start " + Fmt(group.Route[0]) +
                " " + WorldSampler.Biome(group.Route[0]) + " -> " + Fmt(group.Destination) + " " + WorldSampler.Biome(group.Destination) +
                ", " + (group.Route.Count - 2) + " waypoints, " + group.TotalRouteLength().ToString("0") + " m, " +
                group.Speed.ToString("0.0", CultureInfo.InvariantCulture) + " m/s, expires day " + group.ExpiryDay.ToString("0.0", CultureInfo.InvariantCulture) + " (" + cost + ")");
            // Saved at once, so a new group is stored even before the next pass.
            Save();
            return group;
        }

        /// <summary>
        /// The new group's job is stepped first; only then is one re-plan stepped, the first key in
        /// the dictionary's enumeration order.
        /// </summary>
        private static void StepPending()
        {
            if (pending != null && pending.Job.Step(3.0))
            {
                PendingGroup plan = pending;
                pending = null;
                string ignored;
                Finish(plan, out ignored);
            }
            // One re-plan at a time, so the frame's planning cost stays bounded.
            if (pendingReroutes.Count == 0) return;
            int groupId = 0;
            foreach (int id in pendingReroutes.Keys) { groupId = id; break; }
            KeyValuePair<RoutePlanner.PlanJob, string> entry = pendingReroutes[groupId];
            if (!entry.Key.Step(3.0)) return;
            pendingReroutes.Remove(groupId);
            MigrationGroup group = state.Find(groupId);
            // A group that vanished or materialised while its plan ran is not changed.
            if (group == null || group.State == GroupState.Materialised) return; // gone, or materialised since
            ApplyReroute(group, entry.Key, entry.Value);
        }

        // Every path that declines a group counts once.
        private static MigrationGroup Abandon(int groupId, string reason)
        {
            AbandonedThisSession++;
            Plugin.Verbose("group " + groupId + " abandoned: " + reason);
            if (Plugin.LogEvents) Plugin.Event("group " + groupId + " abandoned silently: " + reason);
            return null;
        }

        // ---------- groups ----------

        // Table rows and bands share one weighted roll, each weight scaled by the world's
        // progression.
        private static MigrationEntry PickEntry(DetRandom rng)
        {
            int level = Progression.WorldLevel;
            // Counted once per pick, including a band still being planned, so MaxBands applies to
            // every row in this roll.
            int bands = BandCount();
            List<MigrationEntry> usable = new List<MigrationEntry>();
            List<float> weights = new List<float>();
            float total = 0f;
            IReadOnlyList<MigrationEntry>[] lists = { MigrationTable.Entries, BandTable.Entries };
            for (int i = 0; i < lists.Length; i++)
            {
                IReadOnlyList<MigrationEntry> list = lists[i];
                for (int k = 0; k < list.Count; k++)
                {
                    string why;
                    float w = WeightNow(list[k], level, bands, out why);
                    if (w <= 0f) continue;
                    usable.Add(list[k]);
                    weights.Add(w);
                    total += w;
                }
            }
            if (total <= 0f) return null;
            float pick = rng.Next() * total;
            for (int i = 0; i < usable.Count; i++)
            {
                pick -= weights[i];
                if (pick <= 0f) return usable[i];
            }
            return usable[usable.Count - 1];
        }

        // The row's weight right now and, at zero, why. Bands must be on, under MaxBands, in window
        // and with their progression keys; their weights are scaled by BandWeightScale first.
        // Then the creature's tier scales it against the world's level. `mc_bands` reads this, so
        // the why matches the roll.
        internal static float WeightNow(MigrationEntry entry, int level, int bandsTravelling, out string why)
        {
            why = null;
            // These checks run in a fixed order, and the first one that fails sets why. mc_bands
            // shows that same reason.
            if (entry.Frequency <= 0f) { why = "weight 0"; return 0f; }
            if (!McConfig.CreatureAllowed(entry.Name)) { why = "not in OnlyCreatures"; return 0f; }
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(entry.Prefab) == null) { why = "no prefab " + entry.Prefab; return 0f; }
            float weight = entry.Frequency;
            BandDefinition band = entry.Band;
            if (band != null)
            {
                if (!McConfig.BandsEnabled.Value) why = "bands are off (BandsEnabled)";
                else if (bandsTravelling >= McConfig.MaxBands.Value) why = "MaxBands reached";
                else
                {
                    string missing;
                    if (!Progression.KeysMet(band.RequiresKeys, out missing)) why = "needs " + missing;
                    else if (!TimeWindow.Open(band.Time)) why = "waits for " + band.Time.ToString().ToLowerInvariant();
                }
                if (why != null) return 0f;
                // Example: Frequency 2 with BandWeightScale 0.5 gives 1, which is then scaled by
                // progression; a negative scale counts as 0.
                weight *= Mathf.Max(0f, McConfig.BandWeightScale.Value);
            }
            return weight * Progression.Scale(TierOf(entry), level);
        }

        // A row's explicit tier wins; otherwise peaceful creatures are 0 and hostile ones take
        // their source biome's tier.
        internal static int TierOf(MigrationEntry entry)
        {
            // A negative Tier means the row sets none.
            if (entry.Tier >= 0) return entry.Tier;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(entry.Prefab) : null;
            if (!Progression.IsHostile(prefab != null ? prefab.GetComponent<Character>() : null)) return 0;
            return Progression.BiomeTier(entry.Source);
        }

        /// <summary>
        /// Bands in the stored groups plus one if the pending plan is a band.
        /// </summary>
        internal static int BandCount()
        {
            if (state == null) return 0;
            int count = 0;
            for (int i = 0; i < state.Groups.Count; i++) if (state.Groups[i].IsBand) count++;
            if (pending != null && pending.Entry.Band != null) count++;
            return count;
        }

        // Lone / pack / herd, then clamped to the row's own range.
        private static int RollCount(DetRandom rng, MigrationEntry entry)
        {
            float lone = Mathf.Max(0f, McConfig.LoneWeight.Value);
            float pack = Mathf.Max(0f, McConfig.PackWeight.Value);
            float herd = Mathf.Max(0f, McConfig.HerdWeight.Value);
            float total = lone + pack + herd;
            int n;
            if (total <= 0f) n = 1;
            else
            {
                float roll = rng.Next() * total;
                if (roll < lone) n = 1;
                else if (roll < lone + pack) n = rng.RangeInt(2, 5);
                else n = rng.RangeInt(6, 12);
            }
            return Mathf.Clamp(n, entry.MinCount, entry.MaxCount);
        }

        // Planned off the frame. One request per group: while one is pending, later requests
        // are ignored.
        internal static void RequestReroute(MigrationGroup group, string why)
        {
            // The job is built now, from the group's current position and the current players.
            if (pendingReroutes.ContainsKey(group.GroupId)) return;
            pendingReroutes[group.GroupId] = new KeyValuePair<RoutePlanner.PlanJob, string>(RerouteJob(group), why);
        }

        /// <summary>
        /// Synchronous re-plan; any queued request for the group is dropped first, so it cannot be
        /// applied later on top of this one.
        /// </summary>
        internal static bool Reroute(MigrationGroup group, string why)
        {
            pendingReroutes.Remove(group.GroupId);
            RoutePlanner.PlanJob job = RerouteJob(group);
            job.Step(double.MaxValue);
            return ApplyReroute(group, job, why);
        }

        // A new plan from where the group is now to its destination.
        private static RoutePlanner.PlanJob RerouteJob(MigrationGroup group)
        {
            RoutePlanner.Request request = new RoutePlanner.Request
            {
                Entry = EntryFor(group), GroupId = group.GroupId,
                Generation = group.Reroutes + 1, Anchor = group.LinePos,
                Players = new List<Vector2>(players), CanSwim = AllCanSwim(group.Prefabs())
            };
            Vector2 from = group.State == GroupState.Materialised ? group.WorldPos : group.LinePos;
            return new RoutePlanner.PlanJob(request, from, group.Destination);
        }

        /// <summary>
        /// On failure the group stops until 60 s past its expiry start. A materialised group gets
        /// the stop through ResumeState instead, so the stop takes effect after it is handed back.
        /// </summary>
        private static bool ApplyReroute(MigrationGroup group, RoutePlanner.PlanJob job, string why)
        {
            RoutePlanner.Result r = job.Result;
            Vector2 from = group.State == GroupState.Materialised ? group.WorldPos : group.LinePos;
            if (!job.Ok)
            {
                if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " could not be rerouted around " + why + ": " + job.Reason + " (" + r.AttemptsUsed +
                    " attempts, " + r.Expansions + " steps, " + job.Milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms; " + r.Rejections() + "); it settles where it is");
                // When the plan fails, the group stays in place until it expires instead of
                // walking on through the ward. A materialised herd stays tracked and keeps the
                // stop for when it is handed back.
                if (group.State == GroupState.Materialised) group.ResumeState = GroupState.Stopped;
                else group.State = GroupState.Stopped;
                group.StateUntil = GameTime.DaysToSeconds(group.ExpiryDay) + 60.0;
                group.StopCenter = from;
                return false;
            }
            // Worked out before the route is replaced. A stop running to or past expiry, or one at
            // the destination, is released into travel; ordinary rests keep their timers.
            bool wasArrivedStop = group.State == GroupState.Stopped && (group.Arrived || group.StateUntil >= GameTime.DaysToSeconds(group.ExpiryDay));
            group.Reroutes++;
            group.Route.Clear();
            group.Route.AddRange(r.Route);
            group.Destination = r.Destination;
            group.RouteIndex = 1;
            group.LinePos = group.Route[0];
            group.WorldPos = group.Route[0];
            group.LegSwitched = false;
            group.Mode = TravelRules.ModeFor(WorldSeed, group.GroupId, group.Reroutes, 1, TravelParams.FromConfig());
            // Records whether the planner had to escape its starting point, as 1 or 0.
            group.EscapeLeg = r.Escaped ? 1 : 0;
            if (wasArrivedStop)
            {
                group.State = GroupState.Travelling;
                group.StateUntil = 0.0;
            }
            if (Plugin.LogEvents) Plugin.Event("group " + group.GroupId + " rerouted around " + why + ": " + (group.Route.Count - 2) + " waypoints, " +
                group.TotalRouteLength().ToString("0") + " m to " + Fmt(group.Destination) + " (" + r.AttemptsUsed + " attempts, " +
                job.Milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms)");
            Save();
            return true;
        }

        // The entry a rerouted group plans with: its own biomes, its table row, or one made
        // from where it is and where it goes.
        private static MigrationEntry EntryFor(MigrationGroup group)
        {
            if (group.DestBiomes != Heightmap.Biome.None)
                return new MigrationEntry
                {
                    Prefab = group.Prefab, Source = group.SourceBiome, Destinations = group.DestBiomes,
                    Avoid = group.AvoidBiomes, MinCount = 1, MaxCount = 12,
                    Speed = group.Speed, Frequency = 0f
                };
            MigrationEntry row = MigrationTable.Find(group.Prefab);
            if (row != null) return row;
            Heightmap.Biome source = WorldSampler.Biome(group.LinePos);
            Heightmap.Biome dest = WorldSampler.Biome(group.Destination);
            return new MigrationEntry
            {
                Prefab = group.Prefab, Source = source, Destinations = dest | source,
                MinCount = 1, MaxCount = 12, Speed = group.Speed, Frequency = 0f
            };
        }

        /// <summary>
        /// Cancels all planning, destroys the live members of materialised groups, empties the list
        /// and saves; returns how many groups there were.
        /// </summary>
        internal static int ClearAll()
        {
            if (!Running) return 0;
            pending = null;
            pendingReroutes.Clear();
            int n = state.Groups.Count;
            for (int i = 0; i < state.Groups.Count; i++)
            {
                MigrationGroup g = state.Groups[i];
                if (g.State == GroupState.Materialised) Materialiser.DestroyMembers(g);
            }
            state.Groups.Clear();
            Save();
            return n;
        }

        // "Wolf pack x4 (levels 1,2,1,1)"-style one-liner for chat and logs.
        internal static string Describe(MigrationGroup group)
        {
            System.Text.StringBuilder composition = new System.Text.StringBuilder();
            if (group.IsBand)
            {
                composition.Append(group.BandName).Append(" (");
                List<string> kinds = group.Prefabs();
                bool first = true;
                for (int i = 0; i < kinds.Count; i++)
                {
                    int n = 0;
                    for (int m = 0; m < group.Members.Count; m++) if (group.PrefabOf(group.Members[m]) == kinds[i]) n++;
                    if (n == 0) continue;
                    if (!first) composition.Append(" + ");
                    first = false;
                    composition.Append(kinds[i]).Append(" x").Append(n);
                }
                composition.Append(')');
            }
            else
            {
                composition.Append(group.Prefab).Append(' ').Append(group.Kind.ToString().ToLowerInvariant()).Append(" x").Append(group.Count);
            }
            bool starred = false;
            for (int i = 0; i < group.Members.Count; i++) if (group.Members[i].Level > 1) starred = true;
            if (starred)
            {
                composition.Append(" (levels");
                for (int i = 0; i < group.Members.Count; i++) composition.Append(i == 0 ? " " : ",").Append(group.Members[i].Level);
                composition.Append(')');
            }
            return composition.ToString();
        }

        /// <summary>
        /// Rounds to whole metres and uses the invariant culture, so logs read the same in every
        /// locale.
        /// </summary>
        internal static string Fmt(Vector2 p)
        {
            return "(" + p.x.ToString("0", CultureInfo.InvariantCulture) + ", " + p.y.ToString("0", CultureInfo.InvariantCulture) + ")";
        }
    }
}
