/*
 * Replaces the timed equip and unequip queue with an immediate change for the local player in
 * strategic mode; proxies and other players keep the normal queued path.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Player),nameof(Player.QueueEquipAction))]
static class SquadInstantEquip
{
    static bool Prefix(Player __instance,ItemDrop.ItemData __0)
    {
        if(!Plugin.Ready||!Plugin.Strategic||__instance!=Player.m_localPlayer||NativeInventoryBridge.IsProxy(__instance))return true;
        // Returning false skips the original queueing; a null item, a dead player or an item no
        // longer in the inventory is dropped with no effect.
        if(__0==null||__instance.IsDead()||!__instance.GetInventory().ContainsItem(__0))return false;
        // Any pending queued action for the item is cleared before the immediate change.
        __instance.RemoveEquipAction(__0);
        __instance.EquipItem(__0,false);
        return false;
    }
}

[HarmonyPatch(typeof(Player),nameof(Player.QueueUnequipAction))]
static class SquadInstantUnequip
{
    static bool Prefix(Player __instance,ItemDrop.ItemData __0)
    {
        if(!Plugin.Ready||!Plugin.Strategic||__instance!=Player.m_localPlayer||NativeInventoryBridge.IsProxy(__instance))return true;
        if(__0==null||__instance.IsDead()||!__instance.GetInventory().ContainsItem(__0))return false;
        __instance.RemoveEquipAction(__0);
        __instance.UnequipItem(__0,false);
        return false;
    }
}
