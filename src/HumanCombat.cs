/*
 * Harmony prefixes freeze any character that RegionLoadingGuard reports as held. For a held
 * character, ApplyDamage is skipped, and the native UpdateAI of BaseAI, MonsterAI and AnimalAI is
 * skipped with a false result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class HoldLoadingDamage
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other ApplyDamage prefixes.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance)
        {
            return !RegionLoadingGuard.Holding(__instance);
        }
    }

    [HarmonyPatch]
    internal static class HoldNativeAI
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(BaseAI), typeof(MonsterAI), typeof(AnimalAI) })
            {
                var method = AccessTools.DeclaredMethod(type, "UpdateAI");
                // DeclaredMethod yields null when the type has no UpdateAI of its own, and
                // abstract methods have no body to patch, so both are left out.
                if (method != null && !method.IsAbstract) yield return method;
            }
        }

        static bool Prefix(BaseAI __instance, ref bool __result)
        {
            if (!RegionLoadingGuard.Holding(__instance.GetComponent<Character>())) return true;
            __result = false;
            return false;
        }
    }
}
