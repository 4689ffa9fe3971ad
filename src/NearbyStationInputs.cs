/*
 * Lets a controlled actor use fuel, food or ore from nearby storage when it works a fireplace,
 * cooking station, fermenter or smelter. A prefix builds a CraftingStock for the acting Humanoid
 * at the station's position. A transpiler points the station method's inventory removals at
 * CraftingStock, and the finalizer disposes the stock even if the method throws. Two Inventory
 * postfixes let item lookups also find items beyond the actor's own inventory while a stock is
 * current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimSquad;

namespace ValheimSquad
{
/// <summary>Resolves and consumes fuel/food from nearby storage for a controlled companion.</summary>
[HarmonyPatch]
static class NearbyStationInputs
{
 static IEnumerable<MethodBase> TargetMethods()
 {
  Type[] types=new[]{typeof(Fireplace),typeof(CookingStation),typeof(Fermenter),typeof(Smelter)};
  string[] names={"Interact","UseItem","OnInteract","OnAddFuelSwitch","OnAddFoodSwitch","CookItem","AddItem","OnAddFuel","OnAddOre","CanUseItems"};
  // Only declared instance methods with a listed name and at least one Humanoid-typed parameter
  // are patched, so overloads without a user argument are skipped.
  foreach(Type owner in types)foreach(MethodInfo method in owner.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))
   if(names.Contains(method.Name)&&method.GetParameters().Any(parameter=>typeof(Humanoid).IsAssignableFrom(parameter.ParameterType)))yield return method;
 }
 static void Prefix(Component __instance,object[] __args,out CraftingStock __state)
 {
  __state=null;
  if(!Plugin.Ready||!Plugin.Strategic)return;
  // The first Humanoid argument is the user; outside strategic mode __state stays null and nothing
  // is changed.
  Humanoid user=__args.OfType<Humanoid>().FirstOrDefault();
  if(NativeInventoryBridge.IsProxy(user))user=NativeInventoryBridge.Current;
  if(user)__state=new CraftingStock(user,__instance.transform.position);
 }
 /// <summary>
 /// Runs whether or not the original threw; returning the exception unchanged lets Harmony rethrow
 /// it.
 /// </summary>
 static Exception Finalizer(Exception __exception,CraftingStock __state){__state?.Dispose(); return __exception;}
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
 {
  MethodInfo remove=AccessTools.Method(typeof(Inventory),"RemoveItem",new[]{typeof(string),typeof(int),typeof(int),typeof(bool)});
  MethodInfo exact=AccessTools.Method(typeof(Inventory),"RemoveItem",new[]{typeof(ItemDrop.ItemData),typeof(int)});
  MethodInfo one=AccessTools.Method(typeof(Inventory),"RemoveOneItem",new[]{typeof(ItemDrop.ItemData)});
  foreach(CodeInstruction instruction in instructions)
  {
   // Each matching removal call becomes a static call to the CraftingStock method named here; the
   // Inventory instance stays on the stack as that method's first argument.
   string replacement=instruction.Calls(remove)?"Remove":instruction.Calls(exact)?"RemoveExact":instruction.Calls(one)?"RemoveOne":null;
   if(replacement!=null){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(CraftingStock),replacement);}
   yield return instruction;
  }
 }
}
/// <summary>Counts nearby resources in the vanilla availability check.</summary>
[HarmonyPatch(typeof(Inventory),nameof(Inventory.GetItem),new[]{typeof(string),typeof(int),typeof(bool)})]
static class NearbyInputItem
{
 static void Postfix(Inventory __instance,string __0,int __1,bool __2,ref ItemDrop.ItemData __result)=>CraftingStock.Find(__instance,__0,__1,__2,ref __result);
}
[HarmonyPatch(typeof(Inventory),nameof(Inventory.HaveItem),new[]{typeof(string),typeof(bool)})]
static class NearbyInputAvailable
{
 static void Postfix(Inventory __instance,string __0,bool __1,ref bool __result)
 {
  // Only a false answer for the current stock's actor inventory is reconsidered; other inventories
  // keep the vanilla result.
  if(__result||CraftingStock.Current==null||__instance!=CraftingStock.Current.ActorInventory)return;
  ItemDrop.ItemData found=null; CraftingStock.Find(__instance,__0,-1,__1,ref found);__result=found!=null;
 }
}
}
