/*
 * These members draw several of the mod's IMGUI panels and handle a few map and building tasks.
 * They remove the mod's death pins from the minimap and save that change, search for a dry, open
 * spot near a point, and run the house placement preview. They also draw the factions table, the
 * character info box, the jobs panel and the work-base list, and replace the inventory's native
 * item tooltip with an IMGUI copy. Most methods read shared fields such as `selected`, `player`,
 * `records` and the cached GUIStyles. The tooltip members share `tooltipHidden` and
 * `tooltipPreviousAlpha`, so each native tooltip that gets hidden has its saved alpha put back by
 * `RestoreNativeItemTooltip`.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimSquad;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns true only when the click is used to delete one of the mod's death pins. It picks the
    /// stored pin nearest to the point on the XZ plane and requires it to be strictly inside the
    /// radius. If the game's own closest pin is strictly nearer, it returns false so the native pin
    /// handling can run.
    /// </summary>
    public bool RemoveCompanionPin(Minimap map, Vector3 point, float radius)
    {
        // The key must be built from this world's UID, so death records loaded under another
        // world's key are never edited here.
        if (!Ready || !mapPlayer || mapKey != "vs_squad_map_" + ZNet.instance.GetWorldUID()) return false;
        // On an empty dictionary FirstOrDefault yields a default pair with a null Value, which the
        // next line rejects.
        var pin = deathMapPins.OrderBy(p => Utils.DistanceXZ(p.Value.m_pos, point)).FirstOrDefault();
        if (pin.Value == null || Utils.DistanceXZ(pin.Value.m_pos, point) >= radius) return false;
        // Calls the game's non-public GetClosestPin by reflection, using the same point and
        // radius.
        var native = AccessTools.Method(typeof(Minimap), "GetClosestPin").Invoke(map, new object[] { point, radius, true }) as Minimap.PinData;
        // On an exact distance tie the companion pin wins, because the comparison is strict.
        if (native != null && Utils.DistanceXZ(native.m_pos, point) < Utils.DistanceXZ(pin.Value.m_pos, point)) return false;
        deathMapPins.Remove(pin.Key);
        records.Deaths.RemoveAll(r => r.Id == pin.Key);
        sessionDeaths.Remove(pin.Key);
        // The id goes into both removal sets; the Contains check keeps the saved list free of
        // duplicates.
        removedDeaths.Add(pin.Key);
        records.RemovedDeaths ??= new List<string>();
        if (!records.RemovedDeaths.Contains(pin.Key)) records.RemovedDeaths.Add(pin.Key);
        // The whole record object is re-serialized into the player's custom data on every removal.
        mapPlayer.m_customData[mapKey] = JsonUtility.ToJson(records);
        map.RemovePin(pin.Value);
        return true;
    }

    /// <summary>
    /// Searches outward in rings: ring 0 is one probe at the source, and rings 1 to 9 each try 8
    /// headings 45 degrees apart at ring*3 units. That is at most 73 probes, up to 27 units away.
    /// Example: ring 2, direction 3 probes 6 units out at yaw 135. The first probe that passes all
    /// the checks wins.
    /// </summary>
    private bool TryDemolitionRefundPoint(Vector3 source, out Vector3 destination)
    {
        destination = default;
        int ground = LayerMask.GetMask("terrain");
        int body = LayerMask.GetMask("terrain", "piece", "static_solid");
        for (int ring = 0; ring < 10; ring++)
        for (int direction = 0; direction < (ring == 0 ? 1 : 8); direction++)
        {
            Vector3 checkpoint = source + Quaternion.Euler(0f, direction * 45f, 0f) * Vector3.forward * (ring * 3f);
            // Casts down from 80 units above against terrain only. A hit normal with y below 0.6,
            // a slope steeper than about 53 degrees, is skipped.
            if (Physics.Raycast(checkpoint + Vector3.up * 80f, Vector3.down, out RaycastHit hit, 240f, ground, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.6f)
            {
                checkpoint = hit.point;
                // Spots below the water level are rejected, but only when the zone system exists.
                if (ZoneSystem.instance && checkpoint.y < ZoneSystem.instance.m_waterLevel) continue;
                // A capsule from 0.4 to 1.7 above the ground with radius 0.3 must not touch
                // terrain, pieces or static solids, so the spot fits a standing body.
                if (Physics.CheckCapsule(checkpoint + Vector3.up * 0.4f, checkpoint + Vector3.up * 1.7f, 0.3f, body, QueryTriggerInteraction.Ignore)) continue;
                // The result is lifted 0.5 above the ground hit.
                destination = checkpoint + Vector3.up * 0.5f;
                return true;
            }
        }
        return false;
    }

    public Vector3 DungeonFocus => center;

    /// <summary>
    /// Only the followed or selected character moves the camera. The camera then centres on the
    /// arrival point and locks tracking onto that body.
    /// </summary>
    public void DungeonArrival(Character body, Vector3 point)
    {
        if (cameraFollowTarget == body || selected == body)
        {
            center = point;
            cameraTracksUnit = true;
            cameraFollowTarget = body;
        }
    }

    internal void LogMissingEquipment(string name)
    {
        // HashSet.Add returns false for a name already seen, so each missing item is warned about
        // only once while the set holds it.
        if (missingEquipment.Add(name))
            Logger.LogWarning("Equipamento não encontrado no jogo instalado: " + name);
    }

    /// <summary>
    /// Width is capped at 900 with a 16 px side margin. The bottom edge sits 12 px above the higher
    /// of the two HUDs, and height is clamped to 180..608. Example with a 1920x1080 screen and HUD
    /// tops at 900 and 850: bottom 838, h 608, x 510, y max(24, 115) = 115. The panel is centred
    /// between 0 and bottom, so `top` only affects the height.
    /// </summary>
    private Rect FactionsPanelBounds()
    {
        float w = Mathf.Min(900, Screen.width - 32);
        float bottom = Mathf.Min(HealthHudBounds().y, SquadHudBounds().y) - 12f;
        float top = 32f;
        float h = Mathf.Min(608f, Mathf.Max(180f, bottom - top));
        return new Rect(Mathf.Max(8f, (Screen.width - w) / 2f), Mathf.Max(24f, (bottom - h) / 2f), w, h);
    }

    private void DrawFactionsPanel()
    {
        if (!factionsOpen) return;
        // Styles are built lazily on the first draw, because GUI.skin can only be read inside
        // OnGUI.
        if (factionText == null)
        {
            factionText = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, padding = new RectOffset(0, 0, 0, 0) }; factionText.normal.textColor = Color.white;
            factionTitle = new GUIStyle(factionText) { fontSize = 17, fontStyle = FontStyle.Bold };
            factionHeading = new GUIStyle(factionText) { fontSize = 12, fontStyle = FontStyle.Bold };
            factionMuted = new GUIStyle(factionText) { fontSize = 12 }; factionMuted.normal.textColor = new Color(.68f, .7f, .72f);
        }
        Rect panel = FactionsPanelBounds();
        // The caller's GUI.color is saved here and restored at the end of the method.
        Color c = GUI.color; GUI.color = new Color(.035f, .04f, .045f, 1); GUI.DrawTexture(panel, Texture2D.whiteTexture); GUI.color = Color.white;
        GUI.Label(new Rect(panel.x + 14, panel.y + 10, panel.width - 100, 25), ModText.Get("FACÇÕES"), factionTitle);
        if (GUI.Button(new Rect(panel.xMax - 80, panel.y + 10, 66, 25), ModText.Get("Fechar"))) factionsOpen = false;
        GUI.Label(new Rect(panel.x + 14, panel.y + 40, panel.width - 28, 20), ModText.Get("Relacionamento com seu esquadrão"), factionMuted);
        float tableWidth = panel.width - 48;
        GUI.Label(new Rect(panel.x + 14, panel.y + 70, tableWidth * .58f, 20), ModText.Get("FACÇÃO"), factionHeading);
        GUI.Label(new Rect(panel.x + 14 + tableWidth * .58f, panel.y + 70, tableWidth * .18f, 20), ModText.Get("PONTOS"), factionHeading);
        GUI.Label(new Rect(panel.x + 14 + tableWidth * .76f, panel.y + 70, tableWidth * .24f, 20), ModText.Get("RELAÇÃO"), factionHeading);
        Rect view = new Rect(panel.x + 12, panel.y + 96, panel.width - 24, panel.height - 140);
        // Scroll content height is fixed at nine rows, and the scroll rect is never shorter than
        // the view.
        const float rowHeight = 52f; float content = 9 * rowHeight;
        factionsScroll = GUI.BeginScrollView(view, factionsScroll, new Rect(0, 0, tableWidth, Mathf.Max(view.height, content)));
        int visible = 0;
        // Index 0 is skipped and inactive factions are left out. The `visible` counter packs the
        // remaining rows with no gaps.
        for (int i = 1; i < HumanFactions.Names.Length; i++)
        {
            if (!FactionRules.Active(i)) continue;
            float y = visible++ * rowHeight; int r = HumanFactions.Reputation(i);
            GUI.color = new Color(.09f, .1f, .11f, 1); GUI.DrawTexture(new Rect(0, y, tableWidth, 46), Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(6, y + 9, tableWidth * .58f - 10, 34), HumanFactions.DisplayName(i), factionText);
            // Positive scores get an explicit plus, negatives already carry their minus, and zero
            // prints as 0.
            GUI.Label(new Rect(tableWidth * .58f, y + 12, tableWidth * .18f, 26), (r > 0 ? "+" : "") + r, factionText);
            // Colour thresholds match the legend below: -30 or lower is red, 30 or higher is
            // green, and anything between is amber.
            GUI.color = r <= -30 ? new Color(1f, .45f, .4f) : r >= 30 ? new Color(.45f, .9f, .58f) : new Color(.95f, .83f, .53f);
            GUI.Label(new Rect(tableWidth * .76f, y + 12, tableWidth * .24f, 26), HumanFactions.Relation(i), factionText); GUI.color = Color.white;
        }
        GUI.EndScrollView();
        GUI.Label(new Rect(panel.x + 14, panel.yMax - 30, panel.width - 28, 22), ModText.Get("Hostil: até −30   •   Neutra: −29 a +29   •   Aliada: a partir de +30"), factionMuted);
        GUI.color = c;
    }

    /// <summary>
    /// Wheel scrolling outside build zoom steps the rotation through 16 positions of 22.5 degrees.
    /// Scrolling down adds 15, which modulo 16 is one step back, so 0 becomes 15.
    /// </summary>
    private void UpdateHouseConstruction()
    {
        if (!BuildZoom && Mathf.Abs(Input.mouseScrollDelta.y) > .01f) BuildNative.Rotation = (BuildNative.Rotation + (Input.mouseScrollDelta.y > 0 ? 1 : 15)) % 16;
        Quaternion rotation = Quaternion.Euler(0, BuildNative.Rotation * 22.5f, 0);
        buildHasPoint = HouseBuilding.Point(Camera.main, out Vector3 point);
        if (!buildHasPoint) { HouseBuilding.Hide(); buildValid = false; buildReason = "Aponte para o terreno."; return; }
        bool click = Input.GetMouseButtonDown(0);
        // Validation is throttled. It reruns on a click, every 0.25 s, when the point moves more
        // than 0.1 units (sqrMagnitude 0.01), or when rotation or selection changes.
        if (click || Time.unscaledTime >= buildRefresh || (point - buildResourcePoint).sqrMagnitude > .01f || houseValidationRotation != BuildNative.Rotation || buildPreferred != selected)
        {
            buildRefresh = Time.unscaledTime + .25f; buildResourcePoint = point; buildPreferred = selected; houseValidationRotation = BuildNative.Rotation;
            // The anchor restarts at the raw point each time, because Validate may shift it by
            // ref.
            houseAnchor = point;
            // The selected character is passed as a resource source only when it belongs to the
            // squad.
            buildResources.Gather(buildPlayer, IsSquad(selected) ? selected : null, Members(), buildChoice, point);
            buildReason = HouseBuilding.Validate(buildChoice, ref houseAnchor, rotation, buildResources.Station);
            // An empty string means valid; if placement passes, any resource shortage becomes the
            // reason instead.
            if (buildReason == "") buildReason = buildResources.Failure;
            buildValid = buildReason == "";
        }
        HouseBuilding.Preview(buildChoice, houseAnchor, rotation);
        if (!click) return;
        if (!buildValid) { WorldNotice(buildReason, null, false, houseAnchor + Vector3.up); return; }
        try
        {
            // Commit runs the placement delegate and returns false when the gathered materials no
            // longer match.
            if (buildResources.Commit(() => HouseBuilding.Place(buildChoice, buildPlayer, houseAnchor, rotation)))
            {
                RefreshBuildCatalog();
                WorldNotice(ModText.Format("{0} concluído.", Localization.instance.Localize(buildChoice.m_name)), null, false, houseAnchor + Vector3.up);
            }
            else WorldNotice("Os materiais mudaram. Tente novamente.", null, false, houseAnchor + Vector3.up);
        }
        catch (Exception error)
        {
            ConstructionLog("Falha na construção da casa: " + error);
            WorldNotice("A obra falhou. Consulte o registro do mod.", null, false, houseAnchor + Vector3.up);
        }
        // Reached only after a valid click; zero forces revalidation on the next call.
        buildRefresh = 0f;
    }


    /// <summary>
    /// Shows the inspected character if there is one, otherwise the selected one. When the
    /// character has a BodyHealth component, the medical view replaces the bars and attributes
    /// below.
    /// </summary>
    private void DrawInfoPanel(Rect area)
    {
        if (infoSmall == null)
        {
            infoSmall = new GUIStyle(GUI.skin.label) { fontSize = 11, padding = new RectOffset(0, 0, 0, 0) };
            infoName = new GUIStyle(infoSmall) { fontSize = 13, fontStyle = FontStyle.Bold, richText = true };
            infoNumbers = new GUIStyle(infoSmall) { fontSize = 14, fontStyle = FontStyle.Bold };
            infoCost = new GUIStyle(infoNumbers) { fontSize = 13 };
            infoStat = new GUIStyle(infoSmall) { fontSize = 13, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            infoStat.normal.textColor = new Color(.94f, .94f, .92f);
            infoValue = new GUIStyle(infoStat) { alignment = TextAnchor.MiddleRight };
            infoValue.normal.textColor = new Color(.92f, .90f, .83f);
            infoSmall.normal.textColor = Color.white;
            infoName.normal.textColor = Color.white;
            infoNumbers.normal.textColor = Color.white;
            infoCost.normal.textColor = Color.white;
        }
        Color previous = GUI.color;
        GUI.color = Color.white;
        Character info = inspected ? inspected : selected;
        if (!info) { GUI.Label(new Rect(area.x + 3, area.y + 3, area.width - 6, 20), ModText.Get("Selecione um personagem"), infoSmall); GUI.color = previous; return; }
        GUI.color = IsSquad(info) ? Color.cyan : Color.white;
        float x = area.x, y = area.y;
        // The level comes from the mod's attribute data when present, otherwise from the game's
        // native level.
        GUI.Label(new Rect(x, y, area.width - 59, 18), Name(info) + ModText.Get(" • Nv ") + (Individual.Of(info)?.Data?.Level ?? info.GetLevel()) + HumanFactions.ColoredNameSuffix(info), infoName);
        GUI.color = Color.white;
        if (GUI.Button(new Rect(area.xMax - 55, y, 55, 20), ModText.Get("Info"))) InspectSkills(info);
        // O jogador compartilha a mesma linha de identidade, estado e barras dos membros do esquadrão.
        string activity = info == player ? (survivorJobs?.CurrentJobStatus ?? (playerOrders?.Active == true ? playerOrders.Status : playerNav?.Status)) : (info.GetComponent<SquadAgent>() is { } agent ? (agent.Recruited ? agent.Jobs.CurrentJobStatus : null) ?? agent.Status : null);
        var body = BodyHealth.Of(info);
        if (body) { DrawMedicalVitals(area, body, activity); GUI.color = previous; return; }
        if (!string.IsNullOrEmpty(activity)) GUI.Label(new Rect(x, y + 39, area.width, 16), ModText.Get(activity), infoSmall);
        Individual individual = Individual.Of(info);
        // Ensure runs before Data is read, so attributes exist for characters first seen here.
        individual?.Ensure();
        Attributes a = individual?.Data;
        DrawVital(new Rect(x, y + 38, area.width, 17), info.GetHealth(), info.GetMaxHealth(), new Color(.48f, .07f, .06f), "PV", "", 0);
        ReadStamina(info, out float stamina, out float staminaMax);
        DrawVital(new Rect(x, y + 58, area.width, 17), stamina, staminaMax, new Color(.4f, .29f, .025f), "EST", "", 0);
        string attributes = a != null ? ModText.Format("Nv {0} · Força {1:F0} · Atl. {2:F0} · Comb. {3:F0} · Def. {4:F0}", a.Level, a.Strength, a.Athletics, a.Combat, a.Defense) : ModText.Format("Nível nativo {0}", info.GetLevel());
        GUI.Label(new Rect(x, y + 78, area.width, 17), attributes, infoSmall);
        SquadAgent infoAgent = info.GetComponent<SquadAgent>();
        // Only a non-hostile, unrecruited agent gets the recruitment hint.
        if (infoAgent && !infoAgent.Hostile && !infoAgent.Recruited)
        {
            GUI.color = new Color(1f, .9f, .45f, 1);
            GUI.Label(new Rect(x, y + 96, area.width, 16), ModText.Get("Converse para negociar recrutamento."), infoCost);
        }
        GUI.color = previous;
    }

    /// <summary>
    /// Clearing the reference makes repeated calls harmless; alpha is put back only when something
    /// was hidden.
    /// </summary>
    private void RestoreNativeItemTooltip()
    {
        if (tooltipHidden) tooltipHidden.alpha = tooltipPreviousAlpha;
        tooltipHidden = null;
    }

    /// <summary>
    /// The replacement tooltip is active only in the strategic view with the character panel and
    /// inventory open, and with no menu, map, store or console on top.
    /// </summary>
    private bool InventoryTooltipFrontActive()
        => Ready && Strategic && CharacterPanelVisible && InventoryGui.IsVisible() && !Menu.IsVisible()
            && !Minimap.IsOpen() && !StoreGui.IsVisible() && !Console.IsVisible();

    private void MaintainInventoryTooltipFront()
    {
        // O tooltip visual do inventário abre na fase Update. A IMGUI
        // desenhada depois do script do Canvas fica por cima dele; uma fase
        // posterior, no entanto, volta a deixar o elemento nativo visível.
        var owner = TooltipOwner.GetValue(null) as UITooltip;
        // TooltipOwner and TooltipObject are read with a null instance, so they hold static
        // fields.
        var tooltip = TooltipObject.GetValue(null) as GameObject;
        // Only tooltips owned by a control inside an InventoryGrid are taken over; any other case
        // gives the native tooltip its alpha back.
        if (!InventoryTooltipFrontActive() || !owner || !tooltip || !tooltip.activeInHierarchy
            || !owner.GetComponentInParent<InventoryGrid>()) { RestoreNativeItemTooltip(); return; }
        HideNativeItemTooltip(tooltip);
    }

    private void HideNativeItemTooltip(GameObject tooltip)
    {
        // For the same tooltip object, alpha is just set to zero again, since the later phase
        // described above can show it again.
        if (tooltipHidden && tooltipHidden.gameObject == tooltip) { tooltipHidden.alpha = 0f; return; }
        // A different tooltip is being hidden, so the previous one gets its alpha back before the
        // new one's alpha is saved.
        RestoreNativeItemTooltip();
        tooltipHidden = tooltip.GetComponent<CanvasGroup>();
        if (!tooltipHidden) tooltipHidden = tooltip.AddComponent<CanvasGroup>();
        tooltipPreviousAlpha = tooltipHidden.alpha;
        tooltipHidden.alpha = 0f;
    }

    private void DrawInventoryTooltipFront()
    {
        // Drawing happens only on Repaint events, so layout and input passes do nothing here.
        if (Event.current.type != EventType.Repaint || !InventoryTooltipFrontActive()) return;
        var owner = TooltipOwner.GetValue(null) as UITooltip;
        var tooltip = TooltipObject.GetValue(null) as GameObject;
        if (!owner || !tooltip || !tooltip.activeInHierarchy || !owner.GetComponentInParent<InventoryGrid>())
        { RestoreNativeItemTooltip(); return; }
        var rect = tooltip.transform as RectTransform;
        if (!rect) return;
        // Labels are cached per tooltip object, including inactive children; inactive ones are
        // filtered at draw time.
        if (tooltipCached != tooltip) { tooltipCached = tooltip; tooltipLabels = tooltip.GetComponentsInChildren<TMP_Text>(true); }
        string title = "", body = "";
        foreach (var label in tooltipLabels)
        {
            if (!label || !label.gameObject.activeInHierarchy || string.IsNullOrEmpty(label.text)) continue;
            string content = TooltipTags.Replace(label.text, "");
            // The first non-empty label becomes the title, and the rest are joined with newlines
            // after tags are stripped.
            if (title.Length == 0) title = content; else body += (body.Length > 0 ? "\n" : "") + content;
        }
        if (title.Length == 0 && body.Length == 0) return;
        tooltipBody ??= new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = false, padding = new RectOffset(0, 0, 0, 0) };
        tooltipBody.normal.textColor = new Color(.94f, .94f, .90f);
        tooltipTitle ??= new GUIStyle(tooltipBody) { fontSize = 15, fontStyle = FontStyle.Bold };
        tooltipTitle.normal.textColor = new Color(1f, .86f, .45f);
        var canvas = tooltip.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for RectTransformUtility screen conversion.
        var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        rect.GetWorldCorners(tooltipCorners);
        Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(camera, tooltipCorners[0]);
        // Only the x values of corners 0 and 2 are used, so this is the tooltip's on-screen width,
        // clamped to 250..min(520, screen width minus 16).
        float width = Mathf.Clamp(Mathf.Abs(RectTransformUtility.WorldToScreenPoint(camera, tooltipCorners[2]).x - topLeft.x), 250f, Mathf.Min(520, Screen.width - 16));
        float titleHeight = tooltipTitle.CalcHeight(new GUIContent(title), width - 24);
        float bodyHeight = body.Length > 0 ? tooltipBody.CalcHeight(new GUIContent(body), width - 24) : 0;
        // The padding is 10 above the title and 14 below, plus 6 between title and body when a
        // body exists.
        float height = titleHeight + bodyHeight + (body.Length > 0 ? 30 : 24);
        // Input.mousePosition has its origin at the bottom, so y is flipped into IMGUI
        // coordinates.
        Vector2 cursor = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        float x = cursor.x + 24, y = cursor.y + 24;
        // The box flips to the other side of the cursor when it would cross the 8 px margin.
        // Example with a 1920 screen, cursor x 1800 and width 300: 1824+300 > 1912, so x becomes
        // 1476.
        if (x + width > Screen.width - 8) x = cursor.x - width - 24;
        if (y + height > Screen.height - 8) y = cursor.y - height - 24;
        Rect bounds = new Rect(Mathf.Clamp(x, 8, Mathf.Max(8, Screen.width - width - 8)), Mathf.Clamp(y, 8, Mathf.Max(8, Screen.height - height - 8)), width, height);
        // The native tooltip is hidden only once the replacement is ready to draw.
        HideNativeItemTooltip(tooltip);
        Color color = GUI.color; GUI.color = new Color(.04f, .045f, .05f, 1); GUI.DrawTexture(bounds, Texture2D.whiteTexture); GUI.color = Color.white;
        GUI.Label(new Rect(bounds.x + 12, bounds.y + 10, width - 24, titleHeight), title, tooltipTitle);
        if (body.Length > 0) GUI.Label(new Rect(bounds.x + 12, bounds.y + 16 + titleHeight, width - 24, bodyHeight), body, tooltipBody);
        GUI.color = color;
    }

    private CharacterJobs JobsWorker()
    {
        // Returns null for no selection, a dead character, or an agent that is not recruited; the
        // panel then shows a placeholder.
        if (!selected || selected.IsDead()) return null;
        if (selected == player) return survivorJobs;
        SquadAgent agent = selected.GetComponent<SquadAgent>();
        return agent && agent.Recruited ? agent.Jobs : null;
    }

    /// <summary>
    /// Anchored to the bottom-right with 8 px margins, starting 162 px right of HudRightStart. The
    /// height comes from the worker, or 158 when there is none.
    /// </summary>
    private Rect JobsBounds(CharacterJobs worker) => new(
        HudRightStart() + 162f,
        Screen.height - 8 - (worker?.JobsPanelHeight ?? 158),
        Screen.width - 8 - (HudRightStart() + 162f),
        worker?.JobsPanelHeight ?? 158);

    private void DrawJobsPanel()
    {
        CharacterJobs worker = JobsWorker();
        Rect area = JobsBounds(worker);
        HudFrame(area);
        if (worker != null)
        {
            bool jobsEnabled = GUI.enabled;
            // Controls are disabled while the mouse is over this panel and a native inventory
            // window is under the pointer, so one click does not hit both.
            if (area.Contains(Event.current.mousePosition) && NativeInventoryBridge.PointerOnWindow()) GUI.enabled = false;
            worker.DrawJobList(area, hudButton, hudCaption);
            GUI.enabled = jobsEnabled;
        }
        else
        {
            GUI.Label(new Rect(area.x + 7, area.y + 6, area.width - 14, 16), ModText.Get("Tarefas").ToUpperInvariant(), hudCaption);
            GUI.Label(new Rect(area.x + 7, area.y + 25, area.width - 14, 20), ModText.Get("Selecione um personagem"), hudCaption);
        }
    }

    private Rect BasesBounds()
    {
        float width = Mathf.Min(335, Screen.width - 16);
        // A 335x202 box sits 5 px left of HudRightStart and 208 px above the squad HUD, clamped 8
        // px from the screen edges.
        return new Rect(Mathf.Max(8, HudRightStart() - width - 5f), Mathf.Max(8, SquadHudBounds().y - 208), width, 202);
    }

    private void DrawBaseRegistration()
    {
        // The panel stays hidden while the inventory is open, matching the hit test in
        // JobsPointer.
        if (!basesOpen || InventoryGui.IsVisible()) return;
        Rect area = BasesBounds();
        HudFrame(area);
        GUILayout.BeginArea(new Rect(area.x + 6, area.y + 6, area.width - 12, area.height - 12));
        GUILayout.BeginHorizontal();
        GUILayout.Label(ModText.Get("Bases"), hudCaption);
        HudAction(ModText.Get(markingBase ? "Cancelar" : "Marcar bancada"), markingBase, () => markingBase = !markingBase);
        HudAction("×", false, () => { basesOpen = markingBase = false; editedBase = null; });
        GUILayout.EndHorizontal();
        if (markingBase) GUILayout.Label(ModText.Get("Clique em uma bancada no mundo."));
        basesScroll = GUILayout.BeginScrollView(basesScroll);
        foreach (var station in WorkBases.Registered())
        {
            string name = WorkBases.Name(station);
            GUILayout.BeginHorizontal();
            if (editedBase == station)
            {
                // The field is limited to 32 characters.
                editedBaseName = GUILayout.TextField(editedBaseName ?? "", 32);
                HudAction(ModText.Get("Salvar"), false, () =>
                {
                    // A blank name is ignored on save; only the × button below renames to an empty
                    // string, which is labelled as deleting the base.
                    if (!string.IsNullOrWhiteSpace(editedBaseName)) WorkBases.Rename(station, editedBaseName.Trim());
                    // Focus is cleared so the text field lets go of keyboard input.
                    editedBase = null; GUI.FocusControl(null);
                });
                HudAction(ModText.Get("Cancelar"), false, () => editedBase = null);
            }
            else
            {
                GUILayout.Label(name, GUILayout.ExpandWidth(true));
                HudAction(ModText.Get("Renomear"), false, () => { editedBase = station; editedBaseName = name; });
                HudAction("×", false, () => WorkBases.Rename(station, ""), ModText.Get("Excluir base"));
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    private bool TryMarkBase(Collider hit)
    {
        // While marking mode is on, the method returns true even for an invalid click. Marking
        // stays on after an invalid click and ends after a successful registration.
        if (!markingBase || !basesOpen) return false;
        CraftingStation station = hit.GetComponentInParent<CraftingStation>();
        if (!WorkBases.CanRegister(station)) { WorldNotice("Clique em uma bancada no mundo."); return true; }
        WorkBases.Register(station);
        markingBase = false;
        return true;
    }

    private bool JobsPointer(Vector2 point)
    {
        // Mirrors the draw conditions: the jobs panel always counts, and the bases box counts only
        // while it is open and the inventory is hidden.
        if (JobsBounds(JobsWorker()).Contains(point)) return true;
        return !InventoryGui.IsVisible() && basesOpen && BasesBounds().Contains(point);
    }
}
