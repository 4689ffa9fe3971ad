/*
 * Draws the HUD's side columns of shortcut and combat-mode buttons with immediate-mode GUI, and
 * keeps the squad visible on the native minimap. UpdateMapPins runs its main work at most once per
 * second: it rebuilds per-world records of companions and deaths, stores them as JSON in the local
 * player's custom data, and turns them into minimap pins. RecordCompanionDeath and ForgetMapMember
 * edit the same records and write them back at once. RefreshMapPresentation restyles those pins,
 * hides native survivor markers in strategic mode while remembering their state for
 * RestoreMapMarkers, and keeps a camera chevron placed on both maps. The rest deposits carried
 * materials into chests near a bench and reads live stamina for HUD cards.
 */
namespace ValheimSquad;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using ServerSync;
using static ValheimSquad.FormationMath;
using Random = UnityEngine.Random;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The width is the wider of the name and faction text plus 24 px, clamped to 100–360. The
    /// panel is centred on the text but kept 4 px inside the screen. Its height is 2 rows of 19 px
    /// plus 7 (45), or 64 for a trader. The returned rect takes the panel's x and width with the
    /// text's own y and height, so the caller can lay its text over the backdrop. Example: name 80
    /// px, faction 60 px gives a width of 104.
    /// </summary>
    Rect WorldNameBackdrop(Rect text, string name, string faction, bool trader = false)
    {
        float width = Mathf.Clamp(Mathf.Max(nameStyle.CalcSize(new GUIContent(name)).x, nameStyle.CalcSize(new GUIContent(faction)).x) + 24f, 100f, 360f);
        // The Max(4, …) keeps the clamp range valid when the screen is narrower than width + 8;
        // otherwise the upper bound would fall below the lower one.
        var panel = new Rect(Mathf.Clamp(text.center.x - width / 2f, 4f, Mathf.Max(4f, Screen.width - width - 4f)),
            text.y + 8f, width, (trader ? 3 : 2) * 19 + 7);
        PanelFill(panel, new Color(0.015f, 0.02f, 0.025f, 0.45f));
        // One-pixel highlight line along the top edge of the panel.
        PanelFill(new Rect(panel.x, panel.y, panel.width, 1f), new Color(0.6f, 0.67f, 0.68f, 0.25f));
        return new Rect(panel.x, text.y, panel.width, text.height);
    }

    /// <summary>
    /// The right column starts 100 px past the health HUD, or further left edge permitting, from a
    /// column 27% of screen width clamped to 340–460 px, measured from the right edge minus 8.
    /// Example: on a 1920 px screen, 518.4 clamps to 460, giving 1452 unless the health HUD reaches
    /// further.
    /// </summary>
    float HudRightStart() => Mathf.Max(HealthHudBounds().xMax + 100f,
        Screen.width - 8 - Mathf.Clamp(Screen.width * 0.27f, 340f, 460f));

    /// <summary>
    /// Aligned with the shortcuts column and 116 px tall. It starts 122 px above the modes column,
    /// so it ends 6 px above it.
    /// </summary>
    Rect HudHelpBounds() => new(hudShortcuts.x, hudModes.y - 122f, 215f, 116f);

    /// <summary>
    /// Rows are spaced 25 px in the shortcuts column and 26 px in any other, each 23 px tall. For
    /// example, row 2 of the modes column sits at column.y + 57. The column test compares Rect
    /// values, not identity.
    /// </summary>
    void SideButton(Rect column, int row, string label, bool active, Action action, string tooltip = "")
    {
        // Larger rows reduce missed clicks without crowding a small HUD.
        var bounds = new Rect(column.x + 4f, column.y + 5f + row * (column == hudShortcuts ? 25 : 26), column.width - 8f, 23f);
        // Hover is read from the current GUI event, so the fill colour is recomputed on every
        // OnGUI pass.
        bool hover = bounds.Contains(Event.current.mousePosition);
        // A filled active mode is deliberately more readable than a tiny accent bar.
        PanelFill(bounds, active ? new Color(0.07f, 0.3f, 0.32f) : hover ? new Color(0.15f, 0.19f, 0.2f) : new Color(0.085f, 0.105f, 0.11f));
        // A small 4×4 accent square at the left marks the active button on top of the filled
        // background.
        if (active) PanelFill(new Rect(bounds.x + 4f, bounds.center.y - 2f, 4f, 4f), PanelAccent);
        // GUI.Button returns true only on the click event, so the action runs once per click.
        // While GUI.enabled is false, Unity draws the button greyed out and ignores clicks.
        if (GUI.Button(bounds, new GUIContent(ModText.Get(label), ModText.Get(tooltip)), hudButton)) action();
    }

    /// <summary>Toggle ranged behaviour for every member selected.</summary>
    void ToggleRangedMode()
    {
        // Every commanded unit is set to a single target: the inverse of the selected squad
        // member's ranged state, or of the first unit's when the selection is not in the squad. A
        // mixed selection therefore converges instead of flipping each member. Units that are not
        // Humanoid are skipped. The combat weapon is refreshed through playerOrders for the player
        // and through SquadAgent for companions.
        var units = CommandUnits();
        if (units.Length == 0) return;
        bool enable = !CombatPosture.Ranged(IsSquad(selected) ? selected : units[0]);
        foreach (var member in units)
        {
            var human = member as Humanoid;
            if (human == null) continue;
            CombatPosture.SetRanged(human, enable);
            if (member == player) playerOrders?.RefreshCombatWeapon();
            else member.GetComponent<SquadAgent>()?.RefreshCombatWeapon();
        }
    }

    void DrawHudSideControls()
    {
        HudFrame(hudShortcuts); HudFrame(hudModes);
        // When translating "Itens" returns it unchanged, the full word is shown; otherwise the
        // shorter "Inv." is used. SideButton then translates that label again.
        SideButton(hudShortcuts, 0, ModText.Get("Itens") == "Itens" ? "Itens" : "Inv.", InventoryGui.IsVisible(), ToggleNativeInventory, "Itens");
        SideButton(hudShortcuts, 1, "Info", CharacterPanelVisible, ToggleCharacterPanel);
        // Shown active while the minimap is open, but the action only switches to the large map;
        // it does not close it.
        SideButton(hudShortcuts, 2, "Mapa", Minimap.IsOpen(), () => Minimap.instance?.SetMapMode(Minimap.MapMode.Large));
        SideButton(hudShortcuts, 3, "Fac.", factionsOpen, () => { factionsOpen = !factionsOpen; }, "Facções [F]");
        // Never shown as active, because storing is a one-shot action rather than a mode.
        SideButton(hudShortcuts, 4, "Armaz.", false, StoreSquadMaterials,
            "Guarda materiais nos baús da área de uma bancada próxima que já tenham o mesmo item.");
        SideButton(hudShortcuts, 5, "Ajuda", hudHelpOpen, () => hudHelpOpen = !hudHelpOpen);
        if (hudHelpOpen)
        {
            var bounds = HudHelpBounds();
            HudFrame(bounds);
            var style = new GUIStyle(hudCaption) { wordWrap = true };
            GUI.Label(new Rect(bounds.x + 8f, bounds.y + 8f, bounds.width - 16f, bounds.height - 16f),
                ModText.Get("Clique direito: ordem manual.\nShift + clique direito: atribuir tarefa.\nEspaço: pausa tática.\nF8: modo de estratégia."), style);
        }
        // The previous enabled flag is saved and restored, so all five mode buttons are disabled
        // when the selection is not a squad member, and the GUI state after this method is
        // unchanged.
        bool previous = GUI.enabled;
        GUI.enabled = previous && IsSquad(selected);
        // Fetched once. If there is no worker, the Tarefas button shows inactive and its click
        // does nothing.
        var worker = JobsWorker();
        SideButton(hudModes, 0, "Bloquear", IsSquad(selected) && CombatPosture.Blocking(selected), () => SetCombatPosture(false));
        SideButton(hudModes, 1, "Defensivo", IsSquad(selected) && !CombatPosture.Aggressive(selected), () => SetCombatPosture(true));
        SideButton(hudModes, 2, "Distância", CombatPosture.Ranged(selected), ToggleRangedMode);
        SideButton(hudModes, 3, "Tarefas", worker?.JobsEnabled ?? false, () => worker?.ToggleJobs());
        SideButton(hudModes, 4, "Furtivo", IsSquad(selected) && StealthState.Enabled(selected), ToggleStealth);
        GUI.enabled = previous;
    }

    /// <summary>
    /// Built once and cached in squadMapIcon. It is a 20×20 point-filtered sprite that uses
    /// Manhattan distance from (10,10): distances up to 5 are white, 6–8 black, and beyond that
    /// transparent. The result is a white diamond with a 3-pixel black border. For example, pixel
    /// (10,17) has distance 7 and is black.
    /// </summary>
    Sprite SquadIcon()
    {
        if (squadMapIcon) return squadMapIcon;
        var image = new Texture2D(20, 20, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point };
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 20; x++)
            {
                int distance = Math.Abs(x - 10) + Math.Abs(y - 10);
                image.SetPixel(x, y, distance <= 8 ? distance >= 6 ? Color.black : Color.white : Color.clear);
            }
        image.Apply();
        squadMapIcon = Sprite.Create(image, new Rect(0, 0, 20, 20), new Vector2(0.5f, 0.5f));
        return squadMapIcon;
    }

    /// <summary>Distinct, large camera chevron on both the small and the large map.</summary>
    Sprite CameraIcon()
    {
        // Cached in cameraMapIcon after the first build.
        if (cameraMapIcon) return cameraMapIcon;
        var image = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            // A triangle widens upward from its apex at row 4 by 0.48 px per row, reaching a
            // half-width of 11.52 at row 28.
            float half = (y - 4) * 0.48f, distance = Mathf.Abs(x - 15.5f);
            bool fill = y >= 4 && y <= 28 && distance <= half;
            // The stroke is the fill within 1.5 px of the slanted edge, plus rows 26–28, drawn
            // opaque amber. The interior is amber at alpha 0.32.
            bool stroke = fill && (distance > half - 1.5f || y >= 26);
            // A white circle of radius √7 (about 2.6 px) centred on the apex marks the camera's
            // own position.
            bool lens = (x - 15.5f) * (x - 15.5f) + (y - 4) * (y - 4) < 7;
            image.SetPixel(x, y, lens ? Color.white :
                stroke ? new Color(1f, .8f, .25f, 1f) :
                fill ? new Color(1f, .8f, .25f, .32f) : Color.clear);
        }
        image.Apply();
        // The pivot y of 0.125 equals row 4 of 32, so the apex sits on the camera position and the
        // marker rotates around it.
        cameraMapIcon = Sprite.Create(image, new Rect(0, 0, 32, 32), new Vector2(.5f, .125f));
        return cameraMapIcon;
    }

    void ClearCameraPin()
    {
        if (smallCameraMarker) Destroy(smallCameraMarker.gameObject);
        if (largeCameraMarker) Destroy(largeCameraMarker.gameObject);
        // Nulling the fields makes DrawCameraMapMarker create fresh markers next time.
        smallCameraMarker = largeCameraMarker = null;
    }

    /// <summary>Clears every pin; used when the module or world no longer owns them.</summary>
    void ClearMapPins()
    {
        ClearCameraPin();
        // Pins are removed from the minimap only if it still exists, but both dictionaries are
        // cleared either way so stale entries never survive.
        if (Minimap.instance)
        {
            foreach (var pin in mapPins.Values) Minimap.instance.RemovePin(pin);
            foreach (var pin in deathMapPins.Values)
                Minimap.instance.RemovePin(pin);
        }
        mapPins.Clear();
        deathMapPins.Clear();
    }

    /// <summary>Keeps the camera markers on both maps at the camera's position and yaw.</summary>
    public void UpdateCameraMapPin(Minimap map)
    {
        var camera = Camera.main;
        // Outside strategic mode, or before the plugin is ready, the markers are destroyed rather
        // than hidden.
        if (!Ready || !Strategic || !camera || !map) { ClearCameraPin(); return; }
        // PixelSize, TextureSize, SmallMap and LargeMap are reflection accessors read from this
        // Minimap instance. The last argument, 19 or 24, is the marker size, applied only when the
        // marker is first created.
        float pixel = (float)PixelSize.GetValue(map);
        int textureSize = (int)TextureSize.GetValue(map);
        DrawCameraMapMarker(SmallMap.GetValue(map) as RawImage, ref smallCameraMarker, camera, pixel, textureSize,
            19f);
        DrawCameraMapMarker(LargeMap.GetValue(map) as RawImage, ref largeCameraMarker, camera, pixel, textureSize,
            24f);
    }

    void DrawCameraMapMarker(RawImage map, ref Image marker, Camera cam, float pixel, int textureSize, float size)
    {
        if (!map) return;
        if (!marker)
        {
            // Created once per map as a child of the map image. raycastTarget is off so the marker
            // never swallows clicks on the map.
            var holder = new GameObject("VS_CameraDirection", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            holder.transform.SetParent(map.transform, false);
            marker = holder.GetComponent<Image>(); marker.sprite = CameraIcon();
            marker.raycastTarget = false;
            // Anchoring at the bottom-left corner lets anchoredPosition equal the 0–1 fraction
            // times the map rect's size.
            var layout = marker.rectTransform; layout.anchorMin = layout.anchorMax = Vector2.zero;
            layout.pivot = new Vector2(.5f, .125f); layout.sizeDelta = new Vector2(size, size);
        }
        var uv = map.uvRect; Vector3 position = cam.transform.position;
        float x = MapProjection.Fraction(position.x, pixel, textureSize, uv.xMin, uv.width);
        float y = MapProjection.Fraction(position.z, pixel, textureSize, uv.yMin, uv.height);
        // A NaN or out-of-range fraction means the camera lies outside the visible part of the map
        // texture, so the marker is hidden instead of drawn off the edge.
        bool inside = map.gameObject.activeInHierarchy && !float.IsNaN(x) && !float.IsNaN(y) && x >= 0 && x <= 1 && y >= 0 && y <= 1;
        marker.gameObject.SetActive(inside);
        if (!inside) return;
        var rect = map.rectTransform.rect;
        marker.rectTransform.anchoredPosition = new Vector2(x * rect.width, y * rect.height);
        // Yaw turns clockwise seen from above while a UI z rotation turns counter-clockwise, hence
        // the negation. SetAsLastSibling keeps the marker above pins added later.
        marker.transform.localRotation = Quaternion.Euler(0f, 0f, -cam.transform.eulerAngles.y);
        marker.transform.SetAsLastSibling();
    }

    void UpdateMapPins()
    {
        // A null mapPlayer forces a full reload once the plugin becomes ready again.
        if (!Ready) { ClearMapPins(); mapPlayer = null; return; }
        var local = Player.m_localPlayer;
        if (!local) return;
        // Records are kept per world, keyed by world UID, in the local character's custom data.
        string storageKey = "vs_squad_map_" + ZNet.instance.GetWorldUID();
        if (mapPlayer != local || mapKey != storageKey)
        {
            // Forgotten members are reset only when the world changes, not when only the character
            // changes.
            if (mapKey != storageKey) deadMapMembers.Clear();
            ClearMapPins();
            mapPlayer = local; mapKey = storageKey;
            // The timer is zeroed so the first refresh after a reload runs on this frame.
            records = new MapRecords(); mapTimer = 0f;
            if (local.m_customData.TryGetValue(storageKey, out var data))
                try { records = JsonUtility.FromJson<MapRecords>(data) ?? new MapRecords(); }
                catch { records = new MapRecords(); }
            if (records.Units == null) records.Units = new List<MapRecord>();
            if (records.Deaths == null) records.Deaths = new List<MapRecord>();
            // The session death sets are shared with RecordCompanionDeath and reset when the world
            // UID differs from deathWorld.
            if (deathWorld != ZNet.instance.GetWorldUID()) { sessionDeaths.Clear(); removedDeaths.Clear(); deathWorld = ZNet.instance.GetWorldUID(); }
            // Old or corrupted records cannot be matched back to their actor.
            records.Deaths.RemoveAll(r => r == null || string.IsNullOrEmpty(r.Id));
            if (records.RemovedDeaths == null) records.RemovedDeaths = new List<string>();
            // Dismissals stored in the character and those of this session are merged,
            // so a removed death stays removed.
            foreach (var id in records.RemovedDeaths) removedDeaths.Add(id);
            foreach (var id in removedDeaths) if (!records.RemovedDeaths.Contains(id)) records.RemovedDeaths.Add(id);
            records.Deaths.RemoveAll(r => removedDeaths.Contains(r.Id));
            // Deaths recorded this session are added unless they were removed.
            foreach (var death in sessionDeaths.Values.Where(r => !removedDeaths.Contains(r.Id)))
                if (!records.Deaths.Any(r => r.Id == death.Id)) records.Deaths.Add(death);
            // Records without an id or of forgotten members are dropped.
            records.Units.RemoveAll(r => r == null || string.IsNullOrEmpty(r.Id) || deadMapMembers.Contains(r.Id));
            SquadStreaming.RegisterSaved(records.Units);
        }
        mapTimer -= Time.deltaTime;
        if (mapTimer > 0f) return;
        // The rest of the method runs once per second.
        mapTimer = 1f;
        var active = new HashSet<string>();
        // The player always has a record under the fixed id "survivor".
        var survivor = records.Units.FirstOrDefault(r => r.Id == "survivor");
        if (survivor == null) records.Units.Add(survivor = new MapRecord { Id = "survivor" });
        survivor.Name = local.GetPlayerName(); survivor.Position = local.transform.position; active.Add("survivor");
        foreach (var member in SquadAgent.All.Where(a => a && a.Recruited))
        {
            ZNetView view = member.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) continue;
            // Each companion is identified by the string form of its ZDO uid, which is the same
            // form RecordCompanionDeath and ForgetMapMember use.
            string id = view.GetZDO().m_uid.ToString();
            var record = records.Units.FirstOrDefault(v => v.Id == id);
            // A dead member loses its unit record and is not marked active, so its pin is removed
            // below.
            if (member.Body.IsDead()) { if (record != null) records.Units.Remove(record); continue; }
            active.Add(id);
            if (record == null) records.Units.Add(record = new MapRecord { Id = id });
            record.Name = member.Body.m_name; record.Position = member.transform.position;
            record.StableId = PersistentActorReferences.StableId(view.GetZDO());
        }
        // The whole record set is serialised back to the character on every one-second pass.
        local.m_customData[storageKey] = JsonUtility.ToJson(records);
        if (!Minimap.instance) return;
        // ToArray snapshots the keys, because mapPins is modified inside the loop.
        foreach (string id in mapPins.Keys.Where(id => !records.Units.Any(r => r.Id == id)).ToArray())
        { Minimap.instance.RemovePin(mapPins[id]); mapPins.Remove(id); }
        foreach (var record in records.Units)
        {
            // Records not seen this pass, such as members in unloaded areas, keep their pin with a
            // "last position" suffix.
            string title = record.Name + (active.Contains(record.Id) ? "" : " (última posição)");
            if (!mapPins.TryGetValue(record.Id, out var pin))
                mapPins[record.Id] = pin = Minimap.instance.AddPin(record.Position, Minimap.PinType.Icon3, title, false, false);
            pin.m_pos = record.Position; pin.m_name = title;
            pin.m_icon = SquadIcon();
            // The name data is created here so RefreshMapPresentation can build the label.
            if (pin.m_NamePinData == null) pin.m_NamePinData = new Minimap.PinNameData(pin);
        }
        // Death pins are only added and updated here; they are dropped only by ClearMapPins.
        foreach (var record in records.Deaths)
        {
            if (!deathMapPins.TryGetValue(record.Id, out var pin))
                deathMapPins[record.Id] = pin = Minimap.instance.AddPin(record.Position,
                    Minimap.PinType.Death, record.Name, false, false);
            pin.m_name = record.Name; pin.m_pos = record.Position;
            if (pin.m_NamePinData == null) pin.m_NamePinData = new Minimap.PinNameData(pin);
        }
    }

    public void RecordCompanionDeath(ZDOID id, string name, Vector3 position)
    {
        // Deaths are recorded only in single-player sessions.
        if (!ZNet.instance || !ZNet.IsSinglePlayer) return;
        long worldId = ZNet.instance.GetWorldUID();
        if (deathWorld != worldId) { sessionDeaths.Clear(); removedDeaths.Clear();
            deathWorld = worldId; }
        string key = id.ToString();
        if (removedDeaths.Contains(key)) return;
        // Read the saved character data: a dismissed death must stay dismissed.
        if (Player.m_localPlayer && Player.m_localPlayer.m_customData.TryGetValue(
                "vs_squad_map_" + worldId, out var saved))
            try { var old = JsonUtility.FromJson<MapRecords>(saved);
                // A parse failure is ignored, and the death is then recorded as new.
                if (old?.RemovedDeaths?.Contains(key) == true) { removedDeaths.Add(key); return; } }
            catch { }
        var record = new MapRecord { Id = key,
            Name = string.IsNullOrEmpty(name) ? "Companheiro" : name.Split(' ')[0], Position = position };
        sessionDeaths[key] = record;
        if (records.Deaths == null) records.Deaths = new List<MapRecord>();
        if (!records.Deaths.Any(r => r.Id == key)) records.Deaths.Add(record);
        // Write the new death to this character immediately.
        mapTimer = 0f;
        // The records are saved only if they belong to this world's key, so another world's data
        // is never overwritten.
        if (mapPlayer && mapKey == "vs_squad_map_" + worldId)
            mapPlayer.m_customData[mapKey] = JsonUtility.ToJson(records);
    }

    public void ForgetMapMember(ZDOID member)
    {
        // The id stays in deadMapMembers, so the reload filter in UpdateMapPins drops any saved
        // record for it.
        string id = member.ToString(); deadMapMembers.Add(id);
        records.Units?.RemoveAll(r => r != null && r.Id == id);
        if (mapPins.TryGetValue(id, out var pin)) { if (Minimap.instance) Minimap.instance.RemovePin(pin); mapPins.Remove(id); }
        if (mapPlayer && !string.IsNullOrEmpty(mapKey)) mapPlayer.m_customData[mapKey] = JsonUtility.ToJson(records);
    }

    /// <summary>Replaces native death labels and the local grave marker with actual survivor names.</summary>
    public void RefreshMapPresentation(Minimap map)
    {
        if (!Ready) { RestoreMapMarkers(); return; }
        var largeRoot = LargeRoot.GetValue(map) as GameObject;
        // The large map's root being active in the hierarchy selects the larger sizes and the
        // large-map label container.
        bool full = largeRoot && largeRoot.activeInHierarchy;
        if (!Strategic) RestoreMapMarkers();
        else foreach (var field in SurvivorMarkers)
        {
            var marker = field?.GetValue(map) as Component;
            if (!marker) continue;
            // Each native marker's original activeSelf is recorded only the first time it is seen,
            // so repeated hiding never overwrites the true original state.
            if (!nativeMapMarkers.ContainsKey(marker.gameObject)) nativeMapMarkers[marker.gameObject] = marker.gameObject.activeSelf;
            marker.gameObject.SetActive(false);
        }
        UpdateCameraMapPin(map);
        foreach (var pair in mapPins)
        {
            var pin = pair.Value;
            if (pin.m_uiElement)
            {
                // Pins are 12 px on the large map and 8 px on the small one. The player is white
                // and companions are cyan.
                float size = full ? 12 : 8;
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                pin.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            }
            if (pin.m_iconElement) { pin.m_iconElement.sprite = SquadIcon(); pin.m_iconElement.color = pair.Key == "survivor" ? Color.white : Color.cyan;
                pin.m_iconElement.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, full ? 12 : 8);
                pin.m_iconElement.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, full ? 12 : 8); }
            var name = pin.m_NamePinData;
            if (name != null && !name.PinNameGameObject && pin.m_uiElement)
                CreateName.Invoke(map, [pin, (full ? LargeNames : SmallNames).GetValue(map) as RectTransform]);
            if (name != null && name.PinNameGameObject && pin.m_uiElement)
            {
                // A label is shown only while its pin's UI element is active, so it disappears
                // with pins scrolled off the map.
                name.PinNameGameObject.SetActive(pin.m_uiElement.gameObject.activeInHierarchy);
                if (name.PinNameText) { name.PinNameText.text = pin.m_name;
                    name.PinNameText.color = pair.Key == "survivor" ? Color.white : Color.cyan;
                    name.PinNameText.enableAutoSizing = false; name.PinNameText.fontSize = full ? 12 : 10; }
            }
        }
        foreach (var death in deathMapPins.Values) PresentDeathName(map, death, full);
        // The native grave pin is renamed to the local player's name and styled like the companion
        // death pins.
        if (DeathPin.GetValue(map) is Minimap.PinData grave && Player.m_localPlayer)
        { grave.m_name = Player.m_localPlayer.GetPlayerName(); PresentDeathName(map, grave, full); }
    }

    void PresentDeathName(Minimap map, Minimap.PinData pin, bool full)
    {
        // Works for any pin, including native ones not created by this plugin. Pins without a UI
        // element are skipped until they have one.
        if (!pin.m_uiElement) return;
        pin.m_NamePinData ??= new Minimap.PinNameData(pin);
        var name = pin.m_NamePinData;
        if (!name.PinNameGameObject)
            CreateName.Invoke(map, [pin, (full ? LargeNames : SmallNames).GetValue(map) as RectTransform]);
        if (name.PinNameGameObject) name.PinNameGameObject.SetActive(pin.m_uiElement.gameObject.activeInHierarchy);
        if (name.PinNameText) { name.PinNameText.text = pin.m_name; name.PinNameText.enableAutoSizing = false;
            name.PinNameText.fontSize = full ? 12 : 10; }
    }

    void RestoreMapMarkers()
    {
        // Markers destroyed meanwhile are skipped by Unity's null check. Clearing the dictionary
        // lets the next strategic pass record fresh original states.
        foreach (var item in nativeMapMarkers) if (item.Key) item.Key.SetActive(item.Value);
        nativeMapMarkers.Clear();
    }

    /// <summary>
    /// The player's mode comes from playerNav and a companion's from its SquadAgent. Normal is used
    /// when either is missing.
    /// </summary>
    public MovementMode RequestedMode(Character c)
        => c == player ? playerNav?.Mode ?? MovementMode.Normal
            : c.GetComponent<SquadAgent>()?.Mode ?? MovementMode.Normal;

    /// <summary>Moves every selected companion's carried supplies into an adjacent bench's chests.</summary>
    void StoreSquadMaterials()
    {
        var units = CommandUnits();
        if (units.Length == 0) { StorageNotice("Selecione um personagem para armazenar materiais."); return; }
        // This runs after the empty-selection notice so that notice can appear even without a
        // player.
        if (!player || !MessageHud.instance) return;
        // A solitary member asks its own bench first: several benches may be nearby.
        var stationNow = units.Length == 1 && SquadStorage.CanStore(units[0])
            ? BuildResources.NearestStation(units[0].transform.position) : null;
        // When a single selected member stands in a bench's area, the deposit widens to every
        // squad member that can store and whose nearest station is that same bench.
        if (stationNow) units = Members().Where(actor => SquadStorage.CanStore(actor)
            && BuildResources.NearestStation(actor.transform.position) == stationNow).ToArray();
        int moved = 0, owners = 0, missing = 0;
        // Units that cannot store count neither as moved nor missing. Only units with no station
        // increment missing.
        foreach (var unit in units) if (SquadStorage.CanStore(unit))
        {
            var station = stationNow ? stationNow : BuildResources.NearestStation(unit.transform.position);
            if (!station) { missing++; continue; }
            var chests = BuildResources.StorageChests(station, unit.transform.position, player).ToArray();
            int total = SquadStorage.Deposit((Humanoid)unit, chests);
            if (total <= 0) continue;
            moved += total; owners++;
        }
        // Example: three units, two depositing 10 and 5 and one with no bench, report 15 units
        // from 2 characters plus "No nearby bench: 1". The "none in a bench area" notice needs
        // missing to equal the whole unit count.
        if (moved > 0) StorageNotice(ModText.Format("Materiais guardados: {0} unidades de {1} personagem(ns).",
            moved, owners) + (missing > 0 ? ModText.Format(" Sem bancada próxima: {0}.", missing) : ""));
        else if (missing == units.Length) StorageNotice("Nenhum selecionado está na área de uma bancada acessível.");
        else StorageNotice("Nenhum material pôde ser guardado. Os baús precisam ter o mesmo item e espaço.");
    }

    /// <summary>
    /// The message is translated before display, and nothing is shown when MessageHud is absent.
    /// </summary>
    static void StorageNotice(string text)
    { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
        ModText.Get(text)); }

    void EnsureVitalStyles()
    {
        // A non-null cardText marks the styles as built. They are created lazily because GUI.skin
        // is only usable inside OnGUI.
        if (cardText != null) return;
        cardText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12,
            padding = new RectOffset(0, 0, 0, 0) };
        // Both derived styles copy cardText's alignment and padding and change only the font.
        vitalText = new GUIStyle(cardText) { fontSize = 13, fontStyle = FontStyle.Bold };
        modeText = new GUIStyle(cardText) { fontSize = 11 };
        cardText.normal.textColor = vitalText.normal.textColor = modeText.normal.textColor = Color.white;
    }

    /// <summary>Live stamina for the companion body.</summary>
    void ReadStamina(Character member, out float current, out float maximum)
    {
        // The player uses the game's own stamina.
        if (member is Player playerMember)
        { current = playerMember.GetStamina(); maximum = playerMember.GetMaxStamina(); return; }
        var actor = Individual.Of(member);
        // Companions read the plugin's per-individual stamina after Ensure prepares its data.
        actor?.Ensure();
        if (actor?.Data != null)
        { current = actor.Data.Stamina; maximum = actor.MaxStamina; return; }
        // The fallback derives the current value from the percentage. Example: 0.5 × 80 maximum
        // gives 40.
        maximum = member.GetMaxStamina(); current = member.GetStaminaPercentage() * maximum;
    }
}
