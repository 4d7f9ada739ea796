/*
 * Turns world progress into spawn weights. WorldLevel counts the configured progression keys that
 * are set, unless the override applies. BiomeTier maps a biome to its tier, and Scale shrinks a
 * weight by EarlyTierFactor once per tier the world is behind. KeysMet and IsHostile are separate
 * checks on global keys and on faction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MigratingCreatures
{
    internal static class Progression
    {
        internal const int MaxTier = 7;

        internal static int BiomeTier(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0; // Meadows, Ocean
            }
        }

        internal static int WorldLevel
        {
            get
            {
                // Keys count in any order: with only defeated_eikthyr and defeated_bonemass set,
                // the level is 2.
                if (McConfig.ProgressionOverride.Value >= 0) return McConfig.ProgressionOverride.Value;
                if (ZoneSystem.instance == null) return 0;
                int level = 0;
                IReadOnlyList<string> keys = McConfig.ProgressionKeyList;
                for (int i = 0; i < keys.Count; i++)
                    if (ZoneSystem.instance.GetGlobalKey(keys[i])) level++;
                return level;
            }
        }

        // A tier this far along the world gets weight times pow(EarlyTierFactor, shortfall).
        internal static float Scale(int tier, int level)
        {
            // Example: tier 4 at level 1 with factor 0.15 gives 0.15^3 ≈ 0.0034. Any tier at or
            // below the level gives 1.
            if (tier <= level) return 1f;
            return Mathf.Pow(Mathf.Clamp01(McConfig.EarlyTierFactor.Value), tier - level);
        }

        // A band with no keys has no say.
        internal static bool KeysMet(List<string> keys, out string missing)
        {
            missing = null;
            // Every key must be set. missing names the first unset key, or the first key when no
            // ZoneSystem exists yet.
            if (keys == null || keys.Count == 0) return true;
            if (ZoneSystem.instance == null) { missing = keys[0]; return false; }
            for (int i = 0; i < keys.Count; i++)
                if (!ZoneSystem.instance.GetGlobalKey(keys[i])) { missing = keys[i]; return false; }
            return true;
        }

        internal static bool IsHostile(Character character)
        {
            // Factions not listed, such as animals, count as not hostile, and so does null.
            if (character == null) return false;
            switch (character.m_faction)
            {
                case Character.Faction.ForestMonsters:
                case Character.Faction.Undead:
                case Character.Faction.Demon:
                case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters:
                case Character.Faction.PlainsMonsters:
                case Character.Faction.MistlandsMonsters:
                case Character.Faction.AshlandsMonsters:
                    return true;
                default:
                    return false;
            }
        }
    }
}
