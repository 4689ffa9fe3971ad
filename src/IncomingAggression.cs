/*
 * Harmony patches connect combat to SquadAgent: a humanoid about to block lets its agent react to
 * its second BlockAttack argument, and a false BaseAI.IsEnemy result becomes true when either
 * character's agent is retaliating against the other.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class IncomingAggression
{
    private static void Prefix(Humanoid __instance, Character __1)
        => __instance.GetComponent<SquadAgent>()?.ReactToAttack(__1);
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
internal static class DirectedRetaliation
{
    private static void Postfix(Character __0, Character __1, ref bool __result)
    {
        if (__result || !__0 || !__1) return;

        if ((__0.GetComponent<SquadAgent>()?.RetaliatingAgainst(__1) ?? false) ||
            (__1.GetComponent<SquadAgent>()?.RetaliatingAgainst(__0) ?? false))
        {
            __result = true;
        }
    }
}
