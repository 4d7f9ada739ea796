// Stand-in for the game's console (Terminal) and its small helpers (Utils, StringExtensionMethods): commands
// registered by name, a typed line split on spaces and run, lines printed. Written from what the plug-in
// calls; it is not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public static IReadOnlyDictionary<string, ConsoleCommand> Commands => commands;

    /// <summary>Every line printed to this console.</summary>
    public readonly List<string> m_lines = new List<string>();

    public class ConsoleEventArgs
    {
        private readonly string[] args;

        public ConsoleEventArgs(string[] args, Terminal context) { this.args = args; Context = context; }

        public string this[int i] => args[i];
        public int Length => args.Length;
        public Terminal Context { get; }
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public ConsoleEvent Action { get; }
    }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command)) command.Action(new ConsoleEventArgs(words, this));
        else AddString("Unknown command '" + words[0] + "'.");
    }

    public void AddString(string text)
    {
        m_lines.Add(text);
        Console.WriteLine(text);
    }
}

public static class Utils
{
    /// <summary>An instance's name without the "(Clone)" the engine gives it.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static bool CustomStartsWith(string text, string start) => text.StartsWith(start, StringComparison.Ordinal);

    public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every run (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}
