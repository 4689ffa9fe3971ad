// Stand-in for the game's ZDOMan class (host): owns every ZDO of the single-player world in memory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        if (id.UserID == s_sessionID && id.ID >= m_nextUid) m_nextUid = id.ID + 1;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.TryGetValue(zdo.m_uid, out var stored) || stored != zdo) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_destroyed = true;
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    /// <summary>
    /// This stub only bumps DataRevision, because there are no peers to send the ZDO to.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { var zdo = GetZDO(id); if (zdo != null) zdo.DataRevision++; }

    // A session owns the objects in its own active area; in single player that is the area around the reference point.
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        // This stub knows only its own session and answers false for any other uid. The game's
        // ZDOMan checks the other peer's own reference position.
        if (uid != s_sessionID || !ZNet.instance) return false;
        var center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        var zone = ZoneSystem.GetZone(point);
        int radius = ZNet.instance.m_activeArea;
        return Math.Abs(zone.x - center.x) <= radius && Math.Abs(zone.y - center.y) <= radius;
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.NearSimulationDistance;
        int far = near + distance.FarSimulationDistance;
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = zdo.GetSector();
            int dx = Math.Abs(zone.x - sector.x), dy = Math.Abs(zone.y - sector.y);
            bool inNear = dx <= near && dy <= near && (distance.IsClassic || ZoneSystem.instance == null || ZoneSystem.instance.ZonesWithinRadius(sector, zone, near, false));
            if (inNear) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && zdo.Distant && dx <= far && dy <= far) distantSectorObjects.Add(zdo);
        }
    }

    // Walks the ZDOs in id order, a batch per call; returns true once every ZDO has been visited.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        all.Sort((a, b) => a.m_uid.UserID != b.m_uid.UserID ? a.m_uid.UserID.CompareTo(b.m_uid.UserID) : a.m_uid.ID.CompareTo(b.m_uid.ID));
        int end = Math.Min(all.Count, index + 400);
        for (; index < end; index++) if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);
}
