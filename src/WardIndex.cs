/*
 * Maintains a list of circular exclusion zones on the ground around configured ward prefabs. Tick
 * runs an incremental pass: once the refresh time has passed it starts a scan and collects one
 * slice of ZDOs per call, prefab by prefab. After the last prefab it calls Finish, which builds
 * the zones, bumps Version if they differ and schedules the next pass 60 seconds later. ScanNow
 * drives Tick in a loop to finish a pass at once. Excluded and Clearance read the zones, while
 * ExcludedLocal also checks live ward components through a private static list read by reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>The areas around configured ward prefabs, which migration keeps away from.</summary>
    internal static class WardIndex
    {
        /// <summary>
        /// A circle on the x/z ground plane.
        /// </summary>
        private struct Zone { internal Vector2 Center; internal float Radius; }
        private const float RefreshSeconds = 60f;

        /// <summary>
        /// Increments only when a finished pass yields zones that differ from the previous ones.
        /// </summary>
        internal static int Version { get; private set; }
        internal static int Count { get { return zones.Count; } }
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Not readonly because Finish swaps in a whole new list instead of editing it. The readers
        /// copy the reference first so they see one list throughout.
        /// </summary>
        private static List<Zone> zones = new List<Zone>();
        /// <summary>
        /// Collects the ZDOs of every prefab across one pass. It is cleared at the start of the
        /// pass and again after Finish.
        /// </summary>
        private static readonly List<ZDO> scanned = new List<ZDO>();
        private static readonly HashSet<ZDOID> seen = new HashSet<ZDOID>();
        private static readonly FieldInfo AllAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static bool scanning;
        private static int scanPrefab;
        private static int scanIndex;
        /// <summary>
        /// Time.time at which the next pass may start; 0 lets one start at once.
        /// </summary>
        private static float nextRefresh;

        internal static void Reset()
        {
            // Version is deliberately left untouched here.
            zones = new List<Zone>();
            scanned.Clear();
            seen.Clear();
            scanning = false;
            scanPrefab = 0;
            scanIndex = 0;
            nextRefresh = 0f;
            Ready = false;
        }

        /// <summary>Advances the scan of every configured prefab, a slice per call.</summary>
        internal static void Tick()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            IReadOnlyList<string> prefabs = McConfig.WardPrefabList;
            if (!scanning)
            {
                if (Time.time < nextRefresh)
                {
                    return;
                }

                scanning = true;
                scanPrefab = 0;
                scanIndex = 0;
                scanned.Clear();
            }

            if (scanPrefab < prefabs.Count)
            {
                // Each call appends one slice to scanned and advances scanIndex. A true result
                // means this prefab is exhausted.
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabs[scanPrefab], scanned, ref scanIndex))
                {
                    scanPrefab++;
                    scanIndex = 0;
                }

                // At most one slice runs per call. With two prefabs of one slice each, the first
                // call scans prefab 0, the second scans prefab 1 and the third calls Finish. With
                // no prefabs configured, Finish runs on the first call.
                return;
            }

            Finish();
        }

        /// <summary>Runs the scan to completion at once, rather than a slice per call.</summary>
        internal static void ScanNow()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            // Clearing both fields forces a fresh pass to start even if one was already underway
            // or not yet due.
            scanning = false;
            nextRefresh = 0f;
            // The cap bounds the loop if the iterative scan never reports completion.
            for (int i = 0; i < 100000; i++)
            {
                Tick();
                // This only holds just after Finish, which sets Ready and pushes nextRefresh into
                // the future.
                if (!scanning && Ready && Time.time < nextRefresh)
                {
                    break;
                }
            }
        }

        private static void Finish()
        {
            scanning = false;
            nextRefresh = Time.time + RefreshSeconds;
            List<Zone> found = new List<Zone>();
            seen.Clear();
            bool onlyActive = McConfig.OnlyActiveWards.Value;
            float extra = McConfig.WardExclusionRadius.Value;
            for (int i = 0; i < scanned.Count; i++)
            {
                ZDO z = scanned[i];
                // seen.Add returns false for a uid already handled, which drops duplicates.
                if (z == null || !z.IsValid() || !IsWardPrefab(z.GetPrefab()) || !seen.Add(z.m_uid))
                {
                    continue;
                }

                if (onlyActive && !z.GetBool(ZDOVars.s_enabled))
                {
                    continue;
                }

                Vector3 p = z.GetPosition();
                found.Add(new Zone
                {
                    Center = new Vector2(p.x, p.z),
                    Radius = Mathf.Max(extra, WardRadius(z.GetPrefab()) + 10f),
                });
            }

            scanned.Clear();
            // The comparison is by position, so the same zones in a different order still count as
            // a change.
            if (!Same(found, zones))
            {
                Version++;
            }

            zones = found;
            Ready = true;
        }

        /// <summary>Whether a point lies inside any scanned ward zone.</summary>
        internal static bool Excluded(Vector2 p)
        {
            List<Zone> z = zones;
            for (int i = 0; i < z.Count; i++)
            {
                // Squared distances avoid a square root. A point exactly on the edge is not
                // excluded.
                if ((z[i].Center - p).sqrMagnitude < z[i].Radius * z[i].Radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether a point lies inside any scanned ward zone or the area of any ward loaded here.</summary>
        internal static bool ExcludedLocal(Vector2 p)
        {
            if (Excluded(p))
            {
                return true;
            }

            // Wards loaded on this instance may not appear in zones until the next pass.
            List<PrivateArea> areas = AllAreas();
            if (areas == null)
            {
                return false;
            }

            bool onlyActive = McConfig.OnlyActiveWards.Value;
            float extra = McConfig.WardExclusionRadius.Value;
            for (int i = 0; i < areas.Count; i++)
            {
                PrivateArea a = areas[i];
                if (a == null || (onlyActive && !IsEnabled(a)))
                {
                    continue;
                }

                // Uses the same radius rule as Finish, but reads the live component's radius.
                float r = Mathf.Max(extra, a.m_radius + 10f);
                Vector3 c = a.transform.position;
                if ((new Vector2(c.x, c.z) - p).sqrMagnitude < r * r)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Smallest distance from a point to the edge of any ward zone (negative inside it); float.MaxValue when there are none.</summary>
        internal static float Clearance(Vector2 p)
        {
            float best = float.MaxValue;
            List<Zone> z = zones;
            for (int i = 0; i < z.Count; i++)
            {
                // For example, a zone at the origin with radius 42 and a point 30 m away gives
                // -12.
                best = Mathf.Min(best, Vector2.Distance(z[i].Center, p) - z[i].Radius);
            }

            return best;
        }

        private static bool IsWardPrefab(int hash)
        {
            IReadOnlyList<string> names = McConfig.WardPrefabList;
            for (int i = 0; i < names.Count; i++)
            {
                if (names[i].GetStableHashCode() == hash)
                {
                    return true;
                }
            }

            return false;
        }

        private static float WardRadius(int prefabHash)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            PrivateArea pa = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
            // Falls back to 32 when the scene, the prefab or its ward component is absent.
            return pa != null ? pa.m_radius : 32f;
        }

        private static bool IsEnabled(PrivateArea area)
        {
            ZNetView view = area.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_enabled);
        }

        private static List<PrivateArea> AllAreas()
        {
            if (AllAreasField == null)
            {
                return null;
            }

            try
            {
                // The field is static, so no instance is passed. Any exception or a value of the
                // wrong type gives null, and ExcludedLocal then checks only the scanned zones.
                return AllAreasField.GetValue(null) as List<PrivateArea>;
            }
            catch
            {
                return null;
            }
        }

        private static bool Same(List<Zone> a, List<Zone> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                // The 0.01 centre tolerance applies to the squared distance, which is 0.1 m apart.
                if ((a[i].Center - b[i].Center).sqrMagnitude > 0.01f || Mathf.Abs(a[i].Radius - b[i].Radius) > 0.01f)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
