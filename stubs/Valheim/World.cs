// Stand-in for the game's networked world (ZNet, ZNetScene, ZNetView, ZDO): one local peer that owns all it makes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The world clock and the one local peer.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>The peer's session id, made once per process.</summary>
    static readonly long s_uid = 1 + new System.Random().Next(1, int.MaxValue);

    /// <summary>World time in seconds; starts well after zero so a stored time of 0 means "never".</summary>
    public double m_netTime = 2040.0;

    public static long GetUID() => s_uid;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public double GetTimeSeconds() => m_netTime;

    /// <summary>Host hook: jumps the world clock forward.</summary>
    public void SkipTime(double seconds) => m_netTime += seconds;

    void Awake() => instance = this;

    void Update() => m_netTime += Time.deltaTime;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The networked prefabs, and the live networked instances by id.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Raised inside Awake, after the instance is set (the Jotunn stand-in adds its prefabs here).</summary>
    internal static event Action<ZNetScene> Woke;

    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        Woke?.Invoke(this);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab && prefab.name == name) return prefab;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        return !id.IsNone() && s_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;
    }

    /// <summary>Removes a networked object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.m_destroyed = true;
            s_instances.Remove(zdo.m_uid);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Host hook: unloads a live instance and loads it again from its ZDO, as when its zone reloads.
    /// The new instance of the same prefab keeps the ZDO (id and values), position and rotation.
    /// </summary>
    public GameObject Reload(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        GameObject prefab = GetPrefab(Utils.GetPrefabName(go));
        if (zdo == null || !prefab) return null;
        Vector3 position = go.transform.position;
        Quaternion rotation = go.transform.rotation;
        UnityEngine.Object.Destroy(go);
        ZNetView.s_loading = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
        finally
        {
            ZNetView.s_loading = null;
        }
    }
}

/// <summary>The network face of an object: its ZDO and its RPCs. Every RPC runs here at once, sent by the local peer.</summary>
public class ZNetView : MonoBehaviour
{
    static uint s_nextId = 1;
    /// <summary>A ZDO handed to the next view that wakes (ZNetScene.Reload).</summary>
    internal static ZDO s_loading;

    ZDO m_zdo;
    readonly Dictionary<string, Action<long, object[]>> m_rpcs = new Dictionary<string, Action<long, object[]>>();

    void Awake() => Attach();

    // A live instance gets its ZDO when it wakes; prefabs kept asleep never do. Also asked from GetZDO, so a
    // component that wakes before this one still finds the ZDO.
    void Attach()
    {
        if (m_zdo != null || !this || !gameObject.activeInHierarchy) return;
        if (s_loading != null)
        {
            m_zdo = s_loading;
            s_loading = null;
        }
        else
        {
            m_zdo = new ZDO(new ZDOID(ZNet.GetUID(), s_nextId++)) { m_owner = ZNet.GetUID() };
        }
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.s_instances.TryGetValue(m_zdo.m_uid, out ZNetView view) && view == this)
            ZNetScene.s_instances.Remove(m_zdo.m_uid);
    }

    public ZDO GetZDO()
    {
        Attach();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.m_owner == ZNet.GetUID();

    /// <summary>Destroys this object and its ZDO.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else
        {
            if (m_zdo != null) m_zdo.m_destroyed = true;
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register(string name, Action<long> f) => m_rpcs[name] = (sender, args) => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_rpcs[name] = (sender, args) => f(sender, (T)args[0]);

    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    /// <summary>To the owner, which is the local peer.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.GetUID(), method, parameters);

    /// <summary>To one peer; with one peer in the world it runs here.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid() || !m_rpcs.TryGetValue(method, out Action<long, object[]> handler)) return;
        handler(ZNet.GetUID(), parameters ?? new object[0]);
    }
}

/// <summary>A networked object's id: the peer that made it and a number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0 && ID == 0;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

/// <summary>A networked object's data: typed values by key.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal bool m_destroyed;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid) => m_uid = uid;

    public bool IsValid() => !m_destroyed;

    public void SetOwner(long owner) => m_owner = owner;

    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;

    T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;

    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
}

/// <summary>The keys of the game's own ZDO values.</summary>
public static class ZDOVars
{
    public static readonly string s_tameLastFeeding = "TameLastFeeding";
    public static readonly string s_growStart = "GrowStart";
    public static readonly string s_follow = "follow";
    public static readonly string s_patrolPoint = "patrolPoint";
    public static readonly string s_patrol = "patrol";
    public static readonly string s_tamed = "tamed";
    public static readonly string s_level = "level";
    public static readonly string s_health = "health";
    public static readonly string s_spawnTime = "spawntime";
    public static readonly string s_tameTimeLeft = "TameTimeLeft";
    public static readonly string s_lovePoints = "lovePoints";
    public static readonly string s_pregnant = "pregnant";
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>The prefab an object was made from: its name without "(Clone)" or a " (1)" suffix.</summary>
    public static string GetPrefabName(GameObject go)
    {
        int cut = go.name.IndexOf('(');
        return cut >= 0 ? go.name.Substring(0, cut).TrimEnd() : go.name;
    }
}
