/*
 * In single-player, records the local player's name during their death so the death pin is
 * labelled with it. Companion tombstones report their deaths again to the plugin whenever they
 * load.
 */
using System;
using HarmonyLib;

namespace ValheimSquad;

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class SurvivorDeathName
{
    internal static string Current;
    private static void Prefix(Player __instance, out string __state)
    {
        // Saves the outer value, and the finalizer restores it even if OnDeath throws.
        __state = Current;
        if (ZNet.instance && ZNet.IsSinglePlayer && __instance == Player.m_localPlayer) Current = __instance.GetPlayerName();
    }
    private static Exception Finalizer(Exception __exception, string __state) { Current = __state; return __exception; }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
internal static class NamedSurvivorDeathPin
{
    /// <summary>
    /// Renames only death pins whose fourth argument is true, and only while a name is recorded.
    /// </summary>
    private static void Prefix(Minimap.PinType __1, ref string __2, bool __3)
    { if (__1 == Minimap.PinType.Death && __3 && !string.IsNullOrEmpty(SurvivorDeathName.Current)) __2 = SurvivorDeathName.Current; }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Awake))]
internal static class RestoreCompanionDeathPin
{
    private static void Postfix(TombStone __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        var data = view.GetZDO();
        // Only tombstones whose ZDO is flagged as a companion grave are reported.
        if (!data.GetBool("vs_companion_grave")) return;
        Plugin.Instance?.RecordCompanionDeath(data.GetZDOID("vs_grave_source"), __instance.GetOwnerName(), __instance.transform.position);
    }
}
