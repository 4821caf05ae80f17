// Stand-in for Valheim's networked objects, for one local peer: ZDOID, ZDO (an object's shared
// data), ZDOMan (creates and destroys ZDOs), ZNetScene (prefabs and the ZDO -> ZNetView instance
// table, pruned each frame by RemoveObjects), ZNetView and ZRoutedRpc (routed calls, dispatched
// locally). Own code written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();

    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public ZDOID m_uid;

    private long m_owner;

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    /// <summary>Whether the object is kept when the world is saved.</summary>
    public bool Persistent { get; set; } = true;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public partial class ZDOMan
{
    /// <summary>This peer's id; every ZDO made here is owned by it.</summary>
    private const long SessionID = 1L;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan()
    {
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => SessionID;

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO(new ZDOID(SessionID, m_nextUid++));
        zdo.SetOwner(SessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Destroys a ZDO this peer owns; others are left alone.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner())
        {
            return;
        }

        m_objectsByID.Remove(zdo.m_uid);
    }

    public int GetObjectCount() => m_objectsByID.Count;

    /// <summary>Every live ZDO (the stand-in world is one sector, all of it near the player).</summary>
    public void GetAllObjects(List<ZDO> objects)
    {
        objects.AddRange(m_objectsByID.Values);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }

        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.GetAllObjects(m_tempCurrentObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab != null && prefab.name.GetStableHashCode() == hash);

    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;

    /// <summary>Destroys a networked object: its instance entry and ZDO go first, then the object.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null && zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Removes the instances whose ZDO is in neither list. Like the game, it fails with a null
    /// reference on a null ZDO in the lists or on an entry whose view was destroyed behind the
    /// scene's back.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        HashSet<ZDOID> current = new HashSet<ZDOID>();
        foreach (ZDO zdo in currentNearObjects)
        {
            current.Add(zdo.m_uid);
        }

        foreach (ZDO zdo in currentDistantObjects)
        {
            current.Add(zdo.m_uid);
        }

        List<KeyValuePair<ZDO, ZNetView>> removed = new List<KeyValuePair<ZDO, ZNetView>>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null)
            {
                throw new NullReferenceException("ZNetScene instance " + pair.Key.m_uid + " refers to a destroyed ZNetView.");
            }

            if (!current.Contains(pair.Key.m_uid))
            {
                removed.Add(pair);
            }
        }

        foreach (KeyValuePair<ZDO, ZNetView> pair in removed)
        {
            m_instances.Remove(pair.Key);
            pair.Value.ResetZDO();
            UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
    }
}

public partial class ZNetView : MonoBehaviour
{
    /// <summary>While set, new views make no ZDO (used when cloning templates).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent = true;

    private ZDO m_zdo;

    /// <summary>Makes the object's ZDO and registers the view in the network scene.</summary>
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }

        m_zdo = ZDOMan.instance.CreateNewZDO();
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    /// <summary>The view lets go of its ZDO; the scene's instance entry is not touched.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO()
    {
        m_zdo = null;
    }

    /// <summary>An object's prefab name: its name without the clone suffix.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string name = go != null ? go.name : string.Empty;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public partial class ZRoutedRpc
{
    /// <summary>The target that reaches every peer.</summary>
    public const long Everybody = 0L;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public static ZRoutedRpc instance { get; private set; }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    /// <summary>Calls the named function on the target peer; here only this peer exists, so it runs at once when the target is this peer or everybody.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID())
        {
            return;
        }

        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate function))
        {
            return;
        }

        object[] arguments = new object[parameters.Length + 1];
        arguments[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, arguments, 1, parameters.Length);
        function.DynamicInvoke(arguments);
    }

    private void Add(string name, Delegate function)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash))
        {
            throw new InvalidOperationException("Routed RPC already registered: " + name);
        }

        m_functions.Add(hash, function);
    }
}
