// Stand-in for the game's ZoneSystem class (host): 64 m zones loaded around the reference point, ground height, global keys and locations.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea;
        public int m_quantity;
        public string m_group = "";
        public string m_groupMax = "";
        public string m_altBiomeParent = "";
        public float m_minDistanceFromSimilar;
        public float m_maxDistanceFromSimilar;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minDistanceFromCenter;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius;
        public bool m_iconAlways;
        public bool m_iconPlaced;

        public int Hash
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => m_prefab.m_assetID.IsValid ? m_prefab.m_assetID.GetHashCode() : m_prefabName.GetStableHashCode();
        }
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
        public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; }
    }

    private class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_zoneTTL = 4f;
    public int m_locationAttemptsPerInstance = 200;
    public GameObject m_zonePrefab;
    public bool m_createTerrain = true;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public bool LocationsGenerated { get; private set; }

    private void Awake() => instance = this;

    private void Start()
    {
        SetupLocations();
        GenerateLocations();
    }

    private void OnDestroy()
    {
        foreach (var zone in m_zones.Values) if (zone.m_root) Destroy(zone.m_root);
        m_zones.Clear();
        if (instance == this) instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        m_locationsByHash.Clear();
        foreach (var location in m_locations) if (location != null) m_locationsByHash[location.Hash] = location;
    }

    // Runs every enabled location's generator to the end, then marks the world's locations as generated.
    public void GenerateLocations()
    {
        var watch = Stopwatch.StartNew();
        var package = new ZPackage();
        foreach (var location in m_locations.ToArray())
        {
            if (location == null || !location.m_enable || location.m_quantity <= 0) continue;
            var run = GenerateLocationsTimeSliced(location, watch, package);
            // The loop drains the generator in one go, so its yield after 10 ms never hands
            // control back to a frame and LocationsGenerated is already true when Start returns.
            // The game instead runs this time-sliced generator as a coroutine spread over several
            // frames.
            while (run.MoveNext()) { }
        }
        LocationsGenerated = true;
    }

    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        var random = new System.Random(unchecked(location.m_name.GetStableHashCode() + (WorldGenerator.instance?.m_seed ?? 0)));
        float radius = WorldGenerator.instance != null ? WorldGenerator.instance.m_worldRadius : 10000f;
        int attempts = location.m_quantity * m_locationAttemptsPerInstance;
        float inner = Mathf.Max(location.m_minDistanceFromCenter, location.m_minDistance);
        float outer = location.m_maxDistance > 0f ? Mathf.Min(location.m_maxDistance, radius) : radius;
        int placed = CountNrOfLocation(location);
        for (int attempt = 0; attempt < attempts && placed < location.m_quantity && inner <= outer; attempt++)
        {
            if (timeSliceStopwatch != null && timeSliceStopwatch.ElapsedMilliseconds > 10) { yield return null; timeSliceStopwatch.Restart(); }
            float angle = (float)random.NextDouble() * Mathf.PI * 2f, distance = Mathf.Lerp(inner, outer, (float)random.NextDouble());
            Vector3 point = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            var zone = GetZone(point);
            if (m_locationInstances.ContainsKey(zone)) continue;
            if (WorldGenerator.instance != null)
            {
                var biome = WorldGenerator.instance.GetBiome(point);
                if ((location.m_biome & biome) == 0) continue;
                point.y = WorldGenerator.instance.GetHeight(point.x, point.z);
                float altitude = point.y - m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;
                WorldGenerator.instance.GetTerrainDelta(point, location.m_exteriorRadius, out float delta, out _);
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) continue;
            }
            if (location.m_minDistanceFromSimilar > 0f && HaveSimilarNear(location, point, location.m_minDistanceFromSimilar)) continue;
            RegisterLocation(location, point, false);
            placed++;
        }
        iterationsPkg?.Write(location.m_name);
    }

    private bool HaveSimilarNear(ZoneLocation location, Vector3 point, float distance)
    {
        foreach (var other in m_locationInstances.Values)
        {
            bool similar = other.m_location == location || (!string.IsNullOrEmpty(location.m_group) && other.m_location.m_group == location.m_group);
            if (similar && Vector3.Distance(other.m_position, point) < distance) return true;
        }
        return false;
    }

    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool placed)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = placed };
    }

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int CountNrOfLocation(ZoneLocation location)
    {
        int count = 0;
        foreach (var instance in m_locationInstances.Values)
            if (instance.m_location == location || instance.m_location.m_prefab.m_assetID.IsValid && instance.m_location.m_prefab.m_assetID.Equals(location.m_prefab.m_assetID)) count++;
        return count;
    }

    // Places the reserved location of a zone when the zone is created: its prefab is spawned and its area recorded as cleared.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out var location) || location.m_placed) return;
        var reference = location.m_location.m_prefab;
        reference.Load();
        var prefab = reference.Asset;
        if (prefab) UnityEngine.Object.Instantiate(prefab, location.m_position, Quaternion.identity);
        reference.Release();
        location.m_placed = true;
        m_locationInstances[zoneID] = location;
        clearAreas.Add(new ClearArea(location.m_position, location.m_location.m_exteriorRadius));
    }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsZoneReadyForType(Vector2s zoneID, ZDO.ObjectType type) => IsZoneLoaded(zoneID);

    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool inclusive)
    {
        int dx = a.x - b.x, dy = a.y - b.y;
        float limit = inclusive ? radius + 0.5f : radius;
        return dx * dx + dy * dy <= limit * limit;
    }

    // Loads the zone (or renews its time to live). Returns true when the zone was created by this call.
    public bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out var zone)) { zone.m_ttl = 0f; return false; }
        zone = new ZoneData();
        Vector3 center = GetZonePos(zoneID);
        if (WorldGenerator.instance != null) center.y = WorldGenerator.instance.GetHeight(center.x, center.z);
        if (m_zonePrefab) zone.m_root = UnityEngine.Object.Instantiate(m_zonePrefab, GetZonePos(zoneID), Quaternion.identity);
        else if (m_createTerrain)
        {
            zone.m_root = new GameObject("Zone " + zoneID);
            zone.m_root.transform.position = GetZonePos(zoneID);
            zone.m_root.AddComponent<Heightmap>();
        }
        m_zones[zoneID] = zone;
        var clearAreas = new List<ClearArea>();
        PlaceLocations(zoneID, center, zone.m_root ? zone.m_root.transform : null, zone.m_root ? zone.m_root.GetComponentInChildren<Heightmap>() : null, clearAreas);
        return true;
    }

    private void Update()
    {
        if (!ZNet.instance) return;
        var center = GetZone(ZNet.instance.GetReferencePosition());
        int area = ZNet.instance.m_activeArea;
        for (int y = center.y - area; y <= center.y + area; y++)
            for (int x = center.x - area; x <= center.x + area; x++)
                PokeLocalZone(new Vector2s(x, y));
        UpdateTTL(Time.deltaTime);
    }

    // Zones not poked for m_zoneTTL seconds are unloaded.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateTTL(float dt)
    {
        var expired = new List<Vector2s>();
        foreach (var pair in m_zones)
        {
            pair.Value.m_ttl += dt;
            if (pair.Value.m_ttl > m_zoneTTL) expired.Add(pair.Key);
        }
        foreach (var id in expired)
        {
            if (m_zones[id].m_root) Destroy(m_zones[id].m_root);
            m_zones.Remove(id);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetGroundHeight(Vector3 p) => GroundHeight(p, out float height) ? height : p.y;
    public bool GetGroundHeight(Vector3 p, out float height) => GroundHeight(p, out height);

    private static bool GroundHeight(Vector3 p, out float height)
    {
        if (Physics.Raycast(new Vector3(p.x, p.y + 2000f, p.z), Vector3.down, out RaycastHit hit, 4000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        var map = Heightmap.FindHeightmap(p);
        if (map && map.GetWorldHeight(p, out height)) return true;
        height = p.y;
        return false;
    }

    public bool GetSolidHeight(Vector3 p, out float height)
    {
        if (Physics.Raycast(new Vector3(p.x, p.y + 2000f, p.z), Vector3.down, out RaycastHit hit, 4000f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        return GroundHeight(p, out height);
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);
}
