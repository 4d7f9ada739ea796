using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and Harmony patches are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigratingCreatures.Tests
{
    /// <summary>The loader's and the game's part for one test: a config folder, the plug-in, a world, frames.</summary>
    internal sealed class Host : IDisposable
    {
        internal readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "mc-tests-" + Guid.NewGuid().ToString("N"));
        internal readonly Terminal Console = new Terminal();
        internal Plugin Plugin;
        internal SavedWorld World;

        /// <param name="files">File name and text written into the config folder before the plug-in loads.</param>
        internal Host(params (string name, string text)[] files)
        {
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
            foreach (var (name, text) in files) File.WriteAllText(Path.Combine(ConfigDir, name), text);
            UnityEngine.Random.InitState(7);
            Plugin = Chainloader.Load<Plugin>();
        }

        internal string PathOf(string name) => Path.Combine(ConfigDir, name);

        /// <summary>Starts a world at the origin and runs frames until the director has loaded its state.</summary>
        internal void StartWorld(int seed = 42, SavedWorld world = null, Vector2 player = default)
        {
            World = world ?? new SavedWorld(seed);
            GameWorld.Start(World, new Vector3(player.x, 0f, player.y));
            for (int i = 0; i < 40 && !Director.Running; i++) Frames(1);
            Assert.True(Director.Running);
        }

        internal void LeaveWorld()
        {
            GameWorld.Leave();
            Frames(1);
        }

        /// <summary>World time jumps ahead (as when sleeping), then the director runs one tick.</summary>
        internal void Tick(double seconds)
        {
            ZNet.instance.SkipTime(seconds);
            Director.RunTick();
        }

        internal void MovePlayer(Vector2 p)
        {
            Player.m_localPlayer.TeleportTo(new Vector3(p.x, WorldSampler.StandHeight(p), p.y), Quaternion.identity, false);
        }

        internal static MigrationGroup Spawn(string name, int count)
        {
            MigrationEntry entry = MigrationTable.Find(name) ?? BandTable.Find(name).Entry;
            MigrationGroup group = Director.TryCreateGroup(entry, Vector2.zero, count, out string why);
            Assert.True(group != null, why);
            return group;
        }

        /// <summary>Creates a group, brings the player 40 m from it and runs frames until its creatures are loaded.</summary>
        internal MigrationGroup Real(string name, int count)
        {
            MigrationGroup g = Spawn(name, count);
            MovePlayer(g.WorldPos + new Vector2(40f, 0f));
            Tick(1);
            Assert.Equal(GroupState.Materialised, g.State);
            Frames(4);
            return g;
        }

        /// <summary>Every object of a prefab, scanned the way the plug-in scans.</summary>
        internal static List<ZDO> ZdosOf(string prefab)
        {
            var list = new List<ZDO>();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref index)) { }
            return list;
        }

        internal void Frames(int count, float dt = 0.25f)
        {
            for (int i = 0; i < count; i++) Engine.Step(dt);
        }

        /// <summary>Types a line into the console and returns what it printed.</summary>
        internal List<string> Type(string line)
        {
            int from = Console.m_lines.Count;
            Console.TryRunCommand(line);
            return Console.m_lines.GetRange(from, Console.m_lines.Count - from);
        }

        internal string TypeText(string line) => string.Join("\n", Type(line));

        /// <summary>What the loader's log and the console wrote to standard output while the action ran.</summary>
        internal static string Output(Action action)
        {
            TextWriter before = System.Console.Out;
            var captured = new StringWriter();
            System.Console.SetOut(captured);
            try { action(); }
            finally { System.Console.SetOut(before); }
            return captured.ToString();
        }

        public void Dispose()
        {
            if (ZNet.instance != null) LeaveWorld();
            UnityEngine.Object.Destroy(Plugin.gameObject);
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
