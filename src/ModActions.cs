/*
 * Turns player input into squad actions. Map clicks become move orders spread across the group.
 * Right-clicks on bodies, beds or cells open context menus, and their buttons route to
 * ExecuteMedical, which picks the nearest able unit and gives it a direct order or a MedicalTask.
 * ContextInput and the Draw methods share the context fields (contextTarget, contextBed,
 * contextPrison, contextRect), so a menu opened during input is drawn later from that state, and
 * clearing the fields closes it. The class also draws the defeat prompt, the vitals panel, the
 * start-menu version label, and runs mining-pit placement.
 */
using System.Linq; using BepInEx; using System; using System.Collections.Generic; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.SceneManagement; using UnityEngine.UI; using TMPro; using Object=UnityEngine.Object;
namespace ValheimSquad {public sealed partial class Plugin:BaseUnityPlugin{
 /// <summary>
 /// Only living units that BodyHealth.CanReceiveOrder accepts are moved, and an empty selection
 /// returns before anything is cancelled. The movement mode is read from the first unit and applied
 /// to all, so the whole group moves in one mode.
 /// </summary>
 public void MoveFromMap(Vector3 destination){Character[]units=CommandUnits().Where(c=>c&&!c.IsDead()&&BodyHealth.CanReceiveOrder(c)).ToArray();if(units.Length==0)return;MovementMode mode=RequestedMode(units[0]);
 // With more than one unit, destinations fan out in rows of three, 1.8 apart: index 0 gets an
 // offset of (-1.8,0,0) and index 4 gets (0,0,1.8). A lone unit goes to the exact point. Any
 // medical task in progress is cancelled first.
 for(int i=0;i<units.Length;i++){Character c=units[i];Vector3 v=destination;if(units.Length>1)v+=new Vector3((i%3-1)*1.8f,0,(i/3)*1.8f);MedicalTask.Cancel(c);
 // The player's jobs, combat and queued orders are cleared before its navigator takes the route,
 // with MapStep supplying each leg.
 if(c==player){survivorJobs?.StopJobs();ClearSurvivorCombat(player);playerOrders.Cancel();playerNav.Mode=mode;playerNav.MoveMap(v,MapStep);}
 else{SquadAgent a=c.GetComponent<SquadAgent>();if(a){a.Mode=mode;a.MoveFromMap(v);}}}
 // SquadPace.Bind receives the whole group only after every unit has its order.
 SquadPace.Bind(units);}
 /// <summary>
 /// Returns the next waypoint toward destination: at most 24 units of horizontal travel, dropped
 /// onto terrain by a downward ray cast from 1000 above the origin's height. A target 60 units away
 /// yields a point 24 along. If the ray misses terrain, the point keeps the origin's height.
 /// </summary>
 public static Vector3 MapStep(Vector3 origin,Vector3 destination){Vector3 v=destination-origin;v.y=0;Vector3 p=origin+Vector3.ClampMagnitude(v,24f);if(Physics.Raycast(new Vector3(p.x,origin.y+1000,p.z),Vector3.down,out RaycastHit hit,4096,LayerMask.GetMask("terrain"),QueryTriggerInteraction.Ignore))p.y=hit.point.y;return p;}
 /// <summary>
 /// Returns the squad-controlled body doing the carrying: the target itself when it is
 /// squad-controlled and carries a passenger, otherwise its carrier if that carrier is
 /// squad-controlled, else null. Both the visibility and the effect of "Soltar" depend on it.
 /// </summary>
 static BodyHealth PlayerCarrier(BodyHealth target){if(target&&target.SquadControlled&&target.Passenger)return target;return target&&target.Carrier&&target.Carrier.SquadControlled?target.Carrier:null;}
 /// <summary>
 /// Decides which menu commands appear for a target; dead or fatal targets show none. "Seguir"
 /// needs a standing, unheld, non-hostile target and another commandable unit. "Carregar" needs the
 /// target free of carry links and some other able unit that is not itself a passenger. Commands
 /// without a rule here show by default.
 /// </summary>
 bool MedicalActionVisible(string command,BodyHealth target){if(!target||target.State.Fatal||target.Body.IsDead())return false;if(command=="Seguir")return!target.LyingDown&&!PrisonerCustody.Held(target.Body)&&target.GetComponent<SquadAgent>()?.Hostile!=true&&CommandUnits().Any(c=>c&&c!=target.Body);if(command=="Alimentar")return HumanHunger.Managed(target.Body);if(command=="Carregar")return!target.Carrier&&!target.Passenger&&MedicalPolicy.CanCarry(target.LyingDown,PrisonerCustody.PlayerHeld(target.Body),true)&&CommandUnits().Any(c=>c&&c!=target.Body&&!c.IsDead()&&!BodyHealth.Incapacitated(c)&&BodyHealth.Of(c)&&!BodyHealth.Of(c)!.Passenger);if(command=="Soltar")return PlayerCarrier(target);if(command=="Inventário")return target.LyingDown;if(command=="Finalizar")return MedicalPolicy.CanExecute(target.LyingDown,PrisonerCustody.Held(target.Body),target.State.Fatal);if(command=="Atacar")return!PrisonerCustody.Held(target.Body);return true;}
 /// <summary>
 /// The prompt shows only while the player is disabled and every member is incapacitated and not
 /// playing dead. Otherwise the pending confirmation is reset, so a later prompt starts at its
 /// first stage.
 /// </summary>
 void DrawDefeatChoice(){BodyHealth health=BodyHealth.Of(player);if(!health||!health.Disabled||Members().Any(c=>!BodyHealth.Incapacitated(c)||(BodyHealth.Of(c)?.PlayingDead??false))){confirmDefeat=false;return;}
 Rect area=new Rect(Screen.width/2-210,50,420,76);GUI.Box(area,ModText.Get("Todos os membros estão incapacitados"));
 // Two-click confirmation: the first click arms confirmDefeat and swaps the label. The second
 // marks the player's state fatal, saves and projects it, then disarms.
 if(GUI.Button(new Rect(area.x+10,area.y+27,area.width-20,25),ModText.Get(confirmDefeat?"Confirmar morte do sobrevivente e renascer":"Aguardar recuperação ou desistir do sobrevivente"))){if(confirmDefeat){health.State.Fatal=true;health.Save();health.Project();confirmDefeat=false;}else confirmDefeat=true;}}
 /// <summary>
 /// Forwards to WorldNotice with the same arguments.
 /// </summary>
 public void MedicalNotice(string value,Character source=null,bool speech=false)=>WorldNotice(value,source,speech);
 /// <summary>
 /// Returns true when input was consumed by a portal, an offering, an open menu or a pending
 /// right-click, so the caller can skip its own click handling. Portal and offering handlers get
 /// first claim, in that order.
 /// </summary>
 bool ContextInput(){if(PortalInteraction.InputTick())return true;
  if(BossOffering.InputTick())return true;
  // While any context menu is open, all input is swallowed; Escape or a left click outside
  // contextRect closes it. Mouse y is flipped because GUI rects count from the top of the screen.
  if(contextTarget||contextBed||contextPrison){if(Input.GetKeyDown(KeyCode.Escape)||Input.GetMouseButtonDown(0)&&!contextRect.Contains(new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y))){contextTarget=null;contextBed=null;contextPrison=null;}return true;}
  // A right-click off the HUD checks the hit first for a prison bed that has a WoodenCell, then
  // for a bed, and opens their menus at once, clamped to stay on screen. Any other hit is resolved
  // to a body and starts a press timer instead of opening a menu.
  if(Input.GetMouseButtonDown(1)&&!PointerOnHud()&&WorldPointer.TryHit(Camera.main,out RaycastHit hit)){PrisonBed prison=hit.collider.GetComponentInParent<PrisonBed>();if(prison&&prison.GetComponent<WoodenCell>()){contextPrison=prison;Vector3 p=Input.mousePosition;contextRect=new Rect(Mathf.Clamp(p.x,4,Screen.width-304),Mathf.Clamp(Screen.height-p.y,4,Screen.height-244),300,240);return true;}Bed bed=hit.collider.GetComponentInParent<Bed>();if(bed){contextBed=bed;Vector3 p=Input.mousePosition;contextRect=new Rect(Mathf.Clamp(p.x,4,Screen.width-284),Mathf.Clamp(Screen.height-p.y,4,Screen.height-230),280,220);return true;}rightTarget=BodyHealth.Of(DownedBodyProxy.Resolve(hit.collider));if(rightTarget){rightPending=true;rightBegan=Time.unscaledTime;}}
  // Holding the right button for 0.35 seconds opens the medical menu. A quicker release opens it
  // only for disabled or held targets, or ones whose agent is non-hostile and unrecruited;
  // anything else goes to Click(true) as a plain right-click. Returns false only when no press is
  // pending.
  if(!rightPending)return false;if(Input.GetMouseButton(1)&&Time.unscaledTime-rightBegan>=.35f){OpenMedicalMenu(rightTarget);rightPending=false;return true;}if(Input.GetMouseButtonUp(1)){rightPending=false;if(rightTarget&&(rightTarget.Disabled||PrisonerCustody.Held(rightTarget.Body)||rightTarget.GetComponent<SquadAgent>()?.Hostile==false&&rightTarget.GetComponent<SquadAgent>()?.Recruited==false))OpenMedicalMenu(rightTarget);else Click(true);rightTarget=null;}return true;}
 /// <summary>
 /// Places the menu at the cursor, taller for merchants, and clamps it so that estimated height
 /// fits. DrawMedicalMenu later recomputes the height from the real button count.
 /// </summary>
 void OpenMedicalMenu(BodyHealth target){contextTarget=target;Vector3 p=Input.mousePosition;float h=BaseMarket.Merchant(target.Body)?460:420;contextRect=new Rect(Mathf.Clamp(p.x,4,Screen.width-324),Mathf.Clamp(Screen.height-p.y,4,Screen.height-h-8),320,h);}
 /// <summary>
 /// Prison and bed menus take precedence over the body menu. Height is 90 plus 32 per button,
 /// counting the visible commands, "Fechar", and the trade, release and get-up extras: five buttons
 /// give 250, capped at screen height minus 16. A pressed button runs its command and clears
 /// contextTarget. The trade branch ends the layout area before returning so Begin/End stay paired,
 /// and the later extras check that contextTarget is still set.
 /// </summary>
 void DrawMedicalMenu(){if(contextPrison){DrawPrisonMenu();return;}if(contextBed){DrawBedMenu();return;}if(!contextTarget)return;int buttons=MedicalCommands.Count(c=>MedicalActionVisible(c,contextTarget))+1;if(BaseMarket.Merchant(contextTarget.Body)&&!contextTarget.Disabled)buttons++;if(PrisonerCustody.Held(contextTarget.Body))buttons++;if(contextTarget.RestBed&&contextTarget.SquadControlled)buttons++;contextRect.height=Mathf.Min(Screen.height-16,90+buttons*32);contextRect.y=Mathf.Clamp(contextRect.y,4,Mathf.Max(4,Screen.height-contextRect.height-4));GUI.Box(contextRect,"");GUILayout.BeginArea(new Rect(contextRect.x+8,contextRect.y+5,contextRect.width-16,contextRect.height-10));GUILayout.Label(Name(contextTarget.Body)+" — "+ModText.Get(contextTarget.Status));GUILayout.Label(HumanFactions.Summary(contextTarget.Body));int faction=HumanFactions.Id(contextTarget.Body);if(BaseMarket.Merchant(contextTarget.Body)&&!contextTarget.Disabled&&GUILayout.Button(ModText.Get("Negociar"),GUILayout.Height(28))){ExecuteMedical("Negociar",contextTarget);contextTarget=null;GUILayout.EndArea();return;}foreach(string command in MedicalCommands)if(MedicalActionVisible(command,contextTarget)){string label=command;SquadAgent agent=contextTarget.GetComponent<SquadAgent>();if(command=="Finalizar"&&PrisonerCustody.Held(contextTarget.Body))label="Executar";if(command=="Atacar"&&faction>0&&agent&&!agent.Hostile)label=ModText.Get(label)+ModText.Get(" (agressão: −10)");if(GUILayout.Button(ModText.Get(label),GUILayout.Height(28))){ExecuteMedical(command,contextTarget);contextTarget=null;break;}}if(contextTarget&&PrisonerCustody.Held(contextTarget.Body)&&GUILayout.Button(ModText.Get("Libertar"),GUILayout.Height(28))){ExecuteMedical("Libertar",contextTarget);contextTarget=null;}if(contextTarget&&contextTarget.RestBed&&contextTarget.SquadControlled&&GUILayout.Button(ModText.Get("Levantar"),GUILayout.Height(28))){ExecuteMedical("Levantar",contextTarget);contextTarget=null;}if(GUILayout.Button(ModText.Get("Fechar")))contextTarget=null;GUILayout.EndArea();}
 /// <summary>
 /// Follow, get-up and release act directly. Every other command picks a healer and passes a chain
 /// of checks, each of which shows a notice and stops, before the job goes to a MedicalTask on the
 /// healer.
 /// </summary>
 void ExecuteMedical(string command,BodyHealth patient){
 // Visibility is checked again here, so the command does nothing if the target no longer
 // qualifies.
 if(command=="Seguir"){if(!MedicalActionVisible(command,patient))return;
  // Every commandable member other than the target that is not its enemy is told to follow it; the
  // player has its combat cleared first.
  foreach(Character member in CommandUnits()){if(member!=patient.Body&&BodyHealth.CanReceiveOrder(member)&&!BaseAI.IsEnemy(member,patient.Body)){if(member==player){ClearSurvivorCombat(player);playerOrders.Follow(patient.Body);}else member.GetComponent<SquadAgent>()?.Follow(patient.Body);}}return;}
 // The notice reports success only when the target is squad-controlled and GetOutOfBed returned
 // true.
 if(command=="Levantar"){MedicalNotice(patient.SquadControlled&&patient.GetOutOfBed()?"Vou me levantar.":"Ainda está incapacitado; é necessário carregá-lo.",patient.Body);return;}
 if(command=="Soltar"){BodyHealth carrier=PlayerCarrier(patient);if(carrier){carrier.Drop();MedicalNotice("Transporte encerrado.",carrier.Body);}return;}
 // The healer is the nearest commandable unit that is conscious or only playing dead. For
 // carrying, it must also be someone other than the patient and not already a passenger. The cast
 // to Humanoid means a non-humanoid nearest unit yields null and the no-healer notice.
 Humanoid healer=CommandUnits().Where(c=>(!BodyHealth.Incapacitated(c)||(BodyHealth.Of(c)?.PlayingDead??false))&&(command!="Carregar"||(c!=patient.Body&&BodyHealth.Of(c)?.Passenger==null))).OrderBy(c=>(c.transform.position-patient.transform.position).sqrMagnitude).FirstOrDefault() as Humanoid;
 if(!healer){MedicalNotice("Selecione um membro consciente do esquadrão para executar a ação.",patient.Body);return;}
 // The healer is raised for the order unless it is bandaging itself.
 if(command!="Curar"||patient.Body!=healer)BodyHealth.RiseForOrder(healer);
 if(command=="Conversar"&&(NpcDialogue.InCombat(healer)||NpcDialogue.InCombat(patient.Body))){MedicalNotice("Não é possível conversar durante o combate.",healer);return;}
 // "Finalizar" on an unheld target and "Inventário" both require the patient to be lying down;
 // executing a held prisoner does not.
 if((command=="Finalizar"&&!PrisonerCustody.Held(patient.Body)||command=="Inventário")&&!patient.LyingDown){MedicalNotice("Essa ação exige um personagem inconsciente ou em coma.",healer);return;}
// Attack skips the task system and is issued as a direct order, only against a non-squad target
// that HumanReputation.Intent allows.
if(command=="Atacar"){if(PrisonerCustody.Held(patient.Body))return;
 if(patient.SquadControlled||!HumanReputation.Intent(healer,patient.Body)){MedicalNotice("Não é possível atacar seu próprio esquadrão.",healer);return;}
 if(healer==player){ClearSurvivorCombat(player);playerOrders.Attack(patient.Body);}
 else healer.GetComponent<SquadAgent>()?.Attack(patient.Body);return;}
 // From here on, only "Curar" may target the healer itself.
 if(patient.Body==healer&&command!="Curar"){MedicalNotice("Escolha outro personagem como alvo.",healer);return;}
 if(command=="Curar"&&!patient.State.NeedsTreatment){MedicalNotice("Não há ferimentos que precisem de bandagem.",healer);return;}
 if(command=="Alimentar"&&!HumanHunger.Managed(patient.Body)){MedicalNotice("Somente membros do esquadrão e seus prisioneiros precisam ser alimentados.",healer);return;}
 // Healing needs at least one "Bandagem" in the healer's own inventory.
 if(command=="Curar"&&healer.GetInventory().CountItems("Bandagem",-1,true)<1){MedicalNotice("O personagem que vai curar precisa de uma bandagem.",healer);return;}
 if(command=="Carregar"&&!MedicalPolicy.CanCarry(patient.LyingDown,PrisonerCustody.PlayerHeld(patient.Body),BodyHealth.Of(healer)?.SquadControlled??false)){MedicalNotice("Somente personagens caídos ou seus prisioneiros podem ser carregados.",healer);return;}
 // A hostile, unheld, able-bodied target refuses to talk, and the refusal is spoken by the target
 // itself.
 if(command=="Conversar"&&(patient.GetComponent<SquadAgent>()?.Hostile??false)&&!PrisonerCustody.PlayerHeld(patient.Body)&&!patient.Disabled){MedicalNotice("Afaste-se!",patient.Body,true);return;}
 // Current orders are stopped before the task starts, and an existing MedicalTask component is
 // reused instead of adding a second one.
 if(healer==player)playerOrders.Cancel();else healer.GetComponent<SquadAgent>()?.Stop();
 MedicalTask task=healer.GetComponent<MedicalTask>();if(!task)task=healer.gameObject.AddComponent<MedicalTask>();task.Begin(healer,patient,command,false);
 }
 /// <summary>
 /// The left column takes 44% of the width for stats, the right holds bars. Load is inventory
 /// weight over strength capacity, with capacity floored at 1 so it never divides by zero, shown as
 /// a percentage. The weapon row uses the equipped weapon's skill and falls back to Unarmed when
 /// there is none or its type is None. The right column shows blood, six region bars, then hunger
 /// for managed bodies or stamina for non-squad ones.
 /// </summary>
 void DrawMedicalVitals(Rect area,BodyHealth health,string status){HealthState state=health.State;Humanoid body=health.Body;float listWidth=Mathf.Floor(area.width*.44f);Rect left=new Rect(area.x,area.y+24,listWidth,area.height-24);Rect right=new Rect(left.xMax+6,left.y,area.width-listWidth-6,left.height);PanelFill(left,new Color(.025f,.02f,.02f,.4f));PanelFill(right,new Color(.025f,.02f,.02f,.4f));Rect row=new Rect(left.x+4,left.y+3,left.width-8,18);DrawHudStat(row,ModText.Get("Estado"),ModText.Get(health.Status));row.y+=18;DrawHudStat(row,ModText.Get("Ação"),string.IsNullOrEmpty(status)?"—":ModText.Get(status));row.y+=18;if(body is Humanoid alive){DrawHudStat(row,ModText.Get("Carga"),(alive.GetInventory().GetTotalWeight()/Mathf.Max(1,StrengthCapacity.For(body))).ToString("P0"));row.y+=23;Skills.SkillType armedSkill=alive.GetCurrentWeapon()?.m_shared.m_skillType??Skills.SkillType.Unarmed;if(armedSkill==Skills.SkillType.None)armedSkill=Skills.SkillType.Unarmed;string armedName=Localization.instance.Localize("$skill_"+armedSkill.ToString().ToLowerInvariant());DrawHudStat(row,armedName,body.GetSkillLevel(armedSkill).ToString("F0"));row.y+=18;}Attributes attributes=Individual.Of(body)?.Data;if(attributes!=null){DrawHudStat(row,ModText.Get("Força"),attributes.Strength.ToString("F0"));row.y+=18;DrawHudStat(row,ModText.Get("Defesa"),body.GetSkillLevel(Skills.SkillType.Blocking).ToString("F0"));row.y+=18;DrawHudStat(row,ModText.Get("Resistência"),attributes.Toughness.ToString("F0"));row.y+=18;DrawHudStat(row,ModText.Get("Atletismo"),body.GetSkillLevel(Skills.SkillType.Run).ToString("F0"));}Rect bar=new Rect(right.x+4,right.y+4,right.width-8,16);DrawHudVital(bar,ModText.Get("Sangue"),state.Blood,100,state.Bleed>0?new Color(.56f,.16f,.12f):regionalColors[0],ModText.Get(state.RegionStatus(6)));bar.y+=18;string[] labels={"Cabeça","Tronco","Braço E","Braço D","Perna E","Perna D"};for(int i=0;i<6;i++){DrawRegionalBar(bar,state,i,ModText.Get(labels[i]));bar.y+=18;}if(HumanHunger.Managed(body)){HumanHunger hunger=HumanHunger.Of(body);hunger.Ensure();DrawHudVital(bar,ModText.Get("Fome"),hunger.Value,HungerRules.Maximum,new Color(.56f,.38f,.12f),ModText.Get(HungerRules.Status(hunger.Value)));}else if(!IsSquad(body)){ReadStamina(body,out float point,out float max);DrawHudVital(bar,ModText.Get("EST"),point,max,new Color(.49f,.35f,.13f));}}
 /// <summary>
 /// Label width is its text size plus 3, capped at 58% of the row; the value takes the rest.
 /// </summary>
 void DrawHudStat(Rect row,string label,string value){float width=Mathf.Min(row.width*.58f,infoStat.CalcSize(new GUIContent(label)).x+3);GUI.Label(new Rect(row.x,row.y,width,row.height),label,infoStat);GUI.Label(new Rect(row.x+width,row.y,row.width-width,row.height),value,infoValue);}
 /// <summary>
 /// Fill width is value/max clamped to 0–1, or zero when max is not positive: 30 of 100 fills 30%
 /// of the track. Hovering the row writes value, max and condition into regionalTooltip.
 /// </summary>
 void DrawHudVital(Rect row,string label,float value,float max,Color color,string condition=""){Rect track=HudVitalTrack(row);PanelFill(track,new Color(.08f,.075f,.07f));Rect fill=track;fill.width*=max>0?Mathf.Clamp01(value/max):0;DrawHudVitalFill(fill,color);DrawHudVitalLabel(row,track,label,value);if(row.Contains(Event.current.mousePosition))regionalTooltip=label+": "+value.ToString("F1")+" / "+max.ToString("F0")+"\n"+condition;}
 /// <summary>
 /// Leaves 34 pixels on the right for the number, keeping the track at least 1 wide.
 /// </summary>
 Rect HudVitalTrack(Rect row)=>new Rect(row.x,row.y,Mathf.Max(1,row.width-34),row.height);
 /// <summary>
 /// Draws a light top edge and a dark bottom edge, each 2 pixels high; an empty fill draws nothing.
 /// </summary>
 void DrawHudVitalFill(Rect fill,Color color){if(fill.width<=0)return;PanelFill(fill,color);PanelFill(new Rect(fill.x,fill.y,fill.width,2),new Color(1,1,1,.15f));PanelFill(new Rect(fill.x,fill.yMax-2,fill.width,2),new Color(0,0,0,.23f));}
 /// <summary>
 /// The centred style is built once from infoStat. The number is floored, so 99.9 shows as 99.
 /// </summary>
 void DrawHudVitalLabel(Rect row,Rect track,string name,float value){healthBarLabel??=new GUIStyle(infoStat){alignment=TextAnchor.MiddleCenter};GUI.Label(track,name,healthBarLabel);GUI.Label(new Rect(track.xMax+3,row.y,31,row.height),Mathf.FloorToInt(value).ToString(),infoValue);}
 /// <summary>
 /// Draws the mod name and version on the start menu, only during repaint and only when no local
 /// player exists. The menu lookup is cached per scene and retried at most once a second, and a
 /// scene change clears the cache. A dark copy offset by one pixel gives a shadow, and GUI.color is
 /// restored afterward.
 /// </summary>
 void DrawMenuVersion(){if(Event.current.type!=EventType.Repaint||Player.m_localPlayer)return;int sceneHandle=SceneManager.GetActiveScene().handle;if(versionMenuScene!=sceneHandle){versionMenuScene=sceneHandle;versionMenu=null;nextVersionMenuSearch=0;}if(!versionMenu&&Time.unscaledTime>=nextVersionMenuSearch){nextVersionMenuSearch=Time.unscaledTime+1;versionMenu=UnityEngine.Object.FindFirstObjectByType<FejdStartup>();}if(!versionMenu||!versionMenu.isActiveAndEnabled||versionMenu.gameObject.scene.handle!=sceneHandle)return;versionMenuStyle??=new GUIStyle(GUI.skin.label){fontSize=15,alignment=TextAnchor.MiddleRight};versionMenuText??=Info.Metadata.Name+" "+Info.Metadata.Version;Rect rect=new Rect(Screen.width-320,Screen.height-59,302,24);Color oldColor=GUI.color;GUI.color=new Color(0,0,0,.8f);GUI.Label(new Rect(rect.x+1,rect.y+1,rect.width,rect.height),versionMenuText,versionMenuStyle);GUI.color=new Color(.94f,.91f,.84f);GUI.Label(rect,versionMenuText,versionMenuStyle);GUI.color=oldColor;}
 /// <summary>
 /// Scrolling, when BuildZoom is off, moves rotation by +4 or +12 (that is −4) in 16 steps.
 /// Snapping to multiples of 4 at 22.5° per step keeps only 90° turns. Validation and resource
 /// gathering rerun on a click, every 0.25 seconds, or when the point, rotation or selected unit
 /// changes, and a terrain failure takes priority over a resource failure. On click the build runs
 /// inside Commit; a false result or an exception gives a notice, and buildRefresh resets to force
 /// revalidation.
 /// </summary>
 void UpdateMiningPitConstruction(){if(!BuildZoom&&Mathf.Abs(Input.mouseScrollDelta.y)>0.01f){BuildNative.Rotation=(BuildNative.Rotation+(Input.mouseScrollDelta.y>0?4:12))%16;buildRefresh=0;}BuildNative.Rotation=Mathf.RoundToInt(BuildNative.Rotation/4f)*4%16;Quaternion rotation=Quaternion.Euler(0,BuildNative.Rotation*22.5f,0);buildHasPoint=MiningPit.Point(Camera.main,rotation,out Vector3 point);if(!buildHasPoint){buildValid=false;buildReason="Aponte para o terreno.";return;}bool click=Input.GetMouseButtonDown(0);if(click||Time.unscaledTime>=buildRefresh||(point-buildResourcePoint).sqrMagnitude>.01f||pitValidatedRotation!=BuildNative.Rotation||buildPreferred!=selected){buildRefresh=Time.unscaledTime+.25f;buildResourcePoint=point;buildPreferred=selected;pitValidatedRotation=BuildNative.Rotation;buildResources.Gather(buildPlayer,IsSquad(selected)?selected:null,Members(),buildChoice,point);buildReason=MiningPit.Validate(point,rotation,out pitPlan);if(buildReason=="")buildReason=buildResources.Failure;buildValid=buildReason=="";}if(!click)return;if(!buildValid){WorldNotice(buildReason,position:point+Vector3.up);return;}try{if(buildResources.Commit(()=>MiningPit.Build(point,rotation,buildPlayer))){RefreshBuildCatalog();WorldNotice("Poço escavado e escada construída.",position:point+Vector3.up);}else WorldNotice("Os materiais mudaram. Tente novamente.",position:point+Vector3.up);}catch(Exception ex){ConstructionLog("Falha ao construir poço de mineração: "+ex);WorldNotice(ex is AggregateException?"Falha ao recuperar a obra; consulte o log.":"Não foi possível construir o poço; materiais preservados.",position:point+Vector3.up);}buildRefresh=0;}}}
