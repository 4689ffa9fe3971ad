/*
 * Tracks crime and aid flags for each victim in that character's ZDO and turns them into faction
 * reputation changes through HumanFactions.Change. Most entry points return early unless the actor
 * is on the player's side and the victim has a nonzero faction. Timed flags store game-time
 * seconds from Now and open 120-second windows, so a repeated act inside a window is charged once.
 * One-shot crime flags stay set until Release clears them. The Harmony prefixes call Contact on
 * each damaging hit, and Death followed by custody release on each death.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad {
public static class HumanReputation {
/// <summary>
/// Whole seconds of network game time, or 0 before ZNet exists.
/// </summary>
public static long Now=>ZNet.instance?ZNet.instance.GetTime().Ticks/TimeSpan.TicksPerSecond:0;
static ZDO Data(Character body) { var view=body?body.GetComponent<ZNetView>():null;
  return view!=null&&view.IsValid()?view.GetZDO():null; }
public static bool SeesAsWitness(SquadAgent observer,Character target) {
  if(!observer||observer.Body.IsDead()||!target) return false;
  var state=BodyHealth.Of(observer.Body);
  // A fatal, downed or disabled body cannot witness. A disabled body that is only playing dead
  // still can.
  if(state&&(state.State.Fatal||state.State.Down||(state.Disabled&&!state.PlayingDead))) return false;
  return observer.GetComponent<HumanBrain>()?.CanSeeTarget(target)??false; }
public static void WitnessReaction(SquadAgent observer,Character actor) {
  // An observer that is playing dead does not react openly. It only records a two-minute grudge
  // against the player side.
  if(BodyHealth.Of(observer.Body)?.PlayingDead??false)
  { if(HumanFactions.PlayerSide(actor)) Data(observer.Body)?.Set("vs_player_grudge",Now+120); return; }
  observer.ReactToAttack(actor); }
/// <summary>
/// True when any unrecruited agent of the victim's faction, other than the victim, can see the
/// victim. Factionless victims never have witnesses.
/// </summary>
public static bool Witness(Character victim) { int faction=HumanFactions.Id(victim); if(faction==0) return false;
  foreach(var agent in SquadAgent.All) if(agent&&agent.Body!=victim&&!agent.Recruited&&agent.FactionId==faction
    &&SeesAsWitness(agent,victim)) return true; return false; }
static void Incident(Character actor,Character victim) { var zdo=Data(victim);
  if(zdo==null) return;
  // The justification is decided once per incident. It is recomputed and the paid flag reset only
  // after the previous 120-second window has expired. For example, a hit at 1000 opens a window to
  // 1120. A hit at 1100 just extends it to 1220.
  if(zdo.GetLong("vs_incident_until",0)<=Now) { var agent=victim.GetComponent<SquadAgent>();
    bool unjust=ReputationRules.UnjustifiedAggression(
      HumanFactions.Reputation(HumanFactions.Id(victim))<=-30,
      agent?.PlayerGrudge??false,agent?.RetaliatingAgainst(actor)??false);
    zdo.Set("vs_incident_unjust",unjust); zdo.Set("vs_aggression_paid",false); }
  zdo.Set("vs_incident_until",Now+120); }
/// <summary>
/// Returns whether the act counts as player-side hostility. Factionless victims return true without
/// recording an incident.
/// </summary>
public static bool Intent(Humanoid actor,Character victim) { if(!HumanFactions.PlayerSide(actor)||HumanFactions.PlayerSide(victim)) return false;
  if(HumanFactions.Id(victim)==0) return true; Incident(actor,victim); Data(victim)?.Set("vs_player_grudge",Now+120); return true; }
public static void Contact(Character actor,Character victim) { if(!HumanFactions.PlayerSide(actor)||HumanFactions.Id(victim)==0) return; Incident(actor,victim);
  var zdo=Data(victim);
  zdo.Set("vs_player_grudge",Now+120);
  // The -10 for unjustified aggression is charged at most once per incident.
  if(zdo.GetBool("vs_incident_unjust")&&!zdo.GetBool("vs_aggression_paid"))
  { zdo.Set("vs_aggression_paid",true); HumanFactions.Change(HumanFactions.Id(victim),-10,victim); } }
public static void Wound(Character victim,Character attacker) { if(HumanFactions.Id(victim)==0) return;
  var zdo=Data(victim);var state=BodyHealth.Of(victim); if(zdo==null||!state) return;
  // A victim whose body parts are all at 99.9 or more and who needs no treatment starts a fresh
  // record before this wound is counted. This clears the aid already rewarded and any earlier
  // player wounds.
  if(System.Array.TrueForAll(state.State.Parts,p=>p>=99.9f)&&!state.State.NeedsTreatment)
  { zdo.Set("vs_aid_paid",0); zdo.Set("vs_player_wounds",false); }
  if(HumanFactions.PlayerSide(attacker)) zdo.Set("vs_player_wounds",true);
  // The last attacker decides responsibility: a later non-player hit clears it.
  if(attacker) zdo.Set("vs_player_responsible",HumanFactions.PlayerSide(attacker)); }
public static void Heal(Humanoid actor,BodyHealth patient) { int faction=HumanFactions.Id(patient.Body); var zdo=Data(patient.Body);
  // No reward is given for treating someone the player side wounded since the victim was last
  // fully healthy.
  if(!HumanFactions.PlayerSide(actor)||faction==0||zdo==null||zdo.GetBool("vs_player_wounds")) return;
  int paid=zdo.GetInt("vs_aid_paid"); int gain=ReputationRules.AidGain(paid,zdo.GetBool("vs_player_wounds"));
  if(gain<=0) return; zdo.Set("vs_aid_paid",paid+gain); HumanFactions.Change(faction,gain,patient.Body); }
public static void Capture(Humanoid actor,BodyHealth patient,bool prison) { int faction=HumanFactions.Id(patient.Body);
  if(!HumanFactions.PlayerSide(actor)||faction==0) return; var zdo=Data(patient.Body);
  zdo.Set("vs_captured_by_player",true); zdo.Set("vs_player_grudge",Now+120);
  // The capture flag and grudge are set even unseen. Reputation penalties apply only when a
  // faction member witnesses the capture.
  if(!Witness(patient.Body)) return;
  if(!zdo.GetBool("vs_carry_crime"))
  { zdo.Set("vs_carry_crime",true);HumanFactions.Change(faction,-10,patient.Body);}
  if(prison&&!zdo.GetBool("vs_prison_crime"))
  { zdo.Set("vs_prison_crime",true);HumanFactions.Change(faction,-10,patient.Body);} }
public static void Release(Humanoid actor,Character patient) { var zdo=Data(patient); int faction=HumanFactions.Id(patient);
  // Freeing someone the player did not capture earns +5 once per victim. The thanks message
  // appears only while reputation is -29 or higher.
  if(HumanFactions.PlayerSide(actor)&&faction>0&&zdo!=null&&!zdo.GetBool("vs_captured_by_player")&&!zdo.GetBool("vs_release_reward"))
  { zdo.Set("vs_release_reward",true); HumanFactions.Change(faction,5,patient,HumanFactions.Reputation(faction)>=-29?"Obrigado!":null); }
  // Clears both crime flags, so a later capture is charged again.
  zdo?.Set("vs_carry_crime",false); zdo?.Set("vs_prison_crime",false); }
public static void FeignedAttempt(Humanoid actor,Character victim,string action)
{ if(!HumanFactions.PlayerSide(actor)||HumanFactions.PlayerSide(victim)) return;
  int faction=HumanFactions.Id(victim); var zdo=Data(victim); if(faction==0||zdo==null) return;
  zdo.Set("vs_player_grudge",Now+120);
  // The action strings are compared as given. The inventory action is routed through Loot with the
  // victim as its own witness.
  if(action=="Inventário") Loot(actor,victim,witnessedByVictim:true);
  else if(action=="Carregar") { if(!zdo.GetBool("vs_carry_crime"))
  { zdo.Set("vs_carry_crime",true);HumanFactions.Change(faction,-10,victim,"Não encoste em mim!");} }
  else if(action=="Finalizar"&&zdo.GetLong("vs_execution_attempt_until",0)<=Now)
  { zdo.Set("vs_execution_attempt_until",Now+120);HumanFactions.Change(faction,-20,victim,"Você tentou me matar!");} }
public static void Loot(Humanoid actor,Character victim,bool witnessedByVictim=false) {
  if(!HumanFactions.PenalizeLoot||!HumanFactions.PlayerSide(actor)) return;
  int faction=HumanFactions.Id(victim); var zdo=Data(victim); if(faction==0||zdo==null) return;
  // The victim, when flagged as witness, takes precedence. Otherwise the first seeing agent not
  // held prisoner is used. Every seeing agent still reacts.
  Character witness=witnessedByVictim?victim:null;
  foreach(var agent in SquadAgent.All) if(agent&&agent.Body!=victim&&!agent.Recruited&&agent.FactionId==faction
    &&!PrisonerCustody.Held(agent.Body)&&SeesAsWitness(agent,actor)) { if(!witness) witness=agent.Body;
    WitnessReaction(agent,actor); }
  // Theft costs -5 at most once per 120 seconds for each victim, and only when someone saw it.
  if(!witness||zdo.GetLong("vs_loot_crime_until",0)>Now) return;
  zdo.Set("vs_loot_crime_until",Now+120);
  HumanFactions.Change(faction,-5,witness,"Ladrão!"); }
public static void Execution(Humanoid actor,Character victim,bool witnessed) {
  if(!HumanFactions.PlayerSide(actor)||HumanFactions.Id(victim)==0) return;
  // Marking the death as accounted here keeps Death from charging the same kill again.
  Data(victim).Set("vs_death_accounted",true);
  HumanFactions.Change(HumanFactions.Id(victim),ReputationRules.DeathPenalty(true,false,witnessed),actor); }
public static void Death(Character victim)
{ int faction=HumanFactions.Id(victim); var zdo=Data(victim); if(faction==0||zdo==null||zdo.GetBool("vs_death_accounted")) return;
  zdo.Set("vs_death_accounted",true);
  // When no incident was recorded, the unjust default is true only while faction reputation is
  // above -30. For example, at -50 an unrecorded kill costs nothing.
  if(!(zdo.GetBool("vs_player_responsible")&&
    zdo.GetBool("vs_incident_unjust",HumanFactions.Reputation(faction)>-30))) return;
  HumanFactions.Change(faction,ReputationRules.DeathPenalty(false,false,Witness(victim)),null); }
}

[HarmonyPatch(typeof(Character),"RPC_Damage")]
internal static class FactionAssault {
static void Prefix(Character __instance,HitData __1)
{ if(Plugin.Ready&&__1!=null&&!__instance.IsDead()&&__1.m_damage.GetTotalDamage()>0)
    HumanReputation.Contact(__1.GetAttacker(),__instance); }
}
[HarmonyPatch(typeof(Character),"OnDeath")]
internal static class FactionDeathReputation{
static void Prefix(Character __instance) { if(Plugin.Ready) { HumanReputation.Death(__instance);
  PrisonerCustody.Release(__instance); } }
}
}
