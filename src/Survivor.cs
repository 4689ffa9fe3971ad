/*
 * Keeps each character's attributes (five trainable stats plus current stamina) as JSON: in custom
 * data for players and in the ZDO for everyone else. For NPCs it applies them to health, speed and
 * stamina drain. Ensure loads or generates the data lazily, and the public entry points and Update
 * call it before use. Update turns the distance moved each frame into athletics and strength
 * progress, spends run stamina for NPCs, and saves every ten seconds. The practice methods raise
 * combat-related stats.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad {
[Serializable]
public sealed class Attributes {
public string Name;
public int UnifiedRevision;
public float Strength = 1f, Athletics = 1f, Toughness = 1f, Combat = 1f, Defense = 1f, Stamina = 100f;
/// <summary>
/// Rounded mean of the five stats, at least 1; for example, 3, 4, 2, 5 and 1 give 15/5 = 3.
/// </summary>
public int Level=>Mathf.Max(1,Mathf.RoundToInt((Strength+Athletics+Toughness+Combat+Defense)/5f));
public int Cost(int scale)=>RecruitPricing.Calculate(Level,scale); }
public sealed class Individual:MonoBehaviour {
const string Key="vs_attributes_v1"; public Attributes Data {get;private set;}
Character body; ZNetView view; float baseRunDrain=10f; bool mergingSkills; Vector3 last; float save; bool owned;
static readonly System.Reflection.FieldInfo RunDrain=AccessTools.Field(typeof(Player),"m_runStaminaDrain");
public float MaxStamina=>SurvivorRules.Stamina(Data?.Athletics??1f)+(CompanionFood.Of(body)?.Stamina??0f);
readonly SprintGate sprintGate=new SprintGate();
public bool CanSprint=>Data!=null&&sprintGate.Allows(Data.Stamina,MaxStamina);
public static Individual Of(Character c)=>c?c.GetComponent<Individual>():null;
void Awake(){body=GetComponent<Character>();view=GetComponent<ZNetView>();last=transform.position;}
void Start()=>Ensure();
/// <summary>
/// When this instance becomes the owner, the cached data is dropped so it is reloaded from the
/// stored copy.
/// </summary>
public void Ensure() { if(Data!=null&&view&&view.IsValid()&&view.IsOwner()!=owned) { owned=view.IsOwner(); if(owned) Data=null; }
  if(Data!=null) { MergeSkills(); return; } if(!view||!view.IsValid()) return; owned=view.IsOwner();
  Player player=body as Player; string json; json=player&&player.m_customData.TryGetValue(Key,out string v)?v:view.GetZDO().GetString(Key,"");
  // Unparsable JSON is treated as no data, and a fresh set is generated below.
  if(json!="") try{Data=JsonUtility.FromJson<Attributes>(json);}catch{Data=null;}
  bool isFemale=!player&&NpcAppearance.Ensure(body as Humanoid,Data?.Name);
  // A tier of 1–4 is drawn 70% of the time and 5–12 otherwise, since the int Random.Range excludes
  // its upper bound.
  if(Data==null) { Data=new Attributes(); if(player) Data.Name=player.GetPlayerName(); else { int tier=UnityEngine.Random.value<.7f?UnityEngine.Random.Range(1,5):UnityEngine.Random.Range(5,13);
    string[] names=isFemale?NpcNames.Female:NpcNames.Male; Data.Name=names[UnityEngine.Random.Range(0,names.Length)];
    Data.Strength=Roll(tier);Data.Athletics=Roll(tier);Data.Toughness=Roll(tier);Data.Combat=Roll(tier);Data.Defense=Roll(tier); } Save(); }
  MergeSkills();
  if(!player) {
    // NPC names are cut to their first word, and the shortened name is saved.
    if(!string.IsNullOrEmpty(Data.Name)&&Data.Name.Contains(" "))
    { Data.Name=Data.Name.Split(' ')[0];Save(); }
    body.m_name=Data.Name; Apply(); } }
/// <summary>
/// The guard stops recursion if migration calls back into Ensure. Migration runs until
/// UnifiedRevision reaches 1.
/// </summary>
void MergeSkills() { if(mergingSkills||Data==null||Data.UnifiedRevision>=1) return;
  mergingSkills=true; try { UnifiedSkills.Migrate(this,body); } finally { mergingSkills=false; } }
/// <summary>
/// Each stat lands within one of the tier and never below 1; for example, tier 1 gives 1 or 2.
/// </summary>
static float Roll(int tier)=>Mathf.Max(1,tier+UnityEngine.Random.Range(-1,2));
public void AssignGroupName(string name) { Ensure(); if(Data==null||body is Player) return;
  Data.Name=name;body.m_name=name;Save(); }
public void Apply() { if(Data==null||body is Player||!view||!view.IsValid()) return; var zdo=view.GetZDO();
  float health=SurvivorRules.Health(Data.Toughness)+(CompanionFood.Of(body)?.Health??0f);
  // The one-time revision converts current health and stamina with SurvivorRules.Rebase. Stamina
  // is converted from the old maximum of 80 + 2 × Athletics to the new one. Later calls only set
  // the maximum health.
  if(zdo.GetInt("vs_vitals_revision")<1) {
    float filled=SurvivorRules.Rebase(body.GetHealth(),body.GetMaxHealth(),health);
    Data.Stamina=SurvivorRules.Rebase(Data.Stamina,80f+Data.Athletics*2f,MaxStamina);
    body.SetMaxHealth(health); body.SetHealth(filled); zdo.Set("vs_vitals_revision",1); Save(); }
  else body.SetMaxHealth(health);
  var humanoid=Plugin.HumanPrefab?Plugin.HumanPrefab.GetComponent<Humanoid>():null;
  body.m_speed=humanoid?humanoid.m_speed:4f;body.m_runSpeed=humanoid?humanoid.m_runSpeed:7f;
  // The base run drain is read by reflection from the Player prefab, so NPC running costs follow
  // the player's setting.
  Player p=ZNetScene.instance?ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>():null; if(p) baseRunDrain=(float)RunDrain.GetValue(p); }
void AdvanceStat(string name,ref float level,float amount,float challenge=1f) { float before=level;
  level=CombatProgressionRules.Advance(level,amount,challenge); SkillLevelNotices.Advanced(body,name,before,level); }
public void PracticeDamage(float damage,float challenge) { Ensure(); if(Data==null||damage<=0f) return;
  // A 50-damage hit feeds 0.1 into toughness before challenge scaling. Apply then raises the
  // maximum health to match.
  AdvanceStat("Resistência",ref Data.Toughness,damage*.002f,challenge); Apply(); }
public void PracticeAttack(float challenge=1f) { Ensure(); if(Data!=null) AdvanceStat("Combate",ref Data.Combat,.015f,challenge); }
public void PracticeDefense(float challenge=1f) { Ensure(); if(Data!=null) AdvanceStat("Defesa",ref Data.Defense,.02f,challenge); }
/// <summary>
/// Resetting last while paused or not ready keeps that interval's movement from counting as
/// distance moved.
/// </summary>
void Update() { if(!Plugin.Ready||Time.timeScale<=0f) { last=transform.position; return; } Ensure();
  if(Data==null||body.IsDead()) return; if(RegionLoadingGuard.Holding(body)) { last=transform.position; return; }
  var stamina=CompanionStamina.Of(body);
  if(BodyHealth.Incapacitated(body)) { stamina?.Recover(Time.deltaTime); last=transform.position; return; }
  float moved=Vector3.Distance(last,transform.position); last=transform.position;
  if(!(body is Player)) {
    if(body.IsRunning()&&moved>.001f) { float runSkill=CompanionSkills.Of(body)?.Level(Skills.SkillType.Run)??0f;
      float moveBonus=0f,gearCost=0f; foreach(var gear in ((Humanoid)body).GetInventory().GetAllItems()) if(gear.m_equipped)
      { moveBonus+=gear.m_shared.m_movementModifier; gearCost+=gear.m_shared.m_runStaminaModifier; }
      // The drain is reduced by equipped movement bonuses and raised by gear run-stamina
      // modifiers. Status effects may then adjust it before it is scaled by frame time and the
      // game's movement stamina rate.
      float drain=baseRunDrain*SurvivorRules.RunCostFactor(runSkill)*(1f-moveBonus)*(1f+gearCost);
      body.GetSEMan()?.ModifyRunStaminaDrain(drain,ref drain,body.GetVelocity(),true);
      body.UseStamina(Mathf.Max(0f,drain)*Time.deltaTime*Game.m_moveStaminaRate); }
    stamina?.Recover(Time.deltaTime);
  }
  // Steps of 3 or more per frame, such as teleports, give no progress. Strength gain scales with
  // carried weight over 100, clamped to 0–2, so 150 weight gives 1.5 times the base rate.
  if(moved<3f&&moved>.001f) { AdvanceStat("Atletismo",ref Data.Athletics,moved*.001f); if(body is Humanoid h) AdvanceStat("Força",ref Data.Strength,moved*Mathf.Clamp(h.GetInventory().GetTotalWeight()/100f,0f,2f)*.001f); }
  save+=Time.deltaTime; if(save>10f) { save=0f;Apply();Save(); }
}
/// <summary>
/// Only the owning instance writes, so non-owners never overwrite the stored attributes.
/// </summary>
public void Save() { if(Data==null||!view||!view.IsValid()||!view.IsOwner()) return; string str=JsonUtility.ToJson(Data);
  if(body is Player player) player.m_customData[Key]=str; else view.GetZDO().Set(Key,str); }
void OnDisable()=>Save();
}
}
