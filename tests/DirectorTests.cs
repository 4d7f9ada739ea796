/*
 * Runs the director inside a Host world and checks its lifecycle. The steps covered are saving
 * state to a holder ZDO and loading it back, scheduling new groups, and planning routes. They also
 * include moving groups on paper, turning groups into creature ZDOs and back, tracking kills,
 * replanning around wards, and matching creatures again after a reload. Time moves through
 * host.Tick, which takes seconds, or through host.Frames. Several tests pass config file text to
 * the Host constructor to fix chances, speed or distances. Progress measures how far a group has
 * gone along its route, so on-paper speed can be checked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MigratingCreatures.Tests
{
    /// <summary>Jobs 5-12: the director in the stand-in world, through the plug-in as the loader joins it.</summary>
    public class DirectorTests
    {
        /// <summary>
        /// Sums the legs completed before RouteIndex - 1, then adds the distance from that leg's
        /// start to LinePos unless the group has arrived; RouteIndex must be at least 1. Route
        /// (0,0),(30,0),(60,0) with RouteIndex 2 and LinePos (40,0) gives 30 + 10 = 40.
        /// </summary>
        private static float Progress(MigrationGroup g)
        {
            float done = 0f;
            for (int i = 1; i < g.RouteIndex && i < g.Route.Count; i++) done += Vector2.Distance(g.Route[i - 1], g.Route[i]);
            return done + (g.Arrived ? 0f : Vector2.Distance(g.Route[g.RouteIndex - 1], g.LinePos));
        }

        [Fact]
        public void WorldStart_StateIsWrittenToTheHolderAndLoadedBackAfterReentering()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup group = Host.Spawn("Boar", 3);
            ZDO holder = DirectorStore.Holder;
            Assert.Equal(DirectorStore.PrefabHash, holder.GetPrefab());
            // Only the prefix of the saved state string is pinned.
            Assert.StartsWith("MC|1|2|", holder.GetString(ZdoKeys.DirectorState, ""));
            List<Vector2> route = new List<Vector2>(group.Route);

            // Leaving stops the director, and restarting with host.World reopens the same world,
            // so the group must come back from the holder.
            host.LeaveWorld();
            Assert.False(Director.Running);
            host.StartWorld(world: host.World);
            MigrationGroup back = Assert.Single(Director.State.Groups);
            Assert.Equal((1, "Boar", 3), (back.GroupId, back.Prefab, back.Count));
            Assert.Equal(route, back.Route);
            // The next id is restored too, so a later spawn cannot reuse id 1.
            Assert.Equal(2, Director.State.NextGroupId);
        }

        [Fact]
        public void NewGroups_ComeOnTheScheduleFromAllowedRowsOnly_AndNotOverTheBudget()
        {
            // GroupBudget 0 must block every group, even though one is due on average each half
            // minute and the director ticks every second.
            using var host = new Host((Plugin.Guid + ".cfg", "[1 - General]\nMeanMinutesBetweenGroups = 0.5\nDirectorTickSeconds = 1\nGroupBudget = 0\nOnlyCreatures = Boar\n"));
            host.StartWorld();
            // Three jumps of 300 s, each followed by 8 frames, give the schedule many chances to
            // start a group.
            for (int i = 0; i < 3; i++) { ZNet.instance.SkipTime(300); host.Frames(8); }
            Assert.Empty(Director.State.Groups);

            McConfig.GroupBudget.Value = 12;
            ZNet.instance.SkipTime(300);
            // A budget of 12 lets the next due group start; up to 100 frames wait for it, and
            // OnlyCreatures limits it to Boar.
            for (int i = 0; i < 100 && Director.State.Groups.Count == 0; i++) host.Frames(1);
            MigrationGroup group = Assert.Single(Director.State.Groups);
            Assert.Equal("Boar", group.Prefab);
        }

        [Fact]
        public void RoutePlanning_StartsInTheSourceRingAndEndsInADestinationKeepingOffWaterAvoidedBiomesAndWards()
        {
            using var host = new Host();
            host.StartWorld();
            // A ward stone goes 900 m north of the centre, and ScanNow indexes it at once.
            GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), new Vector3(0f, 38f, 900f), Quaternion.identity);
            WardIndex.ScanNow();
            Assert.Equal(1, WardIndex.Count);
            BandDefinition band = BandTable.Find("FulingWarband");
            MigrationGroup group = Host.Spawn("FulingWarband", 4);
            // Not every band member can swim, so the water depth check below applies to this
            // route.
            Assert.False(Director.AllCanSwim(group.Prefabs()));

            Vector2 start = group.Route[0];
            Assert.Equal(Heightmap.Biome.Plains, WorldSampler.Biome(start));
            // The start must lie in the Plains, between 400 and 2500 m from the world centre.
            Assert.InRange(start.magnitude, 400f, 2500f);
            // Masking the end point's biome with the band's Destinations flags must leave a flag
            // set.
            Assert.NotEqual(Heightmap.Biome.None, WorldSampler.Biome(group.Route[group.Route.Count - 1]) & band.Entry.Destinations);
            // Route.Count - 2 counts the inner waypoints, so 5 points give 3, which must lie
            // between 1 and MaxWaypoints.
            Assert.InRange(group.Route.Count - 2, 1, McConfig.MaxWaypoints.Value);
            foreach (Vector2 p in group.Route)
            {
                Assert.True(WorldSampler.Depth(p) <= McConfig.WadeDepth.Value, "deep water at " + p);
                Assert.Equal(Heightmap.Biome.None, WorldSampler.Biome(p) & band.Entry.Avoid);
                Assert.False(WardIndex.Excluded(p), "ward zone at " + p);
            }
        }

        [Fact]
        public void TravelOnPaper_MovesAtItsSpeedRestsAtAWaypointSettlesAndExpires()
        {
            // This config makes every leg purposeful, always rests exactly one minute at a
            // waypoint, never stops early, and sets the speed to 10 per second.
            using var host = new Host((Plugin.Guid + ".cfg", "[4 - Travel]\nPurposefulChance = 1\nMidLegSwitchChance = 0\nRestChance = 1\nStopChance = 0\nMinRestMinutes = 1\nMaxRestMinutes = 1\n[1 - General]\nSpeedOverride = 10\n"));
            host.StartWorld();
            MigrationGroup g = Host.Spawn("Boar", 2);
            // The player moves far from the group, out of reach of it.
            host.MovePlayer(new Vector2(9000f, 0f));
            // Tick(0) sets the starting moment, so the following one-second tick must cover
            // exactly 10 along the route.
            host.Tick(0);
            host.Tick(1);
            Assert.Equal(10f, Progress(g), 2);
            Assert.Equal(GroupState.Travelling, g.State);

            float toFirst = Vector2.Distance(g.LinePos, g.Route[1]);
            // Ticking the time to reach waypoint 1, plus one second, lands the group there; it is
            // resting and already targets waypoint 2.
            host.Tick(toFirst / 10f + 1f);
            Assert.Equal((GroupState.Resting, 2), (g.State, g.RouteIndex));
            Assert.Equal(g.Route[1], g.LinePos);
            // The one-minute rest has 59 s left, because the tick's extra second passed after
            // arrival.
            Assert.Equal(59.0, g.StateUntil - GameTime.NowSeconds, 2);

            // 4000 s is enough to reach the end, where the group stops on the last point.
            host.Tick(4000);
            Assert.True(g.Arrived);
            Assert.Equal(GroupState.Stopped, g.State);
            Assert.Equal(g.Route[g.Route.Count - 1], g.WorldPos);

            // Ticking one second past ExpiryDay, converted to seconds, removes the group.
            host.Tick(GameTime.DaysToSeconds(g.ExpiryDay) - GameTime.NowSeconds + 1);
            Assert.Empty(Director.State.Groups);
        }

        [Fact]
        public void Materialise_MakesCreatureZdosAwayFromThePlayer_AndDematerialiseKeepsLoweredHealth()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = Host.Spawn("Boar", 3);
            // Standing 40 m from the group makes it real on the next tick.
            host.MovePlayer(g.WorldPos + new Vector2(40f, 0f));
            host.Tick(1);
            Assert.Equal(GroupState.Materialised, g.State);
            Assert.Equal(3, g.Live.Count);
            host.Frames(2);
            Assert.Equal(3, MigrantRegistry.Count);
            Vector2 player = TravelRules.XZ(Player.m_localPlayer.transform.position);
            var zdos = g.Live.Keys.Select(id => ZDOMan.instance.GetZDO(id)).ToList();
            foreach (ZDO z in zdos)
            {
                Assert.Equal(1, z.GetInt(ZdoKeys.Migrant));
                Assert.Equal(g.GroupId, z.GetInt(ZdoKeys.Group));
                Assert.Equal(TravelRules.EncodeRoute(g.Route), z.GetString(ZdoKeys.Route, ""));
                Assert.Equal(1, z.GetInt(ZDOVars.s_level));
                Assert.Equal(40f, z.GetFloat(ZDOVars.s_maxHealth, 0f));
                // Creatures are placed about 30 m or more from the player; 29.9 allows for float
                // error.
                Assert.True(Vector2.Distance(player, TravelRules.XZ(z.GetPosition())) >= 29.9f);
            }
            // Each member index from 0 to 2 appears exactly once.
            Assert.Equal(new[] { 0, 1, 2 }, zdos.Select(z => z.GetInt(ZdoKeys.MemberIndex)).OrderBy(i => i));

            ZDO hurt = zdos.First(z => z.GetInt(ZdoKeys.MemberIndex) == 1);
            // Member 1's health is lowered, then the player moves 600 m away, so the group turns
            // abstract and the value must survive in the member record.
            hurt.Set(ZDOVars.s_health, 12.5f);
            host.MovePlayer(g.WorldPos + new Vector2(600f, 0f));
            host.Frames(2);
            host.Tick(1);
            Assert.NotEqual(GroupState.Materialised, g.State);
            Assert.Empty(g.Live);
            Assert.Equal(0, MigrantRegistry.Count);
            Assert.All(zdos, z => Assert.False(z.IsValid()));
            Assert.Equal(12.5f, g.FindMember(1).Health);
            // The member that was never hurt holds -1 in its record.
            Assert.Equal(-1f, g.FindMember(0).Health);
        }

        [Fact]
        public void Tracking_AKilledMemberDropsOutAndTheGroupEndsWithNoneLeft()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = Host.Spawn("Boar", 2);
            host.MovePlayer(g.WorldPos + new Vector2(40f, 0f));
            host.Tick(1);
            host.Frames(2);
            List<ZDO> zdos = g.Live.Keys.Select(id => ZDOMan.instance.GetZDO(id)).ToList();
            // Health 0 counts as a kill; the frames and the tick that follow let the director drop
            // that member.
            zdos[0].Set(ZDOVars.s_health, 0f);
            host.Frames(2);
            host.Tick(1);
            Assert.Equal(1, g.Count);
            Assert.Single(Director.State.Groups);
            zdos[1].Set(ZDOVars.s_health, 0f);
            host.Frames(2);
            host.Tick(1);
            // The second kill leaves no members, so the tick removes the group.
            Assert.Empty(Director.State.Groups);
        }

        [Fact]
        public void Tracking_ARealGroupNobodyRunsDriftsAlongItsRouteAndLoadsWhereItGotTo()
        {
            // A 400 m radius lets the player stand 300 m away with the group still real but none
            // of its creatures loaded.
            using var host = new Host((Plugin.Guid + ".cfg", "[2 - Distances]\nDematerialiseRadius = 400\n"));
            host.StartWorld();
            MigrationGroup g = host.Real("Boar", 2);
            Vector2 start = g.WorldPos, way = g.Route[g.RouteIndex] - start;
            // The player is placed 300 m from the group, toward its current waypoint.
            host.MovePlayer(start + way * (300f / way.magnitude));
            host.Frames(2);
            Assert.Equal(0, MigrantRegistry.Count);
            host.Tick(1);
            host.Tick(1);
            Vector2 before = g.WorldPos;
            // Host.Output captures what a five-second tick logs.
            string log = Host.Output(() => host.Tick(5));
            Assert.Contains("group 1 is real but nobody runs it yet; it keeps travelling on the map", log);
            Assert.Equal(GroupState.Materialised, g.State);
            Assert.True(Vector2.Distance(before, g.WorldPos) > 1f);
            Vector2 got = g.WorldPos;
            host.Tick(30);
            // The group keeps moving over a further 30 s.
            Assert.True(Vector2.Distance(got, g.WorldPos) > 1f);

            host.MovePlayer(g.WorldPos + new Vector2(40f, 0f));
            host.Frames(2);
            Assert.Equal(2, MigrantRegistry.Count);
            // The mean x and z of the two loaded creatures must lie within 2 m of WorldPos, and
            // more than 20 m from the start.
            Vector2 loaded = (TravelRules.XZ(MigrantRegistry.All[0].transform.position) + TravelRules.XZ(MigrantRegistry.All[1].transform.position)) / 2f;
            Assert.True(Vector2.Distance(loaded, g.WorldPos) < 2f);
            Assert.True(Vector2.Distance(start, g.WorldPos) > 20f);
        }

        [Fact]
        public void Wards_AWardPlacedOnTheRemainingRouteMakesTheDirectorReplanAroundIt()
        {
            using var host = new Host((Plugin.Guid + ".cfg", "[1 - General]\nDirectorTickSeconds = 1\n"));
            host.StartWorld();
            MigrationGroup g = Host.Spawn("Boar", 2);
            host.MovePlayer(new Vector2(9000f, 0f));
            host.Frames(8);
            // The ward is placed on the route's middle point, still ahead of the group.
            Vector2 ahead = g.Route[g.Route.Count / 2];
            Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), new Vector3(ahead.x, WorldSampler.Height(ahead), ahead.y), Quaternion.identity);
            WardIndex.ScanNow();
            Assert.True(RoutePlanner.RemainingTouchesWard(g));
            // Up to 400 frames wait for the director, ticking each second, to replan.
            for (int i = 0; i < 400 && g.Reroutes == 0; i++) host.Frames(1);
            Assert.Equal(1, g.Reroutes);
            Assert.False(RoutePlanner.RemainingTouchesWard(g));
        }

        [Fact]
        public void Wards_ARealGroupWardedInWithNoWayOutStaysTrackedAndIsNotLoadedTwice()
        {
            // A 500 m exclusion radius combined with eight wards 400 m out, one every 45 degrees,
            // leaves the group no way out.
            using var host = new Host((Plugin.Guid + ".cfg", "[6 - Safety]\nWardExclusionRadius = 500\n"));
            host.StartWorld();
            MigrationGroup g = host.Real("Boar", 3);
            for (int k = 0; k < 8; k++)
            {
                Vector2 at = g.WorldPos + new Vector2(Mathf.Cos(k * Mathf.PI / 4f), Mathf.Sin(k * Mathf.PI / 4f)) * 400f;
                Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), new Vector3(at.x, WorldSampler.Height(at), at.y), Quaternion.identity);
            }
            WardIndex.ScanNow();
            // Reroute fails, so the group stays Materialised and will resume as Stopped.
            Assert.False(Director.Reroute(g, "a test"));
            Assert.Equal(GroupState.Materialised, g.State);
            Assert.Equal(GroupState.Stopped, g.ResumeState);
            host.Tick(1);
            host.Frames(2);
            // After a tick and two frames there are still only 3 Boar ZDOs, so the group was not
            // loaded a second time.
            Assert.Equal(3, Host.ZdosOf("Boar").Count);
        }

        [Fact]
        public void AfterAReload_ARealGroupFindsItsCreaturesAndAStrayIsRemoved()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = Host.Spawn("Boar", 3);
            Vector2 near = g.WorldPos + new Vector2(40f, 0f);
            host.MovePlayer(near);
            host.Tick(1);
            // A persistent Boar ZDO marked as a migrant of group 99, a group that does not exist.
            ZDO stray = ZDOMan.instance.CreateNewZDO(new Vector3(near.x, 40f, near.y), "Boar".GetStableHashCode());
            stray.Persistent = true;
            stray.Set(ZdoKeys.Migrant, 1);
            stray.Set(ZdoKeys.Group, 99);
            host.LeaveWorld();

            // The world reopens with the player at the same spot, next to the group.
            host.StartWorld(world: host.World, player: near);
            MigrationGroup back = Director.State.Find(g.GroupId);
            // NeedsResolve stays set until the group has matched its creatures, which is given up
            // to 80 frames.
            for (int i = 0; i < 80 && back.NeedsResolve; i++) host.Frames(1);
            Assert.False(back.NeedsResolve);
            Assert.Equal(3, back.Live.Count);
            Assert.Equal(3, back.Count);
            Assert.DoesNotContain(Host.ZdosOf("Boar"), z => z.GetInt(ZdoKeys.Group) == 99);
            // The stray is removed and the three members are found again, leaving exactly 3 Boar
            // ZDOs.
            Assert.Equal(3, Host.ZdosOf("Boar").Count);
        }
    }
}
