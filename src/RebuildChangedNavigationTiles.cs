/*
 * Keeps navigation data in step with world changes. NavigationObstacles.Refresh runs before each
 * Pathfinding.Update. Door state changes and log destruction report their position and a radius
 * through NavigationObstacles.Changed.
 */
namespace ValheimSquad;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Pathfinding), "Update")]
internal static class RebuildChangedNavigationTiles
{
    static void Prefix(Pathfinding __instance)
    {
        NavigationObstacles.Refresh(__instance);
    }
}

[HarmonyPatch(typeof(Door), "SetState")]
internal static class RepathAtDoor
{
    static void Prefix(
        Door __instance,
        int __0,
        Animator ___m_animator,
        out bool __state
    )
    {
        // This runs before SetState, so the animator still holds the old state. Repeating the
        // current state reports no change.
        __state = ___m_animator &&
            ___m_animator.GetInteger("state") != __0;
    }

    static void Postfix(Door __instance, bool __state)
    {
        if (__state)
            NavigationObstacles.Changed(__instance.transform.position, 0.6f);
    }
}

[HarmonyPatch(typeof(TreeLog), "Destroy")]
internal static class RepathAtRemovedLog
{
    static void Prefix(TreeLog __instance)
    {
        NavigationObstacles.Changed(__instance.transform.position, 0.1f);
    }
}
