/*
 * Drives each mc_ console command through host.TypeText or host.Type, typed as a player would, and
 * checks the exact reply text. Each test also checks what the command changed, such as director
 * state, config values or world objects. Most tests start from World(), and NextToCreatures adds a
 * real group with the player standing beside it, for commands that need a migrant in reach. Each
 * Host is held in a using declaration, so it is disposed when its test ends. Client behaviour is
 * tested by setting ZNet.instance.m_isServer to false after the world has started.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MigratingCreatures.Tests
{
    /// <summary>Jobs 21-33: each console command typed as a user types it (mc_reload is in FilesTests).</summary>
    public class CommandTests
    {
        /// <summary>
        /// Returns a Host whose world is already running; the caller owns it and disposes it
        /// through using.
        /// </summary>
        private static Host World()
        {
            var host = new Host();
            host.StartWorld();
            return host;
        }

        /// <summary>A group brought in sight: the player stands 5 m from one of its creatures.</summary>
        private static MigrationGroup NextToCreatures(Host host, int count)
        {
            MigrationGroup g = host.Real("Boar", count);
            // Takes the position of whichever creature ZDO comes first among the live keys; only x
            // and z are passed on, because MovePlayer takes a Vector2.
            Vector3 creature = ZDOMan.instance.GetZDO(g.Live.Keys.First()).GetPosition();
            host.MovePlayer(new Vector2(creature.x + 5f, creature.z));
            // One frame runs after the move, so the commands typed next see the player in the new
            // place.
            host.Frames(1);
            return g;
        }

        [Fact]
        public void Status_WithoutAWorld_WithTheDirector_AndOnAClient()
        {
            using var host = new Host();
            // Before StartWorld the reply ends with the no-world line; after it, the empty state
            // reports zero groups of 12.
            Assert.EndsWith("No world loaded.", host.TypeText("mc_status"));
            host.StartWorld();
            string status = host.TypeText("mc_status");
            Assert.Contains("Groups: 0 of 12 (0 real, 0 band(s) of 3)", status);
            Assert.Contains("Patches: director prefab, migrant tag", status);
            // Clearing m_isServer on the running world makes the same command answer as it does on
            // a client.
            ZNet.instance.m_isServer = false;
            Assert.EndsWith("Director: runs on the host/server, not here.", host.TypeText("mc_status"));
        }

        [Fact]
        public void List_NoGroups_ThenAGroupWithStateAndPlace()
        {
            using var host = World();
            Assert.Equal("No groups.", host.TypeText("mc_list"));
            MigrationGroup g = Host.Spawn("Boar", 2);
            string list = host.TypeText("mc_list");
            // The expected line is built from the group's own Mode, WorldPos and biome, so the
            // check follows whatever the spawn picked; the group is #1 because it is the first
            // spawned.
            Assert.Contains("#1 Boar pack x2  Travelling " + g.Mode + "  at " + Director.Fmt(g.WorldPos) + " " + WorldSampler.Biome(g.WorldPos), list);
            // A fresh group heads for waypoint 1 and the total shown is Route.Count - 1, so a
            // route of 6 points prints wp 1/5.
            Assert.Contains("wp 1/" + (g.Route.Count - 1), list);
        }

        [Fact]
        public void Spawn_ARowWithACount_ABand_AnUnknownName_AndABadCount()
        {
            using var host = World();
            // Group ids count up across spawns: the row spawn becomes group 1 and the band spawn
            // group 2.
            Assert.StartsWith("Group 1: Boar pack x3 starts ", host.TypeText("mc_spawn Boar 3"));
            Assert.StartsWith("Group 2: FulingWarband (Goblin", host.TypeText("mc_spawn FulingWarband"));
            // An unknown name is answered with every row and band name and creates no group.
            Assert.Equal("No table row or band called 'Dragon'. Rows: Wolf, Boar, Greydwarf, Lox. Bands: FulingWarband, TrollWanderers, GreydwarfNightRaid, GreydwarfScouts, DraugrNightPatrol, FenringNightHunt",
                host.TypeText("mc_spawn Dragon"));
            // A count of 0 gets the usage line; the group count below shows it added nothing,
            // leaving the two earlier spawns.
            Assert.Equal("Usage: mc_spawn [creature or band] [count] (for a band, count caps its size)", host.TypeText("mc_spawn Boar 0"));
            Assert.Equal(2, Director.State.Groups.Count);
        }

        [Fact]
        public void Bands_ShowWeightsAndWhyARowIsNotNow()
        {
            using var host = World();
            // OnlyCreatures allows one row and two bands; Wolf is not among them, so its row
            // reports that reason.
            McConfig.OnlyCreatures.Value = "Boar, GreydwarfNightRaid, FulingWarband";
            string bands = host.TypeText("mc_bands");
            Assert.StartsWith("Progression level 0 (boss keys), day, 0 of 3 band(s) travelling", bands);
            Assert.Contains("row  Wolf  tier 3  not now: not in OnlyCreatures", bands);
            Assert.Contains("row  Boar  tier 0  weight 3 = ", bands);
            Assert.Contains("band GreydwarfNightRaid  tier 1  not now: waits for night", bands);
            // FulingWarband is tier 4 while the progression level is 0, so its weight is scaled
            // down by the factor shown with the bosses still missing.
            Assert.Contains("band FulingWarband  tier 4  weight 0.0005 = ", bands);
            Assert.Contains("(x0.00051 until 4 more boss(es))", bands);
        }

        [Fact]
        public void Progress_ALevel_Off_AndABadValue()
        {
            using var host = World();
            // A number sets ProgressionOverride, and the reply names that source.
            Assert.Equal("Progression level 4 (ProgressionOverride; mc_progress off = use the boss keys).", host.TypeText("mc_progress 4"));
            // The first boss key is set before the override is turned off, so the level then reads
            // 1 from the keys.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Assert.Equal("Progression level 1 (from the boss keys).", host.TypeText("mc_progress off"));
            // 8 lies outside 0-7 and gets the usage line; the final check shows the override was
            // left at -1 by the earlier off.
            Assert.Equal("Usage: mc_progress [0-7 | off]", host.TypeText("mc_progress 8"));
            Assert.Equal(-1, McConfig.ProgressionOverride.Value);
        }

        [Fact]
        public void Goto_MovesThePlayerOntoTheRouteAhead_AndRefusesMissingOrUnknownGroups()
        {
            using var host = World();
            MigrationGroup g = Host.Spawn("Boar", 1);
            // The second argument, 30, places the player that far ahead of the group along its
            // route.
            Assert.StartsWith("Teleporting to ", host.TypeText("mc_goto 1 30"));
            Vector2 me = TravelRules.XZ(Player.m_localPlayer.transform.position);
            // The distance is measured in x and z from LinePos to one decimal place, and the
            // player must also lie within 0.1 m of the first leg.
            Assert.Equal(30f, Vector2.Distance(me, g.LinePos), 1);
            Assert.True(TravelRules.DistanceToSegment(g.Route[0], g.Route[1], me, out _) < 0.1f);
            Assert.Equal("Usage: mc_goto <group id> (see mc_list)", host.TypeText("mc_goto"));
            // Only group 1 was spawned, so group 9 is refused.
            Assert.Equal("No group 9 (see mc_list).", host.TypeText("mc_goto 9"));
        }

        [Fact]
        public void Route_ListsWaypointsWithBiomeAndHeight()
        {
            using var host = World();
            MigrationGroup g = Host.Spawn("Boar", 1);
            // Type returns the reply split into lines: a header, then one line per route point.
            var lines = host.Type("mc_route 1");
            Assert.StartsWith("Group 1 Boar lone x1, generation 0, ", lines[0]);
            // Count + 1 lines are expected: the header plus every route point, point 0 included.
            Assert.Equal(g.Route.Count + 1, lines.Count);
            Vector2 p = g.Route[1];
            // lines[2] is waypoint 1, marked with > because the group heads there; the height
            // prints in invariant culture with at most one decimal, so 38.27 shows as 38.3.
            Assert.Equal("> 1 " + Director.Fmt(p) + " " + WorldSampler.Biome(p) + " h " + WorldSampler.Height(p).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), lines[2]);
        }

        [Fact]
        public void Regen_GivesANewRoute_AndIsRefusedWhileTheGroupIsReal()
        {
            using var host = World();
            MigrationGroup g = Host.Spawn("Boar", 1);
            Assert.StartsWith("Group 1 has a new route: ", host.TypeText("mc_regen 1"));
            // Reroutes counts each route the command replaced.
            Assert.Equal(1, g.Reroutes);
            // The real group beside the player gets id 2, because the first spawn took 1.
            NextToCreatures(host, 1);
            Assert.Equal("Group 2 is real right now; walk away (or wait) until it is abstract again.", host.TypeText("mc_regen 2"));
        }

        [Fact]
        public void Tick_RunsADirectorTickNow()
        {
            using var host = World();
            MigrationGroup g = Host.Spawn("Boar", 1);
            host.TypeText("mc_tick");
            // The first mc_tick runs once, and the 5 s skipped before the second give the group
            // time to leave Route[0].
            ZNet.instance.SkipTime(5);
            // The reply gives the time in milliseconds with two decimals, then the group count.
            Assert.Matches(@"^Ticked in \d+\.\d\d ms; 1 group\(s\)\.$", host.TypeText("mc_tick"));
            Assert.NotEqual(g.Route[0], g.LinePos);
        }

        [Fact]
        public void Hurt_LowersHealthNeverBelowOne_AndNeedsAMigrantNear()
        {
            using var host = World();
            // With no group spawned, nothing is in range.
            Assert.Equal("No migrant within 30 m.", host.TypeText("mc_hurt"));
            NextToCreatures(host, 1);
            // The argument is damage: a Boar at 40 health drops to 25 after 15.
            Assert.Equal("Group 1 member 0 Boar: health 40 -> 25 of 40.", host.TypeText("mc_hurt 15"));
            // 500 would take health below zero, so it stops at 1.
            Assert.Equal("Group 1 member 0 Boar: health 25 -> 1 of 40.", host.TypeText("mc_hurt 500"));
            Assert.Equal("Usage: mc_hurt [health]", host.TypeText("mc_hurt lots"));
        }

        [Fact]
        public void Near_ListsLoadedMigrantsWithin200m()
        {
            using var host = World();
            Assert.Equal("No loaded migrant within 200 m (0 loaded in all).", host.TypeText("mc_near"));
            NextToCreatures(host, 2);
            var lines = host.Type("mc_near");
            Assert.Equal("2 migrant(s) within 200 m:", lines[0]);
            // Each member line shows its index, health, level, distance, owner and waypoint; both
            // creatures lie within 200 m of a player standing 5 m from one of them.
            Assert.All(lines.Skip(1), l => Assert.Matches(@"^Boar group 1 member \d health 40/40 level 1  [\d.]+ m  owner me  wp 1 ", l));
        }

        [Fact]
        public void Clear_RemovesEveryGroupAndItsCreatures()
        {
            using var host = World();
            MigrationGroup real = NextToCreatures(host, 2);
            Host.Spawn("Wolf", 1);
            // The creature ZDOs are collected before the clear, so their validity can be checked
            // after it.
            var creatures = real.Live.Keys.Select(id => ZDOMan.instance.GetZDO(id)).ToList();
            // Both the real group and the abstract Wolf group are counted.
            Assert.Equal("Removed 2 group(s) and their creatures.", host.TypeText("mc_clear"));
            Assert.Empty(Director.State.Groups);
            Assert.All(creatures, z => Assert.False(z.IsValid()));
        }

        [Fact]
        public void HostOnlyCommandsRefuseOnAClient()
        {
            using var host = World();
            ZNet.instance.m_isServer = false;
            // Every host-only command, with or without arguments, gets the same refusal once the
            // world runs as a client.
            foreach (string command in new[] { "mc_list", "mc_spawn Boar", "mc_goto 1", "mc_route 1", "mc_regen 1", "mc_tick", "mc_clear", "mc_progress 2" })
                Assert.Equal("Refused: host/server only.", host.TypeText(command));
            // An unknown command name is still answered on a client.
            Assert.Equal("Unknown command 'mc_nothing'.", host.TypeText("mc_nothing"));
        }
    }
}
