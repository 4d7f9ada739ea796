// Stand-in for the game's world (WorldGenerator, Heightmap, ZoneSystem, EnvMan, Game) and for the game's own
// start and leave of a world (GameWorld, SavedWorld): terrain and biomes from a seed, water, the clock, the
// global keys and the prefabs the scene knows. Written from what the plug-in calls; it is not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

/// <summary>
/// Heights and biomes from the seed. Meadows lie around the centre; beyond 500 m six sectors fan out
/// (black forest, swamp, black forest, mountain, plains, meadows), blended into each other so the ground
/// stays walkable, with lakes here and there. Every starting biome lies within 2.5 km of the centre.
/// </summary>
public class WorldGenerator
{
    private static readonly Heightmap.Biome[] Sectors =
        { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.BlackForest, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Meadows };
    private static readonly float[] Elevation = { 14f, 1.2f, 14f, 0f, 9f, 8f };
    private static readonly float[] Roughness = { 3f, 1.2f, 3f, 8f, 2f, 3f };
    private const float CoreRadius = 550f;

    public static WorldGenerator instance;

    private readonly int seed;
    private readonly float turn, ox, oz;

    public WorldGenerator(int seed)
    {
        this.seed = seed;
        var rng = new System.Random(seed);
        turn = (float)(rng.NextDouble() * Math.PI * 2);
        ox = (float)(rng.NextDouble() * 5000);
        oz = (float)(rng.NextDouble() * 5000);
    }

    public int GetSeed() => seed;

    public float GetHeight(float x, float z) => Sample(x, z, out _);

    public Heightmap.Biome GetBiome(float x, float z)
    {
        float height = Sample(x, z, out Heightmap.Biome biome);
        return height < 29f ? Heightmap.Biome.Ocean : biome;
    }

    private float Sample(float x, float z, out Heightmap.Biome biome)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        float warp = (Mathf.PerlinNoise(ox + x / 1200f, oz + z / 1200f) - 0.5f) * 0.5f;
        float turns = ((Mathf.Atan2(z, x) + turn + warp) / (2f * Mathf.PI) * 6f % 6f + 6f) % 6f;
        int i = (int)turns % 6, next = (i + 1) % 6;
        // The last 30 % of a sector blends into the next one.
        float w = Smooth((turns - i - 0.7f) / 0.3f);
        float elevation = Mathf.Lerp(SectorElevation(i, r), SectorElevation(next, r), w);
        float rough = Mathf.Lerp(Roughness[i], Roughness[next], w);
        biome = w < 0.5f ? Sectors[i] : Sectors[next];

        // The meadows core, blended out between 400 and 700 m.
        float core = Smooth((r - 400f) / 300f);
        elevation = Mathf.Lerp(8f, elevation, core);
        rough = Mathf.Lerp(3f, rough, core);
        if (r < CoreRadius) biome = Heightmap.Biome.Meadows;

