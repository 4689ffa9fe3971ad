/*
 * Adds weight to an inventory's reported total when its entry in Owners has a passenger: a flat
 * 80, plus the weight of the passenger's own inventory.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
internal static class CarriedInventoryWeight
{
    internal static readonly Dictionary<Inventory, BodyHealth> Owners = new();
    private static void Postfix(Inventory __instance, ref float __result)
    {
        if (Owners.TryGetValue(__instance, out var passenger) && passenger && passenger.Passenger)
        {
            var carried = passenger.Passenger.OwnedInventory;
            // The passenger's inventory is skipped when it is this same inventory, so it is not
            // counted twice and this postfix does not call itself without end.
            __result += 80 + (carried != null && carried != __instance ? carried.GetTotalWeight() : 0);
        }
    }
}
