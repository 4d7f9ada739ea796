using UnityEngine;

namespace MigratingCreatures
{
    /// <summary>
    /// Terrain queries that share one definition of "land", so that spawning and migration can never disagree
    /// about where an animal may stand.
    ///
    /// All heights here come from the world generator rather than from the ground collider, so that every
    /// player in a world computes the same answer for the same place.
    /// </summary>
    internal static class WorldSampler
    {
        /// <summary>Distance from the centre of the map within which a point counts as inside the world.</summary>
        internal const float UsableRadius = 9800f;

        /// <summary>True once the world generator exists.</summary>
        internal static bool Ready { get { return WorldGenerator.instance != null; } }

        /// <summary>
        /// 30 is used until the zone system exists.
        /// </summary>
        internal static float WaterLevel { get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; } }

        /// <summary>
        /// Requires Ready; WorldGenerator.instance is used without a null check.
        /// </summary>
        internal static float Height(Vector2 p) { return WorldGenerator.instance.GetHeight(p.x, p.y); }

        internal static Heightmap.Biome Biome(Vector2 p) { return WorldGenerator.instance.GetBiome(p.x, p.y); }

        /// <summary>How far below the waterline the ground is here, in metres (negative where it stands above it).</summary>
        internal static float Depth(Vector2 p) { return WaterLevel - Height(p); }

        internal static bool InsideWorld(Vector2 p) { return p.sqrMagnitude < UsableRadius * UsableRadius; }

        /// <summary>
        /// The steepest of the changes in ground height between here and a point 3 m away along either axis,
        /// in degrees.
        /// </summary>
        internal static float LocalSlope(Vector2 p, float centreHeight)
        {
            // Four samples at ±3 m; the steepest single difference sets the slope.
            float rise =
                Mathf.Max(Mathf.Max(Mathf.Max(
                    Mathf.Abs(Height(p + new Vector2(3f, 0f)) - centreHeight),
                    Mathf.Abs(Height(p + new Vector2(-3f, 0f)) - centreHeight)),
                    Mathf.Abs(Height(p + new Vector2(0f, 3f)) - centreHeight)),
                    Mathf.Abs(Height(p + new Vector2(0f, -3f)) - centreHeight));
            // A 3 m rise over 3 m gives 45 degrees.
            return Mathf.Rad2Deg * Mathf.Atan2(rise, 3f);
        }

        /// <summary>The height a wanderer rests on: the ground or the waterline, whichever is higher here.</summary>
        internal static float StandHeight(Vector2 p)
        {
            // Over water the height is the water surface, so a crossing never sinks below it.
            return Mathf.Max(Height(p), WaterLevel);
        }
    }
}
