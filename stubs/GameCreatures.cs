// Stand-in for the game's creatures and buildings (Character, Player, BaseAI, MonsterAI, SpawnSystem,
// WearNTear, PrivateArea, StaticTarget, HitData): health and level kept in the shared object, a plain AI
// that wanders, targets the nearest enemy and walks where it is told, counts for the spawn caps, and wards.
// Written from what the plug-in calls; it is not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        AshlandsMonsters
    }

    internal static readonly List<Character> s_characters = new List<Character>();

    public bool m_canSwim;
    public Faction m_faction;
    public float m_health = 100f;
    public string m_group = "";
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    private void Update()
    {
        if (!m_nview.IsOwner()) return;
        if (IsDead())
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        // Gravity and buoyancy: on the ground, or at the surface for a swimmer over deep water.
        Vector3 p = transform.position;
        float ground = WorldGenerator.instance.GetHeight(p.x, p.z);
        float water = ZoneSystem.instance.m_waterLevel;
        p.y = m_canSwim && ground < water - 0.5f ? water - 0.5f : ground;
        transform.position = p;
    }

    private ZDO Zdo => m_nview.GetZDO();

    public bool IsDead() => GetHealth() <= 0f;
    public bool IsTamed() => Zdo.GetBool(ZDOVars.s_tamed);
    public bool IsPlayer() => this is Player;
    public int GetLevel() => Zdo.GetInt(ZDOVars.s_level, 1);
    public float GetMaxHealth() => Zdo.GetFloat(ZDOVars.s_maxHealth, m_health);
    public float GetHealth() => Zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) { Zdo.Set(ZDOVars.s_health, Mathf.Max(0f, health)); }
}

