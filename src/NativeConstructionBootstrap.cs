/*
 * While construction is active, Harmony patches send piece affordability, resource counts and
 * station checks for the local player to the plugin. SetupPieceInfo sets the piece the count and
 * station patches refer to.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
internal static class NativeBuildRequirementScope
{
    /// <summary>
    /// Saves the outer context piece so nested calls restore it, and sets a piece only during
    /// construction.
    /// </summary>
    private static void Prefix(Piece __0, out Piece __state) { __state = NativeBuildRequirementsContext.Piece; NativeBuildRequirementsContext.Piece = NativeBuildMenu.Active ? __0 : null; }
    /// <summary>
    /// Restores the saved piece even when SetupPieceInfo throws, and rethrows the exception.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Piece __state) { NativeBuildRequirementsContext.Piece = __state; return __exception; }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) })]
internal static class NativeBuildRequirementCount
{
    private static bool Prefix(Inventory __instance, string __0, ref int __result)
    {
        var piece = NativeBuildRequirementsContext.Piece;
        // Only the local player's inventory is redirected, and only for item names that the
        // current piece requires.
        if (!piece || !NativeBuildMenu.Active || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() || piece.m_resources is null) return true;
        foreach (var requirement in piece.m_resources)
            if (requirement?.m_resItem && requirement.m_resItem.m_itemData.m_shared.m_name == __0) { __result = Plugin.Instance.NativeConstructionCount(piece, __0); return false; }
        return true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class NativeConstructionAvailability
{
    private static bool Prefix(Player __instance, Piece __0, Player.RequirementMode __1, ref bool __result)
    {
        // IsKnown checks stay native, so discovery is not affected.
        if (!NativeBuildMenu.Active || __instance != Player.m_localPlayer || __1 == Player.RequirementMode.IsKnown) return true;
        __result = Plugin.Instance.NativeConstructionAffordable(__0); return false;
    }
}

[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange), new[] { typeof(string), typeof(Vector3) })]
internal static class NativeBuildRequirementStation
{
    private static bool Prefix(string __0, ref CraftingStation __result)
    {
        var piece = NativeBuildRequirementsContext.Piece;
        // Only the station that the current piece requires is replaced by the plugin's answer.
        if (!NativeBuildMenu.Active || !piece || !piece.m_craftingStation || piece.m_craftingStation.m_name != __0) return true;
        __result = Plugin.Instance.NativeConstructionStation(piece); return false;
    }
}
