// Stand-in for Valheim's networking (ZNet, ZDO store, ZNetView, ZNetScene, routed RPCs); single player, no sockets.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

/// <summary>The network session. This machine is the server and owns every ZDO.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Always empty: single player has no remote peers.
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    /// <summary>Network time; the same as game time here.</summary>
    public double GetTimeSeconds()
    {
        return Time.time;
    }
}

/// <summary>A connected remote player.</summary>
public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

/// <summary>Identifies a ZDO: the creating session and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(UserID, ID);
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

/// <summary>A networked object's data: prefab, position, owner and named values of any type.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly long m_owner;

    public ZDO(ZDOID id, Vector3 position, int prefab, long owner)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, ZDOID value) => m_values[name] = value;

    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);

    private T Get<T>(string name, T defaultValue)
    {
        return m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

/// <summary>Holds every ZDO of the session by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    /// <summary>This machine's session id (never 0, which means "nobody"/"everybody").</summary>
    public static long GetSessionID() => 1L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(GetSessionID(), m_nextUid++), position, prefabHash, GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Sends a ZDO to the peers at once; with no peers there is nothing to send.</summary>
    public void ForceSendZDO(ZDOID id)
    {
    }
}

/// <summary>Named RPC handlers; arguments travel as an object array and are handed over as they are.</summary>
internal sealed class RpcTable
{
    private readonly Dictionary<int, Delegate> m_handlers = new Dictionary<int, Delegate>();

    public void Register(string name, Delegate handler)
    {
        m_handlers[name.GetStableHashCode()] = handler;
    }

    public void Invoke(long sender, string name, object[] parameters)
    {
        if (!m_handlers.TryGetValue(name.GetStableHashCode(), out Delegate handler)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            // A package is read from the start by its receiver, as a fresh copy off the wire would be.
            args[i + 1] = parameters[i] is ZPackage pkg ? new ZPackage(pkg) : parameters[i];
        }
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

/// <summary>RPCs routed through the server; targets 0 (everybody) and this session run the local handler.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly RpcTable m_functions = new RpcTable();

    public void Register<T>(string name, Action<long, T> f) => m_functions.Register(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Register(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Register(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions.Register(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
        {
            m_functions.Invoke(ZDOMan.GetSessionID(), methodName, parameters);
        }
    }
}

/// <summary>Serialised RPC payload: written values are read back in the same order.</summary>
public class ZPackage
{
    private readonly List<object> m_items;
    private int m_read;

    public ZPackage()
    {
        m_items = new List<object>();
    }

    internal ZPackage(ZPackage other)
    {
        m_items = new List<object>(other.m_items);
    }

    public void Write(int data) => m_items.Add(data);
    public void Write(float data) => m_items.Add(data);
    public void Write(Vector3 data) => m_items.Add(data);

    public int ReadInt() => (int)m_items[m_read++];
    public float ReadSingle() => (float)m_items[m_read++];
    public Vector3 ReadVector3() => (Vector3)m_items[m_read++];
}

/// <summary>The networked part of a GameObject: binds it to a ZDO and carries its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene.CreateObject so the next Awake adopts an existing ZDO.</summary>
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent = true;

    private ZDO m_zdo;
    private readonly RpcTable m_functions = new RpcTable();

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null && ZNetScene.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    internal void ResetZDO() => m_zdo = null;

    public void Register<T>(string name, Action<long, T> f) => m_functions.Register(name, f);

    /// <summary>Calls the RPC on the owner, which is always this machine.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) m_functions.Invoke(ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        ZNetScene.Remove(gameObject);
    }
}

/// <summary>Syncs a transform over the network; nothing to sync in single player.</summary>
public class ZSyncTransform : MonoBehaviour
{
}

/// <summary>The scene's prefab table and its live networked instances.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Content.Prefabs())
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    /// <summary>Leaving the world: every networked instance and its ZDO goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            ZDOMan.instance?.DestroyZDO(kv.Key);
            if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
        }
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        RemoveObjects();
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object together with its ZDO; plain objects are just destroyed.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Destroys through the scene (ZDO included), or plainly when no world is loaded.</summary>
    internal static void Remove(GameObject go)
    {
        if (instance != null) instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }

    /// <summary>Builds the object of a ZDO that has none yet (a ZDO received or loaded).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        return go;
    }

    /// <summary>
    /// Drops instances whose object was destroyed without ZNetScene.Destroy (their ZDO goes too).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects()
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null) m_tempRemoved.Add(kv.Key);
        }
        foreach (ZDO zdo in m_tempRemoved)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        m_tempRemoved.Clear();
    }
}
