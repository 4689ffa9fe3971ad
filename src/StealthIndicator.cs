/*
 * Handles squad stealth. StealthIndicator works out an eye state for any character: 2 if sensed, 1
 * if targeted, else 0. StealthState tracks a per-character sneak request and smooths a companion's
 * stealth factor. In strategic mode, sneak stamina is skipped during Player.OnSneaking and the
 * central HUD stealth widgets are hidden. Non-player characters report crouching and the smoothed
 * factor from StealthState.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
/// <summary>Computes the vanilla stealth eye state for a character, including companions.</summary>
public sealed class StealthIndicator:MonoBehaviour
{
 static readonly MethodInfo Targeted=AccessTools.Method(typeof(Player),"IsTargeted");
 static readonly MethodInfo Sensed=AccessTools.Method(typeof(Player),"IsSensed");
 Character body;
 float targetedUntil=-1,sensedUntil=-1,nextCheck;
 void Awake(){body=GetComponent<Character>();}
 public int State
 {
  get
  {
   // For players, the private vanilla checks give the base state: 2 if sensed, else 1 if targeted,
   // else 0.
   int state=body is Player player?((bool)Sensed.Invoke(player,null)?2:((bool)Targeted.Invoke(player,null)?1:0)):0;
   // The NPC scan runs at most every 0.3 s, and each hit holds for 1 s, so the state falls away a
   // second after the last sighting.
   if(Time.time>=nextCheck)
   {
    nextCheck=Time.time+.3f;
    foreach(BaseAI npc in BaseAI.BaseAIInstances)
    {
     if(!npc)continue;
     Character character=npc.GetComponent<Character>();
     if(!character||character==body||character.IsDead()||BodyHealth.Incapacitated(character))continue;
     SquadAgent agent=character.GetComponent<SquadAgent>();
     // A non-hostile unrecruited squad agent can only mark the body as sensed, by direct sight; it
     // never makes it targeted.
     if(agent&&!agent.Recruited&&!BaseAI.IsEnemy(character,body))
     {if(npc.CanSeeTarget(body))sensedUntil=Time.time+1;continue;}
     if(!BaseAI.IsEnemy(character,body))continue;
     // Squad agents are judged by their combat target, other AI by their target creature; only
     // those aiming at this body count.
     if((agent?agent.CombatTarget:npc.GetTargetCreature())!=body)continue;
     targetedUntil=Time.time+1;
     if(npc.CanSenseTarget(body))sensedUntil=Time.time+1;
    }
   }
   return Mathf.Max(state,Time.time<sensedUntil?2:Time.time<targetedUntil?1:0);
  }
 }
 public static int Read(Character body)
 {
  StealthIndicator indicator=body.GetComponent<StealthIndicator>();
  // Added on first read, so the scan timers start fresh on the first call.
  if(!indicator)indicator=body.gameObject.AddComponent<StealthIndicator>();
  return indicator.State;
 }
}
/// <summary>Marks an actual native sneak invocation while Squad Mode is active.</summary>
[HarmonyPatch(typeof(Player),nameof(Player.OnSneaking))]
static class SquadFreeSneaking
{
 [ThreadStatic] public static bool Scoped;
 /// <summary>
 /// Keeps the previous flag and sets it only in strategic mode; the finalizer restores it even if
 /// OnSneaking throws, and ThreadStatic keeps it per thread.
 /// </summary>
 static void Prefix(out bool __state){__state=Scoped;if(Plugin.Ready&&Plugin.Strategic)Scoped=true;}
 static System.Exception Finalizer(System.Exception __exception,bool __state){Scoped=__state;return __exception;}
}
/// <summary>Skips the stamina cost of sneaking while inside a marked sneak invocation.</summary>
[HarmonyPatch(typeof(Player),nameof(Player.UseStamina))]
static class NoSquadSneakDebit
{
 /// <summary>
 /// Skips every UseStamina call made on this thread while the sneak call is marked.
 /// </summary>
 static bool Prefix()=>!SquadFreeSneaking.Scoped;
}
/// <summary>Hides the central vanilla stealth widgets in Squad Mode.</summary>
[HarmonyPatch(typeof(Hud),nameof(Hud.UpdateStealth))]
static class NoCentralSquadStealth
{
 static readonly FieldInfo[] Widgets=new[]{
  AccessTools.Field(typeof(Hud),"m_hidden"),AccessTools.Field(typeof(Hud),"m_targeted"),
  AccessTools.Field(typeof(Hud),"m_targetedAlert"),AccessTools.Field(typeof(Hud),"m_stealthBar")};
 static void Postfix(Hud __instance)
 {
  if(!Plugin.Ready||!Plugin.Strategic)return;
  foreach(FieldInfo field in Widgets)
  {
   object value=field?.GetValue(__instance);
   GameObject widget=value as GameObject;
   // Fields may hold a GameObject or a Component; missing fields give null and are skipped.
   if(!widget&&value is Component c)widget=c.gameObject;
   if(widget)widget.SetActive(false);
  }
 }
}
/// <summary>Plays vanilla crouch animation without making a companion a mouse-look player controller.</summary>
public sealed class StealthState:MonoBehaviour
{
 static readonly MethodInfo PlayerCrouch=AccessTools.Method(typeof(Player),"SetCrouch");
 static readonly FieldInfo PlayerToggle=AccessTools.Field(typeof(Player),"m_crouchToggled");
 static readonly int CrouchHash=(int)AccessTools.Field(typeof(Player),"s_crouching").GetValue(null);
 Character body;float stealth=1,stealthTimer,stealthTarget=1;
 void Awake(){body=GetComponent<Character>();}
 public bool Requested{get;private set;}
 public float Factor=>stealth;
 public bool Active=>Requested&&body&&!body.IsDead()&&!BodyHealth.Incapacitated(body)&&!body.IsSwimming()&&!body.InAttack()&&!body.IsDrawingBow()&&!body.IsBlocking();
 public static bool Enabled(Character c)=>c?c.GetComponent<StealthState>()?.Requested == true:false;
 public static void Set(Character c,bool enabled)
 {
  if(!c)return;StealthState state=c.GetComponent<StealthState>();if(!state)state=c.gameObject.AddComponent<StealthState>();
  // Also stops running, and for a Player calls the vanilla crouch setter.
  state.Requested=enabled;c.SetRun(false);if(c is Player p)PlayerCrouch.Invoke(p,new object[]{enabled});
 }
 void LateUpdate()
 {
  // For a player the vanilla toggle decides: when it turns off, Requested is cleared, and players
  // skip the rest.
  if(body is Player player){if(Requested&&PlayerToggle.GetValue(player)is bool toggled&&!toggled)Requested=false;return;}
  ZSyncAnimation sync=GetComponent<ZSyncAnimation>();if(sync)sync.SetBool(CrouchHash,Active);
  if(!Plugin.Ready||Time.deltaTime<=0||!body||body.GetComponent<SquadAgent>()?.Recruited != true)return;
  stealthTimer+=Time.deltaTime;
  // The target is worked out every 0.5 s and is 1 when the character is not actively sneaking.
  if(stealthTimer>.5f)
  {
   stealthTimer=0;stealthTarget=1;
   if(Active)
   {
    float skill=body.GetSkillLevel(Skills.SkillType.Sneak)/100;
    float light=StealthSystem.instance?StealthSystem.instance.GetLightFactor(body.GetCenterPoint()):1;
    // Lower skill and brighter light raise the factor: skill 0 and light 1 give 1.0, while skill 1
    // and light 0 give 0.2.
    stealthTarget=Mathf.Clamp01(Mathf.Lerp(.5f+light*.5f,.2f+light*.4f,skill));
    body.GetSEMan()?.ModifyStealth(stealthTarget,ref stealthTarget);stealthTarget=Mathf.Clamp01(stealthTarget);
   }
  }
  // Eases at 0.25 per second, so a full swing from 1 to 0 takes 4 s.
  stealth=Mathf.MoveTowards(stealth,stealthTarget,Time.deltaTime/4);
 }
}
[HarmonyPatch(typeof(Character),nameof(Character.IsCrouching))]
static class CompanionCrouch
{
 /// <summary>
 /// Only non-players are overridden; players keep the vanilla crouch result.
 /// </summary>
 static void Postfix(Character __instance,ref bool __result){if(!(__instance is Player)&&__instance.GetComponent<StealthState>()?.Active==true)__result=true;}
}
[HarmonyPatch(typeof(Character),nameof(Character.GetStealthFactor))]
static class CompanionStealth
{
 static void Postfix(Character __instance,ref float __result)
 {
  if(__instance is Player||__instance.GetComponent<SquadAgent>()?.Recruited != true)return;
  StealthState state=__instance.GetComponent<StealthState>();if(state)__result=state.Factor;
 }
}
}
