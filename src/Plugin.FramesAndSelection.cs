/*
 * Runs a strategy-mode layer on top of the game from Unity's update, camera and GUI hooks, and
 * shares selection state across them: the `group` set of commanded units, `selected`, `inspected`
 * and a per-frame roster cache. `FixedUpdate` drives the player's body through a priority chain of
 * blockers, medicine, guard, combat, orders, jobs and navigation. `BuildPrefab` clones the player
 * prefab into a persistent humanoid template that `TryEncounter` instantiates as patrols near the
 * player or recruited agents. The remaining methods handle drag and click selection, movement-mode
 * and stealth toggles, and HUD hit tests, so that clicks on panels do not also select units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace ValheimSquad {
public sealed partial class Plugin : BaseUnityPlugin {
 /// <summary>
 /// Sailing ticks before any guard, so it runs even outside strategic mode. Each later step that
 /// returns early keeps the rest of the chain from moving the body in the same physics step.
 /// </summary>
 void FixedUpdate(){
  StrategicSailing.FixedTick();
  if(!Ready || !Strategic || !player || StrategicSailing.IsPilot(player) ||
   player.IsDead() || BodyHealth.Incapacitated(player) || BodyHealth.IsResting(player) ||
   MedicalTask.Busy(player)) return;
  // Zeroing the move direction on every tick holds the body still while movement is blocked or
  // dialogue holds it.
  if(MovementBlocked || NpcDialogue.Holds(player)) player.SetMoveDir(Vector3.zero);
  else if(TrySurvivorMedicine() || CombatPosture.Guard(player)) return;
  else {
   SurvivorCombatTick(Time.fixedDeltaTime);
   if(survivorFighting) survivorJobs?.StopJobs();
   // Active orders take priority over jobs and navigation. Otherwise navigation ticks when it is
   // already active or the body is fighting, and then `TickJobs` is skipped by short-circuiting.
   // It also ticks when `TickJobs` does not return true, which includes a null `survivorJobs`,
   // since null != true.
   if(playerOrders!=null && playerOrders.Active) playerOrders.Tick(Time.fixedDeltaTime);
   else if(playerNav?.Active==true || survivorFighting || survivorJobs?.TickJobs(Time.fixedDeltaTime)!=true)
    playerNav?.Tick(Time.fixedDeltaTime);
  }
 }
 void LateUpdate() {
  StrategicSailing.LateTick();
 }
 /// <summary>
 /// Trees are restored before the readiness check, so this happens even outside strategic mode. The
 /// cursor is unlocked and shown on every camera tick while strategic mode is on.
 /// </summary>
 public void CameraTick(GameCamera camera) {
  StrategyVisuals.RestoreTrees();
  if(!Ready || !Strategic) return;
  PositionTerrainCamera(camera);
  Cursor.lockState=CursorLockMode.None; Cursor.visible=true;
  UpdateCameraMapPin(Minimap.instance);
 }
 void OnGUI(){DrawMenuVersion(); if(Ready && !Strategic) DrawWorldMessages();
  DrawRtsHud(); BaseMarket.Draw(); NpcDialogue.Draw(); }
 public void NavigationWarning(Character body,string message){
  Logger.LogWarning("Navegação "+body.m_name+": "+message);
  // Every navigation failure is logged, but only bodies on the player's side raise a visible
  // notice.
  if(HumanFactions.PlayerSide(body)) WorldNotice("Caminho bloqueado; tente outro ponto.",body);
 }
 /// <summary>
 /// The template is built once and reused; scene registration below runs on every call, so each
 /// `ZNetScene` passed in receives it. Any exception is logged instead of propagating.
 /// </summary>
 public void BuildPrefab(ZNetScene scene){
  try{
   if(!prefabRoot){
    GameObject source=scene.GetPrefab("Player");
    if(!source){Logger.LogError("Prefab Player indisponível.");return;}
    // The root is inactive, so the cloned template stays inactive in the hierarchy, and its
    // components do not run as live objects. `DontDestroyOnLoad` keeps it across scene loads.
    prefabRoot=new GameObject("ValheimSquad_Prefabs"); prefabRoot.SetActive(false);
    DontDestroyOnLoad(prefabRoot);
    HumanPrefab=UnityEngine.Object.Instantiate(source,prefabRoot.transform); HumanPrefab.name="VS_Human";
    var sourcePlayer=HumanPrefab.GetComponent<Player>();
    var saved=new Dictionary<FieldInfo,object>();
    // Walks the class chain from `Humanoid` up to, but not including, `MonoBehaviour`. It captures
    // every public or `[SerializeField]` instance field from the `Player` before it is destroyed,
    // so the serialized setup carries over to the replacement `Humanoid`.
    for(Type t=typeof(Humanoid);t!=typeof(MonoBehaviour);t=t.BaseType)
     foreach(var f in t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly))
      if(!f.IsStatic && (f.IsPublic || f.IsDefined(typeof(SerializeField),true))) saved[f]=f.GetValue(sourcePlayer);
    var controller=HumanPrefab.GetComponent<PlayerController>();
    if(controller) UnityEngine.Object.DestroyImmediate(controller);
    // `DestroyImmediate` removes the components within this call, before `Humanoid` is added to
    // the same object.
    UnityEngine.Object.DestroyImmediate(sourcePlayer);
    var human=HumanPrefab.AddComponent<Humanoid>();
    // The copy works because each saved field is declared on `Humanoid` or one of its bases, which
    // `Player` inherits.
    foreach(var pair in saved) pair.Key.SetValue(human,pair.Value);
    // These overrides come after the copy, so they win over the player's values. Emptied item
    // arrays mean spawned humans start with no default or random gear.
    human.m_name="Andarilho"; human.m_faction=Character.Faction.Players; human.m_canSwim=true;
    human.m_swimSpeed=2f; human.m_health=25f; human.m_defaultItems=Array.Empty<GameObject>();
    human.m_randomWeapon=human.m_randomArmor=human.m_randomShield=Array.Empty<GameObject>();
    human.m_randomSets=Array.Empty<Humanoid.ItemSet>();
    var vis=HumanPrefab.GetComponent<VisEquipment>(); if(vis) vis.m_isPlayer=false;
    // A persistent `ZNetView` keeps spawned humans' network objects saved with the world.
    HumanPrefab.GetComponent<ZNetView>().m_persistent=true;
    HumanPrefab.AddComponent<Individual>();
    HumanPrefab.AddComponent<CompanionStamina>();
    HumanPrefab.AddComponent<BodyHealth>();
    HumanPrefab.AddComponent<CompanionSkills>();
    HumanPrefab.AddComponent<CompanionStatus>();
    HumanPrefab.AddComponent<CompanionFood>();
    HumanPrefab.AddComponent<HumanHunger>();
    HumanPrefab.AddComponent<HumanBrain>();
    HumanPrefab.AddComponent<SquadAgent>();
    HumanPrefab.SetActive(true);
   }
   scene.m_prefabs.Add(HumanPrefab);
   // `m_namedPrefabs` is private and is reached by reflection. It is keyed by the stable hash of
   // the name, so lookups by "VS_Human" resolve to this template.
   var named=AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs").GetValue(scene) as Dictionary<int,GameObject>;
   named[HumanPrefab.name.GetStableHashCode()]=HumanPrefab;
   Bandages.Register(ObjectDB.instance);
   Logger.LogInfo("Prefab humano registrado.");
  }catch(Exception error){Logger.LogError("Falha ao criar humano: "+error);}    
 }
 /// <summary>
 /// Origin candidates are the player plus each living recruited agent farther than 128 m from every
 /// earlier candidate. `encounterOrigin` rotates through them across calls; for example, a counter
 /// of 4 with 3 candidates picks index 1.
 /// </summary>
 void TryEncounter(){
  var positions=new List<Vector3>{player.transform.position};
  foreach(var agent in SquadAgent.All) if(agent && agent.Recruited && !agent.Body.IsDead() &&
   !positions.Any(p=>(p-agent.transform.position).sqrMagnitude<128f*128f)) positions.Add(agent.transform.position);
  var origin=positions[encounterOrigin++%positions.Count];
  // Cells are 256 m wide, so x = -10 gives cell -1. The key includes the world UID so that slots
  // are not shared between worlds.
  int cellX=Mathf.FloorToInt(origin.x/256f), cellZ=Mathf.FloorToInt(origin.z/256f);
  string key="vs_group_cell_"+ZNet.instance.GetWorldUID()+"_"+cellX+"_"+cellZ;
  if(Character.InInterior(origin) || !EncounterRespawns.OpenSlot(player,key,origin,out string slot,out int available)) return;
  // Integer `Random.Range` excludes its maximum, so the start is 30–47 m away at a whole-degree
  // heading.
  Vector3 start=origin+Quaternion.Euler(0f,UnityEngine.Random.Range(0,360),0f)*Vector3.forward*UnityEngine.Random.Range(30,48);
  if(!Physics.Raycast(start+Vector3.up*100f,Vector3.down,out RaycastHit ground,250f,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore)) return;
  start=ground.point;
  Heightmap heightmap=Heightmap.FindHeightmap(start);
  if(!heightmap) return;
  int biome=FactionSpawns.Biome(heightmap.GetBiome(start,0.02f,false));
  if(biome<0) return;
  int faction=FactionSpawns.PickPatrol(biome);
  if(faction==0) return;
  // Counts nearby patrol members within 180 m of the origin, excluding base residents.
  // `EncounterPolicy` decides which living, recruited or held bodies still occupy a slot.
  int activePatrols=SquadAgent.All.Count(a=>a && !a.BaseResident &&
   !FactionBases.IsResident(a.GetComponent<ZNetView>()?.GetZDO()) &&
   EncounterPolicy.OccupiesSlot(!a.Body.IsDead(),a.Recruited,PrisonerCustody.Held(a.Body)) &&
   Vector3.Distance(a.transform.position,origin)<180f);
  // Caps total patrol members near the origin at 15; with 12 active and 8 available, only 3 may
  // spawn.
  available=Mathf.Min(available,15-activePatrols);
  int size=FactionSpawns.Size(faction,available);
  if(!EncounterPolicy.Fits(activePatrols,size)) return;
  var spots=new List<Vector3>();
  // Places members in a grid three wide at 2 m spacing, so i = 4 lands at (2, 0, 2). Any failing
  // spot aborts the whole spawn, so no partial patrol is created.
  for(int i=0;i<size;i++){
   Vector3 focus=start+new Vector3((i%3)*2,0f,(i/3)*2);
   if(!Physics.Raycast(focus+Vector3.up*30f,Vector3.down,out RaycastHit formation,60f,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore)) return;
   focus=formation.point;
   Heightmap formationHeightmap=Heightmap.FindHeightmap(focus);
   // A spot needs a biome the faction may patrol, a height at least 1 m above water, and a surface
   // normal with y ≥ 0.8, which limits the slope to about 37°.
   if(!formationHeightmap || !FactionRules.PatrolBiomeAllowed(faction,FactionSpawns.Biome(formationHeightmap.GetBiome(focus,0.02f,false))) ||
    focus.y<ZoneSystem.instance.m_waterLevel+1f || formation.normal.y<0.8f) return;
   if(!Pathfinding.instance || !Pathfinding.instance.HavePath(origin,focus,Pathfinding.AgentType.Humanoid)) return;
   // The 0.2 m lift keeps spawned bodies above the ground point.
   spots.Add(focus+Vector3.up*0.2f);
  }
  string squad=Guid.NewGuid().ToString("N");
  // Reputation of -30 or lower makes the whole patrol hostile.
  bool hostile=HumanFactions.Reputation(faction)<=-30;
  int tier=FactionSpawns.Tier(faction,biome);
  var members=new List<SquadAgent>();
  for(int i=0;i<spots.Count;i++){
   var member=UnityEngine.Object.Instantiate(HumanPrefab,spots[i],Quaternion.identity).GetComponent<SquadAgent>();
   // Every member shares the squad id and uses the first spot as its group anchor; its index gives
   // the formation position.
   member.AssignWorldGroup(squad,i,spots[0]);
   member.Initialize(hostile,faction,biome,tier,i);
   members.Add(member);
  }
  // Registration happens only after every member exists, so the slot records the complete patrol.
  EncounterRespawns.Register(player,slot,members);
  Logger.LogInfo("Patrulha criada: "+spots.Count+" membros; facção="+HumanFactions.Names[faction]+"; tier="+tier+"; hostil="+hostile+" célula="+cellX+","+cellZ);
 }
 /// <summary>
 /// The bed comes from `contextPrison`, or else from `contextBed`'s `PrisonBed`. A bed can be
 /// occupied while the occupant is not yet loaded, which shows the loading label.
 /// </summary>
 void DrawPrisonMenu(){PrisonBed bed=contextPrison ? contextPrison : contextBed ? contextBed.GetComponent<PrisonBed>() : null; if(!bed)return; var occupant=bed.Occupant();
  GUILayout.BeginArea(contextRect,GUI.skin.box);GUILayout.Label(bed.GetComponent<WoodenCell>() ? ModText.Get("Cela de madeira") : ModText.Get("Cama de prisioneiro"));GUILayout.Label(occupant ? ModText.Get("Ocupante: ")+Name(occupant.Body) : bed.Occupied ? "Ocupada — carregando personagem" : ModText.Get("Livre"));
  if(!bed.Occupied && GUILayout.Button(ModText.Get("Aprisionar personagem carregado"),GUILayout.Height(28f))){
   // The bearer is the commanded unit nearest the bed that is not incapacitated and is carrying a
   // passenger.
   var bearer=CommandUnits().Where(c=>!BodyHealth.Incapacitated(c)&&BodyHealth.Of(c)?.Passenger).OrderBy(c=>(c.transform.position-bed.transform.position).sqrMagnitude).FirstOrDefault() as Humanoid;
   // The player's own combat and orders are cleared, while other bearers stop their agent, so the
   // prison task is not overridden.
   if(bearer){if(bearer==player){ClearSurvivorCombat(player);playerOrders.Cancel();}else bearer.GetComponent<SquadAgent>()?.Stop();
    // An existing `MedicalTask` is reused, otherwise one is added.
    var job=bearer.GetComponent<MedicalTask>(); if(!job) job=bearer.gameObject.AddComponent<MedicalTask>();
    job.BeginPrison(bearer,bed);}
   else MedicalNotice(ModText.Get("Selecione quem está carregando um NPC."));contextBed=null;contextPrison=null;
  }else if(occupant && GUILayout.Button(ModText.Get("Interagir com prisioneiro"),GUILayout.Height(28f))){contextBed=null;contextPrison=null;Inspect(occupant.Body);OpenMedicalMenu(occupant);
  }else if(occupant && GUILayout.Button(ModText.Get("Libertar"),GUILayout.Height(28f))){ExecuteMedical("Libertar",occupant);contextBed=null;contextPrison=null;
  }else if(GUILayout.Button(ModText.Get("Fechar"))){contextBed=null;contextPrison=null;}GUILayout.EndArea();}
 void DrawRegionalBar(Rect rect,HealthState state,int region,string name){var inner=HudVitalTrack(rect);
  HealthBands bands=new HealthBands(state.Parts[region],state.Bandaged[region],state.Cuts[region]);
  PanelFill(inner,new Color(0.075f,0.07f,0.065f));float x=inner.x;Color[] colors={regionalColors[0],regionalColors[1],regionalColors[2]};
  // Life, treated and cut bands are laid left to right, each taking its fraction of the inner
  // width, so their sum fills the track.
  for(int band=0;band<3;band++){float width=inner.width*(band==0?bands.Life:band==1?bands.Treated:bands.Cut);DrawHudVitalFill(new Rect(x,inner.y,width,inner.height),colors[band]);x+=width;}
  DrawHudVitalLabel(rect,inner,name,state.Parts[region]);
  if(rect.Contains(Event.current.mousePosition))regionalTooltip=ModText.Format("{0}\nVida atual: {1:F1} / 100\nCorte não tratado: {2:F1} · Tratado: {3:F1}\nContundente: {4:F1}\nRecuperação: {5:F3}/s · Deterioração do corte: {6:F3}/s",name,state.Parts[region],state.Cuts[region],state.Bandaged[region],state.Blunt[region],state.RecoveryRate(region),state.DeteriorationRate(region));}
 public Vector3 ViewFocus=>center;
 public void SpawnLoadWarning(SpawnSystem spawner,Exception error)=>
  Logger.LogWarning("Spawn remoto adiado em "+spawner.transform.position+": "+error+". Nova tentativa com intervalo progressivo.");
 internal void RestorationLog(string message,bool error=false){
  if(error)Logger.LogError("Construções restauradas: "+message);
  else Logger.LogInfo("Construções restauradas: "+message);
 }
 void HandleMarchGesture(){
  // Shift curto alterna Normal/Marcha.
  bool shiftHeld=Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
  // A Shift tap counts only while no mouse button, Ctrl, Alt, C, Space or Tab is held, so Shift
  // used as a modifier does not cycle modes.
  bool blocked=Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2) ||
   Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || AltHeld ||
   Input.GetKey(KeyCode.C) || Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.Tab);
  if(shiftTap.Update(shiftHeld,blocked,Application.isFocused)) CycleMovement();
  if(Input.GetKeyDown(KeyCode.C)) ToggleWalking();
  // Ctrl toggles stealth only when the inventory is closed.
  if(!InventoryGui.IsVisible() && (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl))) ToggleStealth();
 }
 void ResetMarchGesture()=>shiftTap.Reset();
 /// <summary>
 /// The reference is the selection if it is still in the squad, otherwise the first commanded unit.
 /// All units get the same next mode, so a mixed group becomes uniform.
 /// </summary>
 void ToggleWalking(){Character[] commanded=CommandUnits(); if(commanded.Length==0)return;
  Character reference=IsSquad(selected)?selected:commanded[0];
  MovementMode next=MovementModes.ToggleWalk(RequestedMode(reference));
  foreach(var c in commanded){if(c==player)playerNav.Mode=next;else c.GetComponent<SquadAgent>().Mode=next;}SquadPace.Bind(commanded);}
 void ToggleStealth(){Character[] commanded=CommandUnits(); if(commanded.Length==0)return;
  // Stealth turns on if any unit has it off, and turns off only when all have it on. Enabling it
  // resets each unit to Normal mode.
  bool next=commanded.Any(c=>!StealthState.Enabled(c));
  foreach(var c in commanded){if(next){if(c==player)playerNav.Mode=MovementMode.Normal;else c.GetComponent<SquadAgent>().Mode=MovementMode.Normal;}StealthState.Set(c,next);}
 }
 bool IsSquad(Character c)=>c && !c.IsDead() && (c==player || c.GetComponent<SquadAgent>()?.Recruited==true);
 List<Character> Members(){
  // Não varre o mundo em todo frame de marquee/HUD. O registro ainda usa o global de spawn,
  // mas a lista derivada dura 1 frame e invalida quando troca o player.
  if(rosterFrame==Time.frameCount && rosterPlayer==player) return roster;
  // `rosterSeen` removes duplicates, so the player or any agent body appears once.
  rosterFrame=Time.frameCount; rosterPlayer=player; roster.Clear(); rosterSeen.Clear();
  if(IsSquad(player)){roster.Add(player);rosterSeen.Add(player);}
  foreach(var a in SquadAgent.All) if(a && IsSquad(a.Body) && rosterSeen.Add(a.Body)) roster.Add(a.Body);
  return roster;
 }
 /// <summary>
 /// Drops dead or unrecruited units from the group before returning a copy, so callers can iterate
 /// it while the set changes.
 /// </summary>
 Character[] CommandUnits(){group.RemoveWhere(c=>!IsSquad(c));return group.ToArray();}
 void Inspect(Character c){
  // Ao sair de foco, é preciso pedir remoção do HUD padrão.
  if(inspected!=c){skillScroll=Vector2.zero;
   if(inspected && !IsSquad(inspected) && EnemyHud.instance) EnemyHud.instance.RemoveCharacterHud(inspected);}
  inspected=c;
  if(c && !IsSquad(c) && EnemyHud.instance) EnemyHud.instance.RemoveCharacterHud(c);
 }
 public bool IsInspectedExternal(Character c)=>c && c==inspected && !IsSquad(c);
 void ClearSelection(){group.Clear();selected=null;Inspect(null);}
 void AddSelection(Character c){if(!IsSquad(c))return;group.Add(c);selected=c;Inspect(c);}
 /// <summary>
 /// If the native inventory window belongs to another actor, it is cancelled and reopened after the
 /// selection switches.
 /// </summary>
 void SelectOne(Character c){if(!IsSquad(c))return;bool moveContainer=NativeInventoryBridge.Actor && InventoryGui.IsVisible() && NativeInventoryBridge.Actor!=c;if(moveContainer)NativeInventoryBridge.CancelWindow();selected=c;Inspect(c);group.Clear();group.Add(c);if(moveContainer)InventoryGui.instance.Show(null);}
 Rect HealthHudBounds(){Character hudCharacter=inspected?inspected:selected;BodyHealth hudBody=hudCharacter?BodyHealth.Of(hudCharacter):null;
  // Height is 214 with no character, 126 without `BodyHealth`, and otherwise 196, plus 18 when
  // hunger is managed or the character is outside the squad.
  float height=!hudCharacter?214:hudBody?196+(HumanHunger.Managed(hudCharacter)||!IsSquad(hudCharacter)?18:0):126;
  // Width is capped at 36% of the screen; at 800 px a 394 width becomes 288 + 12 = 300.
  float width=Mathf.Min(hudBody||!hudCharacter?394:350,Screen.width*.36f)+12;
  return new Rect(8,Mathf.Max(8,Screen.height-height-8),width,height);}
 Rect SquadHudBounds()=>SquadEnvelope();
 /// <summary>
 /// The mouse is flipped to GUI coordinates, with y down, to match the rectangles. Any panel under
 /// it blocks world selection.
 /// </summary>
 bool PointerOnHud(){Vector2 mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y); return JobsPointer(mouse)||BossOffering.Contains(mouse)||PortalInteraction.Contains(mouse) ||
  (factionsOpen && FactionsPanelBounds().Contains(mouse)) ||
  ConstructionPointer() || (NativeLoot.Active && NativeLoot.Bounds.Contains(mouse)) ||
  ((contextTarget || contextBed || contextPrison) && contextRect.Contains(mouse)) || HealthHudBounds().Contains(mouse) ||
  SquadHudContains(mouse) || (CharacterPanelVisible && CharacterPanelBounds().Contains(mouse)) ||
  NativeInventoryBridge.PointerOnWindow();}
 void CycleMovement(bool reverse=false){var commanded=CommandUnits(); if(commanded.Length==0)return;
  Character reference=IsSquad(selected)?selected:commanded[0];bool walking=RequestedMode(reference)==MovementMode.Walk;
  // mixRunning reads SyncPace before it is overwritten. Running with SyncPace off becomes Walk
  // with SyncPace on. Running with SyncPace on becomes Normal with SyncPace off. Walk becomes
  // Normal with SyncPace on, closing the cycle; reverse runs it backwards.
  bool mixRunning=!walking && SyncPace.Value;
  // In reverse from Walk, `walking` is true and `mixRunning` is false, so `SyncPace` turns off and
  // the target becomes Normal.
  SyncPace.Value=reverse?!walking:!mixRunning;
  MovementMode target=(reverse?!mixRunning:walking || mixRunning)?MovementMode.Normal:MovementMode.Walk;
  foreach(var x in commanded){if(x==player)playerNav.Mode=target; else x.GetComponent<SquadAgent>().Mode=target;}
  SquadPace.Bind(commanded);
 }
 Rect DragRect(){Vector2 mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
  return Rect.MinMaxRect(Mathf.Min(dragStart.x,mouse.x),Mathf.Min(dragStart.y,mouse.y),Mathf.Max(dragStart.x,mouse.x),Mathf.Max(dragStart.y,mouse.y));}
 /// <summary>
 /// A drag starts only off the HUD; Shift at press or at release makes it additive.
 /// </summary>
 void HandleSelection(){if(Input.GetMouseButtonDown(0)&&!PointerOnHud()){dragging=true;dragAdditive=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift);dragStart=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);}
  // A release moving under 6 px on both axes is treated as a click.
  if(!dragging||!Input.GetMouseButtonUp(0))return;dragging=false;Rect r=DragRect();if(r.width<6&&r.height<6){Click(false);return;}
  if(!dragAdditive&&!Input.GetKey(KeyCode.LeftShift)&&!Input.GetKey(KeyCode.RightShift)&&!AltHeld)group.Clear();
  Camera cam=Camera.main; if(!cam)return;
  // `p.z > 0` skips units behind the camera; y is flipped to match the drag rectangle.
  foreach(var c in Members()){Vector3 p=cam.WorldToScreenPoint(c.GetCenterPoint());if(p.z>0&&r.Contains(new Vector2(p.x,Screen.height-p.y)))group.Add(c);}
  // When Alt is held and nothing was boxed, the existing selection is kept.
  if(group.Count>0){selected=group.First();Inspect(selected);}else if(!AltHeld)ClearSelection();}
 /// <summary>
 /// The player uses its player name; other characters have their `m_name` localized.
 /// </summary>
 string Name(Character c)=>c==player?player.GetPlayerName():Localization.instance.Localize(c.m_name);
}}
