/*
 * Harmony prefix that cancels the "sit" emote when X is pressed this frame while Plugin is Ready
 * and Strategic.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Player), "StartEmote")]
internal static class SquadStopDoesNotSit
{
    private static bool Prefix(string __0, ref bool __result)
    {
        if (!Plugin.Ready || !Plugin.Strategic || !Input.GetKeyDown(KeyCode.X) || __0 != "sit") return true;
        __result = false;
        // Returning false skips the original StartEmote, so its caller gets false.
        return false;
    }
}
