using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
/// <summary>
/// Teaches Valheim's ZDO ownership query about the local share of a split
/// session: an object inside the squad's streamed area counts as being in
/// the local peer's active area.
/// </summary>
[HarmonyPatch(typeof(ZDOMan),nameof(ZDOMan.IsInPeerActiveArea))]
static class SquadLocalOwnership
{
 static void Postfix(ZDOMan __instance,Vector3 __0,long __1,ref bool __result)
 {
  // Only queries for the local session are widened. Other peers, and points outside squad
  // streaming, keep the vanilla answer.
  if(__result || __1!=ZDOMan.GetSessionID() || !SquadStreaming.Contains(__0))
   return;

  __result=true;
 }
}
}
