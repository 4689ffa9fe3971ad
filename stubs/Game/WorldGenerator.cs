// Stand-in for the game's WorldGenerator class (host): the world's seeded base height and biome layout.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    public int m_seed;
    public float m_worldRadius = 10000f;
    public float m_baseHeight = 34f;
    public float m_hillHeight = 4f;
    private readonly float m_offsetX, m_offsetZ;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        var random = new System.Random(seed);
        m_offsetX = random.Next(-10000, 10000);
        m_offsetZ = random.Next(-10000, 10000);
    }

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);
    public static void Deinitialize() => instance = null;

    // Gentle hills around m_baseHeight (above the default water level of 30).
    public float GetHeight(float wx, float wz) =>
        m_baseHeight + (Mathf.PerlinNoise((wx + m_offsetX) * 0.004f, (wz + m_offsetZ) * 0.004f) - 0.5f) * 2f * m_hillHeight;

    private float Noise(float wx, float wz) => Mathf.PerlinNoise((wx + m_offsetZ) * 0.001f, (wz + m_offsetX) * 0.001f);

    // Rings by distance from the world centre, with a second biome per ring chosen by noise.
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        float distance = new Vector2(wx, wz).magnitude;
        float noise = Noise(wx, wz);
        if (distance < 1000f) return Heightmap.Biome.Meadows;
        if (distance < 2500f) return noise > 0.6f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (distance < 4500f) return noise > 0.55f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        if (distance < 6500f) return Heightmap.Biome.Mistlands;
        return wz < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool useCache) => new BiomeSector(GetBiome(point));

    // Highest minus lowest height sampled within the radius, and the horizontal direction down the slope.
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float min = float.MaxValue, max = float.MinValue;
        Vector3 low = center, high = center;
        for (int i = 0; i < 10; i++)
        {
            float angle = i * Mathf.PI * 2f / 10f;
            Vector3 p = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            float h = GetHeight(p.x, p.z);
            if (h < min) { min = h; low = p; }
            if (h > max) { max = h; high = p; }
        }
        delta = max - min;
        slopeDirection = (low - high).normalized;
    }
}
