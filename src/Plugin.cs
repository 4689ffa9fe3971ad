/*
 * Implements the Alt-key labels: while Alt is held, nearby item drops, pickables and characters
 * are collected every 0.35 s by physics overlap and a character sweep, sorted by distance, trimmed
 * to AltLimit, and drawn as stacked screen boxes. A left or right click on a box then selects,
 * inspects or collects the target. UpdateAltItems fills altItems, DrawAltItems turns them into
 * altRects during Repaint, and HandleAltItemClick hit-tests those rects, so clicks always use the
 * layout from the latest repaint. The rest covers the bed context menu, self-medication
 * throttling, ranged-combat diagnostic logging and the bounds used by the construction and HUD
 * code.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimSquad;
[BepInPlugin("Rentevex", "Rentevex", "0.53.25")]
public sealed partial class Plugin : BaseUnityPlugin
{
    public static Plugin Instance;
    public static GameObject HumanPrefab;
    public static bool Strategic;
    public ConfigEntry<int> Price;
    public ConfigEntry<bool> Encounters;
    public ConfigEntry<float> AltRadius, EncounterInterval, EncounterRespawnDelay, CombatInterval;
    public ConfigEntry<int> AltLimit;
    public ConfigEntry<bool> SyncPace, KeepSquadAreas;
    ConfigEntry<KeyCode> toggle;
    ConfigEntry<bool> startInSquad;
    Harmony harmony;
    Character selected, inspected;
    Vector3 center;
    float yaw;
    Navigation playerNav;
    Orders playerOrders;
    Player player;
    int encounterOrigin;
    PrisonBed contextPrison;
    string regionalTooltip;
    bool dragging, awaitingSurvivor, sessionAttached, strategyInitialized;
    bool dragAdditive, skillsOpen;
    Vector2 dragStart, rosterScroll;
    Rect bar, inventoryRect;
    GUIStyle nameStyle;
    Character rosterPlayer;
    float altScan;
    bool altClick;
    UnityEngine.Sprite merchantCoinIcon;
    float survivorMedicineScan;
    Skills cachedPanelSkills;
    string cachedSkillLanguage;
    float nextPanelSkillRefresh;
    Vector2 skillScroll;
    GUIStyle factionNameStyle, characterNameStyle, effectTitleStyle;
    GUIStyle characterBodyStyle, effectChipStyle, compactStatStyle;
    GUIStyle characterValueStyle, characterSectionStyle, characterStatusStyle;
    string characterHover;
    Character lastCharacterPanelSubject;
    bool constructionOpen, buildValid;
    Piece buildChoice;
    PieceTable buildTable;
    float buildRefresh;
    Vector3 buildResourcePoint;
    Character buildPreferred;
    bool buildHasPoint;
    Player buildPlayer;
    MiningPitPlan pitPlan;
    float demolitionErrorAfter;
    Piece repairTarget;
    float repairRefresh;
    bool factionsOpen;
    Vector2 factionsScroll;
    GUIStyle factionTitle, factionText, factionMuted, factionHeading;
    Vector3 houseAnchor;
    Rect hudRoster, hudModes, hudShortcuts;
    GUIStyle hudButton, hudCaption, hudCardButton;
    const float HudHeight = 225f;
    static Texture2D[] paceIcons;
    (float clear, float scale, int roster, int cards, int top, int left) hudLayoutInputs = (-1f, -1f, -1, -1, -1, -1);
    Sprite hudBackground; InventoryGui hudBackgroundOwner;
    bool hudHelpOpen;
    GUIStyle infoSmall, infoName, infoNumbers, infoCost, infoValue, infoStat;
    long deathWorld;
    Player mapPlayer; string mapKey; float mapTimer;
    Sprite squadMapIcon, cameraMapIcon;
    Image smallCameraMarker, largeCameraMarker;
    GUIStyle cardText, vitalText, modeText;
    GameObject tooltipCached;
    TMPro.TMP_Text[] tooltipLabels;
    GUIStyle tooltipTitle, tooltipBody;
    CanvasGroup tooltipHidden;
    float tooltipPreviousAlpha;
    Character lastRosterClick;
    float lastRosterClickTime;
    Hud stealthIconHud;
    CharacterJobs survivorJobs;
    Character survivorThreat;
    bool survivorFighting;
    float survivorScan;
    Vector3 survivorBattleOrigin;
    Character cameraFollowTarget;
    Character hoveredWorld;
    CraftingStation editedBase;
    string editedBaseName;
    bool basesOpen, markingBase;
    Vector2 basesScroll;
    GUIStyle worldMessageStyle;
    BodyHealth contextTarget, rightTarget;
    Bed contextBed;
    Rect contextRect;
    float rightBegan;
    bool rightPending, confirmDefeat;
    GUIStyle healthBarLabel;
    FejdStartup versionMenu;
    float nextVersionMenuSearch;
    GUIStyle versionMenuStyle;
    string versionMenuText;
    GameObject prefabRoot;
    /// <summary>
    /// Requires window focus, so an Alt press that moves focus to another window does not bring up
    /// labels.
    /// </summary>
    bool AltHeld => Application.isFocused
        && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
    /// <summary>
    /// Scan and click range are measured from the selected squad member when there is one,
    /// otherwise from the camera center.
    /// </summary>
    Vector3 AltOrigin => IsSquad(selected) ? selected.transform.position : center;
    static Vector3 AltPosition(Component target) =>
        target is Character c ? CharacterAnchor.Head(c) + Vector3.up * 0.3f
        : target.transform.position + Vector3.up * 0.3f;
    /// <summary>
    /// Targets for which this is true are rejected by the scan, the drawing and the click handler,
    /// so they never get an Alt label.
    /// </summary>
    bool HasPersistentName(Component target) => target is Character c
        && (IsSquad(c) || IsInspectedExternal(c));
    /// <summary>
    /// altClick is only released once no mouse button is held, so a press that began on a label
    /// keeps being swallowed; altScan = 0 forces an immediate rescan on the next Alt press.
    /// </summary>
    void ClearAltLabels()
    {
        altItems.Clear();
        altRects.Clear();
        altScan = 0f;
        if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1)) altClick = false;
    }
    /// <summary>
    /// Inactive objects fail; drops need a positive stack, pickables are read through reflected
    /// picked flags, characters must be alive, and any other component type returns false.
    /// </summary>
    static bool Available(Component component)
    {
        if (component == null || !component.gameObject.activeInHierarchy) return false;
        if (component is ItemDrop item) return item.m_itemData != null && item.m_itemData.m_stack > 0;
        if (component is Pickable) return !(bool)Picked.GetValue(component);
        if (component is PickableItem) return !(bool)PickedItem.GetValue(component);
        return component is Character character && !character.IsDead();
    }
    void UpdateAltItems()
    {
        if (!AltHeld)
        {
            ClearAltLabels();
            return;
        }
        // Unscaled time keeps the 0.35 s throttle running even when Time.timeScale is zero.
        if (Time.unscaledTime < altScan) return;
        altScan = Time.unscaledTime + 0.35f;
        altItems.Clear();
        altSeen.Clear();
        Camera camera = Camera.main;
        if (camera == null) return;
        Vector3 origin = AltOrigin;
        float radius = AltRadius.Value;
        // OverlapSphereNonAlloc returns at most the buffer's length, so querying the item layer
        // alone first keeps drops from being crowded out by the colliders of the broader second
        // query.
        int count = Physics.OverlapSphereNonAlloc(origin, radius, altBuffer,
            LayerMask.GetMask("item"), QueryTriggerInteraction.Collide);
        AddAltHits(count, origin, radius, camera);
        int mask = ~LayerMask.GetMask("terrain", "water", "UI", "character_ghost", "vehicle");
        count = Physics.OverlapSphereNonAlloc(origin, radius, altBuffer, mask, QueryTriggerInteraction.Collide);
        AddAltHits(count, origin, radius, camera);
        // Characters are added by distance directly, without a collider hit; altSeen drops any
        // already found by the overlap passes.
        foreach (Character character in Character.GetAllCharacters())
            if (character != null && (character.transform.position - origin).sqrMagnitude <= radius * radius)
                AddAltTarget(character, origin, radius, camera);
        // Ascending squared distance, then trimmed: with AltLimit 5 and 8 hits, RemoveRange(5, 3)
        // keeps the five nearest.
        altItems.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        if (altItems.Count > AltLimit.Value) altItems.RemoveRange(AltLimit.Value, altItems.Count - AltLimit.Value);
        // Drops get their localized name plus " ×N" only for stacks above one, e.g. a stack of 3
        // gives "Name ×3"; a target of any other type keeps no text and DrawAltItems skips it.
        foreach (AltItem altItem in altItems)
            if (altItem.Target is ItemDrop drop)
                altItem.Text = Localization.instance.Localize(drop.m_itemData.m_shared.m_name) +
                    (drop.m_itemData.m_stack > 1 ? " ×" + drop.m_itemData.m_stack : "");
            else if (altItem.Target is Pickable pickable)
                altItem.Text = Localization.instance.Localize(pickable.GetHoverName());
            else if (altItem.Target is PickableItem pickableItem)
                altItem.Text = Localization.instance.Localize(pickableItem.GetHoverName());
            else if (altItem.Target is Character character)
                altItem.Text = character is Player visiblePlayer
                    ? visiblePlayer.GetPlayerName()
                    : Localization.instance.Localize(character.m_name);
    }
    /// <summary>
    /// Each collider resolves to the first ItemDrop, Pickable or PickableItem in its parents, in
    /// that order, and otherwise to DownedBodyProxy.Resolve; a null result is discarded by
    /// AddAltTarget.
    /// </summary>
    void AddAltHits(int count, Vector3 origin, float radius, Camera camera)
    {
        for (int i = 0; i < count; i++)
        {
            Collider collider = altBuffer[i];
            if (collider == null) continue;
            Component target = collider.GetComponentInParent<ItemDrop>();
            if (target == null) target = collider.GetComponentInParent<Pickable>();
            if (target == null) target = collider.GetComponentInParent<PickableItem>();
            if (target == null) target = DownedBodyProxy.Resolve(collider);
            AddAltTarget(target, origin, radius, camera);
        }
    }
    void AddAltTarget(Component target, Vector3 origin, float radius, Camera camera)
    {
        // altSeen.Add runs before the eligibility test, so a target rejected here stays marked for
        // the rest of this scan and is not retried by a later pass.
        if (target == null || HasPersistentName(target) || !altSeen.Add(target)) return;
        float distanceSqr = (target.transform.position - origin).sqrMagnitude;
        Vector3 viewport = camera.WorldToViewportPoint(AltPosition(target));
        if (!HighlightPolicy.Eligible(distanceSqr, radius, viewport.x, viewport.y, viewport.z) || !Available(target)) return;
        altItems.Add(new AltItem { Target = target, Distance = distanceSqr });
    }
    /// <summary>
    /// Returns true when the click was consumed. After a label click the altClick latch keeps
    /// returning true until both buttons are up, so the same press is not handled elsewhere.
    /// </summary>
    bool HandleAltItemClick()
    {
        if (altClick)
        {
            if (!Input.GetMouseButton(0) && !Input.GetMouseButton(1)) altClick = false;
            return true;
        }
        if (!AltHeld || (!Input.GetMouseButtonDown(0)
            && !Input.GetMouseButtonDown(1)) || PointerOnHud()) return false;
        // Input.mousePosition counts y from the bottom, GUI rects from the top, so y is flipped
        // before the hit test.
        Vector2 mouse = new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        // The last matching rect was drawn last, so it is the one visually on top.
        AltItem item = altRects.LastOrDefault(v => v.Rect.Contains(mouse) && Available(v.Target)
            && !HasPersistentName(v.Target));
        if (item == null) return false;
        altClick = true;
        if (item.Target is Character character)
        {
            // Characters are selected or inspected without any range check.
            if (IsSquad(character)) SelectOne(character);
            else Inspect(character);
            return true;
        }
        if (!IsSquad(selected))
        {
            WorldNotice("Selecione um membro do esquadrão para coletar.",
                position: item.Target.transform.position + Vector3.up);
            return true;
        }
        // Labels can be up to 0.35 s stale and the selection may have moved, so range is
        // rechecked; an out-of-range click is still consumed without feedback.
        if ((item.Target.transform.position - AltOrigin).sqrMagnitude > AltRadius.Value * AltRadius.Value)
            return true;
        // The player collects through playerOrders; other members through their SquadAgent.
        if (selected == player) playerOrders.Collect(item.Target);
        else selected.GetComponent<SquadAgent>().Collect(item.Target);
        return true;
    }
    /// <summary>
    /// x goes into the high 32 bits; casting y to uint keeps a negative y from sign-extending over
    /// them, e.g. y = -1 contributes 0xFFFFFFFF only in the low half.
    /// </summary>
    static long AltCell(int x, int y) => ((long)x << 32) ^ (uint)y;
    /// <summary>
    /// Labels reserve cells of a 96×23 pixel grid. All cells are checked before any is added, so a
    /// failed attempt reserves nothing; e.g. x 100–180, y 50–71 covers column 1, rows 2 and 3.
    /// </summary>
    bool ReserveAltRect(Rect rect)
    {
        int left = Mathf.FloorToInt(rect.xMin / 96f), right = Mathf.FloorToInt(rect.xMax / 96f);
        int top = Mathf.FloorToInt(rect.yMin / 23f), bottom = Mathf.FloorToInt(rect.yMax / 23f);
        for (int x = left; x <= right; x++) for (int y = top; y <= bottom; y++)
                if (altCells.Contains(AltCell(x, y))) return false;
        for (int x = left; x <= right; x++) for (int y = top; y <= bottom; y++) altCells.Add(AltCell(x, y));
        return true;
    }
    void DrawAltItems()
    {
        // Layout runs only on Repaint, and altRects/altCells are rebuilt each time, so click
        // targets always match what was last drawn.
        if (Event.current.type != EventType.Repaint) return;
        altRects.Clear();
        altCells.Clear();
        if (!AltHeld || Blocked) return;
        Camera camera = Camera.main;
        if (camera == null) return;
        Vector3 origin = AltOrigin;
        float radius = AltRadius.Value;
        Color oldColor = GUI.color, oldBackground = GUI.backgroundColor;
        GUI.backgroundColor = Color.black;
        foreach (AltItem item in altItems)
        {
            // Each item is rechecked because the list may be up to 0.35 s old.
            if (item.Target == null || HasPersistentName(item.Target)
                || (item.Target.transform.position - origin).sqrMagnitude > radius * radius
                || !Available(item.Target) || string.IsNullOrEmpty(item.Text)) continue;
            // WorldToScreenPoint measures y from the bottom, so points behind the camera,
            // off-screen or in the lowest 148 pixels get no label.
            Vector3 screen = camera.WorldToScreenPoint(AltPosition(item.Target)); if (screen.z <= 0f
                || screen.x < 0f || screen.x > Screen.width
                || screen.y < 148f || screen.y > Screen.height) continue;
            Character merchantTarget = item.Target as Character;
            bool merchant = merchantTarget != null && BaseMarket.Merchant(merchantTarget);
            // Text width plus 14 px padding, plus 20 px for the merchant coin, clamped to 80–260
            // px.
            float width = Mathf.Clamp(GUI.skin.box.CalcSize(
                new GUIContent(item.Text)).x + 14f + (merchant ? 20 : 0), 80f, 260f);
            // Centered over the point and 20 px above it in GUI coordinates, clamped inside the
            // screen with y at most Screen.height - 172.
            Rect preferred = new(Mathf.Clamp(screen.x - width / 2f, 4f, Screen.width - width - 4f),
                Mathf.Clamp(Screen.height - screen.y - 20f, 4f, Screen.height - 172), width, 21f), rect = preferred;
            bool visible = false;
            // On collision the label moves up one 23 px row, at most 10 times; e.g. from y = 300
            // it tries 277, 254 and so on, stopping early once y drops below 4.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                if (rect.y < 4f) break;
                if (ReserveAltRect(rect)) { visible = true; break; }
                rect.y -= 23f;
            }
            // A label that found no free cells or that would overlap the health or squad HUD is
            // not drawn and cannot be clicked.
            if (!visible || rect.Overlaps(HealthHudBounds()) || SquadHudOverlaps(rect)) continue;
            item.Rect = rect;
            altRects.Add(item);
            GUI.color = rect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y))
                ? Color.cyan : Color.yellow;
            // Merchants get an empty box with the text shifted 24 px right, and the coin is drawn
            // with GUI.color white so the hover tint does not color it.
            if (merchant)
            {
                GUI.Box(rect, "");
                GUI.Label(new Rect(rect.x + 24f, rect.y, rect.width - 26f, rect.height), item.Text);
                GUI.color = Color.white;
                DrawMerchantCoin(new Rect(rect.x + 4f, rect.y + 2f, 17f, 17f));
            }
            else GUI.Box(rect, item.Text);
        }
        // GUI.color and backgroundColor are global IMGUI state, so they are restored for later
        // drawing.
        GUI.color = oldColor;
        GUI.backgroundColor = oldBackground;
    }
    void DrawMerchantCoin(Rect rect)
    {
        // The coin sprite is cached on first success; while ObjectDB or the prefab is unavailable
        // the lookup is retried on each call.
        if (!merchantCoinIcon && ObjectDB.instance)
            merchantCoinIcon = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
        if (!merchantCoinIcon) return;
        Texture2D texture = merchantCoinIcon.texture;
        Rect source = merchantCoinIcon.textureRect;
        // The sprite may sit inside a larger texture, so its pixel rect becomes normalized UVs;
        // e.g. x 64 and width 32 in a 256 px texture give u 0.25 and width 0.125.
        GUI.DrawTextureWithTexCoords(rect, texture, new Rect(source.x / texture.width,
            source.y / texture.height, source.width / texture.width, source.height / texture.height));
    }
    /// <summary>
    /// Tries at most once per 2 s of game time, and never while the player has active orders or
    /// navigation.
    /// </summary>
    bool TrySurvivorMedicine()
    {
        if (Time.time < survivorMedicineScan) return false;
        survivorMedicineScan = Time.time + 2f;
        if (playerOrders.Active || playerNav.Active) return false;
        return AutomaticMedicine.TrySelf(player);
    }
    /// <summary>
    /// Needs contextBed set. A null actor or an occupied bed only produces a notice; otherwise the
    /// actor's current work is cancelled before a reused or newly added MedicalTask starts the bed
    /// task.
    /// </summary>
    void StartBedTask(Humanoid actor, bool self)
    {
        if (!actor)
        {
            WorldNotice(self ? ModText.Get("Selecione um personagem consciente para deitar.")
                : ModText.Get("Selecione quem está carregando um paciente."),
                position: contextBed.transform.position + Vector3.up * 1.5f);
            return;
        }
        BodyHealth occupied = BodyHealth.BedOccupant(contextBed);
        if (occupied)
        {
            // The "already resting" message is used only when the occupant is this actor and the
            // actor is lying down itself.
            WorldNotice(occupied.Body == actor && self
                ? ModText.Get("Já estou descansando nesta cama.")
                : ModText.Get("A cama já está ocupada."), source: actor);
            return;
        }
        BodyHealth.WakeForCommand(actor);
        if (actor == player) { ClearSurvivorCombat(player); playerOrders.Cancel(); }
        else actor.GetComponent<SquadAgent>()?.Stop();
        MedicalTask task = actor.GetComponent<MedicalTask>();
        if (!task) task = actor.gameObject.AddComponent<MedicalTask>();
        task.BeginBed(actor, contextBed, self);
    }
    void DrawBedMenu()
    {
        // Prison beds use their own menu.
        if (contextBed.GetComponent<PrisonBed>())
        {
            DrawPrisonMenu();
            return;
        }
        GUILayout.BeginArea(contextRect, GUI.skin.box);
        GUILayout.Label("Cama — repouso");
        BodyHealth occupied = BodyHealth.BedOccupant(contextBed);
        if (occupied) GUILayout.Label(ModText.Get("Ocupante: ") + Name(occupied.Body));
        if (GUILayout.Button(ModText.Get("Deitar"), GUILayout.Height(28f)))
        {
            // Nearest command unit that is conscious or playing dead and is not carrying anyone;
            // if that unit is not a Humanoid the cast yields null and StartBedTask shows the
            // selection notice.
            Humanoid actor = CommandUnits().Where(c => !BodyHealth.Incapacitated(c)
                || BodyHealth.Of(c)?.PlayingDead == true)
                .Where(c => BodyHealth.Of(c)?.Passenger == null)
                .OrderBy(c => (c.transform.position - contextBed.transform.position).sqrMagnitude)
                .FirstOrDefault() as Humanoid;
            StartBedTask(actor, true);
            // Clearing contextBed closes the menu after any action.
            contextBed = null;
        }
        else if (GUILayout.Button(ModText.Get("Colocar personagem carregado"), GUILayout.Height(28f)))
        {
            // Nearest conscious command unit that is carrying a passenger.
            Humanoid actor = CommandUnits().Where(c => !BodyHealth.Incapacitated(c)
                && BodyHealth.Of(c)?.Passenger)
                .OrderBy(c => (c.transform.position - contextBed.transform.position).sqrMagnitude)
                .FirstOrDefault() as Humanoid;
            StartBedTask(actor, false);
            contextBed = null;
        }
        else if (occupied && occupied.SquadControlled && GUILayout.Button(ModText.Get("Levantar"), GUILayout.Height(28f)))
        {
            WorldNotice(occupied.GetOutOfBed() ? ModText.Get("Vou me levantar.")
                : ModText.Get("Ainda está incapacitado; é necessário carregá-lo."), occupied.Body);
            contextBed = null;
        }
        else if (GUILayout.Button(ModText.Get("Fechar"), GUILayout.Height(25f))) contextBed = null;
        GUILayout.EndArea();
    }
    public void MedicalLog(string value) => Logger.LogWarning(value);
    public void RangedStateNotice(Humanoid body, Character enemy, ItemDrop.ItemData weapon, string status, string obstacle)
    {
        // The native attack in progress is read through reflection on Humanoid's private
        // m_currentAttack field.
        Attack attack = AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(body) as Attack;
        ItemDrop.ItemData ammo = body.GetAmmoItem();
        Logger.LogWarning("Diagnóstico de tiro: " + body.m_name
            + "; estado=" + status
            + "; alvo=" + (enemy ? enemy.m_name : "nenhum")
            + "; distância=" + (enemy ? Vector3.Distance(body.transform.position,
                enemy.transform.position).ToString("F1") : "—")
            + "; arma=" + (weapon?.m_shared?.m_name ?? "nenhuma")
            + "; durabilidade=" + (weapon?.m_durability ?? 0f).ToString("F1")
            + "; munição=" + (ammo?.m_shared?.m_name ?? "nenhuma") + " x" + (ammo?.m_stack ?? 0)
            + "; estamina=" + ((body as Player)?.GetStamina() ?? Individual.Of(body)?.Data?.Stamina ?? 0f).ToString("F1")
            + "; ataqueNativo=" + (attack != null && !attack.IsDone())
            + "; obstáculo=" + obstacle);
    }
    public void RangedNotice(Humanoid body, ItemDrop.ItemData weapon, float draw)
    {
        Logger.LogWarning("Disparo aguardando liberação nativa: " + body.m_name
            + "; arma=" + weapon.m_shared.m_name + "; puxada=" + draw.ToString("F2")
            + "; animaçãoAtaque=" + body.InAttack()
            + "; ação=" + body.InMinorAction() + "; movimento=" + body.CanMove()
            + "; esquiva=" + body.InDodge() + "; atordoado=" + body.IsStaggering()
            + "; estamina=" + ((body as Player)?.GetStamina() ?? Individual.Of(body)?.Data?.Stamina ?? 0f).ToString("F1")
            + "; munição=" + (body.GetAmmoItem()?.m_shared?.m_name ?? "nenhuma"));
    }
    /// <summary>
    /// Distance from the screen bottom to the higher of the two HUD tops plus a 12 px margin; e.g.
    /// height 1080 with tops at 900 and 855 gives 1080 - 855 + 12 = 237.
    /// </summary>
    public float BuildHudClearance =>
        Screen.height - Mathf.Min(HealthHudBounds().y, SquadHudBounds().y) + 12f;
    /// <summary>
    /// Rounds up and clamps at zero, formatted m:ss; 61.2 s gives "1:02", a negative value gives
    /// "0:00".
    /// </summary>
    static string Duration(float seconds)
    {
        int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return (total / 60) + ":" + (total % 60).ToString("00");
    }
    void DrawCharacterFood(Character c)
    {
        if (!HumanHunger.Managed(c)) return;
        float value = HumanHunger.Factor(c);
        // Only shown when the hunger factor is below 0.999; e.g. 0.734 reads as 73%.
        if (value >= 0.999f) return;
        Color old = GUI.color;
        GUI.color = new Color(1f, 0.75f, 0.4f);
        GUILayout.Label(ModText.Get("Desnutrição • desempenho ") + (value * 100f).ToString("F0") + "%", characterBodyStyle);
        GUI.color = old;
    }
    public void GraveLog(string message, bool error = false)
    {
        if (error) Logger.LogError(message);
        else Logger.LogInfo(message);
    }
    /// <summary>
    /// The selected squad member when there is one, otherwise the player.
    /// </summary>
    public Character StatusOwner => IsSquad(selected) ? selected : player;
    public bool ConstructionActive => constructionOpen && Ready && Strategic;
    /// <summary>
    /// Keeps 8 px side margins with a width of at most 390 px, and is taller (320 px) while the
    /// mining pit tool is chosen.
    /// </summary>
    Rect ConstructionBounds() =>
        new(8f, 34f, Mathf.Min(390, Screen.width - 16),
            MiningPit.IsTool(buildChoice) ? 320 : 240);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the fallback rectangle counts only while the native
    /// build menu is hidden.
    /// </summary>
    bool ConstructionPointer() => constructionOpen && (NativeBuildMenu.PointerOn()
        || !NativeBuildMenu.Visible
        && ConstructionBounds().Contains(new Vector2(Input.mousePosition.x,
            Screen.height - Input.mousePosition.y)));
    public void ConstructionLog(string text) => Logger.LogWarning(text);
    void RefreshBuildCatalog()
    {
        NativeBuildMenu.Refresh();
        ClearBuildUiStocks();
    }
}
