// Stand-in for the game's SpawnSystem class (host): spawns creatures in its zone around nearby players, by interval, chance and limits kept per entry in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
    }

    public static List<Player> m_tempNearPlayers = new List<Player>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelUpChance = 10f;
    public Heightmap m_heightmap;
    private ZNetView m_nview;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_heightmap = Heightmap.FindHeightmap(transform.position);
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 4f) return;
        m_timer = 0f;
        UpdateSpawning();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        m_tempNearPlayers.Clear();
        // Only the local player is gathered in this stub, so other players in the zone neither
        // trigger spawns nor count in the distance checks; the game's class gathers every player
        // inside the zone.
        if (Player.m_localPlayer && InsideZone(Player.m_localPlayer.transform.position)) m_tempNearPlayers.Add(Player.m_localPlayer);
        if (m_tempNearPlayers.Count == 0) return;
        DateTime time = ZNet.instance.GetTime();
        foreach (var list in m_spawnLists) if (list) UpdateSpawnList(list.m_spawners, time, false, "b_");
    }

    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners, string keyPrefix)
    {
        var zdo = m_nview.GetZDO();
        for (int index = 0; index < spawners.Count; index++)
        {
            var spawn = spawners[index];
            if (spawn == null || !spawn.m_enabled || !spawn.m_prefab) continue;
            string key = keyPrefix + spawn.m_prefab.name + index;
            var last = new DateTime(zdo.GetLong(key, 0L));
            if ((currentTime - last).TotalSeconds < spawn.m_spawnInterval) continue;
            zdo.Set(key, currentTime.Ticks);
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance || CountInstances(spawn.m_prefab) >= spawn.m_maxSpawned) continue;
            if (!FindBaseSpawnPoint(spawn, m_tempNearPlayers, out Vector3 center, out Player player)) continue;
            int count = UnityEngine.Random.Range(spawn.m_groupSizeMin, spawn.m_groupSizeMax + 1);
            for (int i = 0; i < count; i++)
            {
                Vector3 point = i == 0 ? center : center + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(0f, spawn.m_groupRadius);
                if (i > 0 && !IsSpawnPointGood(spawn, ref point)) continue;
                // This stub spawns without setting a level, so m_levelUpChance has no effect; the
                // game's class can raise each spawned creature's level by that chance.
                Instantiate(spawn.m_prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
        }
    }

    private int CountInstances(GameObject prefab)
    {
        if (!ZNetScene.instance) return 0;
        int hash = prefab.name.GetStableHashCode(), count = 0;
        foreach (var pair in ZNetScene.instance.m_instances)
            if (pair.Value && pair.Key.GetPrefab() == hash && InsideZone(pair.Value.transform.position)) count++;
        return count;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        if (allPlayers == null || allPlayers.Count == 0) return false;
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f, max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        for (int attempt = 0; attempt < 20; attempt++)
        {
            var player = allPlayers[UnityEngine.Random.Range(0, allPlayers.Count)];
            Vector3 point = player.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(min, max);
            if (!InsideZone(point) || !IsSpawnPointGood(spawn, ref point)) continue;
            spawnCenter = point;
            targetPlayer = player;
            return true;
        }
        return false;
    }

    // Ground height, altitude and biome must fit, no player may be closer than the minimum and one must be within the maximum.
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(spawnPoint, out float height)) return false;
        spawnPoint.y = height;
        float altitude = height - ZoneSystem.instance.m_waterLevel;
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        if (spawn.m_biome != Heightmap.Biome.None && (Heightmap.FindBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f, max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        if (IsPlayerTooClose(m_tempNearPlayers, spawnPoint, min)) return false;
        return InPlayerRange(spawn, spawnPoint, min, max);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool InPlayerRange(SpawnData spawn, Vector3 p, float minDistance, float maxDistance)
    {
        bool inside = false;
        foreach (var player in m_tempNearPlayers)
        {
            if (!player) continue;
            float distance = Utils.DistanceXZ(player.transform.position, p);
            if (distance < minDistance) return false;
            if (distance < maxDistance) inside = true;
        }
        return inside;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsPlayerTooClose(List<Player> players, Vector3 point, float minDistance)
    {
        foreach (var player in players) if (player && Utils.DistanceXZ(player.transform.position, point) < minDistance) return true;
        return false;
    }

    public bool InsideZone(Vector3 point, float extra = 0f)
    {
        Vector3 zone = ZoneSystem.GetZonePos(ZoneSystem.GetZone(transform.position));
        float half = ZoneSystem.c_ZoneSize / 2f + extra;
        return Mathf.Abs(point.x - zone.x) <= half && Mathf.Abs(point.z - zone.z) <= half;
    }
}
