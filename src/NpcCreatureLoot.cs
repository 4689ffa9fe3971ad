using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>
/// A wild creature whose last recorded hit came from an unrecruited squad
/// agent drops no loot. Bosses, players and squad agents keep their normal
/// drops.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
internal static class NpcCreatureLoot
{
    static bool Prefix(CharacterDrop __instance,
        ref List<KeyValuePair<GameObject, int>> __result)
    {
        // Returning true lets native drop generation run unchanged.
        if (!Plugin.Ready) return true;
        var victim = __instance.GetComponent<Character>();
        if (!victim || victim.IsBoss() || victim is Player ||
            victim.GetComponent<SquadAgent>()) return true;

        var view = victim.GetComponent<ZNetView>();
        // The flag is written by NpcCreatureKillCredit on the creature's last damaging hit.
        if (!view || !view.IsValid() || !view.GetZDO().GetBool(
            "vs_no_npc_kill_loot", false)) return true;

        // An empty list replaces the creature's normal drops.
        __result = new List<KeyValuePair<GameObject, int>>();
        // False skips the native method entirely.
        return false;
    }
}