        float height = 30f + elevation + rough * (Mathf.PerlinNoise(ox + x / 150f, oz - z / 150f) - 0.5f) * 2f;
        // Lakes, none near the centre.
        float lake = Mathf.PerlinNoise(oz + x / 500f, ox + z / 500f);
        if (lake > 0.72f) height -= (lake - 0.72f) * 120f * Smooth((r - 250f) / 250f);
        if (height > 85f) biome = Heightmap.Biome.Mountain;
        return height;
    }

    private static float SectorElevation(int sector, float r) =>
        Sectors[sector] == Heightmap.Biome.Mountain ? 20f + 50f * Mathf.Clamp01((r - 600f) / 1500f) : Elevation[sector];

    private static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    private SavedWorld world;

    private void Awake()
    {
        instance = this;
        world = GetComponent<ZNet>().m_world;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        if (WorldGenerator.instance == null) return false;
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    public bool GetGlobalKey(string name) => world.GlobalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) { world.GlobalKeys.Add(name.ToLowerInvariant()); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Day from a quarter to three quarters of each day on the world clock.</summary>
    public static bool IsDay()
    {
        double length = instance != null ? instance.m_dayLengthSec : 1800.0;
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        double fraction = time % length / length;
        return fraction >= 0.25 && fraction < 0.75;
    }

    public static bool IsNight() => !IsDay();
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public float m_worldLevelEnemyHPMultiplier = 1f;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>A world as the game keeps it on disk: seed, clock, global keys and persistent objects.</summary>
public class SavedWorld
{
    public SavedWorld(int seed) { Seed = seed; }

    public int Seed { get; }
    /// <summary>A new world starts in the morning of its first day.</summary>
    public double NetTime { get; internal set; } = 540.0;
    internal readonly HashSet<string> GlobalKeys = new HashSet<string>();
    internal readonly List<ZDO> Zdos = new List<ZDO>();
}

/// <summary>The game's part of entering and leaving a world.</summary>
public static class GameWorld
{
    /// <summary>Loads the world the way the game does and places the local player.</summary>
    public static void Start(SavedWorld world, Vector3 playerPosition)
    {
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>().m_world = world;
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Game>();
        main.SetActive(true);
        playerPosition.y = WorldGenerator.instance.GetHeight(playerPosition.x, playerPosition.z);
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), playerPosition, Quaternion.identity);
    }

    /// <summary>Logging out: the world is saved and the scene unloaded.</summary>
    public static void Leave()
    {
        ZNet.instance?.Save(true, false, false);
        Engine.UnloadScene();
    }
}

/// <summary>The prefabs the game's scene knows: the creatures of the default table and bands, the ward and the player.</summary>
internal static class GamePrefabs
{
    private static readonly (string name, Character.Faction faction, float health, bool swims)[] Creatures =
    {
        ("Wolf", Character.Faction.MountainMonsters, 80f, true),
        ("Boar", Character.Faction.AnimalsVeg, 40f, true),
        ("Greydwarf", Character.Faction.ForestMonsters, 40f, true),
        ("Greydwarf_Elite", Character.Faction.ForestMonsters, 300f, true),
        ("Greydwarf_Shaman", Character.Faction.ForestMonsters, 60f, true),
        ("Lox", Character.Faction.PlainsMonsters, 1000f, true),
        ("Goblin", Character.Faction.PlainsMonsters, 175f, false),
        ("GoblinBrute", Character.Faction.PlainsMonsters, 800f, false),
        ("GoblinShaman", Character.Faction.PlainsMonsters, 100f, false),
        ("Troll", Character.Faction.ForestMonsters, 600f, true),
        ("Draugr", Character.Faction.Undead, 100f, false),
        ("Draugr_Elite", Character.Faction.Undead, 200f, false),
        ("Fenring", Character.Faction.MountainMonsters, 150f, false),
    };

    internal static List<GameObject> Create()
    {
        // Prefabs sit under an inactive root, so none of them wakes up.
        var root = new GameObject("_GamePrefabs");
        root.SetActive(false);
        var prefabs = new List<GameObject>();
        foreach (var c in Creatures)
        {
            GameObject go = Make(root, c.name, true);
            Character character = go.AddComponent<Character>();
            character.m_faction = c.faction;
            character.m_health = c.health;
            character.m_canSwim = c.swims;
            go.AddComponent<MonsterAI>();
            go.AddComponent<Rigidbody>();
            prefabs.Add(go);
        }

        GameObject ward = Make(root, "guard_stone", true);
        ward.AddComponent<PrivateArea>();
        ward.AddComponent<WearNTear>();
        ward.AddComponent<StaticTarget>();
        prefabs.Add(ward);

        GameObject player = Make(root, "Player", false);
        player.AddComponent<Player>().m_faction = Character.Faction.Players;
        player.AddComponent<Rigidbody>();
        prefabs.Add(player);
        return prefabs;
    }

    private static GameObject Make(GameObject root, string name, bool persistent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        return go;
    }
}
