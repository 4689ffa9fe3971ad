// Stand-in for the game's Beacon class (host): a findable marker with a range.
using System.Collections.Generic;
using UnityEngine;

public class Beacon : MonoBehaviour
{
    static readonly List<Beacon> s_instances = new List<Beacon>();
    public float m_range = 20f;

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public static Beacon FindClosestBeaconInRange(Vector3 point)
    {
        Beacon best = null; float bestDistance = float.MaxValue;
        foreach (Beacon beacon in s_instances)
        {
            if (!beacon) continue;
            float distance = Vector3.Distance(point, beacon.transform.position);
            if (distance < beacon.m_range && distance < bestDistance) { best = beacon; bestDistance = distance; }
        }
        return best;
    }

    public static void FindBeaconsInRange(Vector3 point, List<Beacon> beacons)
    {
        foreach (Beacon beacon in s_instances)
            if (beacon && Vector3.Distance(point, beacon.transform.position) < beacon.m_range) beacons.Add(beacon);
    }
}
