// Stand-in for the game's network and world layer: ZNet (server or client by a setting), ZDOs
// that keep their values, ZNetViews whose RPCs are delivered in this process, the ZNetScene
// that holds the prefabs and creates/destroys the objects of the ZDOs, and Game, which spawns
// the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// ZDOs live in one ZDOMan table for the process. A ZNetView takes the ZDO that
/// ZNetScene.CreateObject parks in m_initZDO for the duration of Instantiate, or otherwise makes a
/// new one, and then enters itself in ZNetScene.m_instances. Each ZNetScene update creates objects
/// for ZDOs that have none, and destroys objects whose ZDO has left the table.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The setting: WH_ROLE=client makes this process a client; anything else a server.</summary>
    public bool m_isServer = Environment.GetEnvironmentVariable("WH_ROLE") != "client";
    public string m_hostName = "127.0.0.1";
    public readonly List<ZNetPeer> m_peers = new();
    public readonly List<string> m_adminList = new();
    /// <summary>The players of the session, as the network lists them; another machine's player is added by the caller.</summary>
    public readonly List<PlayerInfo> m_players = new();

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        if (m_isServer) ZInProcessSocket.Listen();
    }

    /// <summary>A client joins the server once the world is up.</summary>
    public void Start()
    {
        if (!m_isServer) ZInProcessSocket.Connect();
    }

    public bool IsServer() => m_isServer;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => IsServer() || IsAdmin(m_hostName);
    public List<PlayerInfo> GetPlayerList() => m_players;
}

public struct CrossNetworkUserInfo
{
    public Splatform.PlatformUserID m_id;
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public string m_playerName;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None => default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDOMan
{
    public static ZDOMan instance = new();
    /// <summary>
    /// This is fixed at 1 in every process here, unlike the game, which generates a unique id for
    /// each session. So the ZDOIDs and ownership of a server and a client both start from the same
    /// session id.
    /// </summary>
    public long m_sessionID = 1;
    private uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash) { m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

/// <summary>The values of one networked object, keyed by the hash of their name.</summary>
public class ZDO
{
    public readonly ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public long m_owner;
    public uint DataRevision { get; private set; }
    private readonly Dictionary<int, object> m_values = new();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }

    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.instance.m_sessionID;
    public void IncreaseDataRevision() => DataRevision++;
}

public static class ZDOVars
{
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_haveSaddle = "HaveSaddle".GetStableHashCode();
}

/// <summary>A networked object: its ZDO, and RPCs that are delivered to the handlers registered in this process.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new();

    // Private in the game, and looked up so by the plug-in: it stays private here.
    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.m_sessionID); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Every process that has this object runs the handler; here that is this one, the sender being this session.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        HandleRPC(ZDOMan.instance.m_sessionID, method, parameters);

    /// <summary>An RPC arriving from another peer.</summary>
    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out Delegate f)) return;
        f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> m_triggers = new();

    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
        GetComponentInChildren<Animator>()?.SetTrigger(name);
    }

    public bool IsOwner() => GetComponent<ZNetView>()?.IsOwner() ?? false;
}

/// <summary>The prefabs of the game and its plug-ins, and the live objects of the ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void Update() => CreateDestroyObjects();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        Object.Destroy(go);
    }

    /// <summary>Creates the objects of ZDOs that have none (an object unloaded comes back), then removes what is out of range.</summary>
    public void CreateDestroyObjects()
    {
        // Every ZDO in ZDOMan counts as near and none as distant, unlike the game, which sorts
        // them by distance from the reference position. So no object is removed for range here:
        // one is removed only when its ZDO has been destroyed and has left the table.
        var near = ZDOMan.instance.m_objectsByID.Values.ToList();
        var distant = new List<ZDO>();
        foreach (ZDO zdo in near)
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
        RemoveObjects(near, distant);
    }

    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDOID>(currentNearObjects.Concat(currentDistantObjects).Select(z => z.m_uid));
        foreach (var pair in m_instances.ToList())
        {
            if (pair.Value.gameObject == null) throw new NullReferenceException("ZNetScene instance without object");
            if (!keep.Contains(pair.Key.m_uid)) { m_instances.Remove(pair.Key); Object.Destroy(pair.Value.gameObject); }
        }
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.m_position, Quaternion.identity);
        ZNetView.m_initZDO = null;
        return go;
    }
}

/// <summary>Spawns the local player: the first time at the start, afterwards on request.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint = Vector3.zero;
    private bool m_firstSpawn = true;
    private bool m_requestRespawn;
    private float m_respawnTime;

    public void Awake() => instance = this;

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnTime = UnityEngine.Time.time + delay;
    }

    public void Update()
    {
        if (!m_requestRespawn || UnityEngine.Time.time < m_respawnTime) return;
        m_requestRespawn = false;
        SpawnPlayer(m_spawnPoint);
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer;
        GameObject go = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        m_firstSpawn = false;
        return go.GetComponent<Player>();
    }
}
