/*
 * While the local character is dead in strategic play, the minimap keeps working as long as any
 * recruited agent still has a living body. A transpiler replaces every Character.IsDead call
 * inside Minimap.Update with DeadForMap.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(Minimap), "Update")]
    static class SquadMapDuringRespawn
    {
        public static bool DeadForMap(Character actor)
        {
            return actor.IsDead() && (!Plugin.Ready || !Plugin.Strategic || !SquadAgent.All.Any(a => a && a.Recruited && a.Body && !a.Body.IsDead()));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var dead = AccessTools.Method(typeof(Character), "IsDead");
            var deadForMap = AccessTools.Method(typeof(SquadMapDuringRespawn), nameof(DeadForMap));
            foreach (var instruction in instructions)
            {
                // IsDead takes only its receiver, so a static call with one Character argument
                // uses the same stack.
                if (instruction.Calls(dead)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = deadForMap; }
                yield return instruction;
            }
        }
    }
}
