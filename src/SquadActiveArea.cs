using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
/// <summary>
/// Treats points kept streamed for the squad as inside the active area.
/// </summary>
[HarmonyPatch(typeof(ZNetScene),nameof(ZNetScene.PointInsideActiveArea))]
static class SquadActiveArea
{
 static void Postfix(Vector3 __1,ref bool __result)
 {
  // A false answer is widened for squad-streamed points. A true answer is never changed.
  if(!__result && SquadStreaming.Contains(__1))
   __result=true;
 }
}
}
