// Stand-in for the game's Heightmap class (host): one zone's ground as a height grid (from WorldGenerator, plus edits) with a terrain-layer mesh collider, biomes and look-ups.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public class SpawnCorner
    {
        public Biome m_biome;
        public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 16;
    public float m_scale = 4f;
    [NonSerialized] public float[] m_baseHeights;
    [NonSerialized] public float[] m_heightDeltas;
    [NonSerialized] public float[] m_heights;
    [NonSerialized] public BiomeSector[] m_cornerBiomes;
    [NonSerialized] public List<SpawnCorner> m_cornerAltBiomes;
    [NonSerialized] public TerrainComp m_terrainCompiler;
    private MeshCollider m_collider;
    private Mesh m_collisionMesh;

    private void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        m_collider = GetComponent<MeshCollider>() ?? gameObject.AddComponent<MeshCollider>();
        s_heightmaps.Add(this);
        Regenerate();
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    private Vector3 Origin => transform.position - new Vector3(m_width * m_scale * 0.5f, 0f, m_width * m_scale * 0.5f);

    public void Regenerate()
    {
        int n = m_width + 1;
        Vector3 origin = Origin;
        if (m_baseHeights == null || m_baseHeights.Length != n * n)
        {
            m_baseHeights = new float[n * n];
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    float wx = origin.x + x * m_scale, wz = origin.z + z * m_scale;
                    m_baseHeights[z * n + x] = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(wx, wz) : transform.position.y;
                }
        }
        if (m_heightDeltas == null || m_heightDeltas.Length != n * n) m_heightDeltas = new float[n * n];
        m_heights = new float[n * n];
        for (int i = 0; i < m_heights.Length; i++) m_heights[i] = m_baseHeights[i] + m_heightDeltas[i];
        m_cornerBiomes = new BiomeSector[4];
        m_cornerAltBiomes = new List<SpawnCorner>();
        float size = m_width * m_scale;
        Vector3[] corners = { origin, origin + new Vector3(size, 0f, 0f), origin + new Vector3(0f, 0f, size), origin + new Vector3(size, 0f, size) };
        for (int i = 0; i < 4; i++)
        {
            m_cornerBiomes[i] = WorldGenerator.instance?.GetBiomeSector(corners[i], false);
            m_cornerAltBiomes.Add(new SpawnCorner { m_biome = m_cornerBiomes[i] != null ? m_cornerBiomes[i].Biome : Biome.None });
        }
        // This stub builds only a collision mesh; the game's Heightmap also builds a rendered,
        // textured ground mesh.
        BuildCollider();
    }

    private void BuildCollider()
    {
        int n = m_width + 1;
        float y0 = transform.position.y, min = float.MaxValue, max = float.MinValue;
        var vertices = new Vector3[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                float h = m_heights[z * n + x] - y0;
                min = Mathf.Min(min, h);
                max = Mathf.Max(max, h);
                vertices[z * n + x] = new Vector3((x - m_width * 0.5f) * m_scale, h, (z - m_width * 0.5f) * m_scale);
            }
        var triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
            {
                int v00 = z * n + x, v10 = v00 + 1, v01 = v00 + n, v11 = v01 + 1;
                triangles[t++] = v00; triangles[t++] = v01; triangles[t++] = v11;
                triangles[t++] = v00; triangles[t++] = v11; triangles[t++] = v10;
            }
        m_collisionMesh = m_collisionMesh ?? new Mesh();
        m_collisionMesh.vertices = vertices;
        m_collisionMesh.SetTriangles(triangles, 0, true);
        float size = m_width * m_scale;
        m_collisionMesh.bounds = new Bounds(new Vector3(0f, (min + max) * 0.5f, 0f), new Vector3(size, max - min, size));
        m_collider.sharedMesh = m_collisionMesh;
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return Mathf.Abs(point.x - center.x) <= half + radius && Mathf.Abs(point.z - center.z) <= half + radius;
    }

    public float GetHeight(int x, int y)
    {
        int n = m_width + 1;
        return m_heights[Mathf.Clamp(y, 0, m_width) * n + Mathf.Clamp(x, 0, m_width)];
    }

    private bool Sample(float[] heights, Vector3 worldPos, out float height)
    {
        height = 0f;
        if (heights == null || !IsPointInside(worldPos)) return false;
        Vector3 local = (worldPos - Origin) / m_scale;
        int cx = Mathf.Clamp(Mathf.FloorToInt(local.x), 0, m_width - 1), cz = Mathf.Clamp(Mathf.FloorToInt(local.z), 0, m_width - 1);
        float fx = Mathf.Clamp01(local.x - cx), fz = Mathf.Clamp01(local.z - cz);
        int n = m_width + 1, v00 = cz * n + cx;
        float h00 = heights[v00], h10 = heights[v00 + 1], h01 = heights[v00 + n], h11 = heights[v00 + n + 1];
        height = fz >= fx ? h00 + fz * (h01 - h00) + fx * (h11 - h01) : h00 + fx * (h10 - h00) + fz * (h11 - h10);
        return true;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height) => Sample(m_heights, worldPos, out height);

    public bool GetWorldBaseHeight(Vector3 worldPos, out float height) => Sample(m_baseHeights, worldPos, out height);

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (ZoneSystem.instance && GetWorldHeight(point, out float ground))
        {
            float depth = ZoneSystem.instance.m_waterLevel - ground;
            if (depth > (waterAlwaysOcean ? 0f : oceanLevel)) return Biome.Ocean;
        }
        Vector3 local = (point - Origin) / (m_width * m_scale);
        int corner = (local.x >= 0.5f ? 1 : 0) + (local.z >= 0.5f ? 2 : 0);
        BiomeSector sector = m_cornerBiomes?[corner];
        return sector != null ? sector.Biome : WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler) return m_terrainCompiler;
        TerrainComp existing = TerrainComp.FindTerrainCompiler(transform.position);
        if (existing && existing.GetHeightmap() == this) return m_terrainCompiler = existing;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>().SetPersistent(true);
        m_terrainCompiler = go.AddComponent<TerrainComp>();
        return m_terrainCompiler;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map && map.isActiveAndEnabled && map.IsPointInside(point)) return map;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map && map.isActiveAndEnabled && map.IsPointInside(point, radius)) heightmaps.Add(map);
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap map = FindHeightmap(point);
        if (map) return map.GetBiome(point);
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }
}
