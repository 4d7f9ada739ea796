/*
 * Resolves private members of BaseAI, MonsterAI and Character into typed delegates and field
 * accessors through Harmony's AccessTools when the class is first touched. Each lookup that fails
 * is caught, reported through Plugin.LogOnce, and leaves its member null. Callers check
 * HerdControlAvailable or AssistAvailable before using a delegate group, while NView and
 * SetSpawnPoint wrap the field accessors so they can be called even when a lookup failed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MigratingCreatures
{
    // Everything the mod needs from BaseAI/MonsterAI/Character that is not exposed publicly, resolved once.
    // Every piece has a fallback: a missing method or field degrades the herd feature or the separation
    // assist instead of breaking the plugin.
    internal static class Reflect
    {
        /// <summary>
        /// The first parameter receives the instance the open delegate runs on; the rest must match
        /// the parameter type arrays passed to Method below, or delegate creation fails.
        /// </summary>
        internal delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float dist, bool run);
        internal delegate bool FoundPathFn(BaseAI ai);
        internal delegate void RandomMovementFn(BaseAI ai, float dt, Vector3 centerPoint, bool snapToGround);
        internal delegate void SetAlertedFn(BaseAI ai, bool alert);
        internal delegate void SetTargetFn(MonsterAI ai, Character target);

        internal static readonly MoveToFn MoveTo =
            Method<MoveToFn>("MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        internal static readonly FoundPathFn FoundPath = Method<FoundPathFn>("FoundPath", Type.EmptyTypes);

        internal static readonly RandomMovementFn RandomMovement =
            Method<RandomMovementFn>("RandomMovement", new[] { typeof(float), typeof(Vector3), typeof(bool) });

        internal static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint = Field<BaseAI, Vector3>("m_spawnPoint");

        internal static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNView = Field<Character, ZNetView>("m_nview");

        /// <summary>
        /// SetTarget is looked up on MonsterAI, so its delegate takes a MonsterAI rather than a
        /// BaseAI.
        /// </summary>
        internal static readonly SetTargetFn SetTarget =
            Method<SetTargetFn>(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) },
                "band members do not join each other's fights");

        internal static readonly SetAlertedFn SetAlerted =
            Method<SetAlertedFn>(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) },
                "band members do not join each other's fights");

        /// <summary>
        /// All three delegates must resolve; if any one is null, the whole herd control path is
        /// treated as unavailable.
        /// </summary>
        internal static bool HerdControlAvailable => MoveTo != null && FoundPath != null && RandomMovement != null;

        internal static bool AssistAvailable => SetTarget != null && SetAlerted != null;

        /// <summary>
        /// This overload fixes the declaring type to BaseAI and supplies the herd fallback message.
        /// </summary>
        private static T Method<T>(string name, Type[] parameters) where T : Delegate
        {
            return Method<T>(typeof(BaseAI), name, parameters, "herds fall back to vanilla idle movement");
        }

        private static T Method<T>(Type type, string name, Type[] parameters, string fallback) where T : Delegate
        {
            try
            {
                MethodInfo info = AccessTools.Method(type, name, parameters);
                // AccessTools.Method returns null when nothing matches, so throwing here routes
                // that case into the same catch and log as a failed delegate creation.
                if (info == null) throw new MissingMethodException(type.Name + "." + name);
                return AccessTools.MethodDelegate<T>(info);
            }
            catch (Exception ex)
            {
                // The key is prefixed with "method-" so it cannot collide with the "field-" keys
                // used by Field.
                Plugin.LogOnce("method-" + type.Name + "." + name, "Migrating Creatures: " + type.Name + "." + name +
                    " not found (" + ex.Message + "); " + fallback + ".");
                // A null result is what marks the member as unavailable for the checks above.
                return null;
            }
        }

        private static AccessTools.FieldRef<TObject, TField> Field<TObject, TField>(string field) where TObject : class
        {
            try
            {
                return AccessTools.FieldRefAccess<TObject, TField>(field);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("field-" + typeof(TObject).Name + "." + field, "Migrating Creatures: field " +
                    typeof(TObject).Name + "." + field + " not found (" + ex.Message + "); using a fallback.");
                return null;
            }
        }

        /// <summary>
        /// Reads the private field when its accessor resolved; otherwise, or if the read throws,
        /// falls back to GetComponent. A null character returns null.
        /// </summary>
        internal static ZNetView NView(Character character)
        {
            if (character == null) return null;
            if (CharacterNView != null)
            {
                try { return CharacterNView(character); } catch { }
            }
            return character.GetComponent<ZNetView>();
        }

        internal static void SetSpawnPoint(BaseAI ai, Vector3 point)
        {
            if (ai == null || SpawnPoint == null) return;
            // Writes through the field reference; if the accessor is missing or the write throws,
            // the spawn point is left unchanged.
            try { SpawnPoint(ai) = point; } catch { }
        }
    }
}