public class Player : Character
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// The player moves at once, distantTeleport is ignored and the result is always true. In the
    /// game the teleport is carried out over later frames while the destination loads, and it can
    /// be refused.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public float m_randomMoveRange = 12f;
    protected ZNetView m_nview;
    protected Character m_character;
    private Rigidbody m_body;
    private Vector3 m_spawnPoint;
    private bool m_pathFound = true;
    private bool m_alerted;
    private Vector3 m_moveDir;
    private float m_moveSpeed;
    private Vector3 m_randomTarget;
    private bool m_haveRandomTarget;
    private float m_randomWaitUntil;

    public static List<BaseAI> BaseAIInstances => m_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_body = GetComponent<Rigidbody>();
        m_spawnPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position);
    }

    private void OnDestroy() { m_instances.Remove(this); }

    private void Update()
    {
        if (!m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateAI(dt);
        Vector3 velocity = m_moveDir * m_moveSpeed;
        if (m_body != null) m_body.linearVelocity = velocity;
        else transform.position += velocity * dt;
    }

    protected virtual void UpdateAI(float dt) { IdleMovement(dt); }

    /// <summary>What a creature with nothing to do does: it wanders about its spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt) { RandomMovement(dt, m_spawnPoint, false); }

    /// <summary>Walks toward the point; true once within dist of it, or when there is no way there.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // There is no path search here. The only point taken as unreachable is one over ground
        // more than 1 below the water level, for a creature that cannot swim. The game asks its
        // pathfinder for a route.
        Vector3 p = transform.position;
        bool deep = WorldGenerator.instance.GetHeight(point.x, point.z) < ZoneSystem.instance.m_waterLevel - 1f;
        m_pathFound = m_character.m_canSwim || !deep;
        float distance = Utils.DistanceXZ(p, point);
        if (!m_pathFound || distance <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(new Vector3(point.x - p.x, 0f, point.z - p.z), run);
        // A step never carries the creature past the point.
        if (dt > 0f) m_moveSpeed = Mathf.Min(m_moveSpeed, distance / dt);
        return false;
    }

    protected bool FoundPath() => m_pathFound;

    protected void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround)
    {
        if (Time.time < m_randomWaitUntil)
        {
            StopMoving();
            return;
        }
        if (!m_haveRandomTarget || Utils.DistanceXZ(m_randomTarget, centerPoint) > m_randomMoveRange)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f), r = Random.Range(0f, m_randomMoveRange);
            m_randomTarget = centerPoint + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
            if (snapToGround) m_randomTarget.y = WorldGenerator.instance.GetHeight(m_randomTarget.x, m_randomTarget.z);
            m_haveRandomTarget = true;
        }
        if (MoveTo(dt, m_randomTarget, 1f, false))
        {
            m_haveRandomTarget = false;
            m_randomWaitUntil = Time.time + Random.Range(2f, 6f);
        }
    }

    protected void SetAlerted(bool alert) { m_alerted = alert; }

    public bool IsAlerted() => m_alerted;

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_moveDir = dir.normalized;
        m_moveSpeed = run ? m_character.m_runSpeed : m_character.m_walkSpeed;
        if (m_moveDir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_moveDir);
    }

    public void StopMoving()
    {
        m_moveDir = Vector3.zero;
        m_moveSpeed = 0f;
    }

    public virtual bool HaveTarget() => false;

    /// <summary>Different factions fight, unless they share a group; animals fight nobody.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group) return false;
        if (a.m_faction == b.m_faction) return false;
        return a.m_faction != Character.Faction.AnimalsVeg && b.m_faction != Character.Faction.AnimalsVeg;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public bool m_despawnInDay;
    private const float AttackInterval = 2f;
    private const float StructureDamage = 25f;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private float m_nextAttack;

    protected override void UpdateAI(float dt)
    {
        if ((EnvMan.IsDay() && DespawnInDay()) || IsEventCreature())
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (!m_attackPlayerObjects) m_targetStatic = null;
        else if (m_targetCreature == null && m_targetStatic == null) m_targetStatic = FindStructure();

        if (m_targetCreature != null)
        {
            MoveTo(dt, m_targetCreature.transform.position, 2f, true);
        }
        else if (m_targetStatic != null)
        {
            if (MoveTo(dt, m_targetStatic.transform.position, 2.5f, true) && Time.time >= m_nextAttack)
            {
                m_nextAttack = Time.time + AttackInterval;
                var hit = new HitData { m_attacker = m_nview.GetZDO().m_uid, m_damage = StructureDamage };
                m_targetStatic.GetComponent<WearNTear>()?.RPC_Damage(ZDOMan.GetSessionID(), hit);
            }
        }
        else
        {
            IdleMovement(dt);
        }
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.s_characters)
        {
            float d = Utils.DistanceXZ(c.transform.position, transform.position);
            if (d <= bestDistance && !c.IsDead() && IsEnemy(m_character, c)) { best = c; bestDistance = d; }
        }
        return best;
    }

    private StaticTarget FindStructure()
    {
        StaticTarget best = null;
        float bestDistance = m_viewRange;
        foreach (StaticTarget t in StaticTarget.s_targets)
        {
            float d = Utils.DistanceXZ(t.transform.position, transform.position);
            if (d <= bestDistance) { best = t; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DespawnInDay() => m_despawnInDay;

    /// <summary>Creatures of a raid; there are no raids here, so one that exists removes itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEventCreature() => m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature);

    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    protected void SetTarget(Character target) { m_targetCreature = target; }
    public override bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
}

/// <summary>Something a monster may pick as a building to attack.</summary>
public class StaticTarget : MonoBehaviour
{
    internal static readonly List<StaticTarget> s_targets = new List<StaticTarget>();

    private void Awake() { s_targets.Add(this); }
    private void OnDestroy() { s_targets.Remove(this); }
}

public class HitData
{
    public ZDOID m_attacker;
    public float m_damage;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 400f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // The raw damage comes straight off this field, with no owner check and no resistances.
        // The game's version keeps the health in the shared object and runs the hit through its
        // damage modifiers.
        m_health -= hit.m_damage;
        if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A ward: listed while it exists; its object's "enabled" value says whether it is switched on.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }
}

/// <summary>Spawns creatures near itself up to a cap, counting what is already there.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public int m_maxSpawned = 2;
        public float m_spawnDistance = 10f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_spawnInterval = 5f;
    public float m_spawnRange = 60f;
    private float m_nextSpawn;

    private void Update()
    {
        if (Time.time < m_nextSpawn) return;
        m_nextSpawn = Time.time + m_spawnInterval;
        foreach (SpawnData data in m_spawners) Spawn(data);
    }

    private void Spawn(SpawnData data)
    {
        var zdos = new List<ZDO>();
        int index = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(data.m_prefab.name, zdos, ref index)) { }
        Vector3 center = transform.position;
        if (GetNrOfZDOInstances(data.m_prefab, zdos, false) >= data.m_maxSpawned) return;
        if (GetNrOfInstances(data.m_prefab, center, m_spawnRange, false, false) >= data.m_maxSpawned) return;
        float angle = Random.Range(0f, Mathf.PI * 2f), r = Random.Range(0f, m_spawnRange * 0.5f);
        var point = new Vector3(center.x + Mathf.Cos(angle) * r, 0f, center.z + Mathf.Sin(angle) * r);
        point.y = WorldGenerator.instance.GetHeight(point.x, point.z);
        if (HaveInstanceInRange(data.m_prefab, point, data.m_spawnDistance)) return;
        Object.Instantiate(data.m_prefab, point, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetNrOfZDOInstances(GameObject prefab, List<ZDO> ZDOs, bool eventCreaturesOnly)
    {
        int hash = prefab.name.GetStableHashCode(), n = 0;
        foreach (ZDO zdo in ZDOs)
            if (zdo.GetPrefab() == hash && (!eventCreaturesOnly || zdo.GetBool(ZDOVars.s_eventCreature))) n++;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly)
    {
        int n = 0;
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
        {
            if (Utils.GetPrefabName(ai.gameObject) != prefab.name) continue;
            if (maxRange > 0f && Utils.DistanceXZ(ai.transform.position, center) > maxRange) continue;
            // A breeding limit counts the whole population; other counts may ask for raid creatures only.
            if (eventCreaturesOnly && !procreationOnly && !(ai is MonsterAI m && m.IsEventCreature())) continue;
            n++;
        }
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveInstanceInRange(GameObject prefab, Vector3 centerPoint, float minDistance)
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
            if (Utils.GetPrefabName(ai.gameObject) == prefab.name && Utils.DistanceXZ(ai.transform.position, centerPoint) < minDistance) return true;
        return false;
    }
}
