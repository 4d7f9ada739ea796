/*
 * A BepInEx plugin for the Valheim client and server that wires up the mod and drives it each
 * frame. Awake binds config, loads the migration and band tables, installs the Harmony patches and
 * registers commands, in that order, then logs a summary. Update ticks the director only while
 * ZNet.instance exists and resets the world-level state once when it disappears. LogOnce, Verbose
 * and Event are the shared logging helpers used across the mod.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// Migrating Creatures: creatures wander the world as herds.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bradatro.valheim.migratingcreatures";
        public const string Name = "Migrating Creatures";
        public const string Version = "0.2.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Keys already logged through LogOnce. A key is kept for the life of the process, so a
        /// repeated failure warns only once.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();
        private Harmony harmony;
        /// <summary>
        /// Remembers that a world was active, so the reset runs once per exit rather than every
        /// frame on the menu.
        /// </summary>
        private bool worldLoaded;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config is bound before the patches install, because hooks such as the
            // structure-damage prefix read McConfig values.
            McConfig.Bind(Config);
            MigrationTable.Load();
            BandTable.Load();

            // The plugin GUID doubles as the Harmony id, so UnpatchSelf removes only this mod's
            // patches.
            harmony = new Harmony(Guid);
            McPatches.Install(harmony);
            McCommands.Register();

            Logger.LogInfo(Name + " " + Version + " loaded. Table: " + MigrationTable.LastLoadSummary + ". Bands: " + BandTable.LastLoadSummary + ". Patches: " + McPatches.Summary());
        }

        private void OnDestroy()
        {
            try
            {
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Shutdown: " + ex.Message);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>Runs on the main thread every frame: ticks the director while a world is loaded and
        /// clears the world state once it is left.</summary>
        private void Update()
        {
            if (ZNet.instance == null)
            {
                if (worldLoaded)
                {
                    worldLoaded = false;
                    // Clears the director, ward index and registry so nothing carries over into
                    // the next world loaded.
                    ResetWorldState();
                }
                return;
            }

            worldLoaded = true;
            try
            {
                Director.Tick();
            }
            catch (Exception ex)
            {
                // Logged once by key, so a tick that throws every frame does not flood the log.
                LogOnce("tick-director", "Migrating Creatures: the director tick threw (" + ex.GetType().Name + ": " + ex.Message + "); groups may stop updating.\n" + ex.StackTrace);
            }
        }

        internal static void ResetWorldState()
        {
            try
            {
                // Each step runs in order inside one try, so an exception in an earlier step skips
                // the clears after it.
                Director.Reset();
                WardIndex.Reset();
                MigrantRegistry.Clear();
            }
            catch (Exception ex)
            {
                LogOnce("reset", "Migrating Creatures: clearing world state threw: " + ex.Message);
            }
        }

        internal static void LogOnce(string key, string message)
        {
            // The key is recorded even when Log is null.
            if (LoggedOnce.Add(key) && Log != null)
            {
                Log.LogWarning(message);
            }
        }

        internal static void Verbose(string message)
        {
            // The null checks let this run before McConfig.Bind has created the entries.
            if (Log != null && McConfig.VerboseLogging != null && McConfig.VerboseLogging.Value)
            {
                Log.LogInfo("[mc] " + message);
            }
        }

        internal static bool LogEvents
        {
            get
            {
                // False until config is bound.
                return McConfig.LogEvents != null && McConfig.LogEvents.Value;
            }
        }

        internal static void Event(string message)
        {
            if (Log != null)
            {
                Log.LogInfo("[mc] " + message);
            }
        }
    }
}
