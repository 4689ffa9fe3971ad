// Stand-in for the game's Plant class (host): a sapling that needs free space around it to grow.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growRadius = 1f;
    static readonly int s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    // Free when no solid collider outside this plant lies within the grow radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGrowSpace()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position + Vector3.up * m_growRadius, m_growRadius, s_spaceMask, QueryTriggerInteraction.Ignore))
            if (collider && !collider.transform.IsChildOf(transform)) return false;
        return true;
    }
}
