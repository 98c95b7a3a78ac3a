// Stand-in for the game's own assembly: the single-peer network layer (session, routed calls, world objects).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public long m_uid = 1001L;
    public bool m_isServer = true;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
}

public class ZRoutedRpc
{
    public struct RoutedCall
    {
        public long Target;
        public string Method;
        public object[] Args;
        public override string ToString() => $"{Method} -> {Target} ({Args?.Length ?? 0} args)";
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public long m_id;
    /// <summary>Every InvokeRoutedRPC call, in order.</summary>
    public readonly List<RoutedCall> m_calls = new List<RoutedCall>();
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));

    /// <summary>Target 0 reaches everybody, this peer included; a call to this peer runs its handler at once.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        args = args ?? new object[0];
        // Nothing is sent to other peers. The call is only recorded, and its handler runs here
        // when it targets this peer or everybody, whereas the game's router also delivers it over
        // the network.
        m_calls.Add(new RoutedCall { Target = target, Method = name, Args = args });
        if ((target == Everybody || target == m_id) && m_functions.TryGetValue(name, out Action<long, object[]> f))
        {
            f(m_id, args);
        }
    }

    private static T Arg<T>(object[] args, int i)
    {
        object v = args != null && i < args.Length ? args[i] : null;
        if (v == null) return default;
        if (v is T t) return t;
        return (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
}

public class ZDO
{
    public long m_uid;
    public long m_owner;
    public bool Persistent { get; set; }

    internal ZNetView m_view;
    internal ZDOMan m_man;
    private Vector3 m_position;
    private int m_prefab;
    private bool m_valid = true;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_man != null && m_owner == m_man.GetSessionID();

    public Vector3 GetPosition()
    {
        if (m_view != null) m_position = m_view.transform.position;
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (m_view != null) m_view.transform.position = pos;
    }

    /// <summary>Stable hash of the object's prefab name (its name without "(Clone)").</summary>
    public int GetPrefab()
    {
        if (m_view != null) m_prefab = ZNetView.GetPrefabName(m_view.gameObject).GetStableHashCode();
        return m_prefab;
    }

    public void SetPrefab(int hash) => m_prefab = hash;

    internal void Invalidate()
    {
        if (m_view != null) m_position = m_view.transform.position;
        m_valid = false;
        m_view = null;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private long m_nextUid = 1;
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public long GetSessionID() => m_sessionID;
    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objects);

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = m_nextUid++, m_owner = m_sessionID, m_man = this };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objects.Add(zdo);
        return zdo;
    }

    internal ZDO CreateZDO(ZNetView view)
    {
        ZDO zdo = CreateNewZDO(view.transform.position, ZNetView.GetPrefabName(view.gameObject).GetStableHashCode());
        zdo.m_view = view;
        return zdo;
    }

    /// <summary>Adds ZDOs of that prefab from index on, a batch per call; returns true once the whole list has been seen.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        const int batch = 64;
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(m_objects.Count, index + batch);
        for (; index < end; index++)
        {
            if (m_objects[index].GetPrefab() == hash) zdos.Add(m_objects[index]);
        }
        return index >= m_objects.Count;
    }

    /// <summary>Removes the ZDO and destroys its object.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objects.Remove(zdo)) return;
        ZNetView view = zdo.m_view;
        zdo.Invalidate();
        if (view != null)
        {
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    internal void RemoveZDO(ZDO zdo)
    {
        m_objects.Remove(zdo);
        zdo.Invalidate();
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While true, waking views make no ZDO (placement ghosts).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent;
    private ZDO m_zdo;

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateZDO(this);
        m_zdo.Persistent = m_persistent;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) m_zdo.m_man?.RemoveZDO(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Puts the prefab in m_prefabs and the name-hash table (no-op for entries already there).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        int hash = prefab.name.GetStableHashCode();
        if (!m_namedPrefabs.ContainsKey(hash)) m_namedPrefabs.Add(hash, prefab);
    }

    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());

    /// <summary>Looks in the name-hash table only, as the world save does.</summary>
    public GameObject GetPrefab(int hash) =>
        m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
}
