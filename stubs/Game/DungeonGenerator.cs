// Stand-in for the game's DungeonGenerator class (host): an interior whose box marks points as indoors.
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    static readonly List<DungeonGenerator> s_instances = new List<DungeonGenerator>();
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public static bool Contains(Vector3 point)
    {
        foreach (DungeonGenerator dungeon in s_instances)
            if (dungeon && new Bounds(dungeon.transform.position, dungeon.m_zoneSize).Contains(point)) return true;
        return false;
    }
}
