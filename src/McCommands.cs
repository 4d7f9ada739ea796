/*
 * Registers a set of administrator console commands and runs each through Run, which catches
 * exceptions, echoes the returned text to the log and writes it line by line to the console that
 * issued it. Commands that drive the director check DirectorReady first: a world must be loaded,
 * this instance must be the server, and the director must be running. Commands that name one group
 * also go through GroupArg, which parses the id and looks the group up. mc_status, mc_near,
 * mc_hurt, mc_bands, mc_reload and mc_progress do their own narrower checks instead. Numbers are
 * printed with the invariant culture, so output does not depend on the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MigratingCreatures
{
    // Administrator tools. Commands that drive the director - creating a test group, re-routing
    // one, ticking it by hand, clearing - refuse anywhere but on the host/server; looking at the
    // migrants loaded nearby works everywhere.
    internal static class McCommands
    {
        /// <summary>
        /// Keeps a second call to Register from creating every command again. It is set before the
        /// try, so a registration that throws is not retried.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// The constructed command objects are never stored; creating them is what makes each
        /// command known to the console. Each lambda pairs one command method with Run.
        /// </summary>
        internal static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            // If one constructor throws, the commands after it in this list are not registered.
            // The failure is logged once under the "commands" key.
            try
            {
                new Terminal.ConsoleCommand("mc_status", "Migrating Creatures: version, director, groups, patches",
                    (Terminal.ConsoleEventArgs args) => Run(args, Status));
                new Terminal.ConsoleCommand("mc_list", "Migrating Creatures: every group (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, List));
                new Terminal.ConsoleCommand("mc_spawn", "Migrating Creatures: [creature or band] [count] start a group placed for you now, ignoring time of day and progression (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Spawn));
                new Terminal.ConsoleCommand("mc_bands", "Migrating Creatures: every band and table row, and how likely each is right now (progression, time of day)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Bands));
                new Terminal.ConsoleCommand("mc_progress", "Migrating Creatures: [level 0-7 | off] pretend the world has this many bosses down (sets ProgressionOverride; host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, ProgressCommand));
                new Terminal.ConsoleCommand("mc_goto", "Migrating Creatures: <group> [metres ahead, default 250] teleport onto the group's route ahead of it (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Goto));
                new Terminal.ConsoleCommand("mc_route", "Migrating Creatures: <group> list its waypoints (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Route));
                new Terminal.ConsoleCommand("mc_regen", "Migrating Creatures: <group> regenerate its route from where it is now (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Regen));
                new Terminal.ConsoleCommand("mc_tick", "Migrating Creatures: run a director tick now (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, TickNow));
                new Terminal.ConsoleCommand("mc_hurt", "Migrating Creatures: [health] wound the nearest migrant you own without making it angry (testing)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Hurt));
                new Terminal.ConsoleCommand("mc_near", "Migrating Creatures: loaded migrants within 200 m",
                    (Terminal.ConsoleEventArgs args) => Run(args, Near));
                new Terminal.ConsoleCommand("mc_clear", "Migrating Creatures: remove every group and its creatures (host only)",
                    (Terminal.ConsoleEventArgs args) => Run(args, Clear));
                new Terminal.ConsoleCommand("mc_reload", "Migrating Creatures: re-read the migration table and the bands file",
                    (Terminal.ConsoleEventArgs args) => Run(args, Reload));
            }
            catch (Exception e)
            {
                Plugin.LogOnce("commands", "Migrating Creatures: console commands could not be registered (" + e.Message + ").");
            }
        }

        /// <summary>
        /// A command returns the text to show, or null or empty to show nothing. No command writes
        /// to the console itself.
        /// </summary>
        private delegate string Command(Terminal.ConsoleEventArgs args);

        /// <summary>
        /// Runs one command and delivers its result. An exception becomes a message such as
        /// "failed: NullReferenceException: ..." that is shown like any other result, so a faulty
        /// command still tells the user what went wrong.
        /// </summary>
        private static void Run(Terminal.ConsoleEventArgs args, Command command)
        {
            string message;
            try
            {
                message = command(args);
            }
            catch (Exception e)
            {
                message = "failed: " + e.GetType().Name + ": " + e.Message;
            }
            // A null or empty result is neither logged nor printed.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            // The console panel overlays the game, so it is echoed to the log as well.
            Plugin.Log.LogInfo("[" + args[0] + "]\n" + message);
            // Without a console context, the log entry is the only output.
            if (args.Context == null)
            {
                return;
            }
            // The message is split on '\n' and each piece is added separately, so multi-line
            // reports come out as separate console lines.
            string[] lines = message.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                args.Context.AddString(lines[i]);
            }
        }

        // ---- commands -------------------------------------------------------------------

        // mc_status -----------------------------------------------------------
        private static string Status(Terminal.ConsoleEventArgs args)
        {
            // The report grows line by line. The early returns below keep whatever has been
            // gathered so far, so the version, table, config and loaded-migrant lines appear even
            // on a client or before a world loads.
            StringBuilder sb = new StringBuilder();
            // The "(new groups DISABLED)" note appears only when Enabled is false.
            sb.Append(Plugin.Name).Append(' ').Append(Plugin.Version).Append(McConfig.Enabled.Value ? "" : " (new groups DISABLED)").Append('\n');
            sb.Append("Table: ").Append(MigrationTable.LastLoadSummary)
                .Append("; bands: ").Append(BandTable.LastLoadSummary).Append(McConfig.BandsEnabled.Value ? "" : " (DISABLED)");
            // The creature filter is shown only when the list is non-empty.
            if (McConfig.OnlyCreatureList.Count > 0)
            {
                sb.Append(", only ").Append(string.Join(",", McConfig.OnlyCreatureList));
            }
            // A speed override is shown only when it is above zero; zero or a negative value
            // counts as no override.
            if (McConfig.SpeedOverride.Value > 0f)
            {
                sb.Append(", speed override ").Append(F(McConfig.SpeedOverride.Value)).Append(" m/s");
            }
            sb.Append('\n');
            // The registry counts migrants loaded in this game instance, on any machine, which is
            // why the line says "here".
            sb.Append("Loaded migrants here: ").Append(MigrantRegistry.Count).Append('\n');
            if (ZNet.instance == null)
            {
                return sb.Append("No world loaded.").ToString();
            }
            if (!Director.IsServer)
            {
                return sb.Append("Director: runs on the host/server, not here.").ToString();
            }
            if (!Director.Running)
            {
                return sb.Append("Director: waiting for the world (holder search ").Append(DirectorStore.Ready ? "done" : "running").Append(").").ToString();
            }
            DirectorState state = Director.State;
            // Counts the groups whose State is Materialised; every other group is only tracked
            // abstractly.
            int real = 0;
            for (int i = 0; i < state.Groups.Count; i++)
            {
                if (state.Groups[i].State == GroupState.Materialised)
                {
                    real++;
                }
            }
            // A negative NextSpawnSeconds prints "-". Otherwise the gap from now is shown in
            // minutes: a spawn 900 s ahead prints "15 min". The "(override)" mark follows the same
            // ProgressionOverride >= 0 test used by mc_progress and mc_bands.
            sb.Append("Groups: ").Append(state.Groups.Count).Append(" of ").Append(McConfig.GroupBudget.Value).Append(" (").Append(real).Append(" real, ").Append(Director.BandCount())
                .Append(" band(s) of ").Append(McConfig.MaxBands.Value).Append(')')
                .Append("; next group in ").Append(state.NextSpawnSeconds < 0d ? "-" : F((float)((state.NextSpawnSeconds - GameTime.NowSeconds) / 60.0)) + " min")
                .Append("; day ").Append(GameTime.NowDay.ToString("0.00", CultureInfo.InvariantCulture))
                .Append(EnvMan.IsNight() ? " (night)" : " (day)")
                .Append("; progression level ").Append(Progression.WorldLevel).Append(McConfig.ProgressionOverride.Value >= 0 ? " (override)" : "").Append('\n');
            // Session counters and the duration of the most recent director tick.
            sb.Append("This session: created ").Append(Director.CreatedThisSession).Append(", abandoned ").Append(Director.AbandonedThisSession)
                .Append(", materialised ").Append(Director.MaterialisedThisSession).Append(", dematerialised ").Append(Director.DematerialisedThisSession)
                .Append("; last tick ").Append(Director.LastTickMs.ToString("0.00", CultureInfo.InvariantCulture)).Append(" ms\n");
            // Ward count, whether the first ward scan has finished, whether the holder ZDO exists,
            // and a loud note if the holder prefab was not registered.
            sb.Append("Wards known: ").Append(WardIndex.Count).Append(WardIndex.Ready ? "" : " (first scan running)")
                .Append("; holder ZDO ").Append(DirectorStore.Holder != null ? "saved" : "not written yet")
                .Append(DirectorStore.PrefabRegistered ? "" : " (PREFAB MISSING)").Append('\n');
            sb.Append("Patches: ").Append(McPatches.Summary());
            return sb.ToString();
        }

        // mc_list -------------------------------------------------------------
        private static string List(Terminal.ConsoleEventArgs args)
        {
            // Host only: requires a loaded world, the server role and a running director.
            string refused;
            if (!DirectorReady(out refused))
            {
                return refused;
            }
            List<MigrationGroup> groups = Director.State.Groups;
            if (groups.Count == 0)
            {
                return "No groups.";
            }
            Vector2 me;
            // The distance column is added only when a local player exists.
            bool haveMe = TryMe(out me);
            StringBuilder sb = new StringBuilder();
            sb.Append(groups.Count).Append(" group(s):");
            for (int i = 0; i < groups.Count; i++)
            {
                MigrationGroup g = groups[i];
                sb.Append('\n').Append('#').Append(g.GroupId).Append(' ').Append(Director.Describe(g))
                    .Append("  ").Append(g.State);
                // The detail after the state depends on the case. A materialised group shows the
                // state it will return to. A travelling group shows the window it is waiting for,
                // or its mode if that window is open. Any other state shows StateUntil converted
                // to days: with a DayLength of 1800 and a StateUntil of 4500, it prints "until day
                // 2.50".
                if (g.State == GroupState.Materialised)
                {
                    sb.Append(" (was ").Append(g.ResumeState).Append(')');
                }
                else if (g.State == GroupState.Travelling && !TimeWindow.Open(g.Window))
                {
                    sb.Append(" (waits for the ").Append(g.Window.ToString().ToLowerInvariant()).Append(')');
                }
                else if (g.State == GroupState.Travelling)
                {
                    sb.Append(' ').Append(g.Mode);
                }
                else
                {
                    sb.Append(" until day ").Append((g.StateUntil / GameTime.DayLength).ToString("0.00", CultureInfo.InvariantCulture));
                }
                sb.Append("  at ").Append(Director.Fmt(g.WorldPos)).Append(' ').Append(WorldSampler.Biome(g.WorldPos));
                if (haveMe)
                {
                    sb.Append("  ").Append(F(Vector2.Distance(me, g.WorldPos))).Append(" m away");
                }
                // Mathf.Min caps the shown index at the last index. A RouteIndex of 7 on a 6-point
                // route prints "wp 5/5".
                sb.Append("  wp ").Append(Mathf.Min(g.RouteIndex, g.Route.Count - 1)).Append('/').Append(g.Route.Count - 1)
                    .Append(", ").Append(F(g.RemainingRouteLength())).Append(" m left");
                sb.Append("  health ").Append(Materialiser.Healths(g));
                sb.Append("  expires day ").Append(g.ExpiryDay.ToString("0.0", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // mc_spawn ------------------------------------------------------------
        // Starts a group placed around the player, ignoring time of day and progression, so a
        // chosen creature or band can be seen without waiting for the world to roll one.
        private static string Spawn(Terminal.ConsoleEventArgs args)
        {
            // Needs a running director on this host and a local player to place the group around.
            string refused;
            if (!DirectorReady(out refused))
            {
                return refused;
            }
            Vector2 me;
            if (!TryMe(out me))
            {
                return "No local player.";
            }
            // args[1] is looked up first as a table row and only then as a band, which contributes
            // its Entry. If a name matches both, the row wins. With no argument, forced stays null
            // and TryCreateGroup receives null.
            MigrationEntry forced = null;
            if (args.Length >= 2)
            {
                forced = MigrationTable.Find(args[1]);
                if (forced == null)
                {
                    BandDefinition band = BandTable.Find(args[1]);
                    if (band != null)
                    {
                        forced = band.Entry;
                    }
                }
                if (forced == null)
                {
                    return "No table row or band called '" + args[1] + "'. Rows: " + Rows()
                        + ". Bands: " + BandNames();
                }
            }
            // A count of 0 means none was given. A given count must parse as an integer of at
            // least 1, or the usage text is returned.
            int count = 0;
            if (args.Length >= 3 && (!int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1))
            {
                return "Usage: mc_spawn [creature or band] [count] (for a band, count caps its size)";
            }
            string why;
            // On failure TryCreateGroup returns null and puts its reason in why.
            MigrationGroup g = Director.TryCreateGroup(forced, me, count, out why);
            if (g == null)
            {
                return "No group: " + why;
            }
            // The reported waypoint count is two less than the number of route points, the same
            // figure mc_regen reports.
            return "Group " + g.GroupId + ": " + Director.Describe(g) + " starts "
                + F(Vector2.Distance(me, g.WorldPos)) + " m from you at " + Director.Fmt(g.WorldPos)
                + ", " + (g.Route.Count - 2) + " waypoints, " + F(g.TotalRouteLength()) + " m. Use mc_goto "
                + g.GroupId + " to meet it.";
        }

        // mc_goto -------------------------------------------------------------
        // Teleports the administrator onto the group's route a little ahead of it, so it comes
        // into materialisation range while it is still mid-route instead of after it has arrived.
        private static string Goto(Terminal.ConsoleEventArgs args)
        {
            // GroupArg covers the director checks and the group id argument.
            MigrationGroup g;
            string msg = GroupArg(args, out g);
            if (msg != null)
            {
                return msg;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "No local player.";
            }
            // The default is 250 m. An unparsable second argument returns the usage text; a
            // negative one ends up as 0 inside PointAhead.
            float ahead = 250f;
            if (args.Length >= 3 && !McConfig.TryFloat(args[2], out ahead))
            {
                return "Usage: mc_goto <group> [metres ahead]";
            }
            Vector2 p = PointAhead(g, ahead);
            // The target is 1.5 m above the sampled standing height, so the player lands above the
            // ground rather than in it.
            Vector3 world = new Vector3(p.x, WorldSampler.StandHeight(p) + 1.5f, p.y);
            // The player is turned to face back toward the group. When the two points are under
            // 0.1 m apart (a squared length of 0.01), there is no usable direction, so the current
            // rotation is kept.
            Vector3 away = new Vector3(g.WorldPos.x - p.x, 0f, g.WorldPos.y - p.y);
            Quaternion facing = away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away.normalized) : player.transform.rotation;
            player.TeleportTo(world, facing, true);
            // The materialise radius is included so the user can compare it with the distance just
            // shown.
            return "Teleporting to " + Director.Fmt(p) + ", " + F(Vector2.Distance(p, g.WorldPos)) + " m from group "
                + g.GroupId + " along its route (it materialises at " + F(McConfig.MaterialiseRadius.Value) + " m).";
        }

        // mc_route ------------------------------------------------------------
        private static string Route(Terminal.ConsoleEventArgs args)
        {
            MigrationGroup g;
            string msg = GroupArg(args, out g);
            if (msg != null)
            {
                return msg;
            }
            // "generation" is the group's Reroutes count.
            StringBuilder sb = new StringBuilder();
            sb.Append("Group ").Append(g.GroupId).Append(' ').Append(Director.Describe(g))
                .Append(", generation ").Append(g.Reroutes).Append(", ").Append(F(g.TotalRouteLength()))
                .Append(" m, at waypoint ").Append(g.RouteIndex).Append(':');
            for (int i = 0; i < g.Route.Count; i++)
            {
                Vector2 p = g.Route[i];
                // "> " marks the waypoint at RouteIndex.
                sb.Append('\n').Append(i == g.RouteIndex ? "> " : "  ").Append(i).Append(' ')
                    .Append(Director.Fmt(p)).Append(' ').Append(WorldSampler.Biome(p))
                    .Append(" h ").Append(F(WorldSampler.Height(p)));
                // Only a clearance below 1000 m is printed. A negative value prints INSIDE, and
                // 42.3 prints "42.3 m away".
                float clear = WardIndex.Clearance(p);
                if (clear < 1000f)
                {
                    sb.Append(", ward exclusion ").Append(clear < 0f ? "INSIDE" : F(clear) + " m away");
                }
            }
            return sb.ToString();
        }

        // mc_regen ------------------------------------------------------------
        private static string Regen(Terminal.ConsoleEventArgs args)
        {
            MigrationGroup g;
            string msg = GroupArg(args, out g);
            if (msg != null)
            {
                return msg;
            }
            // A group that is currently materialised is refused.
            if (g.State == GroupState.Materialised)
            {
                return "Group " + g.GroupId + " is real right now; walk away (or wait) until it is abstract again.";
            }
            // The ward index is rescanned first, so both the crossing test and the new route use
            // the current wards.
            WardIndex.ScanNow();
            // The crossing test runs before Reroute replaces the route, so it describes the old
            // route. The result chooses the reason text passed to Reroute and the wording of the
            // reply.
            bool crossed = RoutePlanner.RemainingTouchesWard(g);
            // When Reroute returns false, the reply says the group settles where it is.
            if (!Director.Reroute(g, crossed ? "a ward on its way (console)" : "a console request"))
            {
                return "Group " + g.GroupId + " could not be rerouted; it settles where it is.";
            }
            return "Group " + g.GroupId + " has a new route: " + (g.Route.Count - 2) + " waypoints, "
                + F(g.TotalRouteLength()) + " m (old route " + (crossed ? "crossed" : "did not cross")
                + " a ward exclusion). See mc_route " + g.GroupId + ".";
        }

        // mc_tick -------------------------------------------------------------
        private static string TickNow(Terminal.ConsoleEventArgs args)
        {
            string refused;
            if (!DirectorReady(out refused))
            {
                return refused;
            }
            // Runs a full director tick synchronously. LastTickMs then holds the time of this
            // tick.
            Director.RunTick();
            return "Ticked in " + Director.LastTickMs.ToString("0.00", CultureInfo.InvariantCulture)
                + " ms; " + Director.State.Groups.Count + " group(s).";
        }

        // mc_hurt -------------------------------------------------------------
        // Wounds the nearest loaded migrant, keeping it peaceful. Damage through
        // Character.Damage makes the struck creature fight back at its attacker, which is not what
        // "wounded" means, so health is set down directly. This exists purely so the owning
        // instance's heal-over-time can be watched without waiting for a real fight.
        private static string Hurt(Terminal.ConsoleEventArgs args)
        {
            // The default is 20 health. An unparsable argument returns the usage text.
            float amount = 20f;
            if (args.Length >= 2 && !McConfig.TryFloat(args[1], out amount))
            {
                return "Usage: mc_hurt [health]";
            }
            // NearestTag searches only within 30 m and skips dead creatures.
            MigrantTag who = NearestTag(30f);
            if (who == null || who.Character == null)
            {
                return "No migrant within 30 m.";
            }
            // Only the instance that owns the creature changes its health here; otherwise the
            // command refuses.
            if (!who.IsOwner)
            {
                return "Refused: another player's game runs that creature.";
            }
            float before = who.Character.GetHealth();
            // Health is floored at 1, so this never kills: 15 health hurt by 20 leaves 1.
            who.Character.SetHealth(Mathf.Max(1f, before - amount));
            return "Group " + who.GroupId + " member " + who.MemberIndex + " "
                + Utils.GetPrefabName(who.gameObject) + ": health " + F(before)
                + " -> " + F(who.Character.GetHealth()) + " of " + F(who.Character.GetMaxHealth()) + ".";
        }

        // mc_near -------------------------------------------------------------
        private static string Near(Terminal.ConsoleEventArgs args)
        {
            // Works on any instance, since it reads only locally loaded tags.
            Vector2 me;
            if (!TryMe(out me))
            {
                return "No local player.";
            }
            StringBuilder sb = new StringBuilder();
            int shown = 0;
            IReadOnlyList<MigrantTag> tags = MigrantRegistry.All;
            for (int i = 0; i < tags.Count; i++)
            {
                MigrantTag t = tags[i];
                // Tags that are null or have no Character are skipped before any distance is
                // measured.
                if (t == null || t.Character == null)
                {
                    continue;
                }
                float d = Vector2.Distance(me, TravelRules.XZ(t.Position));
                if (d > 200f)
                {
                    continue;
                }
                shown++;
                // A tag with InGroup false prints "- (left)" instead of a group id.
                sb.Append('\n').Append(Utils.GetPrefabName(t.gameObject))
                    .Append(" group ").Append(t.InGroup ? t.GroupId.ToString() : "- (left)")
                    .Append(" member ").Append(t.MemberIndex)
                    .Append(" health ").Append(F(t.Character.GetHealth())).Append('/').Append(F(t.Character.GetMaxHealth()))
                    .Append(" level ").Append(t.Character.GetLevel())
                    .Append("  ").Append(F(d)).Append(" m  owner ").Append(t.IsOwner ? "me" : "other")
                    .Append("  wp ").Append(t.RouteIndex).Append(' ').Append(t.State).Append(' ').Append(t.Mode);
                // "HAS TARGET" flags a migrant whose AI currently has a target.
                if (t.AI != null && t.AI.HaveTarget())
                {
                    sb.Append("  HAS TARGET");
                }
            }
            // When nothing is within 200 m, the reply still gives the total number of loaded tags.
            return shown == 0 ? "No loaded migrant within 200 m (" + tags.Count + " loaded in all)." : shown + " migrant(s) within 200 m:" + sb;
        }

        // mc_clear ------------------------------------------------------------
        private static string Clear(Terminal.ConsoleEventArgs args)
        {
            string refused;
            if (!DirectorReady(out refused))
            {
                return refused;
            }
            // ClearAll's return value is reported as the number of groups removed.
            int removed = Director.ClearAll();
            return "Removed " + removed + " group(s) and their creatures.";
        }

        // mc_reload -----------------------------------------------------------
        private static string Reload(Terminal.ConsoleEventArgs args)
        {
            // Both tables are read again and the config is then reparsed. The reply lists the row
            // and band names now loaded.
            MigrationTable.Load();
            BandTable.Load();
            McConfig.Reparse();
            return "Table: " + MigrationTable.LastLoadSummary + " (" + Rows()
                + "). Bands: " + BandTable.LastLoadSummary + " (" + BandNames() + ").";
        }

        // mc_progress ---------------------------------------------------------
        // Sets ProgressionOverride at runtime so level tiers can be exercised without pressing boss
        // keys or editing config. Host-only because the director only exists there.
        private static string ProgressCommand(Terminal.ConsoleEventArgs args)
        {
            // Refuses only when a world is loaded and this instance is not the server. With no
            // world loaded, the value can still be set.
            if (ZNet.instance != null && !Director.IsServer)
            {
                return "Refused: host/server only.";
            }
            // Without an argument the override is left unchanged and only the current level is
            // reported.
            if (args.Length >= 2)
            {
                // "off", in any letter case, stores -1. Every check in this file treats values of
                // 0 or more as an active override.
                if (string.Equals(args[1], "off", StringComparison.OrdinalIgnoreCase))
                {
                    McConfig.ProgressionOverride.Value = -1;
                }
                else
                {
                    int v;
                    // The accepted range runs from 0 to Progression.MaxTier inclusive; anything
                    // else returns the usage text.
                    if (int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0 && v <= Progression.MaxTier)
                    {
                        McConfig.ProgressionOverride.Value = v;
                    }
                    else
                    {
                        return "Usage: mc_progress [0-7 | off]";
                    }
                }
            }
            // WorldLevel is read after any change, so the reply shows the level now in effect.
            return "Progression level " + Progression.WorldLevel
                + (McConfig.ProgressionOverride.Value >= 0 ? " (ProgressionOverride; mc_progress off = use the boss keys)" : " (from the boss keys)") + ".";
        }

        // mc_bands ------------------------------------------------------------
        // Lists every band and every fallback row with the weight each has RIGHT NOW and what drives
        // it: the boss keys the world holds, whether it is day or night, and how many bands are
        // already out. Shows the configuration and the world at once, because "why does nothing
        // spawn" is otherwise a guess.
        private static string Bands(Terminal.ConsoleEventArgs args)
        {
            // Needs only a loaded world, so it also works on clients, where live bands count as 0.
            if (ZNet.instance == null)
            {
                return "No world loaded.";
            }
            int level = Progression.WorldLevel;
            // Bands already out are counted only while the director runs.
            int live = Director.Running ? Director.BandCount() : 0;
            List<KeyValuePair<MigrationEntry, float>> rows = new List<KeyValuePair<MigrationEntry, float>>();
            List<string> reasons = new List<string>();
            float total = 0f;
            // rows and reasons are parallel lists filled in the same order, table rows first and
            // then band entries, and index i refers to the same entry in both. total sums every
            // weight, so each percentage is a share of all rows together.
            foreach (MigrationEntry e in MigrationTable.Entries)
            {
                string why;
                float w = Director.WeightNow(e, level, live, out why);
                rows.Add(new KeyValuePair<MigrationEntry, float>(e, w));
                reasons.Add(why);
                total += w;
            }
            foreach (MigrationEntry e in BandTable.Entries)
            {
                string why;
                float w = Director.WeightNow(e, level, live, out why);
                rows.Add(new KeyValuePair<MigrationEntry, float>(e, w));
                reasons.Add(why);
                total += w;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("Progression level ").Append(level)
                .Append(McConfig.ProgressionOverride.Value >= 0 ? " (ProgressionOverride)" : " (boss keys)")
                .Append(", ").Append(EnvMan.IsNight() ? "night" : "day")
                .Append(", ").Append(live).Append(" of ").Append(McConfig.MaxBands.Value).Append(" band(s) travelling")
                .Append(", EarlyTierFactor ").Append(McConfig.EarlyTierFactor.Value.ToString("0.###", CultureInfo.InvariantCulture))
                .Append(':');
            for (int i = 0; i < rows.Count; i++)
            {
                MigrationEntry e = rows[i].Key;
                float w = rows[i].Value;
                int tier = Director.TierOf(e);
                sb.Append('\n').Append(e.Band != null ? "band " : "row  ").Append(e.Name)
                    .Append("  tier ").Append(tier).Append("  ");
                if (w > 0f)
                {
                    // The share is w / total * 100. Weights of 2, 1 and 1 print 50%, 25% and 25%.
                    sb.Append("weight ").Append(w.ToString("0.####", CultureInfo.InvariantCulture))
                        .Append(" = ").Append((w / total * 100f).ToString("0.##", CultureInfo.InvariantCulture)).Append("% of new groups");
                }
                else
                {
                    // A zero weight shows the reason WeightNow gave, or "weight 0" when it gave
                    // none.
                    sb.Append("not now: ").Append(reasons[i] ?? "weight 0");
                }
                // For a tier above the current level, the reply shows the Scale factor applied and
                // the number of bosses still missing. Tier 4 at level 1 prints "until 3 more
                // boss(es)".
                if (tier > level)
                {
                    // The factor it is weighed down by, so the reason it is small is arithmetic
                    // rather than a mystery.
                    sb.Append(" (x").Append(Progression.Scale(tier, level).ToString("0.#####", CultureInfo.InvariantCulture))
                        .Append(" until ").Append(tier - level).Append(" more boss(es))");
                }
                // Entries that belong to a band get an indented second line describing the band.
                if (e.Band != null)
                {
                    sb.Append("\n     ").Append(e.Band.Describe());
                }
            }
            return sb.ToString();
        }

        // ---- helpers --------------------------------------------------------------------

        private static bool DirectorReady(out string refused)
        {
            // The checks run in order and the first one that fails sets the message. The method
            // returns true only when none fails.
            refused = null;
            if (ZNet.instance == null)
            {
                refused = "No world loaded.";
            }
            else if (!Director.IsServer)
            {
                refused = "Refused: host/server only.";
            }
            else if (!Director.Running)
            {
                refused = "The director is still waiting for the world to load.";
            }
            return refused == null;
        }

        // The single group id ("mc_goto 4") common to several commands.
        private static string GroupArg(Terminal.ConsoleEventArgs args, out MigrationGroup group)
        {
            // On success the method returns null and sets group. Otherwise it returns the message
            // to show and leaves group null. The usage text repeats args[0], so it names whichever
            // command called it.
            group = null;
            string refused;
            if (!DirectorReady(out refused))
            {
                return refused;
            }
            int id;
            if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return "Usage: " + args[0] + " <group id> (see mc_list)";
            }
            group = Director.State.Find(id);
            if (group == null)
            {
                return "No group " + id + " (see mc_list).";
            }
            return null;
        }

        // A point 'ahead' metres along the remaining route from where the group is now.
        private static Vector2 PointAhead(MigrationGroup group, float ahead)
        {
            // The walk starts at WorldPos for a materialised group and at LinePos otherwise.
            Vector2 from = group.State == GroupState.Materialised ? group.WorldPos : group.LinePos;
            // Clamping to 1 and up means route point 0 is never a target. When RouteIndex is
            // already Route.Count, the loop is skipped and the start point is returned.
            int i = Mathf.Clamp(group.RouteIndex, 1, group.Route.Count);
            float left = Mathf.Max(0f, ahead);
            // Subtracts whole segments until one is at least as long as the distance left, then
            // interpolates inside it. Starting at (0,0), with next points (100,0) and (100,100)
            // and ahead set to 150: the first segment uses 100, leaving 50, and the result is
            // (100,50). A distance beyond the route's end returns the last waypoint.
            while (i < group.Route.Count)
            {
                Vector2 to = group.Route[i];
                float d = Vector2.Distance(from, to);
                if (d >= left)
                {
                    // The 0.001 floor avoids dividing by zero when from equals to; in that case
                    // left is 0 and the result is from.
                    return from + (to - from) * (left / Mathf.Max(0.001f, d));
                }
                left -= d;
                from = to;
                i++;
            }
            return from;
        }

        /// <summary>
        /// Returns the living tag strictly closer than range, keeping the first one found on ties.
        /// Returns null when there is no local player. Unlike mc_near, it measures full 3D
        /// distance.
        /// </summary>
        private static MigrantTag NearestTag(float range)
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return null;
            }
            MigrantTag best = null;
            float bestDist = range;
            IReadOnlyList<MigrantTag> tags = MigrantRegistry.All;
            for (int i = 0; i < tags.Count; i++)
            {
                MigrantTag t = tags[i];
                if (t == null || t.Character == null || t.Character.IsDead())
                {
                    continue;
                }
                float d = Vector3.Distance(t.Position, me.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns false, with a zero vector, when there is no local player.
        /// </summary>
        private static bool TryMe(out Vector2 me)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                me = Vector2.zero;
                return false;
            }
            me = TravelRules.XZ(player.transform.position);
            return true;
        }

        /// <summary>
        /// Band names joined by commas, or "none" when there are no bands.
        /// </summary>
        private static string BandNames()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < BandTable.Bands.Count; i++)
            {
                names.Add(BandTable.Bands[i].Name);
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// The Prefab of each table row, or "none" for an empty table.
        /// </summary>
        private static string Rows()
        {
            List<string> names = new List<string>();
            for (int i = 0; i < MigrationTable.Entries.Count; i++)
            {
                names.Add(MigrationTable.Entries[i].Prefab);
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// One decimal at most, invariant culture: 12.34 prints "12.3" and 5 prints "5".
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
