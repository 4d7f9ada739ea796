/*
 * Checks that the plug-in's patches make the game treat migrants differently from ordinary
 * creatures of the same prefab. Migrants are expected to survive day and event despawns, stay out
 * of spawn caps and do no damage to structures, and the director state is written when the game
 * saves. Each test starts a world and makes a group real near the player with Host.Real. It then
 * places an ordinary creature beside the group with Local and compares what happens to each.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MigratingCreatures.Tests
{
    /// <summary>Jobs 17-20: the hooks change what the stand-in game does.</summary>
    public class HookTests
    {
        /// <summary>
        /// Looks up the object of each live member of a group by its id.
        /// </summary>
        private static List<ZDO> Zdos(MigrationGroup g) => g.Live.Keys.Select(id => ZDOMan.instance.GetZDO(id)).ToList();

        /// <summary>
        /// Places an ordinary, non-migrant copy of a prefab on the terrain at a ground position.
        /// </summary>
        private static GameObject Local(string prefab, Vector2 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(at.x, WorldSampler.Height(at), at.y), Quaternion.identity);

        [Fact]
        public void NoDespawn_MigrantsStayThroughTheDayAndEventDespawnWhileOthersGo()
        {
            using var host = new Host();
            host.StartWorld();
            Assert.True(EnvMan.IsDay());
            // Day despawn is switched on for the prefab before the herd is made, so the migrants
            // carry it too. The ordinary boar is destroyed within two frames while every migrant
            // object stays valid.
            ZNetScene.instance.GetPrefab("Boar").GetComponent<MonsterAI>().m_despawnInDay = true;
            MigrationGroup g = host.Real("Boar", 2);
            GameObject local = Local("Boar", TravelRules.XZ(Player.m_localPlayer.transform.position) + new Vector2(5f, 0f));
            host.Frames(2);
            // Unity's == reports a destroyed object as null.
            Assert.True(local == null);
            Assert.All(Zdos(g), z => Assert.True(z.IsValid()));

            // Day despawn is turned off on the prefab and on every live migrant, so in this half
            // only the event-creature flag can make anything go.
            ZNetScene.instance.GetPrefab("Boar").GetComponent<MonsterAI>().m_despawnInDay = false;
            foreach (MigrantTag t in MigrantRegistry.All) ((MonsterAI)t.AI).m_despawnInDay = false;
            local = Local("Boar", TravelRules.XZ(Player.m_localPlayer.transform.position) + new Vector2(5f, 0f));
            local.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_eventCreature, true);
            // Assert.All is used here to run the Set on each migrant.
            Assert.All(Zdos(g), z => z.Set(ZDOVars.s_eventCreature, true));
            host.Frames(2);
            Assert.True(local == null);
            Assert.All(Zdos(g), z => Assert.True(z.IsValid()));
        }

        [Fact]
        public void SpawnCaps_HerdMembersDoNotCountOrBlock_OthersAndBreedingCountsDo()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = host.Real("Boar", 3);
            GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
            Vector3 herd = ZDOMan.instance.GetZDO(g.Live.Keys.First()).GetPosition();
            List<ZDO> all = Host.ZdosOf("Boar");
            // Neither the zone count nor the nearby count sees the three migrants, while the count
            // taken with the final flag true includes all three.
            Assert.Equal(0, SpawnSystem.GetNrOfZDOInstances(prefab, all, false));
            Assert.Equal(0, SpawnSystem.GetNrOfInstances(prefab, herd, 100f, false, false));
            Assert.Equal(3, SpawnSystem.GetNrOfInstances(prefab, herd, 100f, false, true));
            Assert.False(SpawnSystem.HaveInstanceInRange(prefab, herd, 20f));

            // A spawner capped at two by the herd's side still spawns its own two.
            var spawner = new GameObject("spawner");
            spawner.transform.position = herd;
            // 400 frames of 0.25 s give the spawner 100 seconds to fill its cap of two next to the
            // herd.
            spawner.AddComponent<SpawnSystem>().m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_maxSpawned = 2, m_spawnDistance = 3f });
            host.Frames(400);
            all = Host.ZdosOf("Boar");
            Assert.Equal(2, all.Count(z => !Migrants.IsMigrant(z)));
            Assert.Equal(2, SpawnSystem.GetNrOfZDOInstances(prefab, all, false));
            Assert.True(SpawnSystem.HaveInstanceInRange(prefab, all.First(z => !Migrants.IsMigrant(z)).GetPosition(), 1f));
        }

        [Fact]
        public void NoStructureDamage_MigrantHitsDoNothingAndTheyTargetNoBuildings_UnlessSwitchedOff()
        {
            using var host = new Host();
            host.StartWorld();
            MigrationGroup g = host.Real("Greydwarf", 1);
            ZDO migrant = Zdos(g)[0];
            // The default passed is true, so false means the migrant's object stores the flag as
            // off.
            Assert.False(migrant.GetBool("MonsterAI.m_attackPlayerObjects".GetStableHashCode(), true));
            Assert.False(ZNetScene.instance.FindInstance(migrant).GetComponent<MonsterAI>().m_attackPlayerObjects);

            Vector2 here = TravelRules.XZ(Player.m_localPlayer.transform.position);
            WearNTear wall = Local("guard_stone", here + new Vector2(0f, 10f)).GetComponent<WearNTear>();
            GameObject other = Local("Boar", here + new Vector2(5f, 0f));
            // The wall is expected to start at 400 health. The migrant's 50-point hit leaves it
            // there and the ordinary boar's hit takes 50, but once NoStructureDamage is off the
            // migrant's hit lands too.
            wall.RPC_Damage(0, new HitData { m_attacker = migrant.m_uid, m_damage = 50f });
            Assert.Equal(400f, wall.m_health);
            wall.RPC_Damage(0, new HitData { m_attacker = other.GetComponent<ZNetView>().GetZDO().m_uid, m_damage = 50f });
            Assert.Equal(350f, wall.m_health);
            McConfig.NoStructureDamage.Value = false;
            wall.RPC_Damage(0, new HitData { m_attacker = migrant.m_uid, m_damage = 50f });
            Assert.Equal(300f, wall.m_health);
        }

        [Fact]
        public void SaveFlush_TheGameSaveWritesAChangedDirectorStateFirst()
        {
            using var host = new Host();
            host.StartWorld();
            Host.Spawn("Boar", 1);
            Director.State.SpawnCounter = 77;
            // The store still holds the older state until the save runs.
            Assert.DoesNotContain("|77|", DirectorStore.Read());
            ZNet.instance.Save(true, false, false);
            Assert.Equal(Director.State.Serialize(), DirectorStore.Read());
            // The counter is the sixth field of the first saved line.
            Assert.Equal("77", DirectorStore.Read().Split('\n')[0].Split('|')[5]);
        }
    }
}
