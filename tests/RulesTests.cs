/*
 * Checks the rules the director rests on: the text form of its saved state, the route-progress and
 * arrival decisions, the encoding of travel parameters, and the seeded random generator. Inputs
 * are built by hand, with a Host only supplying loaded settings, so each expected number can be
 * traced directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MigratingCreatures.Tests
{
    /// <summary>The rules the jobs rest on: the saved state format, the travel decisions, the seeded random.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Builds a group with every field set to a value other than its default, so a field lost
        /// in a save and load would change the text. Fractions such as 1.5, -2.25 and 100.125 are
        /// exact in binary, so they print back the same.
        /// </summary>
        private static MigrationGroup Group(int id)
        {
            var g = new MigrationGroup
            {
                GroupId = id, Prefab = "Goblin", Kind = GroupKind.Pack, WorldPos = new Vector2(1.5f, -2.25f), LinePos = new Vector2(1f, -2f),
                RouteIndex = 2, Speed = 1.35f, State = GroupState.Materialised, ResumeState = GroupState.Resting, Mode = TravelMode.Purposeful,
                StateUntil = 1234.5, BornDay = 0.3, ExpiryDay = 3.7, Reroutes = 2, Destination = new Vector2(300f, 40f), LegSwitched = true,
                SourceBiome = Heightmap.Biome.Plains, DestBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest,
                AvoidBiomes = Heightmap.Biome.Swamp, EscapeLeg = 1, BandName = "FulingWarband", Window = ActiveTime.Night,
                StayTogether = true, Assist = false, AssistRange = 22.5f
            };
            g.Route.AddRange(new[] { new Vector2(0f, 0f), new Vector2(100.125f, 5f), new Vector2(300f, 40f) });
            g.Members.Add(new GroupMember { Index = 0, Level = 2, Health = -1f });
            // Only the second member names its own prefab; the first keeps null, which must
            // survive the round trip.
            g.Members.Add(new GroupMember { Index = 3, Level = 1, Health = 55.5f, Prefab = "GoblinShaman" });
            return g;
        }

        [Fact]
        public void DirectorState_RoundTripsEveryField_AndDropsOrRepairsBadLines()
        {
            using var host = new Host();
            var state = new DirectorState { NextGroupId = 8, NextSpawnSeconds = 99.5, LastTickSeconds = 12.25, SpawnCounter = 4 };
            state.Groups.Add(Group(7));
            string text = state.Serialize();
            Assert.True(DirectorState.TryDeserialize(text, out DirectorState back, out _));
            Assert.Equal(text, back.Serialize());
            MigrationGroup g = back.Find(7);
            Assert.Equal("GoblinShaman", g.FindMember(3).Prefab);
            Assert.Null(g.FindMember(0).Prefab);
            Assert.Equal((true, false, ActiveTime.Night), (g.StayTogether, g.Assist, g.Window));

            // lines[1] is the group's line, where field 1 is the id and field 8 the route index.
            // An index of 9 is beyond the three-point route and is expected back as 3. The copy
            // with id 13 gets a one-point route in field 23 and is expected to be dropped, along
            // with the short G line and the nonsense line.
            string[] lines = text.Split('\n');
            string[] f = lines[1].Split('|');
            f[1] = "12"; f[8] = "9";
            string clamped = string.Join("|", f);
            f[1] = "13"; f[23] = "5:5";
            string oneWaypoint = string.Join("|", f);
            string bad = lines[0] + "\nG|0|Wolf\n" + clamped + "\n" + oneWaypoint + "\nnonsense";
            Assert.True(DirectorState.TryDeserialize(bad, out back, out _));
            Assert.Equal(new[] { 12 }, back.Groups.Select(x => x.GroupId));
            Assert.Equal(3, back.Groups[0].RouteIndex);
            // The header said 8, but the next id is raised to 13, one past the kept id 12.
            Assert.Equal(13, back.NextGroupId);

            // A wrong header tag fails outright, and a header with version 0 fails with its own
            // message.
            Assert.False(DirectorState.TryDeserialize("XX|1", out _, out _));
            Assert.False(DirectorState.TryDeserialize("MC|0|1", out _, out string error));
            Assert.Equal("bad format version", error);
        }

        [Fact]
        public void TravelRules_ProgressOnlyAdvances_AndArrivalDrawsStopsAndRests()
        {
            using var host = new Host();
            var route = new List<Vector2> { new Vector2(0f, 0f), new Vector2(100f, 0f), new Vector2(100f, 100f) };
            // Progress moves on near a waypoint, so (99,0) counts as reaching (100,0). It never
            // goes back when the position lies behind, and it equals the point count once the last
            // point is reached.
            Assert.Equal(1, TravelRules.ProgressIndex(route, new Vector2(50f, 3f), 1));
            Assert.Equal(2, TravelRules.ProgressIndex(route, new Vector2(99f, 0f), 1));
            Assert.Equal(2, TravelRules.ProgressIndex(route, new Vector2(10f, 0f), 2));
            Assert.Equal(3, TravelRules.ProgressIndex(route, new Vector2(100f, 100f), 2));
            // Leg 2 runs from route[1] to route[2], so (130,40) projects to (100,40).
            Assert.Equal(new Vector2(100f, 40f), TravelRules.ClosestOnLeg(route, 2, new Vector2(130f, 40f)));
            // A trailing unreadable point is dropped on decode.
            Assert.Equal(route, TravelRules.DecodeRoute(TravelRules.EncodeRoute(route) + ";bad"));

            var p = new TravelParams { StopChance = 1f, MinStopDays = 1f, MaxStopDays = 1f, RestChance = 1f, MinRestMinutes = 2f, MaxRestMinutes = 2f };
            // One stop day ends a day after time 100, and a 2-minute rest ends at 100 + 120 = 220.
            // With both chances at zero the group keeps travelling.
            Assert.Equal(GroupState.Stopped, TravelRules.OnArrive(5, 1, 0, 1, p, 100.0, out double until));
            Assert.Equal(100.0 + GameTime.DayLength, until);
            p.StopChance = 0f;
            Assert.Equal(GroupState.Resting, TravelRules.OnArrive(5, 1, 0, 1, p, 100.0, out until));
            Assert.Equal(220.0, until);
            p.RestChance = 0f;
            Assert.Equal(GroupState.Travelling, TravelRules.OnArrive(5, 1, 0, 1, p, 100.0, out until));

            var decoded = TravelParams.Decode(new TravelParams { RangingRadius = 7f, Window = ActiveTime.Day, StayTogether = true, AssistRange = 9f }.Encode());
            Assert.Equal((7f, ActiveTime.Day, true, false, 9f), (decoded.RangingRadius, decoded.Window, decoded.StayTogether, decoded.Assist, decoded.AssistRange));
            // Fields missing from a short encoded string fall back to the current settings.
            Assert.Equal(McConfig.RestChance.Value, TravelParams.Decode("0.5;0.1").RestChance);
        }

        [Fact]
        public void DetRandom_RepeatsForTheSameSeed_AndKeepsItsRanges()
        {
            ulong seed = DetRandom.Seed(42, 3, "group", 0);
            var a = new DetRandom(seed);
            var b = new DetRandom(seed);
            for (int i = 0; i < 20; i++) Assert.Equal(a.NextULong(), b.NextULong());
            Assert.NotEqual(DetRandom.Roll(42, 3, "stop", 1), DetRandom.Roll(42, 3, "rest", 1));
            Assert.NotEqual(DetRandom.Seed(42, 3, "group", 0), DetRandom.Seed(43, 3, "group", 0));

            var seen = new HashSet<int>();
            for (int i = 0; i < 200; i++) seen.Add(a.RangeInt(2, 4));
            // RangeInt includes both ends, and with max below min it returns min.
            Assert.Equal(new[] { 2, 3, 4 }, seen.OrderBy(x => x));
            Assert.Equal(5, a.RangeInt(5, 1));
            // 0.99999994 is the largest float below 1, so Next never reaches 1.
            for (int i = 0; i < 200; i++) Assert.InRange(a.Next(), 0f, 0.99999994f);
        }
    }
}
