/*
 * Runs the plugin's per-frame lifecycle for a single-player squad and strategy mode. Awake reads
 * configuration, wires navigation callbacks and applies Harmony patches. Update first ticks helper
 * systems every frame, then attaches to the local player, handles that player's death, the
 * strategy toggle and timed encounters. Only when strategic mode is on and nothing blocks input
 * does it go on to camera control, hotkeys and an ordered chain of input handlers that ends in
 * right-click orders through Click. Exit tears down the shared selection, panel and mode state,
 * and is called both from OnDestroy and when Ready turns false.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimSquad
{
    public sealed partial class Plugin : BaseUnityPlugin

    {
        /// <summary>
        /// Escape closes at most one panel per press, in priority order: factions, then
        /// construction, then the context menus, then skills. It returns false when not Ready, not
        /// strategic, no panel is open, a native overlay is showing, or Escape was not pressed this
        /// frame.
        /// </summary>
        public bool CloseCharacterWithEscape() {
            // Records the frame of a consumed Escape, so any later call in the same frame also
            // reports it as handled instead of closing a second panel.
            if (characterEscapeFrame == Time.frameCount) return true;
            bool panel=(factionsOpen || constructionOpen || skillsOpen || contextTarget || contextBed || contextPrison);
            if(!Ready||!Strategic||!panel||Minimap.IsOpen()||Menu.IsVisible()||TextInput.IsVisible()||Console.IsVisible()||!Input.GetKeyDown(KeyCode.Escape))return false;
            if(factionsOpen){factionsOpen=false;characterEscapeFrame=Time.frameCount;return true;}
            if(CancelConstructionEscape()){characterEscapeFrame=Time.frameCount;return true;}
            // The three context references are cleared together, and skills close only when no
            // context menu was open.
            if(contextTarget||contextBed||contextPrison){contextTarget=null;contextBed=null;contextPrison=null;}else skillsOpen=false;
            characterEscapeFrame=Time.frameCount;return true;
        }
        /// <summary>
        /// Caches one resource stock per crafting-station name, using an empty key for pieces
        /// without a station. A stock is gathered again only when its 0.5 s window has expired, the
        /// point has moved more than 1 m (squared distance above 1), or the selection has changed.
        /// For example, a 0.8 m move gives 0.64, so the cached stock stays until the timer runs
        /// out.
        /// </summary>
        BuildResources UiResources(Piece piece) {
            string key=piece.m_craftingStation?piece.m_craftingStation.m_name:"";
            UiBuildStock value;
            if(!buildUiStocks.TryGetValue(key,out value)){value=new UiBuildStock();buildUiStocks[key]=value;}
            // Measures from the build preview while it is active in the scene, and otherwise from
            // the camera centre.
            Vector3 point=BuildNative.Preview&&BuildNative.Preview.activeInHierarchy?BuildNative.Preview.transform.position:center;
            if(Time.unscaledTime>=value.Until||(value.Point-point).sqrMagnitude>1||value.Preferred!=selected){
                value.Point=point;value.Preferred=selected;value.Until=Time.unscaledTime+.5f;
                // The selection is passed as the preferred source only when it is a squad member;
                // otherwise null is passed.
                value.Stock.Gather(buildPlayer,IsSquad(selected)?selected:null,Members(),piece,point);
            }
            return value.Stock;
        }
        /// <summary>
        /// Repair and demolition pieces skip the resource check, and the short-circuit means no
        /// stock is gathered for them.
        /// </summary>
        public bool NativeConstructionAffordable(Piece piece) { return piece && NativeBuildMenu.Unlocked(piece) && (piece.m_repairPiece || NativeBuildMenu.IsDemolition(piece) || UiResources(piece).CanBuild(piece)); }
        public int NativeConstructionCount(Piece piece,string name) { return UiResources(piece).Count(name); }
        public CraftingStation NativeConstructionStation(Piece piece) { return UiResources(piece).Station; }
        /// <summary>
        /// Each stock is reset before the dictionary is cleared, so no gathered state outlives the
        /// cache entry.
        /// </summary>
        void ClearBuildUiStocks() {
            foreach(UiBuildStock item in buildUiStocks.Values)item.Stock.Reset();
            buildUiStocks.Clear();
        }
        /// <summary>
        /// Resolves the owner from the selection and group, and yields null when that owner is not
        /// a Humanoid.
        /// </summary>
        public Humanoid InventoryOwner { get { return InventorySelection.Owner(selected,group,IsSquad) as Humanoid; } }
        /// <summary>
        /// The notice is anchored to the inventory bridge's current actor when there is one, and to
        /// the resolved owner otherwise.
        /// </summary>
        public void InventoryMessage(string message) { WorldNotice(message,NativeInventoryBridge.Actor?NativeInventoryBridge.Actor:InventoryOwner,false); }
        public void InspectSkills(Character actor) { Inspect(actor);skillsOpen=true; }
        /// <summary>
        /// Tab first closes a skills view of a non-squad character, then hides a visible inventory.
        /// Otherwise it opens the inventory for the owner, closing construction first, or falls
        /// back to the skills view of the inspected character when there is no owner.
        /// </summary>
        void ToggleNativeInventory() {
            if(!InventoryGui.instance)return;
            if(skillsOpen && inspected && !IsSquad(inspected)) { skillsOpen=false; return; }
            if(InventoryGui.IsVisible()) { InventoryGui.instance.Hide();return; }
            Humanoid actor=InventoryOwner; if(!actor && !inspected)return;
            if(constructionOpen)CloseConstruction();
            if(actor) { skillsOpen=false;Inspect(actor);NativeInventoryBridge.ShowFor(actor); }
            else InspectSkills(inspected);
        }
        /// <summary>
        /// Rebuilds the per-world map record and stores it as JSON in the local player's custom
        /// data under a key that includes the world UID. The in-memory records are reused only for
        /// the same player and key; otherwise they are loaded from custom data. The unit list is
        /// always rebuilt, with the survivor first and then each valid recruited ZDO whose health
        /// is above zero.
        /// </summary>
        public void RebindMapReferences(List<ZDO> humans) {
            Player local=Player.m_localPlayer; if(!local||!ZNet.instance)return;
            string key="vs_squad_map_"+ZNet.instance.GetWorldUID(); MapRecords loaded=mapPlayer==local&&mapKey==key?records:new MapRecords();
            // A parse failure is swallowed, leaving a fresh empty record in place.
            if(mapPlayer!=local||mapKey!=key)if(local.m_customData.TryGetValue(key,out string json))try{loaded=JsonUtility.FromJson<MapRecords>(json)??new MapRecords();}catch{}
            loaded.Units=new List<MapRecord>();loaded.Units.Add(new MapRecord{Id="survivor",Name=local.GetPlayerName(),Position=local.transform.position});
            // Health defaults to 1, so a ZDO with no stored health still counts as alive.
            foreach(ZDO z in humans)if(z.IsValid()&&z.GetBool("vs_recruited",false)&&z.GetFloat("health",1f)>0) {
                // A missing or unparsable attributes string, or a null name, keeps the default
                // name.
                string name="Companheiro";try{name=JsonUtility.FromJson<Attributes>(z.GetString("vs_attributes_v1",""))?.Name??name;}catch{}
                loaded.Units.Add(new MapRecord{Id=z.m_uid.ToString(),StableId=PersistentActorReferences.StableId(z),Name=name,Position=z.GetPosition()});
            }
            local.m_customData[key]=JsonUtility.ToJson(loaded);
            // Only the active record set is replaced, and its pins are cleared so they are redrawn
            // from the new units.
            if(mapPlayer==local&&mapKey==key){records=loaded;mapTimer=0;ClearMapPins();}
            SquadStreaming.RegisterSaved(loaded.Units);
        }
        /// <summary>
        /// Strategic mode keeps Ready true while no local player exists, which lets the camera stay
        /// active after the survivor dies.
        /// </summary>
        public static bool Ready { get { return ZNet.instance && ZNet.IsSinglePlayer && (Player.m_localPlayer || Strategic); } }
        /// <summary>
        /// A zero time scale blocks input only when it does not come from the tactical pause, so
        /// commands still work while that pause is on.
        /// </summary>
        public static bool Blocked { get {
            return SquadSleep.Active || NpcDialogue.Visible || BaseMarket.Visible || NativeSplitUi.Active || Menu.IsVisible() || Minimap.IsOpen()
                || StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus())
                || NativeInventoryBridge.EditingText || (Time.timeScale == 0 && !TacticalPause.Active);
        } }
        /// <summary>
        /// A narrower set than Blocked, and any zero time scale counts here, including the tactical
        /// pause.
        /// </summary>
        public static bool MovementBlocked { get {
            return BaseMarket.Visible || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible()
                || (Chat.instance && Chat.instance.HasFocus()) || Time.timeScale == 0;
        } }
        void Awake()
        {
            Instance = this;
            Navigation.NearChangedObstacle=NavigationObstacles.NearRecentChange;
            Navigation.OpenDoor=DoorNavigation.TryOpen;
            // Turns the out-parameter approach search into a nullable result: null means no door
            // approach was found.
            Navigation.FindDoorApproach=(Character actor,Vector3 goal)=>DoorNavigation.TryApproach(actor,goal,out Vector3 door)?door:(Vector3?)null;
            Canvas.preWillRenderCanvases+=MaintainInventoryTooltipFront;
            HumanFactions.Configure(Config);
            DialogueRecruitment.Configure(Config);
            PrisonRecruitment.Configure(Config);
            FactionBases.Configure(Config);
            HumanHunger.Configure(Config);
            SurvivorSkillLoss.Configure(Config);
            Price = Config.Bind("Recruitment", "CoinCost", 100, new ConfigDescription("Coins per recruit.", new AcceptableValueRange<int>(0, 10000)));
            Encounters = Config.Bind("World", "EnableEncounters", true, "Enable faction patrols in all terrestrial biomes.");
            AltRadius = Config.Bind("Interface", "AltItemRadius", 30f, new ConfigDescription("Nearby item highlight radius in metres.", new AcceptableValueRange<float>(5, 60)));
            AltLimit = Config.Bind("Interface", "AltItemLimit", 48, new ConfigDescription("Maximum nearby visible labels; nearest items have priority.", new AcceptableValueRange<int>(12, 100)));
            EncounterInterval = Config.Bind("World", "EncounterInterval", 90f, new ConfigDescription("Seconds between encounter attempts.", new AcceptableValueRange<float>(30, 600)));
            EncounterRespawnDelay = Config.Bind("World", "EncounterRespawnDelay", 600f, new ConfigDescription("Minimum seconds after the last patrol member dies or is recruited before this region can receive another group.", new AcceptableValueRange<float>(60, 7200)));
            CombatInterval = Config.Bind("Combat", "AttackInterval", 2.4f, new ConfigDescription("Base minimum seconds between attacks; Combat skill reduces this interval in squad mode.", new AcceptableValueRange<float>(.9f,8)));
            // Version marker for the one-time migration below.
            var combatRevision=Config.Bind("Combat","TempoRevision",0,"Internal tempo migration version.");
            // Runs once: a value still at the old 3.2 default becomes 2.4, any other user value is
            // kept, and the revision is set to 1 so this never runs again.
            if(combatRevision.Value<1){if(Mathf.Abs(CombatInterval.Value-3.2f)<.001f)CombatInterval.Value=2.4f;combatRevision.Value=1;}
            SyncPace = Config.Bind("Movement", "SyncGroupPace", true, "Keep commanded groups at a shared pace, recovering together when a member exhausts stamina.");
            KeepSquadAreas = Config.Bind("World", "KeepSquadAreasLoaded", true, "Keep nearby terrain and scene objects loaded around living recruits in singleplayer.");
            startInSquad = Config.Bind("Controls", "StartInSquad", true, "Start each singleplayer world session in squad mode.");
            toggle = Config.Bind("Controls", "StrategyKey", KeyCode.F8, "Toggle strategy camera.");
            harmony = new Harmony("Rentevex");
            // PatchAll applies the Harmony patch classes in this assembly; OnDestroy undoes them
            // through UnpatchSelf.
            harmony.PatchAll();
            Logger.LogInfo("Valheim Squad 0.51.65 carregado. F8: modo estratégico. Apenas singleplayer.");
        }
        /// <summary>
        /// Exit runs while Instance is still set, and the static reference is cleared last.
        /// </summary>
        void OnDestroy()
        {
            NativePanelTheme.Update(null);
            Canvas.preWillRenderCanvases-=MaintainInventoryTooltipFront;
            NativeInventoryBridge.Close();
            RestoreMapMarkers();
            Exit();
            harmony?.UnpatchSelf();
            if (prefabRoot) Destroy(prefabRoot);
            CanopyVisibility.Clear();
            Instance = null;
        }
        /// <summary>
        /// Resets mode, panel and selection state and releases the helper systems. It leaves the
        /// player, navigation and order references alone; Update clears those when the session
        /// detaches.
        /// </summary>
        void Exit()
        {
            basesOpen = markingBase = false; editedBase = null;
            survivorJobs?.StopJobs();
            BossOffering.Close();
            PortalInteraction.Close();
            StrategicSailing.Release();
            NpcDialogue.Close();
            NearbyCharacters.Clear();
            BaseMarket.Close();
            RestoreNativeItemTooltip();
            CloseConstruction();
            ClearPendingDemolition();
            StationInteraction.Clear();
            BuildResources.Clear();
            FuelHover.Clear();
            DungeonCutaway.Clear();
            ViewEnvironment.Clear();
            roster.Clear();rosterSeen.Clear();rosterFrame=-1;rosterPlayer=null;worldMessages.Clear();
            survivorFighting = false; survivorThreat = null;
            contextTarget = null; contextBed = null; contextPrison=null;rightPending=false;
            ActorClimate.Clear();
            FriendlyClearance.Clear();
            TacticalPause.Release();SimulationSpeed.Reset();NativeLoot.Close();NativeInventoryBridge.Reset();SquadDeathScreen.Restore(true);SquadStreaming.Clear(true);RemoteSpawning.Reset();SquadPace.Clear();
            ExternalNameColors.Restore(); StrategyVisuals.ReleaseHudBindings(); RoofVisibility.Restore(); CanopyVisibility.Clear(); skillsOpen = false;
            factionsOpen = false; lastCharacterPanelSubject = null; dragging = false; group.Clear(); ClearMapPins();
            StrategyVisuals.RestoreTrees();
            Strategic = false;
            // Stops the survivor's navigation after strategic mode is already off, and the cursor
            // is then unlocked for normal play.
            playerNav?.Stop("Parado");
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        void Update()
        {
            NativePanelTheme.Update(Ready ? InventoryGui.instance : null);
            MaintainInventoryTooltipFront();
            NpcDialogue.Tick();
            BaseMarket.Tick();
            FactionBases.Tick();
            ViewEnvironment.Update();
            // These ticks run every frame, even when Ready is false.
            SquadStreaming.KeepTerrain(ZoneSystem.instance); UpdateMapPins();NativeInventoryBridge.Tick();NativeLoot.Tick();RoofVisibility.Update(Ready && Strategic);CombatDirector.Tick();RemoteSimulation.ExploreMap();
            FriendlyClearance.Update();
            // On leaving a session, Exit runs only if something was attached. The references are
            // cleared so the next Ready frame rebuilds the player bindings from scratch.
            if (!Ready)
            {
                if (sessionAttached || Strategic || playerOrders != null) Exit();
                sessionAttached = false;strategyInitialized=false;player = null; selected = null; inspected = null; playerOrders = null; playerNav = null;
                return;
            }
            sessionAttached = true;StrategicSailing.Update();

            // Rebinds when the local player object changes or the navigation has been dropped, for
            // example after the death branch below cleared it.
            if (Player.m_localPlayer && !Player.m_localPlayer.IsDead() && (player != Player.m_localPlayer || playerNav == null))
            {
                playerOrders?.Cancel();player = Player.m_localPlayer;
                // Adds the custom components only if they are missing, so rebinding never
                // duplicates them.
                if (!player.GetComponent<Individual>()) player.gameObject.AddComponent<Individual>();
                if (!player.GetComponent<BodyHealth>()) player.gameObject.AddComponent<BodyHealth>();
                if (!player.GetComponent<HumanHunger>()) player.gameObject.AddComponent<HumanHunger>();
                survivorJobs?.StopJobs();survivorJobs=new CharacterJobs(player, null);
                playerNav = new Navigation(player);
                playerOrders = new Orders(player, playerNav);
                if (!IsSquad(selected)) SelectOne(player);
                // The first encounter check comes 60 s after binding, regardless of the configured
                // interval.
                encounterTimer = 60f;
                playerNav.IsStealth = () => StealthState.Enabled(player);
                PlayerSteering.Attach(player, playerNav);
                // After a death with no other living members or allies, control and camera return
                // to the new survivor.
                if (Strategic && awaitingSurvivor && !Members().Any(c => c != player) && !SquadStreaming.HasLivingAllies) { SelectOne(player); FocusCameraUnit(); }
                awaitingSurvivor = false;
            }
            // One-time setup waits until the player is alive, out of cutscenes and not waiting to
            // respawn.
            if (!strategyInitialized && player && !player.IsDead() && !player.InCutscene() && Game.instance && !Game.instance.WaitingForRespawn()) {
                strategyInitialized=true;
                if(startInSquad.Value){
                    Strategic=true;playerOrders?.Cancel();FocusCameraUnit();yaw=player.transform.eulerAngles.y;
                    // Removes native enemy HUD entries for squad agents when strategic mode is
                    // entered.
                    foreach(SquadAgent a in SquadAgent.All)if(a&&EnemyHud.instance)EnemyHud.instance.RemoveCharacterHud(a.Body);
                }
            }
            if (!player || player.IsDead())
            {
                // entered is true only on the first frame of a death, which lets the fallback
                // policy tell a new death from an ongoing one.
                bool entered=!awaitingSurvivor;awaitingSurvivor=true;
                survivorJobs?.StopJobs();
                playerOrders?.Cancel(); playerOrders = null; playerNav = null;
                // Drops every non-squad character, including the dead survivor, from the group
                // selection.
                group.RemoveWhere(c => !IsSquad(c));
                if(DeathControlPolicy.SelectFallback(entered,selected,IsSquad(selected))) {
                    selected = null; inspected = null;
                    Character fallback=Members().FirstOrDefault();
                    // With no member left to fall back on, the camera stops following any unit.
                    if(fallback)SelectOne(fallback);else cameraTracksUnit=false;
                }
            }
            if (Input.GetKeyDown(toggle.Value) && !Blocked)
            {
                Strategic = !Strategic;
                survivorJobs?.StopJobs();
                playerOrders?.Cancel();
                // Leaving strategic mode also ends the pause, the speed change and the shared
                // pace.
                if(!Strategic){TacticalPause.Release();SimulationSpeed.Reset();SquadPace.Clear();}
                foreach(SquadAgent a in SquadAgent.All)if(a&&EnemyHud.instance)EnemyHud.instance.RemoveCharacterHud(a.Body);
                dragging = false;
                if (!Strategic) { skillsOpen = false; factionsOpen = false; }
                if (Strategic && player && !player.IsDead())
                {
                    PlayerSteering.RepairUpright(player);
                    FocusCameraUnit();yaw = player.transform.eulerAngles.y;
                }
            }
            SquadNotices.Tick();
            // The timer only counts down while the player is alive, nothing is blocked, encounters
            // are enabled and the human prefab exists. Each expiry rolls a 60% chance, so the
            // default 90 s interval gives an attempt about every 150 s on average.
            if (player && !player.IsDead() && !Blocked && Encounters.Value && HumanPrefab)
            {
                encounterTimer -= Time.deltaTime;
                if (encounterTimer <= 0)
                {
                    encounterTimer = EncounterInterval.Value;
                    if (UnityEngine.Random.value < .6f) TryEncounter();
                }
            }
            // Outside strategic mode, or while blocked, transient hover, drag and preview state is
            // cleared and camera input is skipped.
            if (!Strategic || Blocked)
            {
                if (!Strategic && constructionOpen) CloseConstruction();
                demolitionHighlight.Clear(); BuildNative.Hide();HouseBuilding.Hide(); dragging = false;ResetMarchGesture();hoveredWorld=null;ClearAltLabels();return;
            }
            if (Input.GetKeyDown(KeyCode.Space)) TacticalPause.Toggle();
            if (Input.GetKeyDown(KeyCode.Tab)) ToggleNativeInventory();
            if (Input.GetKeyDown(KeyCode.F)) factionsOpen = !factionsOpen;
            if (Input.GetKeyDown(KeyCode.B)) ToggleConstruction("Hammer");
            if (Input.GetKeyDown(KeyCode.T)) RoofVisibility.Enabled = !RoofVisibility.Enabled;
            if (Input.GetKeyDown(KeyCode.X)) StopSelected();
            if (selected && selected.IsDead()) ClearSelection();
            if(Input.GetKeyDown(KeyCode.Alpha1)||Input.GetKeyDown(KeyCode.Keypad1))SimulationSpeed.Select(1);
            if(Input.GetKeyDown(KeyCode.Alpha2)||Input.GetKeyDown(KeyCode.Keypad2))SimulationSpeed.Select(2);
            if(Input.GetKeyDown(KeyCode.Alpha3)||Input.GetKeyDown(KeyCode.Keypad3))SimulationSpeed.Select(3);
            if(Input.GetKeyDown(KeyCode.Home)) FocusCameraUnit();
            // The zoom step grows with distance: at zoom 20 one scroll notch moves max(0.5, 1.6) =
            // 1.6. The result is clamped to 3–65.
            if (BuildZoom && !PointerOnHud()) zoom = Mathf.Clamp(zoom - Input.mouseScrollDelta.y * Mathf.Max(.5f, zoom * .08f), 3f, 65f);
            if (Input.GetMouseButton(2) && !PointerOnHud()) { yaw += Input.GetAxis("Mouse X") * 5; pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * 3, 20, 85); }
            // Rotation uses unscaled time, so Q and E still turn the camera at 60 degrees per
            // second while paused.
            if (Input.GetKey(KeyCode.Q)) yaw -= 60 * Time.unscaledDeltaTime; if (Input.GetKey(KeyCode.E)) yaw += 60 * Time.unscaledDeltaTime;
            Quaternion heading = Quaternion.Euler(0, yaw, 0);
            Vector3 input = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), 0,
                (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            // Edge scrolling uses a 12 px border. The bottom edge still works over the HUD, and
            // the cursor must be inside the window.
            if (Application.isFocused && !Input.GetMouseButton(2) && !dragging && (!PointerOnHud() || Input.mousePosition.y < 12f))
            {
                float edge = 12;
                Vector3 p = Input.mousePosition;
                if (p.x >= 0 && p.y >= 0 && p.x <= Screen.width && p.y <= Screen.height)
                {
                    if (p.x < edge) input.x -= 1;
                    if (p.x > Screen.width - edge) input.x += 1;
                    if (p.y < edge) input.z -= 1;
                    if (p.y > Screen.height - edge) input.z += 1;
                }
            }
            // Any manual pan stops the camera from following a unit.
            if (input.sqrMagnitude > .001f) cameraTracksUnit = false;
            // Pan speed in metres per second equals the zoom, so at zoom 20 the view moves 20 m/s.
            // The input is clamped so diagonals are not faster.
            center += heading * Vector3.ClampMagnitude(input, 1) * zoom * Time.unscaledDeltaTime;

            // The order matters: construction, alt-item clicks and context menus each consume the
            // frame and return before selection and orders see the input.
            if (UpdateConstruction()) return;
            HandleMarchGesture();
            UpdateWorldHover();
            UpdateAltItems();
            if (HandleAltItemClick()) { dragging = false; return; }
            if (ContextInput()) { dragging = false; return; }
            HandleSelection();
            if (!PointerOnHud() && Input.GetMouseButtonDown(1)) Click(true);
        }
        /// <summary>
        /// With order false this is a left-click select or inspect; with order true it issues
        /// right-click commands for the current selection.
        /// </summary>
        void Click(bool order)
        {
            Camera cam = Camera.main; if (!cam) return;
            // A click on nothing clears the selection only for a left click without Alt.
            if (!WorldPointer.TryHit(cam,out RaycastHit hit)) { if (!order && !AltHeld) ClearSelection(); return; }
            if (TryMarkBase(hit.collider)) return;
            Character hitCharacter = DownedBodyProxy.Resolve(hit.collider);
            if (!order)
            {
                // A left click on a tombstone only shows a hint; opening it needs a right-click
                // order.
                if (hit.collider.GetComponentInParent<TombStone>()) { WorldNotice("Lápide: clique com o botão direito para se aproximar e abrir.", null, false, hit.point + Vector3.up); return; }
                Inspect(hitCharacter);
                // Squad members are added to the selection with Shift or a drag, and selected
                // alone otherwise. Clicking any other character without Shift drops the group and
                // the selection but still inspects that character.
                if (IsSquad(hitCharacter))
                {
                    if (dragAdditive || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) AddSelection(hitCharacter); else SelectOne(hitCharacter);
                }
                else if (hitCharacter)
                { if (!(dragAdditive || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) { group.Clear(); selected = null; } }
                else if (!AltHeld) ClearSelection();
                return;
            }
            if (!selected) return;
            // Shift+right-click queues a job on the worker; if no job was added, the click falls
            // through to a normal order.
            if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && (JobsWorker()?.AddJob(hit.collider) ?? false)) return;
            // Right-clicking a neutral, unrecruited survivor opens its medical menu instead of
            // issuing orders.
            if (hitCharacter&&hitCharacter.GetComponent<SquadAgent>() is SquadAgent neutralSurvivor&&!neutralSurvivor.Hostile&&!neutralSurvivor.Recruited) { OpenMedicalMenu(BodyHealth.Of(neutralSurvivor.Body));return; }
            Character[] targets = CommandUnits();
            // Portals, offering bowls, stations, tombstones and ship controls are used by the
            // selected unit alone.
            if (hit.collider.GetComponentInParent<TeleportWorld>() || hit.collider.GetComponentInParent<OfferingBowl>() || hit.collider.GetComponentInParent<CraftingStation>()
                || hit.collider.GetComponentInParent<TombStone>() || hit.collider.GetComponentInParent<ShipControlls>()) targets = new[] { selected };
            int slot = 0;
            // For a group move onto ground, every unit takes the selection's movement mode.
            // Incapacitated units are skipped unless they are only playing dead.
            if (targets.Length > 1 && !hitCharacter && Orders.Kind(hit.collider) == "Mover") {
                MovementMode mode=RequestedMode(selected);foreach(Character c in targets){if(BodyHealth.Incapacitated(c)&&BodyHealth.Of(c)?.PlayingDead!=true)continue;if(c==player)ClearSurvivorCombat(player);MedicalTask.Cancel(c);if(c==player)playerNav.Mode=mode;else c.GetComponent<SquadAgent>().Mode=mode;}
            }
            foreach (Character c in targets)
            {
                if(!BodyHealth.CanReceiveOrder(c))continue;
                if(c==player)ClearSurvivorCombat(player);MedicalTask.Cancel(c);
                // A unit never attacks itself, and friendly characters that are not enemies are
                // skipped, so right-clicking an ally issues nothing.
                if (hitCharacter && hitCharacter == c) continue;
                if (hitCharacter && hitCharacter.GetComponent<SquadAgent>()?.Hostile != true && !BaseAI.IsEnemy(c, hitCharacter)) continue;
                Vector3 destination = hit.point;
                // Three-wide formation with 1.8 m spacing: slot % 3 − 1 picks the column (−1, 0,
                // 1) and slot / 3 picks the row, so slot 4 lands at (0, 0, 1.8). slot counts only
                // the units that get an order.
                if (targets.Length > 1 && Orders.Kind(hit.collider) == "Mover") destination += new Vector3(slot % 3 - 1, 0, slot / 3) * 1.8f;
                // The survivor first tries a contextual order on the hit collider, and falls back
                // to a plain move to the destination.
                if (c == player) { survivorJobs?.StopJobs(); if (!playerOrders.Set(hit.collider, destination)) playerNav.Move(destination); }
                else if (hitCharacter) c.GetComponent<SquadAgent>()?.Attack(hitCharacter);
                else c.GetComponent<SquadAgent>()?.Context(hit.collider, destination);
                slot++;
            }
            // Binds the group to a shared pace only for plain moves onto ground.
            if(!hitCharacter&&Orders.Kind(hit.collider)=="Mover")SquadPace.Bind(targets);
        }
        /// <summary>
        /// The survivor's queued jobs and orders are cancelled; for any other selected unit its
        /// squad agent is stopped.
        /// </summary>
        void StopSelected()
        {
            if (selected == player) { survivorJobs?.StopJobs();playerOrders.Cancel(); }
            else if (selected) selected.GetComponent<SquadAgent>()?.Stop();
        }
    }
}
