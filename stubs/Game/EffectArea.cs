// Stand-in for the game's EffectArea class (host): a trigger volume with effect kinds (heat, warm cozy area, ...).
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64 }

    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    // The first live area of a matching kind whose collider bounds (or radius when it has none) hold the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (!area || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            Collider shape = area.GetComponent<Collider>();
            bool inside = shape ? (shape.bounds.ClosestPoint(p) - p).sqrMagnitude <= radius * radius
                : Vector3.Distance(area.transform.position, p) <= area.m_radius + radius;
            if (inside) return area;
        }
        return null;
    }
}
