/*
 * Harmony postfix registering each awoken Container with BuildResources, unless BuildNative.Scoped
 * is set.
 */
using HarmonyLib;
namespace ValheimSquad;

[HarmonyPatch(typeof(Container), "Awake")]
internal static class TrackConstructionChests
{
    private static void Postfix(Container __instance)
    {
        if (!BuildNative.Scoped)
        {
            BuildResources.Track(__instance);
        }
    }
}
