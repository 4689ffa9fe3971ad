/*
 * Runs the local player's construction mode: it opens a tool's build catalog, keeps track of the
 * chosen piece, and each frame previews, validates and places it, or handles the demolition and
 * repair tools. ToggleConstruction looks up the tool's piece table and opens the native menu.
 * SelectBuildPiece and ChooseNativeConstruction set buildChoice. UpdateConstruction runs each
 * frame and sends the frame to demolition, repair, mining pit, house or ordinary placement, and
 * DrawConstruction paints the status panel from the same fields. These methods share
 * constructionOpen, buildChoice, buildPlayer, buildTable, buildValid, buildReason, buildHasPoint
 * and the repairTarget/repairRefresh throttle. CancelBuildPiece drops only the piece and keeps the
 * catalog open, while CloseConstruction also ends the menu and forgets the player and table.
 */
using Splatform;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

namespace ValheimSquad
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Calling this again with the open tool closes the catalog. Calling it with a different
        /// tool closes the catalog and then opens the new one: with Hammer open, a call with "Hoe"
        /// gives sameTool false, so CloseConstruction runs and execution continues to open the Hoe
        /// catalog.
        /// </summary>
        void ToggleConstruction(string tool = "Hammer")
        {
            if (constructionOpen)
            {
                bool sameTool = constructionTool == tool;
                CloseConstruction();
                if (sameTool) return;
            }
            // This check comes after the close branch, so the catalog can still be toggled off
            // while the player is dead or missing.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead())
            {
                WorldNotice("Aguarde o sobrevivente renascer para abrir a construção.");
                return;
            }
            try
            {
                // The inventory and loot windows are closed first because UpdateConstruction
                // closes construction on any frame where InventoryGui is visible, which would shut
                // the catalog straight after opening it.
                if (InventoryGui.IsVisible()) NativeInventoryBridge.CancelWindow();
                NativeLoot.Close();
                GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(tool) : null;
                // A missing ObjectDB, prefab, ItemDrop or piece table becomes null through this
                // chain and throws below, so the catch undoes any state that was partly set.
                PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (!table) throw new InvalidOperationException("Catálogo da ferramenta indisponível.");
                constructionTool = tool;
                buildPlayer = Player.m_localPlayer;
                // Only the hammer and hoe get their flags, and any other tool name passes both as
                // false.
                buildTable = NativeBuildMenu.Begin(buildPlayer, table, tool == "Hammer", tool == "Hoe");
                constructionOpen = true;
                RefreshBuildCatalog();
                BuildResources.Discover();
                // The RTS interaction state (drag, context targets, skills panel, march gesture,
                // alt labels) is reset so none of it stays half-active behind the catalog.
                dragging = false;
                contextTarget = null;
                contextBed = null;
                skillsOpen = false;
                ResetMarchGesture();
                ClearAltLabels();
                buildReason = tool == "Hammer" ? "Escolha uma peça ou o martelo de reparo." : "Escolha uma ação no catálogo.";
                NativeBuildMenu.Show();
            }
            catch (Exception exception)
            {
                // CloseConstruction is also used for a partly opened catalog, because it resets
                // every field this method may have set before the throw.
                CloseConstruction();
                ConstructionLog("Construção indisponível: " + exception);
                WorldNotice(ModText.Get("Não foi possível abrir o catálogo de construção."));
            }
        }

        /// <summary>
        /// Clears the current piece, its previews, highlights and gathered resources, but leaves
        /// constructionOpen, buildPlayer and buildTable alone, so callers can show the catalog
        /// again straight away.
        /// </summary>
        void CancelBuildPiece()
        {
            demolitionHighlight.Clear();
            demolitionContainers.Clear();
            BuildNative.Clear();
            HouseBuilding.Hide();
            buildResources.Reset();
            repairTarget = null;
            repairRefresh = 0f;
            buildChoice = null;
            buildValid = false;
            buildHasPoint = false;
            buildReason = "Escolha uma peça.";
            ResetMarchGesture();
        }

        void CloseConstruction()
        {
            // Stocks and the native menu are torn down before CancelBuildPiece. The player and
            // table references are cleared last because the earlier steps may still read them.
            ClearBuildUiStocks();
            NativeBuildMenu.End();
            CancelBuildPiece();
            constructionOpen = false;
            buildPlayer = null;
            buildTable = null;
        }

        /// <summary>
        /// Locked pieces are ignored without a message. Tool pieces (repair, demolition, mining
        /// pit, house) have no ghost, so BuildNative is cleared for them, and only ordinary pieces
        /// get a preview from Select.
        /// </summary>
        void SelectBuildPiece(Piece piece)
        {
            try
            {
                if (!NativeBuildMenu.Unlocked(piece)) return;
                demolitionHighlight.Clear();
                HouseBuilding.Hide();
                repairTarget = null;
                repairRefresh = 0f;
                buildChoice = piece;
                if (piece.m_repairPiece || NativeBuildMenu.IsDemolition(piece) ||
                    MiningPit.IsTool(piece) || HouseBuilding.IsTool(piece)) BuildNative.Clear();
                else BuildNative.Select(buildPlayer, piece, buildTable);
                // Setting buildRefresh to zero makes the next UpdateConstruction regather
                // resources at once, because Time.unscaledTime is always at least zero.
                buildRefresh = 0f;
                buildHasPoint = false;
                buildValid = false;
                dragging = false;
            }
            catch (Exception exception)
            {
                CancelBuildPiece();
                ConstructionLog("Falha na prévia: " + exception);
                WorldNotice(ModText.Get("Esta peça não pôde ser preparada."));
            }
        }

        /// <summary>
        /// Returns true when the key was handled. With a piece chosen the first press goes back to
        /// the catalog and a second press closes it. With construction closed it returns false so
        /// the caller can use Escape elsewhere.
        /// </summary>
        bool CancelConstructionEscape()
        {
            if (!constructionOpen) return false;
            if (buildChoice)
            {
                CancelBuildPiece();
                NativeBuildMenu.Show();
            }
            else CloseConstruction();
            return true;
        }

        /// <summary>
        /// True means the scroll wheel belongs to camera zoom instead of piece rotation. That is
        /// the case when nothing is being placed, for repair or demolition, or while Shift or Ctrl
        /// is held. UpdateConstruction rotates only when this is false.
        /// </summary>
        bool BuildZoom { get { return !constructionOpen || !buildChoice || buildChoice.m_repairPiece ||
            NativeBuildMenu.IsDemolition(buildChoice) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.LeftControl); } }

        /// <summary>
        /// An empty string means valid, and UpdateConstruction uses that empty string as its "no
        /// problem yet" value when it chains further checks.
        /// </summary>
        string PlacementReason(Player.PlacementStatus status)
        {
            switch (status)
            {
                case Player.PlacementStatus.Valid: return "";
                case Player.PlacementStatus.Invalid:
                    // An Invalid status is split in two: pieces flagged as not allowed in water
                    // get a water message when the preview ray hit water, and every other case
                    // gets the generic support, slope and overlap message.
                    return buildChoice && buildChoice.m_noInWater && BuildNative.HitWater ?
                        "Esta peça não pode ser construída na água." :
                        "Posição inválida: verifique apoio, inclinação e sobreposição.";
                case Player.PlacementStatus.BlockedbyPlayer: return "Um personagem está bloqueando a peça.";
                case Player.PlacementStatus.NoBuildZone: return "Construção proibida neste local.";
                case Player.PlacementStatus.PrivateZone: return "Área protegida.";
                case Player.PlacementStatus.MoreSpace: return "A peça precisa de mais espaço.";
                case Player.PlacementStatus.ExtensionMissingStation: return "A melhoria precisa da bancada correspondente.";
                case Player.PlacementStatus.WrongBiome: return "Bioma incompatível.";
                case Player.PlacementStatus.NeedCultivated: return "Requer solo cultivado.";
                case Player.PlacementStatus.NeedDirt: return "Requer solo adequado.";
                case Player.PlacementStatus.NoRayHits: return "Aponte para o chão ou uma estrutura.";
                // Any status not listed here shows its enum name, so new statuses still produce
                // readable text.
                default: return ModText.Format("Posição inválida ({0}).", status);
            }
        }

        /// <summary>
        /// Returns false only when construction is closed. Otherwise it returns true, meaning
        /// construction took this frame's input. Each frame it cancels the RTS gestures, dragging
        /// and hover first so they cannot act in the world while building.
        /// </summary>
        bool UpdateConstruction()
        {
            if (!constructionOpen) return false;
            ResetMarchGesture();
            dragging = false;
            ClearAltLabels();
            hoveredWorld = null;
            // The player captured at open time must still be the living local player and the
            // inventory must be closed. If not, the whole mode closes instead of placing for a
            // stale player.
            if (!buildPlayer || buildPlayer != Player.m_localPlayer || buildPlayer.IsDead() || InventoryGui.IsVisible())
            {
                CloseConstruction();
                return true;
            }
            NativeBuildMenu.Bind();
            // A right-click behaves like Escape: it goes back to the catalog when a piece is
            // chosen and closes when none is.
            if (Input.GetMouseButtonDown(1))
            {
                if (buildChoice)
                {
                    CancelBuildPiece();
                    NativeBuildMenu.Show();
                }
                else CloseConstruction();
                return true;
            }
            // While the catalog is up, every preview and highlight is hidden and no placement
            // input is read.
            if (NativeBuildMenu.Visible)
            {
                demolitionHighlight.Clear();
                BuildNative.Hide();
                HouseBuilding.Hide();
                return true;
            }
            if (!buildChoice) return true;
            // With the pointer over HUD elements, previews are hidden and the frame ends, so a
            // click on the interface never places a piece.
            if (PointerOnHud())
            {
                demolitionHighlight.Clear();
                BuildNative.Hide();
                HouseBuilding.Hide();
                return true;
            }
            // Demolition and repair are dispatched before the unlock check, so that check applies
            // only to placed pieces, the mining pit and the house tool. A piece that has become
            // locked sends the player back to the catalog.
            if (NativeBuildMenu.IsDemolition(buildChoice))
            {
                UpdateConstructionDemolition();
                return true;
            }
            if (buildChoice.m_repairPiece)
            {
                UpdateConstructionRepair();
                return true;
            }
            if (!NativeBuildMenu.Unlocked(buildChoice))
            {
                CancelBuildPiece();
                NativeBuildMenu.Show();
                return true;
            }
            if (MiningPit.IsTool(buildChoice))
            {
                UpdateMiningPitConstruction();
                return true;
            }
            if (HouseBuilding.IsTool(buildChoice))
            {
                UpdateHouseConstruction();
                return true;
            }
            // Rotation has 16 steps of 22.5°, as DrawConstruction converts it. Adding 16 before
            // the modulo keeps it non-negative: at 0, scrolling down gives (0 - 1 + 16) % 16 = 15.
            if (!BuildZoom && buildChoice.m_canRotate && Mathf.Abs(Input.mouseScrollDelta.y) > .01f)
                BuildNative.Rotation = (BuildNative.Rotation + (Input.mouseScrollDelta.y > 0 ? 1 : -1) + 16) % 16;
            try
            {
                // False means the preview ray found no surface, so the frame reports that and
                // skips validation.
                buildHasPoint = BuildNative.Tick(Camera.main);
                if (!buildHasPoint)
                {
                    buildValid = false;
                    buildReason = "Aponte para o chão ou uma estrutura.";
                    return true;
                }
                Vector3 point = BuildNative.Preview.transform.position;
                bool mouseDown = Input.GetMouseButtonDown(0);
                // Resource gathering is throttled. It reruns on a click, every 0.25 s, when the
                // preview moves more than 1 m (squared distance over 1) or when the selected unit
                // changes. A 0.8 m move gives 0.64 and waits for the timer.
                if (mouseDown || Time.unscaledTime >= buildRefresh ||
                    (point - buildResourcePoint).sqrMagnitude > 1f || buildPreferred != selected)
                {
                    buildRefresh = Time.unscaledTime + .25f;
                    buildResourcePoint = point;
                    buildPreferred = selected;
                    // The selected unit is passed only when it belongs to the squad, otherwise
                    // null, so non-members are never preferred as a material source.
                    buildResources.Gather(buildPlayer, IsSquad(selected) ? selected : null, Members(), buildChoice, point);
                }
                // Checks run in priority order (placement status, planting, area loaded,
                // resources) and the first non-empty reason wins. buildValid is true only when all
                // of them came back empty.
                buildReason = PlacementReason(BuildNative.Status);
                if (buildReason == "") buildReason = BuildNative.PlantFailure();
                if (buildReason == "" && !RegionReadiness.Area(point)) buildReason = "Aguarde o terreno e os objetos da área carregarem.";
                if (buildReason == "") buildReason = buildResources.Failure;
                buildValid = buildReason == "";
                BuildNative.Color(buildValid);
                if (mouseDown)
                {
                    if (!buildValid)
                    {
                        WorldNotice(buildReason, null, false, point + Vector3.up);
                        return true;
                    }
                    // Point and rotation are taken from the preview before the transaction, so the
                    // delegate places exactly what was validated.
                    Quaternion rotation = BuildNative.Preview.transform.rotation;
                    bool completed = false;
                    try
                    {
                        try
                        {
                        // Commit runs the placement delegate and returns false when the materials
                        // changed, which gives a retry notice. Inside, the BuildNative hooks are
                        // reset before Place so they reflect only this placement. Success needs
                        // either applied terrain or a created piece with a valid ZNetView, and
                        // anything else throws.
                        completed = buildResources.Commit(delegate
                        {
                            BuildNative.Placing = buildPlayer;
                            BuildNative.Created = null;
                            BuildNative.TerrainApplied = false;
                            BuildNative.Place(buildPlayer, buildChoice, point, rotation);
                            Piece placed = BuildNative.Created;
                            ZNetView view = placed ? placed.GetComponent<ZNetView>() : null;
                            if (!BuildNative.TerrainApplied && (!placed || !view || !view.IsValid()))
                                throw new InvalidOperationException("A peça não confirmou a criação de dados persistentes.");
                        });
                        if (!completed)
                            WorldNotice(ModText.Get("Os materiais mudaram. Tente novamente."), null, false, point + Vector3.up);
                        }
                        catch (Exception exception)
                        {
                            // On failure, any piece already created is destroyed, through
                            // ZNetScene when it is networked and through plain Unity destruction
                            // otherwise. An AggregateException gets its own notice that points to
                            // the log.
                            Piece placed = BuildNative.Created;
                            if (placed)
                            {
                                ZNetView view = placed.GetComponent<ZNetView>();
                                if (view && view.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(placed.gameObject);
                                else UnityEngine.Object.Destroy(placed.gameObject);
                            }
                            ConstructionLog("Falha na transação de construção: " + exception);
                            WorldNotice(exception is AggregateException ?
                                "Falha na recuperação dos materiais; consulte o registro do mod." :
                                "A obra falhou; os materiais foram preservados.", null, false, point + Vector3.up);
                        }
                    }
                    finally
                    {
                        // Runs even on failure, so the terrain trigger and the Placing/Created
                        // hooks never carry over to a later placement.
                        TerrainModifier.SetTriggerOnPlaced(false);
                        BuildNative.Placing = null;
                        BuildNative.Created = null;
                    }
                    // Recent pieces and the catalog update only after a completed placement.
                    // Errors here are only logged because the piece already exists.
                    if (completed)
                    {
                        try
                        {
                            if (NativeBuildMenu.Menu) NativeBuildMenu.Menu.AddRecentPiece(buildChoice);
                            RefreshBuildCatalog();
                        }
                        catch (Exception exception)
                        {
                            ConstructionLog("Obra concluída; reabra o catálogo para atualizar receitas: " + exception);
                        }
                    }
                    // Forces a fresh resource gather on the next frame because the stocks have
                    // just changed.
                    buildRefresh = 0f;
                }
            }
            catch (Exception exception)
            {
                // Any error during preview or placement drops the piece, so the same failure does
                // not repeat every frame.
                CancelBuildPiece();
                ConstructionLog("Prévia de construção cancelada: " + exception);
                WorldNotice(ModText.Get("Não foi possível validar esta peça."));
            }
            return true;
        }

        /// <summary>
        /// Entry point for picks from the native menu. Picking the current repair, demolition or
        /// house tool again, or the current piece while its preview exists, does nothing, so the
        /// preview and rotation are not rebuilt.
        /// </summary>
        public void ChooseNativeConstruction(Piece piece)
        {
            if (!ConstructionActive || !piece || !NativeBuildMenu.Unlocked(piece)) return;
            if (buildChoice == piece && (piece.m_repairPiece || NativeBuildMenu.IsDemolition(piece) ||
                HouseBuilding.IsTool(piece) || BuildNative.Preview)) return;
            SelectBuildPiece(piece);
        }

        void DrawConstruction()
        {
            // Nothing is drawn while the catalog covers the screen. The pit overlay uses the same
            // step rotation as placement: Rotation 4 gives 4 × 22.5 = 90°.
            if (!constructionOpen || NativeBuildMenu.Visible) return;
            if (MiningPit.IsTool(buildChoice) && buildHasPoint)
                MiningPit.Draw(Camera.main, pitPlan, Quaternion.Euler(0, BuildNative.Rotation * 22.5f, 0), buildValid);
            GUILayout.BeginArea(ConstructionBounds(), GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(buildChoice ? Localization.instance.Localize(buildChoice.m_name) : ModText.Get("CONSTRUÇÃO RTS"));
            if (GUILayout.Button(ModText.Get("Escolher"), GUILayout.Width(70f))) NativeBuildMenu.Show();
            // The horizontal group and the area are ended before returning so the GUILayout begin
            // and end calls stay balanced after closing mid-draw.
            if (GUILayout.Button(ModText.Get("Fechar"), GUILayout.Width(55f))) { CloseConstruction(); GUILayout.EndHorizontal(); GUILayout.EndArea(); return; }
            GUILayout.EndHorizontal();
            if (MiningPit.IsTool(buildChoice))
                GUILayout.Label(ModText.Get("Profundidade: 4 m • Largura: 6 m") +
                    (pitPlan != null ? "\n" + ModText.Format("Escada adaptada: {0} segmentos", pitPlan.Steps) : "") +
                    "\n" + ModText.Get("Seta: entrada • Tracejado: escada e fundo\nA escavação permanece ao desmontar a escada."));
            // The help text follows the current mode: demolition, then repair, then ordinary
            // placement.
            GUILayout.Label(Demolishing ?
                ModText.Get("Clique na estrutura destacada para desmontar. Materiais caem no chão.\nRMB/Esc: cancelar.") :
                (buildChoice && buildChoice.m_repairPiece ? ModText.Get("Clique na estrutura para reparar.\nRMB/Esc: voltar ao catálogo.") :
                    ModText.Get("Roda: girar • Shift + roda: zoom\nClique: construir • RMB/Esc: catálogo")));
            // Sources and per-material summaries appear only for placed pieces with a valid aim
            // point. Requirements with no item or a zero amount are skipped.
            if (buildChoice && !buildChoice.m_repairPiece && !NativeBuildMenu.IsDemolition(buildChoice) && buildHasPoint)
            {
                GUILayout.Label(buildResources.Station ? ModText.Get("Fontes: área de ") + Localization.instance.Localize(buildResources.Station.m_name) :
                    ModText.Get("Fontes: companheiros a até 15 m da peça"));
                if (buildChoice.m_resources != null)
                    foreach (Piece.Requirement requirement in buildChoice.m_resources)
                        if (requirement?.m_resItem && requirement.m_amount > 0)
                            GUILayout.Label(buildResources.Summary(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount));
            }
            // The status line is tinted green when valid and yellow otherwise, and the previous
            // color is restored so later GUI drawing is not tinted.
            Color old = GUI.color;
            GUI.color = buildValid ? Color.green : Color.yellow;
            GUILayout.Label(buildValid ?
                (Demolishing ? ModText.Get("Clique para desmontar.") :
                (buildChoice && buildChoice.m_repairPiece ? ModText.Get("Clique para reparar.") : ModText.Get("Pronto para construir."))) : ModText.Get(buildReason));
            GUI.color = old;
            GUILayout.EndArea();
        }

        bool Demolishing { get { return constructionOpen && NativeBuildMenu.IsDemolition(buildChoice); } }

        /// <summary>
        /// When already demolishing, this goes back to the catalog. Otherwise it makes sure the
        /// hammer catalog is open; ToggleConstruction is skipped when the hammer is already open
        /// because calling it would close the catalog. It then selects the demolition tool on the
        /// player and here, and hides the menu.
        /// </summary>
        void ToggleDemolition()
        {
            if (Demolishing)
            {
                CancelBuildPiece();
                NativeBuildMenu.Show();
                return;
            }
            if (!constructionOpen || constructionTool != "Hammer") ToggleConstruction("Hammer");
            if (!constructionOpen || !NativeBuildMenu.DemolitionTool) return;
            buildPlayer.SetSelectedPiece(NativeBuildMenu.DemolitionTool);
            ChooseNativeConstruction(NativeBuildMenu.DemolitionTool);
            NativeBuildMenu.Hide();
        }

        /// <summary>
        /// Resets all demolition tracking, including drop requests, which leaves nothing pending.
        /// </summary>
        void ClearPendingDemolition()
        {
            pendingDemolition.Clear();
            oldDemolition.Clear();
            demolitionContainers.Clear();
            demolitionHighlight.Clear();
            demolitionErrorAfter = 0f;
            DemolitionDrops.Clear();
        }

        /// <summary>
        /// Invalid entries are gathered into the scratch list first and removed afterwards, because
        /// a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        void PruneDemolition()
        {
            oldDemolition.Clear();
            foreach (KeyValuePair<ZDOID, ZNetView> pending in pendingDemolition)
                if (!pending.Value || !pending.Value.IsValid()) oldDemolition.Add(pending.Key);
            foreach (ZDOID id in oldDemolition) pendingDemolition.Remove(id);
            oldDemolition.Clear();
        }

        /// <summary>
        /// Invalid and any unknown value fall to the default "point at a structure" text. The
        /// Station case reads the piece's crafting station, so it needs a real piece.
        /// </summary>
        string DemolitionReason(DemolitionBlock block, Piece piece)
        {
            switch (block)
            {
                case DemolitionBlock.None: return "";
                case DemolitionBlock.Loading: return "Aguarde o terreno e os objetos carregarem.";
                case DemolitionBlock.Protected: return "Área protegida ou sem permissão de acesso.";
                case DemolitionBlock.Nonempty: return "Esvazie o baú antes de desmontar.";
                case DemolitionBlock.InUse: return "Feche o baú antes de desmontar.";
                case DemolitionBlock.Station: return ModText.Format("Requer {0} na área.", Localization.instance.Localize(piece.m_craftingStation.m_name));
                case DemolitionBlock.Reach: return "Aproxime um companheiro (15 m) ou use a área de uma bancada.";
                case DemolitionBlock.Native: return "Esta estrutura não pode ser desmontada agora.";
                default: return "Aponte para uma estrutura que possa ser desmontada.";
            }
        }

        /// <summary>
        /// Errors set an invalid state every frame but are logged at most once every 5 s, so a
        /// lasting fault does not flood the log.
        /// </summary>
        void UpdateConstructionDemolition()
        {
            try { TickConstructionDemolition(); }
            catch (Exception exception)
            {
                demolitionHighlight.Clear();
                buildValid = false;
                buildReason = "Não foi possível validar esta estrutura para desmontagem.";
                if (Time.unscaledTime >= demolitionErrorAfter)
                {
                    demolitionErrorAfter = Time.unscaledTime + 5f;
                    ConstructionLog(buildReason + " " + exception);
                }
            }
        }

        void TickConstructionDemolition()
        {
            BuildNative.Hide();
            buildValid = false;
            buildHasPoint = false;
            PruneDemolition();
            RaycastHit hit;
            if (!WorldPointer.TryHit(Camera.main, out hit))
            {
                demolitionHighlight.Clear();
                buildReason = DemolitionReason(DemolitionBlock.Invalid, null);
                return;
            }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
            // A target must be a networked, removable piece with no Character or TombStone among
            // its children, inactive ones included.
            bool valid = piece && view && view.IsValid() && piece.m_canBeRemoved &&
                !piece.GetComponentInChildren<Character>(true) && !piece.GetComponentInChildren<TombStone>(true);
            if (!valid)
            {
                demolitionHighlight.Clear();
                buildReason = DemolitionReason(DemolitionBlock.Invalid, null);
                return;
            }
            bool mouseDown = Input.GetMouseButtonDown(0);
            buildHasPoint = true;
            // Reuses the repair throttle fields for the hovered piece. It regathers resources and
            // recollects containers when the target changes, every 0.25 s, or on a click.
            if (repairTarget != piece || Time.unscaledTime >= repairRefresh || mouseDown)
            {
                repairTarget = piece;
                repairRefresh = Time.unscaledTime + .25f;
                buildResources.Gather(buildPlayer, IsSquad(selected) ? selected : null, Members(), piece, piece.transform.position);
                demolitionContainers.Clear();
                piece.GetComponentsInChildren(true, demolitionContainers);
            }
            bool hasContent = false, inUse = false;
            // Access needs the ward check to pass and the piece to be outside no-build locations.
            // Any container the player cannot access also removes it.
            bool access = PrivateArea.CheckAccess(piece.transform.position, 0, mouseDown, false) &&
                !Location.IsInsideNoBuildLocation(piece.transform.position);
            foreach (Container container in demolitionContainers)
                if (container)
                {
                    // A container with no inventory counts as holding content, which blocks
                    // demolition.
                    if (container.GetInventory() == null || container.GetInventory().NrOfItems() > 0) hasContent = true;
                    if (container.IsInUse()) inUse = true;
                    if (!BuildResources.ContainerAccess(container, buildPlayer)) access = false;
                }
            DemolitionBlock block = DemolitionRules.Check(true, RegionReadiness.Area(piece.transform.position),
                access, hasContent, inUse, piece.m_craftingStation, buildResources.Station,
                buildResources.HasAccess, piece.CanBeRemoved());
            buildReason = DemolitionReason(block, piece);
            // A piece already in pendingDemolition keeps an explanatory reason, so it cannot be
            // requested twice while its removal spreads.
            if (pendingDemolition.ContainsKey(view.GetZDO().m_uid)) buildReason = "Desmontagem já solicitada; aguardando atualização.";
            buildValid = buildReason == "";
            demolitionHighlight.Show(piece, buildValid);
            if (!mouseDown) return;
            Vector3 noticePoint = hit.point + Vector3.up;
            if (!buildValid)
            {
                WorldNotice(buildReason, null, false, noticePoint);
                return;
            }
            // Removal needs ownership. If claiming does not take effect at once, the player is
            // asked to retry.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner())
            {
                WorldNotice("Aguarde a atualização da estrutura e tente novamente.", null, false, noticePoint);
                return;
            }
            // Container state is read again at the moment of the click, so a chest filled or
            // opened since the checks above still blocks removal.
            foreach (Container container in demolitionContainers)
                if (container && (container.GetInventory() == null || container.GetInventory().NrOfItems() > 0 ||
                    container.IsInUse() || !BuildResources.ContainerAccess(container, buildPlayer)))
                {
                    buildValid = false;
                    buildReason = "O baú foi atualizado. Esvazie e feche-o antes de desmontar.";
                    demolitionHighlight.Show(piece, false);
                    WorldNotice(buildReason, null, false, noticePoint);
                    return;
                }
            // Removability and the ward are checked again right before the structure is taken
            // apart.
            if (!piece.CanBeRemoved() || !PrivateArea.CheckAccess(piece.transform.position, 0, true, false))
            {
                buildValid = false;
                buildReason = "A estrutura não pode mais ser desmontada.";
                WorldNotice(buildReason, null, false, noticePoint);
                return;
            }
            Vector3 refundPoint;
            // A free refund spot must be found before anything is removed. Without one the
            // demolition stops with nothing changed.
            if (!TryDemolitionRefundPoint(piece.transform.position, out refundPoint))
            {
                WorldNotice("Não há solo livre próximo para devolver os materiais.", null, false, noticePoint);
                return;
            }
            // The piece is marked pending before removal. Later frames then show "already
            // requested" until PruneDemolition drops the entry once its view is no longer valid.
            ZDOID id = view.GetZDO().m_uid;
            pendingDemolition[id] = view;
            string pieceName = Localization.instance.Localize(piece.m_name);
            demolitionHighlight.Clear();
            try
            {
                // Drops are requested first and then the piece is removed: through WearNTear when
                // present, otherwise by dropping resources, playing the place effect and
                // destroying it through ZNetScene.
                DemolitionDrops.Request(piece, refundPoint);
                piece.GetComponent<IRemoved>()?.OnRemoved();
                WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
                if (wear) wear.Remove(false);
                else if (piece && view.IsValid())
                {
                    piece.DropResources();
                    piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, buildPlayer.GetZDOID());
                    ZNetScene.instance.Destroy(piece.gameObject);
                }
                // Transform changes are synced to physics, and the cached stocks and target are
                // reset, so the next frame's raycast and gather start fresh.
                Physics.SyncTransforms();
                ClearBuildUiStocks();
                buildResources.Reset();
                repairTarget = null;
                repairRefresh = 0f;
                WorldNotice(ModText.Format("Desmontado: {0}", pieceName), null, false, noticePoint);
            }
            catch (Exception exception)
            {
                ConstructionLog("Desmontagem interrompida em " + pieceName + ": " + exception);
                WorldNotice("Não foi possível concluir a desmontagem; consulte o registro do mod.", null, false, noticePoint);
            }
        }

        /// <summary>
        /// Uses the same throttle as demolition. Reasons are checked in order: area loaded, ward,
        /// station, companion or station reach, then health. Health of 0.9999 or more counts as
        /// fully repaired.
        /// </summary>
        void UpdateConstructionRepair()
        {
            BuildNative.Hide();
            buildValid = false;
            buildHasPoint = false;
            RaycastHit hit;
            if (!WorldPointer.TryHit(Camera.main, out hit)) { buildReason = "Aponte para uma estrutura para reparar."; return; }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
            if (!piece || !wear) { buildReason = "Este objeto não pode ser reparado com o martelo."; return; }
            buildHasPoint = true;
            if (repairTarget != piece || Time.unscaledTime >= repairRefresh || Input.GetMouseButtonDown(0))
            {
                repairTarget = piece;
                repairRefresh = Time.unscaledTime + .25f;
                buildResources.Gather(buildPlayer, IsSquad(selected) ? selected : null, Members(), piece, piece.transform.position);
            }
            buildReason = "";
            if (!RegionReadiness.Area(piece.transform.position)) buildReason = "Aguarde a área carregar.";
            else if (!PrivateArea.CheckAccess(piece.transform.position, 0, false, false)) buildReason = "Área protegida.";
            else if (piece.m_craftingStation && !buildResources.Station) buildReason = ModText.Format("Requer {0} na área.", Localization.instance.Localize(piece.m_craftingStation.m_name));
            else if (!buildResources.HasAccess) buildReason = "Aproxime um companheiro (15 m) ou use a área de uma bancada.";
            else if (wear.GetHealthPercentage() >= .9999f) buildReason = "A estrutura já está em bom estado.";
            buildValid = buildReason == "";
            wear.Highlight();
            if (!Input.GetMouseButtonDown(0)) return;
            if (!buildValid) { WorldNotice(buildReason, null, false, hit.point + Vector3.up); return; }
            // Ownership is taken before Repair. A false result from Repair shows a notice instead
            // of the effect.
            RemoteSimulation.Own(wear);
            if (wear.Repair()) { piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, buildPlayer.GetZDOID());
                WorldNotice(ModText.Format("Reparado: {0}", Localization.instance.Localize(piece.m_name)), null, false, hit.point + Vector3.up); }
            else WorldNotice("A estrutura não precisa de reparo ou está aguardando atualização.", null, false, hit.point + Vector3.up);
        }
    }
}
