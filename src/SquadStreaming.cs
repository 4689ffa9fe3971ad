/*
 * In single player, keeps the zones around living recruits loaded and simulated even when they are
 * far from the player. Refresh builds a set of recruit records from saved ids, loaded agents and a
 * time-sliced scan of VS_Human records. It drops dead ones, collects the zones they occupy, and
 * has AreaFootprint prioritize cells within near simulation distance of those zones. The UpdateTTL
 * patch calls KeepTerrain, which pokes area zones to keep them alive and loads missing ones a few
 * at a time. The CreateObjects patch calls IncludeObjects, which moves objects in far area cells
 * into the near list and claims them. All state is static and is reset when the world or ZDOMan
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public static class SquadStreaming
{
    /// <summary>
    /// Cells to keep, rebuilt on each Refresh from the recruits' zones.
    /// </summary>
    private static readonly AreaFootprint area = new();
    /// <summary>
    /// Living recruit records keyed by id, pruned on each Refresh.
    /// </summary>
    private static readonly Dictionary<ZDOID, ZDO> members = new();
    private static readonly List<ZDOID> remove = new();
    private static readonly List<ZDO> scan = new();
    private static readonly List<ZDO> sectorObjects = new();
    private static readonly HashSet<ZDO> seen = new();
    private static readonly List<Vector2s> centers = new();
    private static readonly HashSet<Vector2s> centerSet = new();
    private static readonly List<AreaCell> occupied = new();
    private static readonly MethodInfo Poke =
        AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone");
    /// <summary>
    /// Used with FindSectorObjects to read the objects of one cell at a time.
    /// </summary>
    private static readonly SimulationDistance SingleSector = new(0, 0, true);
    private static long world;
    private static ZDOMan manager;
    private static float nextRefresh;
    private static float nextScan;
    private static float nextPump;
    private static float nextRetain;
    /// <summary>
    /// occupiedCursor and terrainCursor persist between calls, so each round-robin resumes where
    /// the last stopped.
    /// </summary>
    private static int occupiedCursor;
    /// <summary>
    /// Saved recruit ids with the world they came from, reapplied on each Refresh while that world
    /// is loaded.
    /// </summary>
    private static List<MapRecord> pendingSaved;
    private static long pendingWorld;
    /// <summary>
    /// scanIndex is the prefab scan's iterator; scanRead counts results in scan already checked, so
    /// one pass can span several refreshes.
    /// </summary>
    private static int scanIndex;
    private static int scanRead;
    private static int terrainCursor;

    public static bool Enabled => ZNet.instance && ZNet.IsSinglePlayer
                                  && Plugin.Instance
                                  && Plugin.Instance.KeepSquadAreas.Value
                                  && ZoneSystem.instance
                                  && ZoneSystem.instance.LocationsGenerated
                                  && ZDOMan.instance != null;

    /// <summary>
    /// A record counts as living when its prefab hash matches "VS_Human", it is flagged recruited,
    /// and its health is above 0; a missing health value reads as 1.
    /// </summary>
    private static bool Living(ZDO z) => z != null && z.IsValid()
        && z.GetPrefab() == "VS_Human".GetStableHashCode()
        && z.GetBool("vs_recruited", false) && z.GetFloat("health", 1f) > 0f;

    /// <summary>
    /// With clearPending false, saved records survive a world or manager switch and are applied
    /// once the new world matches.
    /// </summary>
    public static void Clear(bool clearPending = true)
    {
        if (clearPending) { pendingSaved = null; pendingWorld = 0L; }
        RegionReadiness.Clear();
        nextPump = nextRetain = 0f;
        occupiedCursor = 0;
        area.Clear();
        members.Clear();
        scan.Clear();
        centers.Clear();
        centerSet.Clear();
        occupied.Clear();
        remove.Clear();
        seen.Clear();
        terrainCursor = scanRead = scanIndex = 0;
        nextRefresh = nextScan = 0f;
        manager = null;
    }

    private static void Refresh()
    {
        if (!Enabled)
        {
            if (manager != null)
                Clear();
            return;
        }

        var worldUid = ZNet.instance.GetWorldUID();
        // A new ZDOMan or world makes every cached record stale, so all but the pending records is
        // reset.
        if (manager != ZDOMan.instance || world != worldUid)
        {
            Clear(false);
            manager = ZDOMan.instance;
            world = worldUid;
        }

        if (Time.unscaledTime < nextRefresh)
            return;
        // Everything below runs at most once every 0.2 s of unscaled time.
        nextRefresh = Time.unscaledTime + 0.2f;

        if (pendingSaved != null && pendingWorld == worldUid)
            foreach (var record in pendingSaved)
            {
                if (record == null)
                    continue;
                // Ids have two colon-separated parts; "12:34" gives ZDOID(12, 34), and anything
                // else is skipped.
                var split = (record.Id ?? "").Split(':');
                if (split.Length != 2 || !long.TryParse(split[0], out var id)
                                       || !uint.TryParse(split[1], out var uid))
                    continue;
                var saved = manager.GetZDO(new ZDOID(id, uid));
                if (Living(saved))
                    members[saved.m_uid] = saved;
            }

        // Loaded recruits.
        foreach (var agent in SquadAgent.All)
        {
            if (!agent || !agent.Recruited || agent.Body.IsDead())
                continue;
            var network = agent.GetComponent<ZNetView>();
            if (!network || !network.IsValid())
                continue;
            var zdo = network.GetZDO();
            members[zdo.m_uid] = zdo;
        }

        // Each pass makes up to 8 iterative calls and stops early after 3 ms. An unfinished pass
        // continues on the next Refresh from scanIndex, and a finished one schedules the next pass
        // 30 s later.
        if (Time.unscaledTime >= nextScan)
        {
            var complete = false;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            for (var chunks = 0; chunks < 8 && !complete; chunks++)
            {
                complete = manager.GetAllZDOsWithPrefabIterative("VS_Human", scan, ref scanIndex);
                if (timer.ElapsedMilliseconds >= 3L)
                    break;
            }

            while (scanRead < scan.Count)
            {
                if (Living(scan[scanRead]))
                    members[scan[scanRead].m_uid] = scan[scanRead];
                ++scanRead;
            }

            if (complete)
            {
                scanIndex = scanRead = 0;
                scan.Clear();
                nextScan = Time.unscaledTime + 30f;
            }
        }

        centers.Clear();
        centerSet.Clear();
        remove.Clear();
        // Dead entries are collected first and removed after the loop, since the dictionary cannot
        // change while it is enumerated.
        foreach (var item in members)
        {
            var zdo = manager.GetZDO(item.Key);
            if (!Living(zdo))
            {
                remove.Add(item.Key);
                continue;
            }

            var cell = ZoneSystem.GetZone(zdo.GetPosition());
            // centerSet drops duplicate zones; centers keeps first-seen order for KeepTerrain's
            // round-robin.
            if (centerSet.Add(cell))
                centers.Add(cell);
        }

        foreach (var id in remove)
            members.Remove(id);

        area.Clear();
        occupied.Clear();
        foreach (var center in centers)
            occupied.Add(new AreaCell(center.x, center.y));
        // The radius is at least 1 even when near simulation distance is 0.
        var radius = Mathf.Max(1, ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance);
        area.Prioritize(occupied, radius);
    }

    /// <summary>
    /// Reading this runs Refresh, so the answer reflects the latest roster.
    /// </summary>
    public static bool HasLivingAllies { get { Refresh(); return members.Count > 0; } }

    public static void RegisterSaved(List<MapRecord> records)
    {
        if (records == null)
            return;
        // Remembered even when the feature or world is not ready.
        pendingSaved = new List<MapRecord>(records);
        pendingWorld = ZNet.instance ? ZNet.instance.GetWorldUID() : 0L;
        if (!Enabled)
            return;
        Refresh();
        foreach (var record in records)
        {
            if (record == null || string.IsNullOrEmpty(record.Id))
                continue;
            var split = record.Id.Split(':');
            if (split.Length != 2 || !long.TryParse(split[0], out var id)
                                   || !uint.TryParse(split[1], out var uid))
                continue;
            var zdo = manager.GetZDO(new ZDOID(id, uid));
            if (Living(zdo))
                members[zdo.m_uid] = zdo;
        }

        // Forces the next Refresh to run at once instead of waiting out the 0.2 s gap.
        nextRefresh = 0f;
    }

    public static bool Contains(Vector3 position)
    {
        if (!Enabled)
            return false;
        Refresh();
        var cell = ZoneSystem.GetZone(position);
        return area.Contains(cell.x, cell.y);
    }

    public static void KeepTerrain(ZoneSystem zones)
    {
        if (!Enabled || !zones)
            return;
        Refresh();
        var count = area.Cells.Count;
        // Nothing to keep, or the last pump was under 0.05 s ago.
        if (count == 0 || Time.unscaledTime < nextPump)
            return;
        // Bounded terrain work per frame.
        nextPump = Time.unscaledTime + 0.05f;

        // Refresh held terrain TTLs at a bounded cadence.
        if (Time.unscaledTime >= nextRetain)
        {
            nextRetain = Time.unscaledTime + 0.8f;
            // Each loaded cell in the area is poked about every 0.8 s.
            foreach (var stored in area.Cells)
            {
                var cell = new Vector2s(stored.X, stored.Y);
                if (zones.IsZoneLoaded(cell))
                    Poke.Invoke(zones, new object[] { cell });
            }
        }

        // Recruits' own cells first, then the rest.
        var pokes = 0;
        var created = 0;
        // At most 4 unloaded cells are poked and at most one created per call, counting a true
        // result from Poke as created; recruits' own zones get the first share.
        for (var n = 0; n < centers.Count && pokes < 4 && created < 1; ++n)
        {
            if (occupiedCursor >= centers.Count)
                occupiedCursor = 0;
            var cell = centers[occupiedCursor++];
            if (!zones.IsZoneLoaded(cell))
            {
                ++pokes;
                if ((bool)Poke.Invoke(zones, new object[] { cell }))
                    ++created;
            }
        }
        // The cursor keeps covering the whole area while each frame stays small.
        for (var n = 0; n < count && pokes < 4 && created < 1; ++n)
        {
            // The cursor wraps, so over successive calls every area cell is reached even though
            // each call does little.
            if (terrainCursor >= count)
                terrainCursor = 0;
            var stored = area.Cells[terrainCursor++];
            var cell = new Vector2s(stored.X, stored.Y);
            if (!zones.IsZoneLoaded(cell))
            {
                ++pokes;
                if ((bool)Poke.Invoke(zones, new object[] { cell }))
                    ++created;
            }
        }
    }

    public static void IncludeObjects(List<ZDO> near, List<ZDO> distant)
    {
        if (!Enabled)
            return;
        Refresh();
        var reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        var distance = ZNet.instance.GetSyncedSimulationDistance();
        var anyFar = false;
        // A single cell outside native range is enough to need the slower pass below.
        foreach (var stored in area.Cells)
        {
            if (!NativeNear(new Vector2s(stored.X, stored.Y), reference, distance))
            {
                anyFar = true;
                break;
            }
        }

        // Fast path: no area cell beyond native range, so there is nothing to add.
        if (!anyFar)
            return;
        // seen starts with the near list, so no object is added twice.
        seen.Clear();
        foreach (var zdo in near)
            seen.Add(zdo);
        foreach (var stored in area.Cells)
        {
            var cell = new Vector2s(stored.X, stored.Y);
            if (NativeNear(cell, reference, distance))
                continue;
            sectorObjects.Clear();
            manager.FindSectorObjects(cell, SingleSector, sectorObjects, null);
            foreach (var zdo in sectorObjects)
            {
                // Each far object not owned by this session is claimed by it before it joins the
                // near list.
                if (!zdo.IsOwner())
                    zdo.SetOwner(ZDOMan.GetSessionID());
                if (seen.Add(zdo))
                    near.Add(zdo);
            }
        }

        // Objects taken into the near list leave the distant one.
        if (distant != null)
            distant.RemoveAll(z => seen.Contains(z));
        seen.Clear();
        sectorObjects.Clear();
    }

    /// <summary>
    /// A square test comes first: with radius 2 and reference (0,0), cell (3,1) is outside. Inside
    /// the square, classic distance counts the cell as near; otherwise ZonesWithinRadius decides.
    /// </summary>
    private static bool NativeNear(Vector2s cell, Vector2s reference, SimulationDistance distance)
    {
        var radius = distance.NearSimulationDistance;
        if (Math.Abs(cell.x - reference.x) > radius || Math.Abs(cell.y - reference.y) > radius)
            return false;
        return distance.IsClassic
               || ZoneSystem.instance.ZonesWithinRadius(reference, cell, radius, false);
    }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.UpdateTTL))]
internal static class SquadTerrainRetention
{
    static void Prefix(ZoneSystem __instance) => SquadStreaming.KeepTerrain(__instance);
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
internal static class SquadObjectRetention
{
    static void Prefix(List<ZDO> __0, List<ZDO> __1) => SquadStreaming.IncludeObjects(__0, __1);
}
