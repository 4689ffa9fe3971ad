// Stand-in for the game's Location class (host): a placed location whose area may forbid building.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Height is ignored: only XZ distance below m_exteriorRadius counts as inside.
/// </summary>
public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location && location.m_noBuild && location.isActiveAndEnabled &&
                Vector3.Distance(new Vector3(point.x, 0f, point.z), new Vector3(location.transform.position.x, 0f, location.transform.position.z)) < location.m_exteriorRadius)
                return true;
        return false;
    }
}
