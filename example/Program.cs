// The start: does the loader's and the game's part for the plug-in. It creates the plug-in as the loader
// does, starts a stand-in world (seed from the first argument), runs about 20 frames a second, and passes
// every line typed on standard input to the game console. As the game's part it also understands
// "spawn <prefab>" (placed a few metres in front of the player) and "goto <x> <z>" (moves the player).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx;
using MigratingCreatures;
using UnityEngine;

const float Frame = 0.05f;
int seed = args.Length > 0 && int.TryParse(args[0], out int s) ? s : 42;

Chainloader.Load<Plugin>();
GameWorld.Start(new SavedWorld(seed), Vector3.zero);
var terminal = new Terminal();

var typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) typed.Add(line);
    typed.CompleteAdding();
}) { IsBackground = true }.Start();

// Each frame advances the world by the real time since the last one.
var clock = Stopwatch.StartNew();
double last = 0.0;
while (!typed.IsCompleted)
{
    while (typed.TryTake(out string line)) Handle(line.Trim());
    double now = clock.Elapsed.TotalSeconds;
    Engine.Step((float)(now - last));
    last = now;
    double left = Frame - (clock.Elapsed.TotalSeconds - now);
    if (left > 0.0) Thread.Sleep(TimeSpan.FromSeconds(left));
}
GameWorld.Leave();

void Handle(string line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    Transform player = Player.m_localPlayer.transform;
    if (words.Length == 2 && words[0] == "spawn")
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(words[1]);
        if (prefab == null) { Console.WriteLine("No prefab '" + words[1] + "'."); return; }
        Vector3 at = player.position + player.forward * 5f;
        at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
        UnityEngine.Object.Instantiate(prefab, at, player.rotation);
        Console.WriteLine("Placed " + words[1] + " at " + at + ".");
    }
    else if (words.Length == 3 && words[0] == "goto"
        && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
        && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
    {
        Player.m_localPlayer.TeleportTo(new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z), player.rotation, true);
        Console.WriteLine("Moved to (" + x + ", " + z + ").");
    }
    else if (words.Length > 0)
    {
        terminal.TryRunCommand(line);
    }
}
