// Stand-in for the game (Valheim's assembly): ZNetView (an object's link to its ZDO) and ZNetScene (prefab registry, live instances)
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set by ZNetScene while it instantiates an object for an existing ZDO.
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;

    // Both are tied to this component's instance id, so a copied field on a clone is never taken
    // for the clone's own.
    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private int m_zdoFor;
    [NonSerialized] private Dictionary<int, ZRpcHandler> m_functions;
    [NonSerialized] private int m_functionsFor;
    [NonSerialized] internal bool m_syncTransform;

    private ZDO Zdo => m_zdoFor == GetInstanceID() ? m_zdo : null;

    private void Awake()
    {
        if (Zdo != null) return;
        ZDO given = s_initZDO;
        s_initZDO = null;
        if (given == null)
        {
            if (ZDOMan.instance == null) return;
            given = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            given.Persistent = m_persistent;
            given.Distant = m_distant;
            given.SetRotation(transform.rotation);
        }
        Bind(given);
    }

    internal void Bind(ZDO zdo)
    {
        m_zdo = zdo;
        m_zdoFor = GetInstanceID();
        m_syncTransform = GetComponent<Character>() != null || GetComponent<Rigidbody>() != null;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    internal void ResetZDO()
    {
        m_zdo = null;
        m_zdoFor = 0;
    }

    // A non-persistent object's ZDO lives only as long as its owner keeps the object.
    private void OnDestroy()
    {
        ZDO zdo = Zdo;
        if (zdo == null) return;
        ResetZDO();
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(zdo, this);
        if (zdo.IsValid() && !zdo.Persistent && zdo.IsOwner() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    public ZDO GetZDO() => Zdo;

    public bool IsValid()
    {
        ZDO zdo = Zdo;
        return zdo != null && zdo.IsValid();
    }

    public bool IsOwner() => IsValid() && Zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !Zdo.IsOwner()) Zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => AddHandler(name, new ZRpcHandler0(f));
    public void Register<T>(string name, Action<long, T> f) => AddHandler(name, new ZRpcHandler1<T>(f));

    private void AddHandler(string name, ZRpcHandler handler)
    {
        if (m_functions == null || m_functionsFor != GetInstanceID())
        {
            m_functions = new Dictionary<int, ZRpcHandler>();
            m_functionsFor = GetInstanceID();
        }
        m_functions[name.GetStableHashCode()] = handler;
    }

    // Runs the handler on every instance of this ZDO that the target reaches; in one process that
    // is the local instance, the sender's own included.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Route(targetID, Zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, int hash, ZPackage pkg)
    {
        if (m_functions == null || m_functionsFor != GetInstanceID()) return;
        if (m_functions.TryGetValue(hash, out ZRpcHandler handler)) handler.Invoke(sender, pkg);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZNetView> m_synced = new List<ZNetView>();
    private readonly HashSet<ZDOID> m_failed = new HashSet<ZDOID>();
    private readonly List<ZDO> m_scratch = new List<ZDO>();
    private readonly List<ZDO> m_distantScratch = new List<ZDO>();
    private int m_indexedCount = -1;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        int count = m_prefabs.Count + m_nonNetViewPrefabs.Count;
        if (count != m_indexedCount)
        {
            m_indexedCount = count;
            foreach (GameObject go in m_prefabs) Index(go);
            foreach (GameObject go in m_nonNetViewPrefabs) Index(go);
        }
        return m_namedPrefabs.TryGetValue(hash, out GameObject found) && found != null ? found : null;
    }

    private void Index(GameObject go)
    {
        if (go == null) return;
        int hash = go.name.GetStableHashCode();
        if (!m_namedPrefabs.TryGetValue(hash, out GameObject had) || had == null) m_namedPrefabs[hash] = go;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;

    // The zone is loaded and every object filed around it has been instantiated.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZoneSystem.instance == null || ZDOMan.instance == null) return false;
        if (!ZoneSystem.instance.IsZoneLoaded(point)) return false;
        Vector2s centre = ZoneSystem.GetZone(point);
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                HashSet<ZDO> set = ZDOMan.instance.GetSectorObjects(new Vector2s(centre.x + dx, centre.y + dy));
                if (set == null) continue;
                foreach (ZDO zdo in set)
                {
                    if (!HaveInstance(zdo) && !m_failed.Contains(zdo.m_uid) && GetPrefab(zdo.GetPrefab()) != null) return false;
                }
            }
        }
        return true;
    }

    // Removes the object; its ZDO goes too when this process owns it.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            RemoveInstance(zdo, view);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
        if (view.m_syncTransform) m_synced.Add(view);
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView had) && ReferenceEquals(had, view)) m_instances.Remove(zdo);
        m_synced.Remove(view);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        m_synced.Remove(view);
        if (view == null) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    // Instantiates the ZDO's prefab without making a new ZDO.
    internal GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        GameObject go;
        ZNetView.s_initZDO = zdo;
        try
        {
            go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        catch (Exception e)
        {
            ZNetView.s_initZDO = null;
            m_failed.Add(zdo.m_uid);
            System.Console.WriteLine("ZNetScene: failed to create " + prefab.name + " for ZDO " + zdo.m_uid + ": " + e);
            return null;
        }
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (ZNetView.s_initZDO == zdo)
        {
            ZNetView.s_initZDO = null;
            if (view != null) view.Bind(zdo);
        }
        if (view == null || view.GetZDO() != zdo)
        {
            // A prefab without a view of its own can never stand for the ZDO.
            m_failed.Add(zdo.m_uid);
        }
        return go;
    }

    // Around each reference position whose zone has loaded, the objects the sector query returns
    // (near and distant rings) are instantiated.
    private void Update()
    {
        // Objects are only created here. The game's ZNetScene also destroys the instances whose
        // ZDOs have left the active area around the players. This stub never does that, so an
        // object it creates stays until something else destroys it.
        if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNet.instance == null) return;
        SimulationDistance sd = ZNet.instance.GetSyncedSimulationDistance();
        foreach (Vector3 refPos in ZoneSystem.instance.ReferencePositions())
        {
            Vector2s centre = ZoneSystem.GetZone(refPos);
            if (!ZoneSystem.instance.IsZoneLoaded(centre)) continue;
            m_scratch.Clear();
            m_distantScratch.Clear();
            ZDOMan.instance.FindSectorObjects(centre, sd, m_scratch, m_distantScratch);
            m_scratch.AddRange(m_distantScratch);
            foreach (ZDO zdo in m_scratch)
            {
                if (zdo.IsValid() && !HaveInstance(zdo) && !m_failed.Contains(zdo.m_uid)) CreateObject(zdo);
            }
        }
    }

    // Moving objects (characters, rigidbodies) carry their position into their ZDO, as the game's
    // transform sync does for the owner.
    private void LateUpdate()
    {
        for (int i = m_synced.Count - 1; i >= 0; i--)
        {
            ZNetView view = m_synced[i];
            if (view == null)
            {
                m_synced.RemoveAt(i);
                continue;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) continue;
            Vector3 pos = view.transform.position;
            if (pos != zdo.GetPosition()) zdo.SetPosition(pos);
            zdo.SetRotation(view.transform.rotation);
        }
    }
}
