// Stand-in for the mod loader (BepInEx 5 API shape): the plug-in base class with its logger and settings
// file, the plug-in attributes, the config folder, and the loader's step that creates a plug-in.
// Written from what the plug-in calls; it is not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public static class Paths
    {
        private static string configPath;

        /// <summary>BepInEx/config under the working directory, created when missing; tests point it elsewhere.</summary>
        public static string ConfigPath
        {
            get
            {
                // The folder comes from the working directory and is created on every read. In
                // BepInEx it lies under the game's root, which the loader sets at startup.
                configPath ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                Directory.CreateDirectory(configPath);
                return configPath;
            }
            set => configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>The loader's part: a plug-in lives on a manager object kept across scene loads.</summary>
    public static class Chainloader
    {
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check on the two bounds here. BepInEx's constructor throws an
        /// ArgumentException unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; DefaultValue = defaultValue; value = defaultValue; }

        public T DefaultValue { get; }
        internal override object Boxed => value;
        internal override object DefaultBoxed => DefaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T held = Hold(value);
                if (Equals(held, this.value)) return;
                this.value = held;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Sets the value read from the file, held to the range, without raising SettingChanged.</summary>
        internal void Load(T loaded) { value = Hold(loaded); }

        private T Hold(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>A settings file: [Section] headers and Key = Value lines, written back with every setting.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (saved.TryGetValue(section + "\n" + key, out string text) && TryRead(text, out T loaded)) entry.Load(loaded);
            // Binding the same section and key a second time here replaces the earlier entry with
            // a fresh one, so handlers on the old entry stop hearing changes. BepInEx instead
            // returns the entry already bound.
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Section != section) continue;
                    sb.Append("## ").Append(e.Description?.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Boxed?.GetType().Name ?? e.DefaultBoxed?.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultBoxed)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.Boxed)).Append("\n\n");
                    saved[section + "\n" + e.Key] = Write(e.Boxed);
                }
            }
            // Only bound entries are written, so keys read from the file but never bound drop out
            // of it at the first save. BepInEx writes such orphaned entries back.
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        private static bool TryRead<T>(string text, out T value)
        {
            try
            {
                value = typeof(T) == typeof(string) ? (T)(object)text : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = default;
                return false;
            }
        }
    }
}
