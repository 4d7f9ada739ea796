/*
 * Registers the mod's Harmony hooks into Valheim and holds the hook bodies, which route into the
 * director, the migrant tag and registry, and the config. Install hands each target to TryPatch,
 * which records the feature name in Installed or Failed instead of throwing, so Summary and
 * IsInstalled can report what is active. The hooks tag creatures as they wake and drive herd idle
 * movement. They keep migrants from despawning by day or as event creatures, drop herd members
 * from spawn caps and spawn-distance checks, and can block migrant damage to structures. Most
 * hooks bail out early when no migrant is registered, because they run on hot game paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// Every Harmony patch the mod uses is defined in this one file.
    ///
    /// All of them are OPTIONAL: a hook that cannot be found or fails to patch is skipped on that
    /// game version, the mod logs what was disabled, and the rest keep working.
    /// </summary>
    internal static class McPatches
    {
        /// <summary>
        /// Feature names that patched successfully, in install order. Summary and IsInstalled read
        /// this list.
        /// </summary>
        private static readonly List<string> Installed = new List<string>();
        /// <summary>
        /// Feature names whose target was not found or whose patch threw.
        /// </summary>
        private static readonly List<string> Failed = new List<string>();

        /// <summary>
        /// The feature strings passed here are the keys that IsInstalled and Summary report, so
        /// renaming one changes what callers must check for.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type me = typeof(McPatches);

            // 1. The content.
            TryPatch(harmony, "director prefab",
                AccessTools.Method(typeof(ZNetScene), "Awake"), null,
                new HarmonyMethod(me, "ZNetSceneAwakePostfix"));

            // 2. Identity.
            TryPatch(harmony, "migrant tag",
                AccessTools.Method(typeof(BaseAI), "Awake"), null,
                new HarmonyMethod(me, "BaseAIAwakePostfix"));

            // 3. Herd movement.
            TryPatch(harmony, "herd movement",
                AccessTools.Method(typeof(BaseAI), "IdleMovement", new[] { typeof(float) }),
                new HarmonyMethod(me, "IdleMovementPrefix"), null);

            // 4. World.
            TryPatch(harmony, "no day despawn",
                AccessTools.Method(typeof(MonsterAI), "DespawnInDay"), null,
                new HarmonyMethod(me, "NotForMigrantsPostfix"));

            // Reuses the same postfix as the day-despawn hook, because both targets return a bool
            // that only needs forcing to false for migrants.
            TryPatch(harmony, "no event despawn",
                AccessTools.Method(typeof(MonsterAI), "IsEventCreature"), null,
                new HarmonyMethod(me, "NotForMigrantsPostfix"));

            // A migrant of a herd does not count towards its species' spawn caps.
            TryPatch(harmony, "spawn caps (zdo)",
                AccessTools.Method(typeof(SpawnSystem), "GetNrOfZDOInstances",
                    new[] { typeof(GameObject), typeof(List<ZDO>), typeof(bool) }), null,
                new HarmonyMethod(me, "ZdoInstancesPostfix"));

            // Covers loaded instances near a point, whereas the ZDO variant above counts over a
            // ZDO list.
            TryPatch(harmony, "spawn caps (loaded)",
                AccessTools.Method(typeof(SpawnSystem), "GetNrOfInstances",
                    new[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) }),
                null, new HarmonyMethod(me, "LoadedInstancesPostfix"));

            // Lets a spawn point pass when the only same-prefab creatures within range are herd
            // members.
            TryPatch(harmony, "spawn distance",
                AccessTools.Method(typeof(SpawnSystem), "HaveInstanceInRange", new[] { typeof(GameObject), typeof(Vector3), typeof(float) }), null,
                new HarmonyMethod(me, "InstanceInRangePostfix"));

            // Prefix, so returning false can skip the damage RPC entirely.
            TryPatch(harmony, "no structure damage",
                AccessTools.Method(typeof(WearNTear), "RPC_Damage", new[] { typeof(long), typeof(HitData) }),
                new HarmonyMethod(me, "WearNTearDamagePrefix"), null);

            // A prefix, so director state is written before the world save runs.
            TryPatch(harmony, "save flush",
                AccessTools.Method(typeof(ZNet), "Save", new[] { typeof(bool), typeof(bool), typeof(bool) }),
                new HarmonyMethod(me, "SavePrefix"), null);
        }

        /// <summary>
        /// Never throws. A missing target or a Harmony failure is logged and recorded, and Install
        /// continues with the next hook.
        /// </summary>
        private static void TryPatch(Harmony harmony, string feature, MethodBase target,
            HarmonyMethod prefix, HarmonyMethod postfix)
        {
            // AccessTools returns null when the method or overload does not exist in this game
            // build.
            if (target == null)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Migrating Creatures: hook for '" + feature
                    + "' not found in this Valheim build; that feature is off.");
                return;
            }

            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix);
                Installed.Add(feature);
            }
            catch (Exception ex)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Migrating Creatures: could not patch "
                    + target.DeclaringType?.ToString() + "." + target.Name
                    + " for '" + feature + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Builds text such as "director prefab, migrant tag (off: herd movement)"; the
        /// parenthesised part appears only when something failed.
        /// </summary>
        internal static string Summary()
        {
            string s = string.Join(", ", Installed.ToArray());
            if (Failed.Count > 0)
            {
                s += " (off: " + string.Join(", ", Failed.ToArray()) + ")";
            }
            return s;
        }

        /// <summary>
        /// Exact string match against the feature names passed to TryPatch.
        /// </summary>
        internal static bool IsInstalled(string feature)
        {
            return Installed.Contains(feature);
        }

        // ----------------------------------------------------------
        // 1. Content
        // ----------------------------------------------------------

        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            try
            {
                DirectorStore.RegisterPrefab(__instance);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("prefab-register", "Migrating Creatures: registering the director prefab threw: " + ex.Message);
            }
        }

        // ----------------------------------------------------------
        // 2. Identity
        // ----------------------------------------------------------

        private static void BaseAIAwakePostfix(BaseAI __instance)
        {
            try
            {
                MigrantTag.Attach(__instance);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("tag", "Migrating Creatures: tagging a migrant threw: " + ex.Message);
            }
        }

        // ----------------------------------------------------------
        // 3. AI
        // ----------------------------------------------------------

        private static bool IdleMovementPrefix(BaseAI __instance, float dt)
        {
            // The overwhelmingly common case: nothing in the world has migrated, so the registry is empty
            // and this costs one property read per idling instance.
            if (MigrantRegistry.Count == 0)
            {
                return true;
            }

            // A null tag means this AI is not a tracked migrant, so vanilla idle movement runs.
            MigrantTag tag = MigrantRegistry.Get(__instance);
            if (tag == null)
            {
                return true;
            }

            try
            {
                // Harmony skips the original when a prefix returns false. A true result from Idle
                // therefore means the herd controller moved the creature this frame, and vanilla
                // IdleMovement is skipped.
                return !tag.Idle(dt);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("idle",
                    "Migrating Creatures: the herd controller threw (" + ex.Message + "); herds use vanilla idle movement.\n" + ex.StackTrace);
                // On failure, returning true falls back to vanilla movement for this call.
                return true;
            }
        }

        private static void NotForMigrantsPostfix(MonsterAI __instance, ref bool __result)
        {
            // Only a true result is ever changed. The postfix never turns false into true, and
            // non-migrants keep vanilla's answer.
            if (__result && Migrants.IsMigrant(__instance))
            {
                __result = false; // kept, not despawned
            }
        }

        // ----------------------------------------------------------
        // 4. World
        // ----------------------------------------------------------

        private static void ZdoInstancesPostfix(GameObject prefab, List<ZDO> ZDOs, bool eventCreaturesOnly, ref int __result)
        {
            // Skips the per-ZDO scan when vanilla found nothing or no migrant can exist in the
            // world.
            if (__result <= 0 || prefab == null || ZDOs == null || !Migrants.AnyInWorld)
            {
                return;
            }

            // Compared against zdo.GetPrefab(), which stores the prefab as a stable name hash.
            int prefabHash = prefab.name.GetStableHashCode();
            int minusClones = 0;
            for (int i = 0; i < ZDOs.Count; i++)
            {
                ZDO zdo = ZDOs[i];
                // Counts ZDOs of this prefab that are migrants with a nonzero group. When only
                // event creatures are counted, the ZDO must also carry the event flag.
                if (zdo.GetPrefab() == prefabHash && Migrants.InHerd(zdo)
                    && (!eventCreaturesOnly || zdo.GetBool(ZDOVars.s_eventCreature, false)))
                {
                    minusClones++;
                }
            }

            // Example: vanilla counts 5 and 2 of those ZDOs are herd members, so the cap sees 3.
            // Max clamps the result so it never goes below 0.
            __result = Math.Max(0, __result - minusClones);
        }

        private static void LoadedInstancesPostfix(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly,
            bool procreationOnly, ref int __result)
        {
            // Procreation counts are left untouched. So is any prefab without a BaseAI, since only
            // AI creatures can be registered migrants.
            if (__result <= 0 || procreationOnly || prefab == null || MigrantRegistry.Count == 0 || prefab.GetComponent<BaseAI>() == null)
            {
                return;
            }

            // Instantiated objects carry the prefab name plus "(Clone)", so a prefab named Boar
            // matches live objects named "Boar(Clone)".
            string cloneName = prefab.name + "(Clone)";
            int minusClones = 0;
            IReadOnlyList<MigrantTag> all = MigrantRegistry.All;
            for (int i = 0; i < all.Count; i++)
            {
                MigrantTag tag = all[i];
                if (tag == null || tag.AI == null || !tag.InGroup || tag.AI.gameObject.name != cloneName)
                {
                    continue;
                }

                // A maxRange of 0 or less disables the distance filter, so every grouped migrant
                // of this prefab is counted.
                if (maxRange > 0f && Vector3.Distance(center, tag.transform.position) > maxRange)
                {
                    continue;
                }

                MonsterAI monsterAI = tag.AI as MonsterAI;
                // An AI that is not a MonsterAI cannot be asked about event status, so it is
                // subtracted even in event-only counts.
                if (!eventCreaturesOnly || monsterAI == null || monsterAI.IsEventCreature())
                {
                    minusClones++;
                }
            }

            __result = Math.Max(0, __result - minusClones);
        }

        private static void InstanceInRangePostfix(GameObject prefab, Vector3 centerPoint, float minDistance, ref bool __result)
        {
            // Cheapest tests first - the hook fires on every spawn-point test.
            if (!__result || prefab == null || MigrantRegistry.Count == 0 || prefab.GetComponent<BaseAI>() == null)
            {
                return;
            }

            // Only herd members in range: report "none in range" so the spawn point stands.
            string name = prefab.name;
            // Scans every live BaseAI rather than the registry, because a single non-herd instance
            // in range must keep vanilla's true result.
            List<BaseAI> all = BaseAI.BaseAIInstances;
            for (int i = 0; i < all.Count; i++)
            {
                BaseAI ai = all[i];
                // Matches by name prefix and horizontal distance. Creatures at or beyond
                // minDistance, or of another prefab, are ignored.
                if (ai == null || !Utils.CustomStartsWith(ai.gameObject.name, name) || Utils.DistanceXZ(ai.transform.position, centerPoint) >= minDistance)
                {
                    continue;
                }

                MigrantTag tag = MigrantRegistry.Get(ai);
                if (tag == null || !tag.InGroup)
                {
                    return; // a non-herd instance within range: trust vanilla's answer
                }
            }

            // Reached when every same-prefab creature within minDistance is a grouped migrant, and
            // also when none within range matched in the scan.
            __result = false;
        }

        private static bool WearNTearDamagePrefix(HitData hit)
        {
            // Lets the hit through when there is no attacker, the option is off, or ZDOMan is not
            // running yet.
            if (hit == null || hit.m_attacker.IsNone() || !McConfig.NoStructureDamage.Value || ZDOMan.instance == null)
            {
                return true;
            }

            ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
            // Returns false, which drops the hit, only when the attacker's ZDO exists and carries
            // the migrant flag.
            return attacker == null || !Migrants.IsMigrant(attacker);
        }

        // ----------------------------------------------------------
        // 5. Save
        // ----------------------------------------------------------

        private static void SavePrefix()
        {
            try
            {
                // Failures are caught so that the game's own save still proceeds.
                Director.Save();
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("save", "Migrating Creatures: writing the director state before a save threw: " + ex.Message);
            }
        }
    }
}
