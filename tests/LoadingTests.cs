/*
 * Loads the plug-in into a fresh Host and checks that it wrote its three files, reports every
 * listed hook with none switched off, and registers exactly thirteen mc_ console commands. It then
 * checks that its Harmony patches are gone once the Host is disposed.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace MigratingCreatures.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadWritesFilesInstallsHooksAndRegistersCommands_UnloadRemovesHooks()
        {
            using (var host = new Host())
            {
                Assert.True(File.Exists(host.PathOf(Plugin.Guid + ".cfg")));
                Assert.True(File.Exists(host.PathOf(MigrationTable.FileName)));
                Assert.True(File.Exists(host.PathOf(BandTable.FileName)));
                string summary = McPatches.Summary();
                foreach (string feature in new[] { "director prefab", "migrant tag", "herd movement", "no day despawn", "no event despawn",
                    "spawn caps (zdo)", "spawn caps (loaded)", "spawn distance", "no structure damage", "save flush" })
                    Assert.Contains(feature, summary);
                Assert.DoesNotContain("off:", summary);
                string[] commands = { "mc_status", "mc_list", "mc_spawn", "mc_bands", "mc_progress", "mc_goto", "mc_route",
                    "mc_regen", "mc_tick", "mc_hurt", "mc_near", "mc_clear", "mc_reload" };
                Assert.All(commands, c => Assert.True(Terminal.Commands.ContainsKey(c), c));
                // Counting by prefix catches any mc_ command beyond the thirteen listed.
                Assert.Equal(13, Terminal.Commands.Keys.Count(k => k.StartsWith("mc_")));
                Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
            }
            // Disposing the Host destroys the plug-in's object, after which no patch under its id
            // remains.
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }
    }
}
