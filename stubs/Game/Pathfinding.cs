// Stand-in for the game's Pathfinding class (host): straight-line paths that are blocked by solid pieces in the way (a partial path stops short of them), with navigation tiles that are rebuilt when poked.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public class NavMeshTile
    {
        public Vector3 m_center;
        public AgentType m_agentType;
        public float m_buildTime = -1f;
        public float m_pokeTime = -1f;
    }

    public static Pathfinding instance;
    public float m_tileSize = 64f;
    public float m_updateInterval = 5f;
    public Dictionary<long, NavMeshTile> m_tiles = new Dictionary<long, NavMeshTile>();
    static readonly int s_blockMask = LayerMask.GetMask("piece", "static_solid");

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetTile(Vector3 point, AgentType agentType)
    {
        long x = Mathf.FloorToInt(point.x / m_tileSize), z = Mathf.FloorToInt(point.z / m_tileSize);
        return ((x & 0xFFFFF) << 28) | ((z & 0xFFFFF) << 8) | ((long)agentType & 0xFF);
    }

    NavMeshTile Tile(Vector3 point, AgentType agentType)
    {
        long key = GetTile(point, agentType);
        if (!m_tiles.TryGetValue(key, out NavMeshTile tile))
            m_tiles[key] = tile = new NavMeshTile { m_center = new Vector3((Mathf.Floor(point.x / m_tileSize) + 0.5f) * m_tileSize, 0f, (Mathf.Floor(point.z / m_tileSize) + 0.5f) * m_tileSize), m_agentType = agentType, m_buildTime = Time.time };
        tile.m_pokeTime = Time.time;
        return tile;
    }

    // A tile poked since its last build and older than the interval is rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        foreach (NavMeshTile tile in m_tiles.Values)
            if (tile.m_pokeTime >= tile.m_buildTime - m_updateInterval && Time.time - tile.m_buildTime > m_updateInterval) tile.m_buildTime = Time.time;
    }

    bool Blocked(Vector3 from, Vector3 to, out RaycastHit hit)
    {
        Vector3 start = from + Vector3.up * 0.5f, delta = to + Vector3.up * 0.5f - start;
        float distance = delta.magnitude;
        hit = default;
        return distance > 0.01f && Physics.Raycast(start, delta / distance, out hit, distance, s_blockMask, QueryTriggerInteraction.Ignore) && hit.collider && !hit.collider.GetComponentInParent<Door>() && !AtGoal(hit.collider, to);
    }

    // A solid piece the goal lies on (a portal, an altar, a helm) is where the path ends, not a block on it.
    static bool AtGoal(Collider collider, Vector3 goal)
    {
        Bounds bounds = collider.bounds;
        bounds.Expand(0.5f);
        return bounds.Contains(goal);
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        Tile(from, agentType); Tile(to, agentType);
        return !Blocked(from, to, out _);
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        Tile(from, agentType); Tile(to, agentType);
        if (Blocked(from, to, out RaycastHit hit))
        {
            if (requireFullPath) return false;
            // A partial path ends at the nearest reachable point: half a metre short of the piece in the way.
            to = from + (to - from).normalized * Mathf.Max(0f, hit.distance - 0.5f);
        }
        path.Add(from);
        path.Add(to);
        return true;
    }
}
