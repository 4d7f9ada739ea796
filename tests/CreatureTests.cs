/*
 * Checks the creatures of a group made real by host.Real. The tests cover four things: that each
 * instance carries a MigrantTag held in MigrantRegistry, that the leader walks its route while
 * followers keep up, how fights and taming split members off, and that placed creatures stand on
 * the ground. Time moves through host.Frames and host.Tick, and results are read back from ZDO
 * fields under ZdoKeys and from the registry. Steady is config text that makes every leg
 * purposeful and turns off mid-leg switches, rests and stops, so the herd test sees steady
 * progress.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MigratingCreatures.Tests
{
    /// <summary>Jobs 13-16: the creatures of a real group, driven by the stand-in's frames and the plug-in's hooks.</summary>
    public class CreatureTests
    {
        private const string Steady = "[4 - Travel]\nPurposefulChance = 1\nMidLegSwitchChance = 0\nRestChance = 0\nStopChance = 0\n";

        /// <summary>
        /// Collects the registered tags of one group by GroupId, in the order of
        /// MigrantRegistry.All.
        /// </summary>
        private static List<MigrantTag> Tags(MigrationGroup g) => MigrantRegistry.All.Where(t => t.GroupId == g.GroupId).ToList();

        [Fact]
        public void Tagging_EveryInstanceOfAMigrantZdoIsTaggedAndListed_OthersAreNot()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = host.Real("Boar", 3);
            Vector3 near = Player.m_localPlayer.transform.position + new Vector3(5f, 0f, 0f);
            // A Boar instantiated directly, not through the director, serves as the untagged
            // control.
            GameObject local = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), near, Quaternion.identity);

            foreach (ZDOID id in g.Live.Keys)
            {
                ZNetView view = ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(id));
                MigrantTag tag = view.GetComponent<MigrantTag>();
                Assert.NotNull(tag);
                Assert.Same(tag, MigrantRegistry.Get(view.GetComponent<BaseAI>()));
                Assert.Equal(g.GroupId, tag.GroupId);
            }
            Assert.Null(local.GetComponent<MigrantTag>());
            // The count stays 3, so the plain Boar was never registered.
            Assert.Equal(3, MigrantRegistry.Count);
        }

        [Fact]
        public void HerdMovement_TheLeaderWalksToItsWaypointAndAdvancesWhileFollowersKeepUp()
        {
            using var host = new Host((Plugin.Guid + ".cfg", Steady));
            host.StartWorld();
            MigrationGroup g = host.Real("Boar", 3);
            MigrantTag leader = MigrantRegistry.Leader(g.GroupId);
            Assert.Equal(0, leader.MemberIndex);
            // The leader's waypoint index is read from its ZDO under RouteIndex.
            int start = leader.Zdo.GetInt(ZdoKeys.RouteIndex);
            Vector2 waypoint = g.Route[start];
            float first = Vector2.Distance(TravelRules.XZ(leader.Position), waypoint), closest = first;
            // Runs up to 3000 frames and stops as soon as the leader's index moves on.
            for (int i = 0; i < 3000 && leader.Zdo.GetInt(ZdoKeys.RouteIndex) == start; i++)
            {
                host.Frames(1);
                closest = Mathf.Min(closest, Vector2.Distance(TravelRules.XZ(leader.Position), waypoint));
                // Every 40 frames the player is moved 35 m east of the leader, which keeps the
                // player close to the moving herd.
                if (i % 40 == 0) host.MovePlayer(TravelRules.XZ(leader.Position) + new Vector2(35f, 0f));
            }
            // The leader must have closed at least 20 m on the waypoint, for example from 60 m to
            // under 40 m.
            Assert.True(closest < first - 20f, "the leader got no closer than " + closest + " of " + first);
            Assert.Equal(start + 1, leader.Zdo.GetInt(ZdoKeys.RouteIndex));
            host.Frames(40);
            foreach (MigrantTag follower in Tags(g).Where(t => t != leader))
            {
                // After 40 more frames, each follower is within 25 m of the leader in x and z.
                Assert.InRange(Utils.DistanceXZ(follower.Position, leader.Position), 0f, 25f);
                Assert.True(follower.RouteIndex >= start + 1, "followers mirror the leader's progress");
            }
        }

        [Fact]
        public void Fights_AFighterLeavesUnlessTheBandStaysTogether_TamedOnesLeave_AndBandMatesAssist()
        {
            using var host = new Host();
            host.StartWorld();
            foreach (string name in new[] { "Goblin", "GoblinBrute", "GoblinShaman" })
                ZNetScene.instance.GetPrefab(name).GetComponent<MonsterAI>().m_viewRange = 0f;
            ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<MonsterAI>().m_viewRange = 200f;

            MigrationGroup band = host.Real("FulingWarband", 3);
            List<MigrantTag> mates = Tags(band);
            Assert.Equal(3, mates.Count);
            Player player = Player.m_localPlayer;
            // Only the first mate is given the player as target; the other mates must take it up
            // within four frames.
            Reflect.SetTarget((MonsterAI)mates[0].AI, player);
            host.Frames(4);
            Assert.All(mates, t => Assert.Same(player, ((MonsterAI)t.AI).GetTargetCreature()));
            Assert.All(mates.Skip(1), t => Assert.True(t.AI.IsAlerted()));
            Assert.All(mates, t => Assert.Equal(band.GroupId, t.Zdo.GetInt(ZdoKeys.Group)));
            // Marking one mate tamed makes it leave: its group and migrant fields reset to 0 and
            // its reason is recorded.
            mates[2].Zdo.Set(ZDOVars.s_tamed, true);
            host.Frames(4);
            Assert.Equal((0, 0, "tamed"), (mates[2].Zdo.GetInt(ZdoKeys.Group), mates[2].Zdo.GetInt(ZdoKeys.Migrant), mates[2].Zdo.GetString(ZdoKeys.LeftReason, "")));
            // The next director tick lowers the band's count to two.
            host.Tick(1);
            Assert.Equal(2, band.Count);

            MigrationGroup row = Host.Spawn("Greydwarf", 2);
            // The Greydwarf row group is not a band, so aggro on the player 40 m away splits off
            // every fighter.
            host.MovePlayer(row.WorldPos + new Vector2(40f, 0f));
            host.Tick(1);
            host.Frames(6);
            List<ZDO> fighters = row.Live.Keys.Select(id => ZDOMan.instance.GetZDO(id)).ToList();
            Assert.All(fighters, z => Assert.Equal((0, "aggro on a player"), (z.GetInt(ZdoKeys.Group), z.GetString(ZdoKeys.LeftReason, ""))));
            host.Tick(1);
            // With every member gone, the next tick removes the group.
            Assert.Null(Director.State.Find(row.GroupId));
        }

        [Fact]
        public void SnapToGround_AMaterialisedCreatureEndsOnTheGroundWithItsFlagCleared()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = host.Real("Boar", 2);
            foreach (ZDOID id in g.Live.Keys)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                Vector3 p = ZNetScene.instance.FindInstance(zdo).transform.position;
                Assert.Equal(0, zdo.GetInt(ZdoKeys.Snap));
                // The height is compared with StandHeight at the same x and z, to one decimal
                // place.
                Assert.Equal(WorldSampler.StandHeight(new Vector2(p.x, p.z)), p.y, 1);
            }
        }
    }
}
