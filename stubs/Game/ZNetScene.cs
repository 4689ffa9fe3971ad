// Stand-in for the game's ZNetScene class (host): the prefab registry and the live instances of ZDOs near the reference point.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (var prefab in m_nonNetViewPrefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        Shutdown();
        if (instance == this) instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var view in new List<ZNetView>(m_instances.Values)) if (view) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
        m_instances.Clear();
    }

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out var stored) && stored == view) m_instances.Remove(zdo); }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var view)) return;
        m_instances.Remove(zdo);
        if (view) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab ? prefab : null;
    public int GetPrefabHash(GameObject go) => ZNetView.GetPrefabName(go).GetStableHashCode();
    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;
    public bool HaveInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view;

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;

    // Destroying a networked object also removes its ZDO when this session owns it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        if (!go) return;
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point)
    {
        var zones = ZoneSystem.instance;
        if (!zones || !zones.IsZoneLoaded(point) || ZDOMan.instance == null) return false;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, true), near);
        foreach (var zdo in near) if (IsPrefabZDOValid(zdo) && !HaveInstance(zdo)) return false;
        return true;
    }

    public bool InActiveArea(Vector3 point) => ZNet.instance && PointInsideActiveArea(ZNet.instance.GetReferencePosition(), point);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool PointInsideActiveArea(Vector3 refPoint, Vector3 point)
    {
        int radius = ZNet.instance ? ZNet.instance.m_activeArea : 2;
        Vector2s a = ZoneSystem.GetZone(refPoint), b = ZoneSystem.GetZone(point);
        return Math.Abs(a.x - b.x) <= radius && Math.Abs(a.y - b.y) <= radius;
    }

    private void Update()
    {
        if (ZDOMan.instance == null || !ZNet.instance) return;
        // Owned live objects write their transform into their ZDO, as the game's sync components do.
        foreach (var pair in m_instances)
            if (pair.Value && pair.Key.IsOwner()) { pair.Key.SetPosition(pair.Value.transform.position); pair.Key.SetRotation(pair.Value.transform.rotation); }
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    // Instantiates the registered prefab of every listed ZDO that has no live object yet and whose zone is ready.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // This stub instantiates every pending near and distant object in the same frame. The game
        // caps how many objects it creates per frame.
        foreach (var list in new[] { currentNearObjects, currentDistantObjects })
        {
            if (list == null) continue;
            foreach (var zdo in list.ToArray())
            {
                if (!zdo.IsValid() || HaveInstance(zdo)) continue;
                if (ZoneSystem.instance && !ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
                CreateObject(zdo);
            }
        }
    }

    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!HaveInstance(zdo)) { ZDOMan.instance.DestroyZDO(zdo); if (go) UnityEngine.Object.Destroy(go); return null; }
            return go;
        }
        finally { ZNetView.m_initZDO = null; }
    }

    // Live objects whose ZDO left both lists are unloaded; their ZDO stays for later.
    private void RemoveObjects(List<ZDO> near, List<ZDO> distant)
    {
        var keep = new HashSet<ZDO>(near);
        keep.UnionWith(distant);
        m_tempRemoved.Clear();
        foreach (var pair in m_instances) if (!keep.Contains(pair.Key) && pair.Key.IsValid()) m_tempRemoved.Add(pair.Value);
        foreach (var view in m_tempRemoved)
        {
            if (!view) continue;
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
