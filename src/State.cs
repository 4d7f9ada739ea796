/*
 * Keeps the migration director's state as pipe-separated text inside one persistent ZDO.
 * DirectorState holds the counters and the group list. Serialize writes a header line and one G
 * line per group, and TryDeserialize reads them back, using fallbacks for missing or unreadable
 * fields and dropping any group that lacks an id, a prefab, two route points or a member.
 * DirectorStore registers a hidden persistent prefab with ZNetScene and finds existing holder ZDOs
 * over several frames in TickSearch. It keeps the copy with the highest saved sequence and gives
 * Read and Write that holder, so Read returns empty until a holder is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MigratingCreatures
{
    // ---------------------------------------------------------------------
    // Version 1 of the director state format. Everything needed to resume a
    // group's movement is in the text, one header line and one line per
    // group. A version below 1 is refused.
    //
    //   MC|format|nextGroupId|nextSpawnSeconds|lastTickSeconds|spawnCounter|groupCount
    //   G|id|prefab|kind|wx|wy|lx|ly|seg|speed|state|resumeState|mode|until|cx|cy|born|expiry|reroutes|dx|dy|switched|N|route|members|source|dest|avoid|escape|band|window|flags|assistRange
    //
    // route   = x:y ';'-joined   members = index:level:health[:prefab] ';'-joined
    // Booleans are 0/1. Floats are 'R'-round-trip invariant, doubles too.
    // ---------------------------------------------------------------------
    internal sealed class DirectorState
    {
        /// <summary>
        /// TryDeserialize only refuses versions below 1, so a higher number is still read with this
        /// same field layout.
        /// </summary>
        internal const int CurrentFormat = 1;

        internal int FormatVersion = CurrentFormat;
        /// <summary>
        /// Starts at 1. TryDeserialize keeps it at least 1 and greater than every loaded group's
        /// id.
        /// </summary>
        internal int NextGroupId = 1;
        /// <summary>
        /// -1 is both the default and the value TryDeserialize uses when the header field is
        /// missing or unreadable.
        /// </summary>
        internal double NextSpawnSeconds = -1;
        internal double LastTickSeconds = -1;
        internal int SpawnCounter;
        internal readonly List<MigrationGroup> Groups = new List<MigrationGroup>();

        /// <summary>
        /// Linear scan that returns the first group with a matching id, or null when none matches.
        /// </summary>
        internal MigrationGroup Find(int groupId)
        {
            foreach (MigrationGroup group in Groups)
            {
                if (group.GroupId == groupId)
                {
                    return group;
                }
            }
            return null;
        }

        internal string Serialize()
        {
            // The capacity is only a size hint: 256 characters for the header plus 320 per group.
            var chars = new StringBuilder(256 + Groups.Count * 320);
            chars.Append("MC")
                .Append('|').Append(I(FormatVersion))
                .Append('|').Append(I(NextGroupId))
                .Append('|').Append(D(NextSpawnSeconds))
                .Append('|').Append(D(LastTickSeconds))
                .Append('|').Append(I(SpawnCounter))
                .Append('|').Append(I(Groups.Count));

            foreach (MigrationGroup group in Groups)
            {
                // Each group line is preceded by '\n', so the text has no leading or trailing
                // newline.
                chars.Append('\n').Append('G');
                // Field order here must match the indices TryGroup reads: 1 is the id, 2 the
                // prefab, and so on up to 32.
                Field(chars, I(group.GroupId));
                // A null prefab is written as empty text, and TryGroup rejects an empty prefab.
                Field(chars, group.Prefab ?? "");
                Field(chars, I((int)group.Kind));
                Field(chars, F(group.WorldPos.x));
                Field(chars, F(group.WorldPos.y));
                Field(chars, F(group.LinePos.x));
                Field(chars, F(group.LinePos.y));
                Field(chars, I(group.RouteIndex));
                Field(chars, F(group.Speed));
                Field(chars, I((int)group.State));
                Field(chars, I((int)group.ResumeState));
                Field(chars, I((int)group.Mode));
                Field(chars, D(group.StateUntil));
                Field(chars, F(group.StopCenter.x));
                Field(chars, F(group.StopCenter.y));
                Field(chars, D(group.BornDay));
                Field(chars, D(group.ExpiryDay));
                Field(chars, I(group.Reroutes));
                Field(chars, F(group.Destination.x));
                Field(chars, F(group.Destination.y));
                // Booleans are written as 1 or 0, and TryGroup treats only 1 as true.
                Field(chars, group.LegSwitched ? "1" : "0");

                // This is index 22, which puts the route at index 23 and the members at index 24.
                Field(chars, I(group.Count));
                // For example, points (1,2) and (3.5,4) become "1:2;3.5:4".
                var route = new StringBuilder(group.Route.Count * 16);
                for (int i = 0; i < group.Route.Count; ++i)
                {
                    if (i > 0)
                    {
                        route.Append(';');
                    }
                    route.Append(F(group.Route[i].x)).Append(':').Append(F(group.Route[i].y));
                }
                Field(chars, route.ToString());
                var members = new StringBuilder(group.Members.Count * 12);
                for (int i = 0; i < group.Members.Count; ++i)
                {
                    GroupMember m = group.Members[i];
                    if (i > 0)
                    {
                        members.Append(';');
                    }
                    // For example, index 0, level 2 and health 150 become "0:2:150".
                    members.Append(I(m.Index)).Append(':').Append(I(m.Level)).Append(':').Append(F(m.Health));
                    // A member prefab is appended as a fourth part only when it differs from the
                    // group's prefab, so a member sharing the group prefab reads back with a null
                    // Prefab.
                    if (!string.IsNullOrEmpty(m.Prefab) && m.Prefab != group.Prefab)
                    {
                        members.Append(':').Append(m.Prefab);
                    }
                }
                Field(chars, members.ToString());

                Field(chars, I((int)group.SourceBiome));
                Field(chars, I((int)group.DestBiomes));
                Field(chars, I((int)group.AvoidBiomes));
                Field(chars, I(group.EscapeLeg));
                Field(chars, group.BandName ?? "");
                Field(chars, I((int)group.Window));
                // Two booleans are packed as bits: StayTogether is 1 and Assist is 2, so both set
                // gives 3.
                Field(chars, I((group.StayTogether ? 1 : 0) | (group.Assist ? 2 : 0)));
                Field(chars, F(group.AssistRange));
            }
            return chars.ToString();
        }

        // False when the text is empty, has no MC header or a version below
        // 1. Group lines that cannot be read are dropped and logged.
        internal static bool TryDeserialize(string raw, out DirectorState state, out string error)
        {
            state = null;
            error = null;
            if (string.IsNullOrEmpty(raw))
            {
                error = "empty";
                return false;
            }

            // Removing '\r' makes text with CRLF line endings split the same way as LF text.
            string[] lines = raw.Replace("\r", "").Split('\n');
            // Split always returns at least one element, so lines[0] exists for any non-empty
            // text.
            string[] header = lines[0].Split('|');
            if (header.Length < 2 || header[0] != "MC")
            {
                error = "not a Migrating Creatures state";
                return false;
            }

            var parsed = new DirectorState();
            // A missing or unreadable version falls back to 0, which the next check refuses.
            parsed.FormatVersion = ParseI(header, 1, 0);
            if (parsed.FormatVersion < 1)
            {
                error = "bad format version";
                return false;
            }
            // Math.Max keeps the id at least 1 even if the saved value is 0 or negative.
            parsed.NextGroupId = Math.Max(1, ParseI(header, 2, 1));
            parsed.NextSpawnSeconds = ParseD(header, 3, -1);
            parsed.LastTickSeconds = ParseD(header, 4, -1);
            parsed.SpawnCounter = ParseI(header, 5, 0);

            for (int i = 1; i < lines.Length; ++i)
            {
                string[] fields = lines[i].Split('|');
                // Lines that are not G lines, or that have fewer than three fields, are skipped
                // without logging.
                if (fields.Length < 3 || fields[0] != "G")
                {
                    continue;
                }
                MigrationGroup group;
                if (!TryGroup(fields, out group))
                {
                    Plugin.LogOnce("state-line-" + i, "Migrating Creatures: saved group line " + i + " could not be read and was dropped.");
                    continue;
                }
                // For example, a header with 3 and a loaded group with id 7 leave NextGroupId at
                // 8.
                if (group.GroupId >= parsed.NextGroupId)
                {
                    parsed.NextGroupId = group.GroupId + 1;
                }
                parsed.Groups.Add(group);
            }
            // Success is returned even when every group line was dropped.
            state = parsed;
            return true;
        }

        // ----- group line ----------------------------------------------

        private static bool TryGroup(string[] p, out MigrationGroup group)
        {
            group = new MigrationGroup();
            group.GroupId = ParseI(p, 1, 0);
            group.Prefab = p.Length > 2 ? p[2] : "";
            // The id and prefab are checked first; a group without them is rejected before
            // anything else is parsed.
            if (group.GroupId <= 0 || string.IsNullOrEmpty(group.Prefab))
            {
                return false;
            }
            // Enum values are clamped to their range, so a saved Kind of 5 becomes 2 and -1
            // becomes 0.
            group.Kind = (GroupKind)Mathf.Clamp(ParseI(p, 3, 0), 0, 2);
            group.WorldPos = new Vector2(ParseF(p, 4, 0), ParseF(p, 5, 0));
            // When the line fields are missing, LinePos falls back to the WorldPos that was just
            // read.
            group.LinePos = new Vector2(ParseF(p, 6, group.WorldPos.x), ParseF(p, 7, group.WorldPos.y));
            group.RouteIndex = ParseI(p, 8, 1);
            group.Speed = ParseF(p, 9, 1);
            group.State = (GroupState)Mathf.Clamp(ParseI(p, 10, 0), 0, 4);
            group.ResumeState = (GroupState)Mathf.Clamp(ParseI(p, 11, 0), 0, 4);
            group.Mode = (TravelMode)Mathf.Clamp(ParseI(p, 12, 1), 0, 1);
            group.StateUntil = ParseD(p, 13, 0);
            group.StopCenter = new Vector2(ParseF(p, 14, 0), ParseF(p, 15, 0));
            group.BornDay = ParseD(p, 16, 0);
            group.ExpiryDay = ParseD(p, 17, 0);
            group.Reroutes = ParseI(p, 18, 0);
            group.Destination = new Vector2(ParseF(p, 19, 0), ParseF(p, 20, 0));
            group.LegSwitched = ParseI(p, 21, 0) == 1;

            // Route pairs that do not split into exactly two floats are skipped. Fewer than two
            // valid points rejects the whole group.
            string[] route = (p.Length > 23 ? p[23] : "").Split(';');
            foreach (string pair in route)
            {
                string[] xy = pair.Split(':');
                float px;
                float py;
                if (xy.Length == 2 && McConfig.TryFloat(xy[0], out px) && McConfig.TryFloat(xy[1], out py))
                {
                    group.Route.Add(new Vector2(px, py));
                }
            }
            if (group.Route.Count < 2)
            {
                return false;
            }

            string[] members = (p.Length > 24 ? p[24] : "").Split(';');
            foreach (string item in members)
            {
                string[] fields = item.Split(':');
                int index;
                int level;
                float health;
                // Member entries with fewer than three parts or unreadable numbers are skipped.
                // The level is raised to at least 1, and an empty fourth part becomes a null
                // prefab.
                if (fields.Length >= 3
                    && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
                    && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out level)
                    && McConfig.TryFloat(fields[2], out health))
                {
                    group.Members.Add(new GroupMember
                    {
                        Index = index,
                        Level = Mathf.Max(1, level),
                        Health = health,
                        Prefab = fields.Length > 3 && fields[3].Length > 0 ? fields[3] : null
                    });
                }
            }
            if (group.Members.Count == 0)
            {
                return false;
            }

            // The biome fields are cast from int without clamping.
            group.SourceBiome = (Heightmap.Biome)ParseI(p, 25, 0);
            group.DestBiomes = (Heightmap.Biome)ParseI(p, 26, 0);
            group.AvoidBiomes = (Heightmap.Biome)ParseI(p, 27, 0);
            group.EscapeLeg = ParseI(p, 28, 0);
            group.BandName = p.Length > 29 ? p[29] : "";
            group.Window = (ActiveTime)Mathf.Clamp(ParseI(p, 30, 0), 0, 2);
            int flags = ParseI(p, 31, 0);
            group.StayTogether = (flags & 1) != 0;
            group.Assist = (flags & 2) != 0;
            group.AssistRange = ParseF(p, 32, 0);
            // Clamping happens after the route is known. For example, a saved index of 9 with 4
            // route points becomes 4, and 0 becomes 1.
            group.RouteIndex = Mathf.Clamp(group.RouteIndex, 1, group.Route.Count);
            return true;
        }

        // ----- tokens ---------------------------------------------------

        private static void Field(StringBuilder text, string value)
        {
            // The separator goes before the value, which is why the G and MC tokens are written
            // without one.
            text.Append('|').Append(value);
        }

        private static string I(int value)
        {
            // The invariant culture keeps the text independent of the machine's locale.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string F(float value)
        {
            // "R" gives round-trip text, so the parsed float equals the written one.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string D(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static int ParseI(string[] p, int index, int fallback)
        {
            int value;
            // Returns the fallback both when the index is past the end of the array and when the
            // text does not parse.
            return p.Length > index && int.TryParse(p[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static float ParseF(string[] p, int index, float fallback)
        {
            float value;
            return p.Length > index && McConfig.TryFloat(p[index], out value) ? value : fallback;
        }

        private static double ParseD(string[] p, int index, double fallback)
        {
            double value;
            return p.Length > index && double.TryParse(p[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }

    // ---------------------------------------------------------------------
    // Where the state lives. One persistent ZDO on a prefab registered into
    // ZNetScene's name table, so the game saves it even though no logic is
    // attached to it.
    //
    // When several copies are found, the one with the HIGHER sequence
    // counter, which is itself saved, is kept and the others are destroyed.
    // ---------------------------------------------------------------------
    internal static class DirectorStore
    {
        internal const string PrefabName = "MC_Director";
        internal static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);
        /// <summary>
        /// The fixed position at which Write creates a new holder ZDO.
        /// </summary>
        private static readonly Vector3 HolderPosition = new Vector3(-14500f, -500f, -14500f);

        /// <summary>
        /// The inactive parent that holds the prefab template. It survives scene loads.
        /// </summary>
        private static GameObject container;
        private static GameObject prefab;
        /// <summary>
        /// These fields hold the search progress between TickSearch calls. Reset returns all of
        /// them to their starting values.
        /// </summary>
        private static ZDOID holderId = ZDOID.None;
        private static bool searching;
        private static bool searched;
        private static int searchIndex;
        private static readonly List<ZDO> found = new List<ZDO>();

        /// <summary>
        /// Null when the field cannot be found. RegisterPrefab then gives up and logs.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs = MakeNamedPrefabs();

        /// <summary>
        /// Becomes true once a search has finished, even when no holder was found.
        /// </summary>
        internal static bool Ready { get { return searched; } }

        internal static ZDO Holder
        {
            get
            {
                // The holder is looked up on each access. Null is returned when no id is known,
                // ZDOMan is missing, or the ZDO is gone, invalid or of another prefab.
                if (holderId.IsNone() || ZDOMan.instance == null)
                {
                    return null;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(holderId);
                return zdo != null && zdo.IsValid() && zdo.GetPrefab() == PrefabHash ? zdo : null;
            }
        }

        internal static void RegisterPrefab(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }
            // The template is created only once and then reused for later scenes.
            if (prefab == null)
            {
                container = new GameObject("MigratingCreatures_Prefabs");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
                prefab = new GameObject(PrefabName);
                prefab.transform.SetParent(container.transform, false);
                ZNetView view = prefab.AddComponent<ZNetView>();
                // A persistent view is what makes the game save ZDOs of this prefab.
                view.m_persistent = true;
                view.m_distant = false;
                view.m_type = ZDO.ObjectType.Default;
            }
            Dictionary<int, GameObject> named = NamedPrefabs == null ? null : NamedPrefabs(scene);
            if (named == null)
            {
                Plugin.LogOnce("prefab", "Migrating Creatures: could not register the " + PrefabName + " prefab; the director state is kept in memory only this session.");
                return;
            }
            // The indexer overwrites any existing entry, and the Contains check keeps m_prefabs
            // from getting a duplicate when this runs again.
            named[PrefabHash] = prefab;
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
        }

        internal static bool PrefabRegistered
        {
            get { return ZNetScene.instance != null && ZNetScene.instance.HasPrefab(PrefabHash); }
        }

        internal static void Reset()
        {
            // After this, Ready is false and Holder is null until TickSearch finishes a new
            // search.
            holderId = ZDOID.None;
            searching = false;
            searched = false;
            searchIndex = 0;
            found.Clear();
        }

        // Spread over frames. Once the search is done, the copy with the
        // highest sequence becomes the holder and the other copies are
        // destroyed.
        internal static void TickSearch()
        {
            // Once a search has finished, calls do nothing until Reset.
            if (searched || ZDOMan.instance == null)
            {
                return;
            }
            if (!searching)
            {
                searching = true;
                searchIndex = 0;
                found.Clear();
            }
            // The call returns false while ZDOs remain; searchIndex carries the position to the
            // next frame, and found keeps accumulating.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, found, ref searchIndex))
            {
                return;
            }
            searching = false;
            searched = true;

            ZDO best = null;
            var seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in found)
            {
                // Entries are skipped when they are null, invalid, of another prefab, or a repeat
                // of a uid already seen.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != PrefabHash || !seen.Add(zdo.m_uid))
                {
                    continue;
                }
                if (zdo.GetInt(ZdoKeys.DirectorMarker, 0) != 1)
                {
                    continue; // our prefab hash, but not ours to read or delete
                }
                // The strict comparison means that among equal sequences the first one found is
                // kept.
                if (best == null || zdo.GetInt(ZdoKeys.DirectorSequence, 0) > best.GetInt(ZdoKeys.DirectorSequence, 0))
                {
                    best = zdo;
                }
            }
            foreach (ZDO zdo in found)
            {
                // Only copies carrying the marker are destroyed, and ownership is taken before
                // each DestroyZDO.
                if (zdo != null && zdo != best && zdo.IsValid() && zdo.GetPrefab() == PrefabHash && zdo.GetInt(ZdoKeys.DirectorMarker, 0) == 1)
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            found.Clear();
            // When nothing was found, the id is None, and the next Write creates a new holder.
            holderId = best != null ? best.m_uid : ZDOID.None;
            if (best != null)
            {
                best.SetOwner(ZDOMan.GetSessionID());
            }
        }

        internal static string Read()
        {
            ZDO zdo = Holder;
            // Returns an empty string when there is no holder.
            return zdo != null ? zdo.GetString(ZdoKeys.DirectorState, "") : "";
        }

        // Only writes when the text actually changed, so an idle tick costs
        // nothing and creates no save noise.
        internal static void Write(string state)
        {
            // Nothing is written until the prefab hash is known to the current scene.
            if (!PrefabRegistered)
            {
                return;
            }
            ZDO zdo = Holder;
            if (zdo == null)
            {
                // A new holder gets the marker, so later searches recognise it as one of ours.
                zdo = ZDOMan.instance.CreateNewZDO(HolderPosition, PrefabHash);
                zdo.Persistent = true;
                zdo.SetPrefab(PrefabHash);
                zdo.Set(ZdoKeys.DirectorMarker, 1, false);
                holderId = zdo.m_uid;
            }
            if (!zdo.IsOwner())
            {
                // Ownership is taken before any Set, so this session's writes apply to the holder.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            if (zdo.GetString(ZdoKeys.DirectorState, "") == state)
            {
                return;
            }
            zdo.Set(ZdoKeys.DirectorState, state);
            // The sequence rises only when the text changes, for example from 4 to 5, and
            // TickSearch compares it to pick the newest copy.
            zdo.Set(ZdoKeys.DirectorSequence, zdo.GetInt(ZdoKeys.DirectorSequence, 0) + 1, false);
        }

        private static AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> MakeNamedPrefabs()
        {
            try
            {
                // The private field is looked up by name, and a failure is caught and logged once.
                return AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
            }
            catch (Exception error)
            {
                Plugin.LogOnce("field-ZNetScene.m_namedPrefabs", "Migrating Creatures: ZNetScene.m_namedPrefabs not found (" + error.Message + ").");
                return null;
            }
        }
    }
}
