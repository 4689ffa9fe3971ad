/*
 * Draws the strategic-mode IMGUI overlay and the character panel. DrawRtsHud leaves early while
 * the world isn't ready or a native menu is open, then frames the health bar and calls each panel
 * in a fixed order, so later calls paint over earlier ones. regionalTooltip is cleared at the
 * start, can be set by the panels, and is drawn near the end. DrawWorldLabels projects squad
 * members and inspected or hovered NPCs to screen space and builds a cursor tooltip from a world
 * raycast. The character panel helpers share lazily built styles, a once-per-second skill cache
 * and a layout that docks beside the native inventory when possible.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ValheimSquad {
 public sealed partial class Plugin:BaseUnityPlugin {
  void DrawRtsHud(){
   if(!Ready||!Strategic||Menu.IsVisible()||Minimap.IsOpen()||StoreGui.IsVisible()||Console.IsVisible())return;
   // Cleared on every pass so text set in an earlier frame is not shown once the pointer leaves
   // the region that set it.
   regionalTooltip=null;
   // bar is computed first because the frame, the info panel and the tooltip position below all
   // depend on it.
   bar=HealthHudBounds();HudStyles();
   HudFrame(bar);
   DrawInfoPanel(new Rect(bar.x+6,bar.y+4,bar.width-12,bar.height-8));DrawSquadControls();DrawJobsPanel();DrawBaseRegistration();StrategicSailing.Draw();
   // Banner width is the text width plus 16, at least 290 and at most the screen width minus 16.
   // On a 1920-wide screen with 200-pixel text, pw is 290 and the box starts at x=815.
   if(TacticalPause.Active){string pause=ModText.Get("PAUSA TÁTICA — Espaço para continuar");float pw=Mathf.Min(Screen.width-16,Mathf.Max(290,GUI.skin.box.CalcSize(new GUIContent(pause)).x+16));GUI.Box(new Rect((Screen.width-pw)/2,12,pw,27),pause);}
   DrawWorldMessages();
   // Order matters, since each call draws over the previous ones. Blocked hides only the world
   // labels and Alt items, not the menus.
   if(!Blocked)DrawWorldLabels();if(!Blocked)DrawAltItems();if(CharacterPanelVisible)DrawSkills();DrawConstruction();DrawMedicalMenu();BossOffering.Draw();PortalInteraction.Draw();DrawDefeatChoice();NativeLoot.Draw();DrawFactionsPanel();
   // Drawn only in the Repaint pass, above the bar, with its top kept at least 8 pixels from the
   // screen top.
   if(Event.current.type==EventType.Repaint&&!string.IsNullOrEmpty(regionalTooltip))GUI.Box(new Rect(8,Mathf.Max(8,bar.y-108),390,100),regionalTooltip,new GUIStyle(GUI.skin.box){alignment=TextAnchor.MiddleLeft,wordWrap=true});
   DrawInventoryTooltipFront();
   // The drag rectangle is drawn last so it sits above every panel. GUI.color is restored
   // afterwards so later OnGUI code is not tinted.
   if(dragging){Rect r=DragRect();Color c=GUI.color;GUI.color=new Color(0,.8f,1,.2f);GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=Color.cyan;GUI.Box(r,"");GUI.color=c;}
  }
  void DrawWorldLabels(){
   // Labels are purely visual, so the layout and input passes are skipped.
   if(Event.current.type!=EventType.Repaint)return;
   Camera cam=Camera.main;if(!cam)return;
   // The style is created on first use and reused on later frames.
   if(nameStyle==null)nameStyle=new GUIStyle(GUI.skin.label){alignment=TextAnchor.LowerCenter,fontSize=14,fontStyle=FontStyle.Bold};
   foreach(Character c in Members()){
    // A z of zero or less means the point is behind the camera, where WorldToScreenPoint would
    // mirror it onto the screen.
    Vector3 p=cam.WorldToScreenPoint(CharacterAnchor.Head(c)+Vector3.up*.3f);if(p.z<=0)continue;
    // GUI y grows downward while screen y grows upward, hence Screen.height-p.y. The 280-wide rect
    // is centred on the head with its bottom at the anchor.
    Rect r=new Rect(p.x-140,Screen.height-p.y-28,280,28);
    // The stealth indicator needs the head on screen. The name is still drawn and is clipped by
    // the GUI.
    if(p.x>=0&&p.x<=Screen.width&&p.y>=0&&p.y<=Screen.height)DrawStealthIndicator(c,r);
    // A black copy offset by one pixel acts as a shadow. Members of the current group get a marker
    // and cyan text.
    string n=(group.Contains(c)?"▼ ":"")+Name(c);Rect shadow=r;shadow.x+=1;shadow.y+=1;GUI.color=Color.black;GUI.Label(shadow,n,nameStyle);GUI.color=group.Contains(c)?Color.cyan:Color.white;GUI.Label(r,n,nameStyle);
   }
   GUI.color=Color.white;
   // Inspected characters without a SquadAgent get a plain marked label. Those with one use the
   // NPC nameplate on the next line.
   if(IsInspectedExternal(inspected)&&!inspected.GetComponent<SquadAgent>()){Vector3 p=cam.WorldToScreenPoint(CharacterAnchor.Head(inspected)+Vector3.up*.3f);if(p.z>0){Rect r=new Rect(p.x-140,Screen.height-p.y-28,280,28);Rect shadow=r;shadow.x+=1;shadow.y+=1;GUI.color=Color.black;GUI.Label(shadow,"▼ "+Name(inspected),nameStyle);GUI.color=Color.white;GUI.Label(r,"▼ "+Name(inspected),nameStyle);GUI.color=Color.white;}}
   if(IsInspectedExternal(inspected)&&inspected.GetComponent<SquadAgent>())DrawNpcName(inspected,true);
   // The hover nameplate is skipped while Alt is held, for the inspected character, for squad
   // members, and for characters without a SquadAgent.
   if(!AltHeld&&hoveredWorld&&hoveredWorld!=inspected&&!IsSquad(hoveredWorld)&&hoveredWorld.GetComponent<SquadAgent>())DrawNpcName(hoveredWorld,false);
   // No cursor tooltip over the HUD or while Alt is held.
   if(PointerOnHud()||AltHeld)return;if(!WorldPointer.TryHit(cam,out RaycastHit hit))return;
   // Tip priority, from lowest to highest: a prison bed with a cell or Orders.Kind, then downed
   // bodies, then ore, then portals. When nothing is selected, the viewer for the enemy check
   // falls back to the player. Fuel and ore are not read for downed bodies.
   string tip=hit.collider.GetComponentInParent<PrisonBed>()?.GetComponent<WoodenCell>()?"Interações":Orders.Kind(hit.collider);Character downed=DownedBodyProxy.Resolve(hit.collider);if(downed){Character viewer=selected?selected:player;tip=PrisonerCustody.Held(downed)?"Interações":downed.GetComponent<SquadAgent>()is{Hostile:false,Recruited:false}?Name(downed):IsSquad(downed)?"Selecionar":downed.GetComponent<SquadAgent>()?.Hostile==true||viewer&&BaseAI.IsEnemy(viewer,downed)?ModText.Get("Atacar"):"Inspecionar";}string fuel=downed?"":FuelHover.Read(hit.collider);FiniteOre ore=downed?null:FiniteOre.Find(hit.collider);if(ore)tip=ore.Hover;TeleportWorld portal=downed?null:hit.collider.GetComponentInParent<TeleportWorld>();
   if(portal){string name=portal.GetText();tip=(string.IsNullOrWhiteSpace(name)?ModText.Get("Portal sem nome"):name)+"\n"+ModText.Get("Usar portal");}
   if(!string.IsNullOrEmpty(fuel))tip+="\n"+fuel;
   // "Mover" is the plain move case and shows no box. The box is 46 high when it holds two lines
   // (portal or fuel) and 28 otherwise. Its position is clamped to stay 225 pixels inside the
   // right and bottom edges.
   if(tip!="Mover")GUI.Box(new Rect(Mathf.Min(Screen.width-225,Input.mousePosition.x+18),Mathf.Min(Screen.height-225,Screen.height-Input.mousePosition.y+18),220,portal||!string.IsNullOrEmpty(fuel)?46:28),ModText.Get(tip));
  }
  void DrawNpcName(Character merchant,bool active){
   Vector3 p=Camera.main.WorldToScreenPoint(CharacterAnchor.Head(merchant)+Vector3.up*.3f);
   // Unlike squad labels, nameplates are dropped entirely when the head is off screen.
   if(p.z<=0||p.x<0||p.x>Screen.width||p.y<0||p.y>Screen.height)return;
   bool offersItems=BaseMarket.Merchant(merchant);
   // Merchants start higher (65 instead of 46) because their plate stacks three lines, each 19
   // pixels below the last.
   Rect r=new Rect(p.x-140,Screen.height-p.y-(offersItems?65:46),280,28);
   // The labels use the rect returned by WorldNameBackdrop rather than the one computed above.
   string tag=HumanFactions.DisplayName(HumanFactions.Id(merchant));r=WorldNameBackdrop(r,(active?"▼ ":"")+Name(merchant),tag,offersItems);
   Rect shadow=r;shadow.position+=Vector2.one;GUI.color=Color.black;GUI.Label(shadow,(active?"▼ ":"")+Name(merchant),nameStyle);GUI.color=Color.white;GUI.Label(r,(active?"▼ ":"")+Name(merchant),nameStyle);
   // The faction line is coloured by HumanFactions.RelationColor.
   r.y+=19;shadow=r;shadow.position+=Vector2.one;GUI.color=Color.black;GUI.Label(shadow,tag,nameStyle);GUI.color=HumanFactions.RelationColor(merchant);GUI.Label(r,tag,nameStyle);
   if(offersItems){r.y+=19;shadow=r;shadow.position+=Vector2.one;GUI.color=Color.black;GUI.Label(shadow,ModText.Get("Mercador"),nameStyle);GUI.color=new Color(1,.8f,.25f);GUI.Label(r,ModText.Get("Mercador"),nameStyle);}
   GUI.color=Color.white;
   // The coin icon goes just below the last line and appears only while Alt is held.
   if(offersItems&&AltHeld)DrawMerchantCoin(new Rect(p.x-8,r.yMax+2,16,16));
  }
  /// <summary>
  /// Cases are checked in order: the player, then characters without a SquadAgent, then recruited
  /// agents, and otherwise the faction summary.
  /// </summary>
  string RoleLabel(Character c){if(c==player)return ModText.Get("Sobrevivente");SquadAgent squad=c.GetComponent<SquadAgent>();if(!squad)return ModText.Get("Fora do esquadrão");return squad.Recruited?ModText.Get("Recrutado"):HumanFactions.Summary(c);}

  /// <summary>
  /// Localized names are cached per skill type under the key "$skill_" plus the lowercase type
  /// name. PanelSkills clears the cache when the language changes.
  /// </summary>
  string PanelSkillName(Skills.Skill skill){Skills.SkillType type=skill.m_info.m_skill;if(!panelSkillNames.TryGetValue(type,out string name))panelSkillNames[type]=name=Localization.instance.Localize("$skill_"+type.ToString().ToLowerInvariant());return name;}
  /// <summary>
  /// The row list is rebuilt when the Skills object or the language changes, or after one unscaled
  /// second. Merged and magic skills are filtered out, and the rest are sorted by localized name
  /// under the current culture. Names are cleared before sorting so the sort uses the new language.
  /// The returned list is shared and is refilled on each rebuild.
  /// </summary>
  List<Skills.Skill> PanelSkills(Skills skills){string language=Localization.instance.GetSelectedLanguage();if(skills!=cachedPanelSkills||language!=cachedSkillLanguage||Time.unscaledTime>=nextPanelSkillRefresh){if(language!=cachedSkillLanguage)panelSkillNames.Clear();cachedPanelSkills=skills;cachedSkillLanguage=language;nextPanelSkillRefresh=Time.unscaledTime+1f;panelSkillRows.Clear();foreach(Skills.Skill skill in skills.GetSkillList())if(!UnifiedSkills.Merged(skill.m_info.m_skill)&&!MagicSkills.IsMagic(skill.m_info.m_skill))panelSkillRows.Add(skill);panelSkillRows.Sort((a,b)=>string.Compare(PanelSkillName(a),PanelSkillName(b),StringComparison.CurrentCulture));}return panelSkillRows;
  }
  /// <summary>
  /// Only the Repaint pass records hover text, and the last rect under the mouse wins.
  /// </summary>
  void CharacterTip(Rect rect,string text){if(Event.current.type==EventType.Repaint&&rect.Contains(Event.current.mousePosition))characterHover=text;}
  bool InventoryCharacterPanel=>InventoryGui.IsVisible()&&NativeInventoryBridge.Actor&&IsSquad(NativeInventoryBridge.Actor);
  /// <summary>
  /// While the inventory shows a squad actor, the panel follows that actor unless the floating
  /// panel is open on a non-squad inspected character. Otherwise it uses the inspected character,
  /// then the selected one.
  /// </summary>
  Character CharacterPanelSubject=>InventoryCharacterPanel&&(!skillsOpen||!inspected||IsSquad(inspected))?NativeInventoryBridge.Actor:inspected?inspected:selected;
  /// <summary>
  /// Docking needs the inventory panel, the native player bounds and a successful Dock. The limit
  /// passed to Dock is the higher of the two HUD tops, which is the smaller y.
  /// </summary>
  bool TryDockedCharacterPanel(out Rect rect){rect=default;if(!InventoryCharacterPanel||!NativeInventoryBridge.TryPlayerPanelBounds(out Rect native)||!CharacterPanelLayout.Dock(Screen.width,Screen.height,new CharacterPanelArea(native.x,native.y,native.width,native.height),Mathf.Min(HealthHudBounds().y,SquadHudBounds().y),out CharacterPanelArea area))return false;rect=new Rect(area.X,area.Y,area.Width,area.Height);return true;}
  bool CharacterPanelVisible=>skillsOpen||TryDockedCharacterPanel(out _);
  /// <summary>
  /// Floating fallback: width is min(360, 36% of the screen), at x=8 and y=48, ending 8 pixels
  /// above the HUD with a height of at least 96. At 1280 wide with a HUD top at 900, this gives
  /// 360×844.
  /// </summary>
  Rect CharacterPanelBounds(){if(TryDockedCharacterPanel(out Rect r))return r;float w=Mathf.Min(360,Screen.width*.36f);float top=Mathf.Min(HealthHudBounds().y,SquadHudBounds().y);return new Rect(8,48,w,Mathf.Max(96,top-56));}
  /// <summary>
  /// When docked, the toggle closes the floating panel and inspects the inventory actor instead of
  /// flipping skillsOpen.
  /// </summary>
  void ToggleCharacterPanel(){if(InventoryCharacterPanel&&TryDockedCharacterPanel(out _)){skillsOpen=false;Inspect(NativeInventoryBridge.Actor);}else skillsOpen=!skillsOpen;}
  static void PanelFill(Rect rect,Color color){Color old=GUI.color;GUI.color=color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=old;}
  void CharacterStyles(){
   // All the styles are assigned together here, so testing one of them is enough to know they
   // exist.
   if(characterNameStyle!=null)return;
   characterNameStyle=new GUIStyle(GUI.skin.label){fontSize=18,fontStyle=FontStyle.Bold,wordWrap=true};
   characterBodyStyle=new GUIStyle(GUI.skin.label){fontSize=13,wordWrap=true};characterBodyStyle.normal.textColor=new Color(.92f,.92f,.87f);
   compactStatStyle=new GUIStyle(GUI.skin.label){fontSize=12,clipping=TextClipping.Clip,margin=new RectOffset(0,0,1,1)};compactStatStyle.normal.textColor=new Color(.88f,.88f,.83f);
   // Derived from compactStatStyle, so it must be built after it.
   characterValueStyle=new GUIStyle(compactStatStyle){alignment=TextAnchor.MiddleRight,fontStyle=FontStyle.Bold};
   effectTitleStyle=new GUIStyle(compactStatStyle){fontSize=11,fontStyle=FontStyle.Bold,margin=new RectOffset(0,0,9,4)};effectTitleStyle.normal.textColor=PanelMuted;
   effectChipStyle=new GUIStyle(GUI.skin.box){fontSize=11,alignment=TextAnchor.MiddleCenter,padding=new RectOffset(6,6,3,3),margin=new RectOffset(0,4,2,2)};effectChipStyle.normal.textColor=new Color(.92f,.92f,.87f);
   // A null background makes sections pad their content without drawing a box.
   characterSectionStyle=new GUIStyle(GUI.skin.box){padding=new RectOffset(10,10,8,8),margin=new RectOffset(0,0,0,0)};characterSectionStyle.normal.background=null;
   characterStatusStyle=new GUIStyle(GUI.skin.label){fontSize=12,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,padding=new RectOffset(7,7,2,2)};
  }
  void CharacterSection(string text){GUILayout.Space(3);GUILayout.Label(text,effectTitleStyle);}
  void CharacterResource(string name,float current,float maximum,Color color,string tooltip=""){
   Rect rect=GUILayoutUtility.GetRect(1,23,GUILayout.ExpandWidth(true),GUILayout.Height(23));
   // The fill fraction is current/maximum clamped to 0..1, and a maximum of zero or less gives an
   // empty bar. For example, 45/90 fills half the row.
   PanelFill(rect,new Color(.08f,.08f,.075f));PanelFill(new Rect(rect.x,rect.y,rect.width*Mathf.Clamp01(maximum>0?current/maximum:0),rect.height),color);
   GUI.Label(new Rect(rect.x+6,rect.y+2,rect.width-12,19),new GUIContent(name+"   "+current.ToString("F0")+" / "+maximum.ToString("F0"),tooltip),compactStatStyle);
   CharacterTip(rect,tooltip);
  }
  /// <summary>
  /// Values take a fixed 44-pixel right-aligned column with one decimal.
  /// </summary>
  void CharacterAttribute(string name,float value,string tooltip){GUILayout.BeginHorizontal();GUILayout.Label(new GUIContent(name,tooltip),compactStatStyle,GUILayout.ExpandWidth(true));CharacterTip(GUILayoutUtility.GetLastRect(),tooltip);GUILayout.Label(value.ToString("F1"),characterValueStyle,GUILayout.Width(44));GUILayout.EndHorizontal();}
  void CharacterAttributePair(string left,float a,string leftTip,string right,float b,string rightTip){
   // Each column is half of inventoryRect.width minus 54, with a minimum of 80. A width of 400
   // gives 173.
   float column=Mathf.Max(80,(inventoryRect.width-54)/2);GUILayout.BeginHorizontal();GUILayout.BeginVertical(GUILayout.Width(column));CharacterAttribute(left,a,leftTip);GUILayout.EndVertical();GUILayout.Space(12);GUILayout.BeginVertical(GUILayout.Width(column));CharacterAttribute(right,b,rightTip);GUILayout.EndVertical();GUILayout.EndHorizontal();
  }
  void DrawCharacterEffects(Character c){
   // When there is no SEMan or no effects, the section header is not drawn either.
   List<StatusEffect> effects=c.GetSEMan()?.GetStatusEffects();if(effects==null||effects.Count==0)return;CharacterSection(ModText.Get("EFEITOS ATIVOS"));
   float width=Mathf.Max(80,inventoryRect.width-46);float rowWidth=0;GUILayout.BeginHorizontal();
   foreach(StatusEffect effect in effects){
    // A remaining time is shown only for effects with a positive time-to-live.
    string tip=RestPresentation.Name(effect,c);string time=effect.m_ttl>0?Duration(effect.GetRemaningTime()):"";
    // Chips with an icon are a fixed 68 wide. Text chips fit their text but never exceed the row
    // width.
    float w=effect.m_icon?68:Mathf.Min(width,effectChipStyle.CalcSize(new GUIContent(tip+" "+time)).x+8);
    // A new row starts when the chip plus its 5-pixel gap would overflow. The rowWidth>0 check
    // keeps an oversized first chip on its row. With width 300, rowWidth 280 and w 68, the chip
    // wraps.
    if(rowWidth>0&&rowWidth+w+5>width){GUILayout.EndHorizontal();GUILayout.BeginHorizontal();rowWidth=0;}
    Rect rect=GUILayoutUtility.GetRect(w,27,GUILayout.Width(w),GUILayout.Height(27));PanelFill(rect,new Color(.13f,.14f,.13f));GUI.Label(rect,new GUIContent(effect.m_icon?"":tip+" "+time,tip+(time!=""?" • "+time:"")),effectChipStyle);CharacterTip(rect,tip+(time!=""?" • "+time:""));
    // Dividing the sprite's textureRect by the texture size gives the UV rect, so only this
    // sprite's part of a shared atlas is drawn.
    if(effect.m_icon){Sprite icon=effect.m_icon;Rect spriteRect=icon.textureRect;Texture2D texture=icon.texture;GUI.DrawTextureWithTexCoords(new Rect(rect.x+3,rect.y+3,21,21),texture,new Rect(spriteRect.x/texture.width,spriteRect.y/texture.height,spriteRect.width/texture.width,spriteRect.height/texture.height));GUI.Label(new Rect(rect.x+27,rect.y+4,rect.width-29,19),time,compactStatStyle);}
    GUILayout.Space(5);rowWidth+=w+5;
   }GUILayout.FlexibleSpace();
   GUILayout.EndHorizontal();
  }
  void DrawCharacterSkill(Character actor,Skills.Skill skill){
   Rect rect=GUILayoutUtility.GetRect(1,28,GUILayout.ExpandWidth(true),GUILayout.Height(28));string name=PanelSkillName(skill);
   GUI.Label(new Rect(rect.x,rect.y,Mathf.Max(1,rect.width-54),20),new GUIContent(name,name+" • XP "+(skill.GetLevelPercentage()*100).ToString("F0")+"%"),compactStatStyle);CharacterTip(rect,name+" • XP "+(skill.GetLevelPercentage()*100).ToString("F0")+"%");
   // level is the effective value from the actor. The base value is floored for players and shown
   // raw for others.
   float level=actor.GetSkillLevel(skill.m_info.m_skill);float visible=actor is Player?Mathf.Floor(skill.m_level):skill.m_level;
   // The base/effective tooltip appears only when the two values differ.
   Rect valueRect=new Rect(rect.x+rect.width-54,rect.y,54,20);GUI.Label(valueRect,level.ToString("F1"),characterValueStyle);if(!Mathf.Approximately(level,visible))CharacterTip(valueRect,ModText.Get("Nível base: ")+visible.ToString("F1")+" | Efetivo: "+level.ToString("F1"));
   // The bar is full at level 100 or above. Below that it shows progress toward the next level.
   Rect bar=new Rect(rect.x,rect.y+23,rect.width,2);PanelFill(bar,new Color(.17f,.17f,.15f));bar.width*=skill.m_level>=100?1:Mathf.Clamp01(skill.GetLevelPercentage());PanelFill(bar,new Color(.24f,.47f,.48f));
  }
  /// <summary>
  /// Characters without Attributes (a == null) get base weapon damage and a resistance list instead
  /// of the stamina, attack and block lines.
  /// </summary>
  void DrawCharacterDetails(Character c,Attributes a,BodyHealth medical){
   GUILayout.Space(10);CharacterSection(ModText.Get("DETALHES"));GUILayout.Space(5);
   GUILayout.Label(ModText.Get("Velocidade")+": "+MovementProgression.AdvanceSpeed(c).ToString("F2")+" m/s",characterBodyStyle);
   if(medical)GUILayout.Label(ModText.Get("Limite de coma: ")+medical.State.ComaLimit.ToString("F1"),characterBodyStyle);
   if(a!=null){
    GUILayout.Label(ModText.Get("Estamina máxima: ")+SurvivorRules.Stamina(a.Athletics).ToString("F0"),characterBodyStyle);
    GUILayout.Label(ModText.Get("Intervalo de ataque: ")+CombatDirector.IntervalFor(c).ToString("F2")+" s",characterBodyStyle);
    // Block chance uses the posture defense level scaled by the hunger factor. Perfect-block
    // chance uses only the Blocking skill.
    GUILayout.Label(ModText.Get("Tentativa de bloqueio: ")+(CombatTempo.GuardChance(CombatPosture.DefenseLevel(c,a.Defense)*HumanHunger.Factor(c))*100).ToString("F1")+ModText.Get("%  •  Perfeito: ")+(CombatTempo.PerfectChance(c.GetSkillLevel(Skills.SkillType.Blocking))*100).ToString("F1")+"%",characterBodyStyle);
   }
   if(c is Humanoid humanoid&&humanoid.GetCurrentWeapon() is var weapon&&weapon!=null){
    GUILayout.Label(ModText.Get("Arma: ")+Localization.instance.Localize(weapon.m_shared.m_name),characterBodyStyle);
    if(a==null){HitData.DamageTypes d=weapon.m_shared.m_damages;float total=d.m_blunt+d.m_slash+d.m_pierce+d.m_fire+d.m_frost+d.m_lightning+d.m_poison+d.m_spirit;GUILayout.Label(new GUIContent(ModText.Get("Dano-base: ")+total.ToString("F1"),ModText.Get("Sem modificadores de nível, efeitos ou resistência do alvo.")),characterBodyStyle);}
    // The attack cost is scaled by the game's global stamina rate before display.
    GUILayout.Label(ModText.Get("Custo de ataque: ")+(CombatEquipment.AttackCost(humanoid,weapon)*Game.m_staminaRate).ToString("F1")+" EST",characterBodyStyle);
    // Draw time is shown only for attacks that exist and have m_bowDraw set.
    if(weapon.m_shared.m_attack?.m_bowDraw??false)GUILayout.Label(ModText.Get("Preparação do disparo: ")+RangedRules.DrawTime(weapon.m_shared.m_attack.m_drawDurationMin,c.GetSkillFactor(weapon.m_shared.m_skillType)).ToString("F2")+" s",characterBodyStyle);
   }
   if(a==null){
    CharacterSection(ModText.Get("RESISTÊNCIAS"));
    // Reflection lists every public instance field of type DamageModifier. The label is the field
    // name with "m_" removed.
    HitData.DamageModifiers modifiers=c.GetDamageModifiers(null);foreach(var field in typeof(HitData.DamageModifiers).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public)){if(field.FieldType==typeof(HitData.DamageModifier))GUILayout.Label(DamageLabel(field.Name.Replace("m_",""))+": "+ResistanceLabel(field.GetValue(modifiers).ToString()),characterBodyStyle);}
   }
  }
 }
}
