/*
 * Intercepts the game's can-eat and consume checks for managed humans and replaces them with one
 * hunger meter. The Harmony prefixes resolve a proxy inventory owner to the real actor. They then
 * ask HungerFood.Handles whether the meal is theirs, answer through CanEat or Consume, and skip
 * the original method. HungerRules holds the plain arithmetic on the 0–300 meter.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad {
public static class HungerRules {
public const float Maximum=300f;
public static float Clamp(float value)=>Mathf.Max(0f,Mathf.Min(Maximum,value));
/// <summary>
/// Loses one point per interval seconds and never goes below minimum or zero. For example, value
/// 300, seconds 60 and interval 30 give 298. Interval is floored at 1, so it is never used as a
/// zero divisor.
/// </summary>
public static float Drain(float value,float seconds,float interval,float minimum=0)
{ return Mathf.Max(Mathf.Max(0,minimum),Clamp(value)-Mathf.Max(0,seconds)/Mathf.Max(1,interval)); }
/// <summary>
/// Half of the largest of the three food values; for example, 40 health, 20 stamina and 0 eitr give
/// 20.
/// </summary>
public static float Nutrition(float health,float stamina,float eitr)=>Mathf.Max(0,Mathf.Max(health,Mathf.Max(stamina,eitr)))*.5f;
public static bool AutoEat(float value)=>value<250f;
/// <summary>
/// Full efficiency from 200 up; below that it falls linearly, so 100 gives 0.8 and 0 gives 0.6.
/// </summary>
public static float Efficiency(float value)=>value>=200f?1f:.6f+.4f*Clamp(value)/200f;
public static string Status(float value)=>value>=250?"Alimentado":value>=200?"Com fome":value>=100?"Desnutrido":value>0?"Inanição":"Sem alimento";
}

public static class HungerFood {
/// <summary>
/// While set, Handles declines, so consume calls made from inside Consume fall through to the
/// game's own code instead of re-entering here.
/// </summary>
[System.ThreadStatic]public static bool EitrPass;
public static float Nutrition(ItemDrop.ItemData item)
{ if(!CompanionFood.MealItem(item)) return 0f;
  return HungerRules.Nutrition(item.m_shared.m_food,item.m_shared.m_foodStamina,item.m_shared.m_foodEitr); }
public static bool Handles(Humanoid actor,ItemDrop.ItemData item)
{ return !EitrPass&&Plugin.Ready&&HumanHunger.Managed(actor)&&Nutrition(item)>0; }
static bool EitrMeal(Humanoid actor,ItemDrop.ItemData item) { return false; }
public static bool CanEat(Humanoid actor,ItemDrop.ItemData item)
{ if(!actor||actor.IsDead()||BodyHealth.Incapacitated(actor)) return false;
  var hunger=HumanHunger.Of(actor); hunger.Ensure(); return hunger.Value<HungerRules.Maximum||EitrMeal(actor,item); }
/// <summary>
/// fed lets someone else feed an incapacitated actor; without it, incapacitation blocks eating.
/// </summary>
public static bool Consume(Humanoid actor,Inventory inventory,ItemDrop.ItemData item,bool fed)
{ if(!Handles(actor,item)||!actor||actor.IsDead()||inventory==null||!inventory.ContainsItem(item)||item.m_stack<=0
    ||(!fed&&BodyHealth.Incapacitated(actor))) return false;
  var hunger=HumanHunger.Of(actor); hunger.Ensure(); bool eitr=EitrMeal(actor,item);
  if(hunger.Value>=HungerRules.Maximum&&!eitr) return false;
  // The single-item clone keeps the meal's data after RemoveOneItem takes it from the stack. Both
  // the nutrition and the consume status effect are read from this copy.
  var consumed=item.Clone(); consumed.m_stack=1; bool vanilla=false;
  if(eitr&&!(actor is Player))
  { bool oldPass=EitrPass; EitrPass=true; try { vanilla=CompanionFood.Of(actor)?.Consume(inventory,item)==true; }
    finally { EitrPass=oldPass; } }
  if(!vanilla)
  { if(!inventory.RemoveOneItem(item)) return false;
    if(eitr&&actor is Player playerActor) { bool oldPass=EitrPass; EitrPass=true;
      try { playerActor.EatFood(consumed); } finally { EitrPass=oldPass; } }
    if(consumed.m_shared.m_consumeStatusEffect) actor.GetSEMan()?.AddStatusEffect(consumed.m_shared.m_consumeStatusEffect,true,0,0f,-1); }
  // Persisting the squad inventory records the removed item.
  hunger.Add(Nutrition(consumed)); actor.GetComponent<SquadAgent>()?.PersistInventory(); return true; }
}

[HarmonyPatch]
internal static class HungerCanConsume {
static IEnumerable<System.Reflection.MethodBase> TargetMethods()
{ yield return AccessTools.DeclaredMethod(typeof(Humanoid),"CanConsumeItem");
  yield return AccessTools.DeclaredMethod(typeof(Player),"CanConsumeItem");
  yield return AccessTools.Method(typeof(Player),"CanEat"); }
/// <summary>
/// Runs first among prefixes. Returning false skips the original and every later prefix, with
/// __result carrying HungerFood's answer.
/// </summary>
[HarmonyPriority(Priority.First)]
static bool Prefix(Humanoid __instance,ItemDrop.ItemData __0,ref bool __result)
{ Humanoid actor=NativeInventoryBridge.IsProxy(__instance)?NativeInventoryBridge.Current:__instance;
  if(!HungerFood.Handles(actor,__0)) return true;
  __result=HungerFood.CanEat(actor,__0); return false; }
}

[HarmonyPatch]
internal static class HungerConsumesMeal {
static IEnumerable<System.Reflection.MethodBase> TargetMethods()
{ yield return AccessTools.DeclaredMethod(typeof(Humanoid),"ConsumeItem");
  yield return AccessTools.DeclaredMethod(typeof(Player),"ConsumeItem"); }
[HarmonyPriority(Priority.First)]
static bool Prefix(Humanoid __instance,Inventory __0,ItemDrop.ItemData __1,ref bool __result)
{ Humanoid actor=NativeInventoryBridge.IsProxy(__instance)?NativeInventoryBridge.Current:__instance;
  if(!HungerFood.Handles(actor,__1)) return true;
  // A null inventory argument falls back to the actor's own inventory.
  __result=HungerFood.Consume(actor,__0??actor.GetInventory(),__1,false); return false; }
}
}
