/*
 * Prefixes the Character and Player Message methods: any message is dropped while
 * QuietNativeSquadStatus.Suppress holds, and when SquadNotices is active the local player's two
 * death messages go to SquadNotices.Death instead.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch]
internal static class RedirectSquadMessages
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.DeclaredMethod(typeof(Character), nameof(Character.Message));
        yield return AccessTools.DeclaredMethod(typeof(Player), nameof(Player.Message));
    }

    /// <summary>
    /// __1 is the message text; returning true lets the native method show it, false skips it.
    /// </summary>
    static bool Prefix(Character __instance, string __1)
    {
        if (QuietNativeSquadStatus.Suppress)
            return false;
        if (!SquadNotices.Active
            || __instance != Player.m_localPlayer
            || (__1 != "$msg_youdied" && __1 != "$msg_softdeath"))
        {
            return true;
        }

        SquadNotices.Death(__instance);
        return false;
    }
}
