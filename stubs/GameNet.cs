// Stand-in for the game's network objects (ZDO, ZDOID, ZDOMan, ZDOVars, ZNet, ZNetPeer, ZNetView, ZNetScene):
// in-memory shared objects for a host with no clients, and a scene that makes and removes the instances
// of nearby objects. Written from what the plug-in calls; it is not the game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    internal bool valid = true;
    private long owner;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private Dictionary<int, int> ints = new Dictionary<int, int>();
    private Dictionary<int, float> floats = new Dictionary<int, float>();
    private Dictionary<int, string> strings = new Dictionary<int, string>();
    private Dictionary<int, Vector3> vecs = new Dictionary<int, Vector3>();

    internal ZDO(ZDOID id) { m_uid = id; }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public bool IsValid() => valid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public long GetOwner() => owner;
    public void SetOwner(long uid) { owner = uid; }
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) { prefab = hash; }
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) { position = pos; }
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) { rotation = rot; }

    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue) => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public void Set(int hash, int value, bool okForNotOwner = false) { ints[hash] = value; }
    public void Set(int hash, float value) { floats[hash] = value; }
    public void Set(int hash, bool value) { ints[hash] = value ? 1 : 0; }
    public void Set(int hash, string value) { strings[hash] = value; }
    public void Set(int hash, Vector3 value) { vecs[hash] = value; }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }

    /// <summary>A stored value of the field's type under this key, for the fields a ZDO sets on its instance.</summary>
    internal bool TryGet(int hash, Type type, out object value)
    {
        value = null;
        if (type == typeof(int) && ints.TryGetValue(hash, out int i)) value = i;
        else if (type == typeof(bool) && ints.TryGetValue(hash, out int b)) value = b != 0;
        else if (type == typeof(float) && floats.TryGetValue(hash, out float f)) value = f;
        else if (type == typeof(string) && strings.TryGetValue(hash, out string s)) value = s;
        else if (type == typeof(Vector3) && vecs.TryGetValue(hash, out Vector3 v)) value = v;
        return value != null;
    }

    /// <summary>A copy as written to the world file; a loaded object belongs to no session until claimed.</summary>
    internal ZDO Saved()
    {
        var copy = (ZDO)MemberwiseClone();
        copy.owner = 0;
        copy.ints = new Dictionary<int, int>(ints);
        copy.floats = new Dictionary<int, float>(floats);
        copy.strings = new Dictionary<int, string>(strings);
        copy.vecs = new Dictionary<int, Vector3>(vecs);
        return copy;
    }
}

public class ZDOMan
{
    private const int ScanSlice = 256;
    private static long sessionID;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> order = new List<ZDO>();
    private uint nextID = 1;

    public static ZDOMan instance;

    internal ZDOMan(long session, IEnumerable<ZDO> saved)
    {
        instance = this;
        sessionID = session;
        foreach (ZDO zdo in saved)
        {
            ZDO copy = zdo.Saved();
            objects[copy.m_uid] = copy;
            order.Add(copy);
        }
    }

    internal IReadOnlyList<ZDO> All => order;

    public static long GetSessionID() => sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, nextID++));
        zdo.SetOwner(sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        objects[zdo.m_uid] = zdo;
        order.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // Only the owner may destroy an object.
        if (zdo == null || !zdo.IsOwner() || !objects.Remove(zdo.m_uid)) return;
        zdo.valid = false;
        order.Remove(zdo);
    }

    /// <summary>Collects the prefab's objects a slice per call; true once every object has been looked at.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(order.Count, index + ScanSlice);
        for (int i = index; i < end; i++)
            if (order[i].IsValid() && order[i].GetPrefab() == hash) zdos.Add(order[i]);
        index = end;
        return index >= order.Count;
    }
}

public static class ZDOVars
{
    public static readonly int s_eventCreature = "event_creature".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawn_point".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public SavedWorld m_world;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        m_netTime = m_world.NetTime;
        new ZDOMan(DateTime.UtcNow.Ticks & 0x7FFFFFFFFFFF, m_world.Zdos);
        WorldGenerator.instance = new WorldGenerator(m_world.Seed);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
    }

    private void Update() { m_netTime += Time.deltaTime; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public double GetTimeSeconds() => m_netTime;

    /// <summary>World time jumps ahead, as when everyone sleeps.</summary>
    public void SkipTime(double seconds) { m_netTime += seconds; }

    /// <summary>Writes the world: its persistent objects, the clock and the global keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        // The world is copied into m_world in memory, and the three arguments are ignored. The
        // game writes the world to its save file.
        m_world.Zdos.Clear();
        foreach (ZDO zdo in ZDOMan.instance.All)
            if (zdo.IsValid() && zdo.Persistent) m_world.Zdos.Add(zdo.Saved());
        m_world.NetTime = m_netTime;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The object the scene is making an instance for; taken when the view is created.</summary>
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;

    public ZNetView()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
    }

    private void Awake()
    {
        if (m_zdo == null)
        {
            // Placed by the game rather than loaded: a new object is made for it.
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
        if (m_zdo.GetBool("HasFields".GetStableHashCode())) LoadFields();
    }

    private void LoadFields()
    {
        foreach (Component c in gameObject.components.ToArray())
        {
            string type = c.GetType().Name;
            if (!m_zdo.GetBool(("HasFields" + type).GetStableHashCode())) continue;
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (m_zdo.TryGet((type + "." + f.Name).GetStableHashCode(), f.FieldType, out object value)) f.SetValue(c, value);
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    private const float LoadedRange = 200f;

    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(GamePrefabs.Create());
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }

    /// <summary>Removes an object from the world: its shared object and its instance.</summary>
    public void Destroy(GameObject go)
    {
        // This session claims ownership before the removal, so the shared object goes whoever
        // owned it. The game destroys the shared object only when this session already owns it.
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            m_instances.Remove(view.GetZDO());
            view.GetZDO().SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        var refs = new List<Vector3>();
        if (Player.m_localPlayer != null) refs.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance != null) foreach (ZNetPeer peer in ZNet.instance.GetPeers()) refs.Add(peer.m_refPos);

        long me = ZDOMan.GetSessionID();
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.All))
        {
            if (!zdo.IsValid() || m_instances.ContainsKey(zdo) || !InRange(refs, zdo.GetPosition())) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            // Nobody runs it (never claimed, or its owner left): this host takes it.
            long owner = zdo.GetOwner();
            if (owner == 0 || (owner != me && ZNet.instance?.GetPeer(owner) == null)) zdo.SetOwner(me);
            ZNetView.s_initZDO = zdo;
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }

        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            if (view == null) { m_instances.Remove(zdo); continue; }
            if (zdo.IsValid() && zdo.IsOwner())
            {
                zdo.SetPosition(view.transform.position);
                zdo.SetRotation(view.transform.rotation);
            }
            else
            {
                view.transform.position = zdo.GetPosition();
                view.transform.rotation = zdo.GetRotation();
            }
            if (!zdo.IsValid() || !InRange(refs, zdo.GetPosition()))
            {
                m_instances.Remove(zdo);
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    private static bool InRange(List<Vector3> refs, Vector3 p)
    {
        foreach (Vector3 r in refs) if (Utils.DistanceXZ(r, p) <= LoadedRange) return true;
        return false;
    }
}
