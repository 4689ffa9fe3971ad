/*
 * Lets the local player or a recruited companion use a crafting station through the local player's
 * inventory UI. Open sets the station on the local player directly, or stores it per companion,
 * and then shows the inventory for that actor. The patches send station lookups, distance checks,
 * repair saving and skill gains from NativeInventoryBridge's proxy to the real actor.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
public static class StationInteraction
{
 static readonly Dictionary<Humanoid,CraftingStation>Stations=new Dictionary<Humanoid,CraftingStation>();
 public static void Clear()=>Stations.Clear();
 public static CraftingStation For(Humanoid actor)
 {
  // Stale entries are dropped on lookup: a destroyed station, or an actor outside use distance,
  // removes the mapping and gives null.
  if(!actor||!Stations.TryGetValue(actor,out CraftingStation station))return null;
  if(!station||!station.InUseDistance(actor)){Stations.Remove(actor);return null;}
  return station;
 }
 public static bool Open(CraftingStation station,Humanoid actor)
 {
  if(!station||!actor||!Player.m_localPlayer||Player.m_localPlayer.IsDead()||!station.InUseDistance(actor))return false;
  if(actor!=Player.m_localPlayer&&actor.GetComponent<SquadAgent>()?.Recruited!=true)return false;
  // Usability is checked for the local player, who drives the UI, not for the actor.
  if(!station.CheckUsable(Player.m_localPlayer,true))return false;
  if(actor==Player.m_localPlayer)actor.GetComponent<Player>().SetCraftingStation(station);
  else
  {
   Stations[actor]=station;
   Player.m_localPlayer.AddKnownStation(station);
   station.PokeInUse();
  }
  NativeInventoryBridge.ShowFor(actor,3);
  // Success means the inventory window is visible after ShowFor.
  return InventoryGui.IsVisible();
 }
}
[HarmonyPatch(typeof(Player),nameof(Player.GetCurrentCraftingStation))]
static class ActorCraftingStation
{
 static void Postfix(Player __instance,ref CraftingStation __result)
 {
  if(NativeInventoryBridge.IsProxy(__instance))__result=StationInteraction.For(NativeInventoryBridge.Current);
 }
}
[HarmonyPatch(typeof(CraftingStation),nameof(CraftingStation.InUseDistance))]
static class ActorStationDistance
{
 /// <summary>
 /// Distance is measured from the real actor, so a companion near the station counts even when the
 /// proxy is not.
 /// </summary>
 static void Prefix(ref Humanoid __0){if(NativeInventoryBridge.IsProxy(__0))__0=NativeInventoryBridge.Current;}
}
/// <summary>Vanilla repair mutates one item directly, so the actor's retained inventory graph must be persisted explicitly.</summary>
[HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.RepairOneItem))]
static class SaveCompanionItemRepair
{
 static void Postfix()
 {
  Humanoid actor=NativeInventoryBridge.Current;
  if(actor&&actor!=Player.m_localPlayer)actor.GetComponent<SquadAgent>()?.PersistInventory();
 }
}
/// <summary>Vanilla cooking/smelting gains skills for the client's real player, not the virtual Humanoid passed to its interface.</summary>
[HarmonyPatch(typeof(Character),nameof(Character.RaiseSkill))]
static class NativeCraftingSkillOwner
{
 static bool Prefix(Character __instance,Skills.SkillType __0,float __1)
 {
  Humanoid actor=__instance as Humanoid;
  // Skill gain raised on the proxy goes to the actor; returning false skips the original, so the
  // proxy gains nothing.
  if(NativeInventoryBridge.IsProxy(actor)){NativeInventoryBridge.Current.RaiseSkill(__0,__1);return false;}
  return true;
 }
}
}
