/*
 * Redirects the game's inventory window so it acts on a chosen squad member instead of the local
 * player, and reuses that window to loot a body that is lying down. When InventoryGui.Show runs,
 * Bind picks the actor. While that actor is bound, every declared InventoryGui method runs inside
 * a Scope that hands the player's private inventory and crafting-station fields to leases built
 * around the actor's values. Humanoid equip, drop and use calls aimed at the local player are
 * replayed on that actor. NativeLoot opens a disabled Container proxy over the victim's inventory
 * through ShowContainerFor, and its Tick closes the window once distance, state or the shown
 * container stop matching. Static state (Actor, Depth, scopedActor, requested and the pending
 * fields) links these steps, and Reset clears all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Player), nameof(Player.UpdateAvailablePiecesList))]
static class RefreshNativeConstructionUnlocks {
    /// <summary>
    /// Only while the native build menu is active and only for the local player, the game's own
    /// list rebuild is skipped and NativeBuildMenu.Refresh runs instead. Every other case runs the
    /// original method.
    /// </summary>
    static bool Prefix(Player __instance) {
        if (!NativeBuildMenu.Active || __instance != Player.m_localPlayer) return true;
        NativeBuildMenu.Refresh();
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetSelectedPiece), typeof(Piece))]
static class ChooseNativeRtsPiece {
    /// <summary>
    /// Runs after the Piece overload. The piece (__0) is forwarded only when the game reported a
    /// successful selection through __result.
    /// </summary>
    static void Postfix(Player __instance, Piece __0, bool __result) {
        if (__result && NativeBuildMenu.Active && __instance == Player.m_localPlayer)
            Plugin.Instance.ChooseNativeConstruction(__0);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetSelectedPiece), typeof(Vector2Int))]
static class ChooseNativeRtsPieceGrid {
    /// <summary>
    /// The grid overload returns nothing to test, so the piece the original method just selected is
    /// read back with GetSelectedPiece.
    /// </summary>
    static void Postfix(Player __instance) {
        if (NativeBuildMenu.Active && __instance == Player.m_localPlayer)
            Plugin.Instance.ChooseNativeConstruction(__instance.GetSelectedPiece());
    }
}

public static class NativeInventoryBridge {
    static readonly FieldInfo InventoryField = AccessTools.Field(typeof(Humanoid), "m_inventory");
    static readonly FieldInfo StationField = AccessTools.Field(typeof(Player), "m_currentStation");
    static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    /// <summary>
    /// Order matters: index 0 (player panel) is used by TryPlayerPanelBounds, index 1 (crafting) by
    /// TryCraftingPanelBounds, and PointerOnWindow tests all four.
    /// </summary>
    static readonly FieldInfo[] Panels = new[] {
        AccessTools.Field(typeof(InventoryGui), "m_player"),
        AccessTools.Field(typeof(InventoryGui), "m_crafting"),
        AccessTools.Field(typeof(InventoryGui), "m_info"),
        AccessTools.Field(typeof(InventoryGui), "m_container")
    };
    /// <summary>
    /// These fields cache PointerOnWindow's raycast result for one frame and one mouse position. A
    /// pointerFrame of -1 forces a fresh raycast.
    /// </summary>
    static readonly List<RaycastResult> pointerHits = new List<RaycastResult>();
    static int pointerFrame = -1;
    static PointerEventData pointerData;
    static EventSystem pointerSystem;
    static Vector2 pointerPosition;
    static bool pointerBlocked;
    static readonly FieldInfo PlayerGrid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
    /// <summary>
    /// Corner buffer reused by every ScreenBounds call. GetWorldCorners fills all four entries each
    /// time.
    /// </summary>
    static readonly Vector3[] panelCorners = new Vector3[4];
    /// <summary>
    /// Frame stamp for the TryPlayerPanelBounds cache. Bind, Close and Reset set it to -1 so the
    /// next call recomputes.
    /// </summary>
    static int panelFrame = -1;
    /// <summary>
    /// Set only for the duration of ShowFor or ShowContainerFor, so Bind prefers this actor over
    /// the pending or default owner.
    /// </summary>
    static Humanoid requested;
    /// <summary>
    /// Fixed by the outermost Scope, so Current keeps pointing at the same actor across nested
    /// calls even if Actor changes meanwhile.
    /// </summary>
    static Humanoid scopedActor;
    public static int Depth;
    public static Humanoid Actor { get; private set; }
    public static Humanoid Current => Depth > 0 ? scopedActor : Actor;
    /// <summary>
    /// True only when the actor being served is someone other than the local player. Only then is a
    /// Scope worth creating.
    /// </summary>
    public static bool NeedsScope => Plugin.Ready && Player.m_localPlayer && Current && Current != Player.m_localPlayer;

    /// <summary>
    /// Projects the rect's world corners to screen points, using no camera for overlay canvases. It
    /// then flips Y into a top-left-origin rect clamped to the screen.
    /// </summary>
    static bool ScreenBounds(RectTransform rect, out Rect bounds) {
        bounds = default;
        if (!rect || !rect.gameObject.activeInHierarchy) return false;
        var canvas = rect.GetComponentInParent<Canvas>();
        var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        rect.GetWorldCorners(panelCorners);
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var corner in panelCorners) {
            var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
            minX = Mathf.Min(minX, screen.x);
            maxX = Mathf.Max(maxX, screen.x);
            minY = Mathf.Min(minY, screen.y);
            maxY = Mathf.Max(maxY, screen.y);
        }
        // Y is flipped because screen points grow upward. For example, on a 1080-high screen,
        // corner y values 200..700 become yMin 380 and yMax 880.
        bounds = Rect.MinMaxRect(Mathf.Max(0f, minX), Mathf.Max(0f, Screen.height - maxY), Mathf.Min(Screen.width, maxX), Mathf.Min(Screen.height, Screen.height - minY));
        // Rejects rects under 80x40 pixels and any covering 90% or more of the screen in either
        // direction, so collapsed or full-screen containers never count as a panel.
        return bounds.width >= 80f && bounds.height >= 40f && bounds.width < Screen.width * .9f && bounds.height < Screen.height * .9f;
    }

    public static bool TryCraftingPanelBounds(out Rect bounds) {
        bounds = default;
        return InventoryGui.IsVisible() && InventoryGui.instance && ScreenBounds(Panels[1].GetValue(InventoryGui.instance) as RectTransform, out bounds);
    }

    public static bool TryPlayerPanelBounds(out Rect bounds) {
        bounds = default;
        if (!InventoryGui.IsVisible() || !InventoryGui.instance) return false;
        // A cache hit within the same frame returns the stored result, including a stored failure.
        if (panelFrame == Time.frameCount) {
            bounds = panelBounds;
            return panelFound;
        }
        panelFrame = Time.frameCount;
        panelFound = false;
        var gui = InventoryGui.instance;
        // If the player panel rect is rejected, the player grid's rect is tried as a fallback
        // before giving up.
        if (!ScreenBounds(Panels[0].GetValue(gui) as RectTransform, out var first)) {
            var grid = PlayerGrid.GetValue(gui) as Component;
            if (!grid || !ScreenBounds(grid.transform as RectTransform, out first)) return false;
        }
        var minX = first.xMin;
        var maxX = first.xMax;
        var maxY = first.yMax;
        // Grows the bottom edge to the lowest panel that overlaps horizontally by more than 24px
        // and whose top lies above the last 140px of the screen. With first x 100..500, a panel at
        // x 480..900 is skipped because 480 >= 476.
        foreach (var field in Panels) {
            if (!ScreenBounds(field?.GetValue(gui) as RectTransform, out var rect)) continue;
            if (rect.xMin >= maxX - 24f || rect.xMax <= minX + 24f || rect.yMin >= Screen.height - 140) continue;
            maxY = Mathf.Max(maxY, rect.yMax);
        }
        // Keeps the original top edge and stretches the height down to the lowest accepted panel.
        first.height = maxY - first.y;
        panelBounds = bounds = first;
        return panelFound = true;
    }
    static Rect panelBounds;
    static bool panelFound;

    /// <summary>
    /// True when the selected UI object holds a focused TextMeshPro or legacy InputField.
    /// </summary>
    public static bool EditingText {
        get {
            var selection = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (!selection) return false;
            var tmp = selection.GetComponent<TMP_InputField>();
            if (tmp && tmp.isFocused) return true;
            var text = selection.GetComponent<UnityEngine.UI.InputField>();
            return text && text.isFocused;
        }
    }
    /// <summary>
    /// Reports whether the mouse is over the inventory window. An item being dragged always counts
    /// as on the window. Otherwise a UI raycast hit must descend from an active panel, or, with no
    /// EventSystem, a panel rectangle must contain the mouse position.
    /// </summary>
    public static bool PointerOnWindow() {
        if (!InventoryGui.IsVisible() || !InventoryGui.instance) return false;
        if (DragItemField.GetValue(InventoryGui.instance) != null) return true;
        var current = EventSystem.current;
        var position = (Vector2) Input.mousePosition;
        if (current) {
            // A new EventSystem needs its own PointerEventData, and the frame stamp is reset so
            // the old system's result is not reused.
            if (pointerSystem != current) {
                pointerSystem = current;
                pointerData = new PointerEventData(current);
                pointerFrame = -1;
            }
            if (pointerFrame == Time.frameCount && pointerPosition == position)
                return pointerBlocked;
            pointerFrame = Time.frameCount;
            pointerPosition = position;
            pointerData.position = position;
            pointerHits.Clear();
            pointerBlocked = false;
            current.RaycastAll(pointerData, pointerHits);
            foreach (var hit in pointerHits) {
                if (!hit.gameObject) continue;
                foreach (var field in Panels) {
                    if (!(field?.GetValue(InventoryGui.instance) is RectTransform rect) || !rect.gameObject.activeInHierarchy) continue;
                    if (!hit.gameObject.transform.IsChildOf(rect)) continue;
                    pointerBlocked = true;
                    break;
                }
                if (pointerBlocked) break;
            }
            pointerHits.Clear();
            return pointerBlocked;
        }
        foreach (var field in Panels) {
            if (!(field?.GetValue(InventoryGui.instance) is RectTransform rect) || !rect.gameObject.activeInHierarchy) continue;
            if (RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a call targets the local player's body while a Scope for another actor is open.
    /// DirectVictimAction turns this off so NativeLoot's own unequips on a player victim reach that
    /// body unredirected.
    /// </summary>
    public static bool IsProxy(Humanoid body) => !NativeLoot.DirectVictimAction && Depth > 0 && Current && Current != Player.m_localPlayer && body == Player.m_localPlayer;

    /// <summary>
    /// Serves as the Show prefix: returning false stops the window from opening. Outside strategic
    /// mode it clears Actor and lets Show run unchanged. The candidate is chosen in this order:
    /// requested, then pendingActor when the same container opens within its deadline, then
    /// Plugin.Instance.InventoryOwner.
    /// </summary>
    public static bool Bind(Container container) {
        if (!Plugin.Ready || !Plugin.Strategic) { Actor = null; return true; }
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) return false;
        var candidate = requested
            ? requested
            : container && container == pendingContainer && Time.unscaledTime < pendingUntil
                ? pendingActor
                : Plugin.Instance.InventoryOwner;
        if (!candidate || candidate.IsDead()) return false;
        SquadKnowledge.Learn(candidate);
        Actor = candidate;
        panelFrame = -1;
        return true;
    }

    static Humanoid pendingActor;
    static Container pendingContainer;
    static float pendingUntil;
    /// <summary>
    /// Only the local player or a recruited SquadAgent may open containers. The actor and container
    /// are recorded for 5 unscaled seconds, so the Show reached through Interact binds this actor
    /// in Bind.
    /// </summary>
    public static bool OpenContainer(Container container, Humanoid actor) {
        if (!container || !actor || actor.IsDead() || !Player.m_localPlayer || Player.m_localPlayer.IsDead()) return false;
        var recruit = actor.GetComponent<SquadAgent>();
        if (actor != Player.m_localPlayer && recruit?.Recruited != true) return false;
        pendingActor = actor;
        pendingContainer = container;
        pendingUntil = Time.unscaledTime + 5f;
        return container.Interact(actor, false, false);
    }
    public static void ShowContainerFor(Humanoid actor, Container container) {
        requested = actor;
        // The finally clears requested even if Show throws, so later opens never inherit this
        // actor.
        try {
            InventoryGui.instance.Show(container, 0);
        } finally {
            requested = null;
        }
    }
    public static void ShowFor(Humanoid actor, int tab = 0) {
        requested = actor;
        try { InventoryGui.instance.Show(null, tab); }
        finally { requested = null; }
    }
    public static void Close() {
        // The actor's inventory is persisted through its SquadAgent before it is unbound.
        if (Actor) Actor.GetComponent<SquadAgent>()?.PersistInventory();
        Actor = null;
        panelFrame = -1;
    }
    public static void Reset() {
        NativeSplitUi.Restore();
        Close();
        requested = null;
        pendingActor = null;
        pendingContainer = null;
        pendingUntil = 0f;
        pointerData = null;
        pointerSystem = null;
        pointerHits.Clear();
        pointerFrame = -1;
        panelFrame = -1;
        panelFound = false;
    }
    /// <summary>
    /// Built around every scoped InventoryGui call. The constructor hands getter/setter delegates
    /// for the player's m_inventory and m_currentStation, together with the actor's values, to
    /// InventoryLease objects. Dispose disposes the station lease first, then the inventory lease,
    /// then lowers Depth. For the local player or a missing actor nothing is leased, so Dispose
    /// does nothing.
    /// </summary>
    public sealed class Scope : IDisposable {
        public Scope() {
            var actor = Current;
            if (!actor || !Player.m_localPlayer || actor == Player.m_localPlayer || !Plugin.Ready) return;
            owner = actor;
            var player = Player.m_localPlayer;
            var actorInventory = actor.GetInventory();
            var actorStation = StationInteraction.For(actor);
            lease = new InventoryLease<Inventory>(
                () => (Inventory) InventoryField.GetValue(player),
                value => InventoryField.SetValue(player, value), actorInventory);
            if (Depth == 0) scopedActor = owner;
            Depth++;
            // If the station lease throws, Dispose runs with lease already set, so the inventory
            // lease and Depth are unwound before the exception is rethrown.
            try {
                stationLease = new InventoryLease<CraftingStation>(
                    () => (CraftingStation) StationField.GetValue(player),
                    value => StationField.SetValue(player, value), actorStation);
            } catch {
                Dispose();
                throw;
            }
        }

        InventoryLease<Inventory> lease;
        InventoryLease<CraftingStation> stationLease;
        Humanoid owner;
        bool disposed;

        public void Dispose() {
            // Guards against a second Dispose, which would otherwise lower Depth twice.
            if (disposed) return;
            disposed = true;
            if (lease == null) return;
            // The nested finally blocks make sure Depth drops and scopedActor clears even when a
            // lease's Dispose throws.
            try {
                stationLease?.Dispose();
            } finally {
                try { lease.Dispose(); }
                finally {
                    Depth--;
                    if (Depth == 0) scopedActor = null;
                }
            }
        }
    }

    /// <summary>
    /// Cancels any craft in progress, clears the dragged item with SetupDragItem(null, null, 0) and
    /// hides the window. Hide then triggers the UnbindNativeInventory postfix.
    /// </summary>
    public static void CancelWindow() {
        if (!InventoryGui.instance) return;
        AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed").Invoke(InventoryGui.instance, null);
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(InventoryGui.instance, new object[] { null, null, 0 });
        InventoryGui.instance.Hide();
    }

    public static void Tick() {
        // Reference-null means nothing is bound. A destroyed Unity actor is not reference-null but
        // fails !Actor, so it falls through to cancel and close.
        if (object.ReferenceEquals(Actor, null)) return;
        if (!Actor || !Plugin.Ready || !Plugin.Strategic || Actor.IsDead() || !Player.m_localPlayer || Player.m_localPlayer.IsDead()) {
            CancelWindow();
            Close();
        }
    }

    /// <summary>
    /// After the stats refresh, the player's name and armor text are replaced with the bound
    /// actor's. F0 rounds the armor, so 23.6 shows as 24.
    /// </summary>
    public static void Label(InventoryGui gui) {
        if (!Actor || Actor == Player.m_localPlayer) return;
        if (AccessTools.Field(typeof(InventoryGui), "m_playerName").GetValue(gui) is TMP_Text name) name.text = Actor.m_name;
        if (AccessTools.Field(typeof(InventoryGui), "m_armor").GetValue(gui) is TMP_Text armor) armor.text = Actor.GetBodyArmor().ToString("F0");
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
static class BindNativeInventory {
    /// <summary>
    /// Runs before other Show prefixes. A false result from Bind skips Show entirely.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Container __0) => NativeInventoryBridge.Bind(__0);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
static class UnbindNativeInventory {
    static void Postfix() => NativeInventoryBridge.Close();
}

[HarmonyPatch]
static class NativeInventoryScopes {
    /// <summary>
    /// Targets every concrete, non-generic InventoryGui method that has a body and is declared on
    /// that class, so any of them can run inside a Scope.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() => typeof(InventoryGui)
        .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
        .Where(m => !m.IsAbstract && !m.ContainsGenericParameters && m.GetMethodBody() != null);

    static void Prefix(out NativeInventoryBridge.Scope __state) => __state = NativeInventoryBridge.NeedsScope ? new NativeInventoryBridge.Scope() : null;

    /// <summary>
    /// The scope is disposed whether or not the method threw, and the exception is passed on
    /// unchanged.
    /// </summary>
    static Exception Finalizer(Exception __exception, NativeInventoryBridge.Scope __state) {
        __state?.Dispose();
        return __exception;
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
static class NativeActorLabel {
    static void Postfix(InventoryGui __instance) => NativeInventoryBridge.Label(__instance);
}

[HarmonyPatch]
static class NativeActorBoolActions {
    static IEnumerable<MethodBase> TargetMethods() {
        foreach (var name in new[] { "EquipItem", "IsItemEquiped", "DropItem" })
            yield return AccessTools.Method(typeof(Humanoid), name);
    }

    /// <summary>
    /// Replays the same method on the actor with the same arguments. That nested call passes this
    /// prefix because the actor is not the local player. Only the IsItemEquiped query skips
    /// persisting.
    /// </summary>
    static bool Prefix(Humanoid __instance, MethodBase __originalMethod, object[] __args, ref bool __result) {
        if (!NativeInventoryBridge.IsProxy(__instance)) return true;
        var actor = NativeInventoryBridge.Current;
        __result = (bool) __originalMethod.Invoke(actor, __args);
        if (__originalMethod.Name != "IsItemEquiped") actor.GetComponent<SquadAgent>()?.PersistInventory();
        return false;
    }
}

[HarmonyPatch]
static class NativeActorVoidActions {
    static IEnumerable<MethodBase> TargetMethods() {
        foreach (var name in new[] { "UnequipItem", "RemoveEquipAction", "UseItem" })
            yield return AccessTools.Method(typeof(Humanoid), name);
    }

    /// <summary>
    /// Same replay as the bool actions. Every one of these calls persists the actor's inventory
    /// afterwards.
    /// </summary>
    static bool Prefix(Humanoid __instance, MethodBase __originalMethod, object[] __args) {
        if (!NativeInventoryBridge.IsProxy(__instance)) return true;
        var actor = NativeInventoryBridge.Current;
        __originalMethod.Invoke(actor, __args);
        actor.GetComponent<SquadAgent>()?.PersistInventory();
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnOpenSkills))]
static class NativeSkillsInspection {
    /// <summary>
    /// In strategic mode with an actor bound, the skills button opens Plugin's inspection for that
    /// actor instead of the player's skills panel.
    /// </summary>
    static bool Prefix() {
        if (!Plugin.Ready || !Plugin.Strategic || !NativeInventoryBridge.Actor) return true;
        Plugin.Instance.InspectSkills(NativeInventoryBridge.Actor);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
static class SquadContainerDistance {
    static readonly FieldInfo ContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    static readonly FieldInfo DistanceField = AccessTools.Field(typeof(InventoryGui), "m_autoCloseDistance");
    /// <summary>
    /// The container range is measured from the bound actor. If the actor is too far, the container
    /// closes at once. Otherwise the auto-close distance is raised to float.MaxValue, so the game's
    /// player-based check cannot close it, and the Finalizer restores it. For example, with an
    /// original range of 5 and the actor 3 away, the field becomes MaxValue during the call and
    /// then 5 again.
    /// </summary>
    static void Prefix(InventoryGui __instance, out float? __state) {
        __state = null;
        if (!Plugin.Strategic || !NativeInventoryBridge.Actor || !(ContainerField.GetValue(__instance) is Container container)) return;
        var original = (float) DistanceField.GetValue(__instance);
        var distance = Vector3.Distance(NativeInventoryBridge.Actor.transform.position, container.transform.position);
        if (distance > original) { AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(__instance, null); return; }
        __state = original;
        DistanceField.SetValue(__instance, float.MaxValue);
    }
    static Exception Finalizer(InventoryGui __instance, Exception __exception, float? __state) {
        if (__state != null) DistanceField.SetValue(__instance, __state.Value);
        return __exception;
    }
}

/// <summary>
/// Runs a loot session between one lying victim and one recipient through a proxy container,
/// keeping equipped items and saved inventories in step with moves.
/// </summary>
public static class NativeLoot {
    static readonly FieldInfo ActorInventory = AccessTools.Field(typeof(Humanoid), "m_inventory");
    static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

    static LootContainerProxy proxy;
    static Action changed;
    static bool reconciling;
    static bool witnessChecked;
    /// <summary>
    /// Items the victim had equipped when looting began. Changed unequips any of them that leave
    /// the victim's inventory.
    /// </summary>
    static ItemDrop.ItemData[] worn;

    public static BodyHealth Victim;
    public static Humanoid Recipient;
    public static Inventory Source, Destination;
    public static bool Active => Victim && proxy;

    public static bool DirectVictimAction;

    public static bool IsProxy(Container container) => container && container.GetComponent<LootContainerProxy>();
    public static Rect Bounds => default;

    /// <summary>
    /// Refuses unless the patient is lying down and does not resist. Any earlier session is
    /// cancelled and cleared first.
    /// </summary>
    public static void Open(BodyHealth patient, Humanoid actor) {
        if (!patient || !patient.LyingDown || !actor) return;
        if (patient.ResistFeignAttempt(actor, "Inventário")) return;
        if (Active) NativeInventoryBridge.CancelWindow();
        Close();
        Victim = patient;
        Recipient = actor;
        witnessChecked = false;
        Source = patient.Body.GetInventory();
        Destination = actor.GetInventory();
        worn = Source.GetAllItems().Where(i => i.m_equipped).ToArray();

        // The object starts inactive, so Container.Awake waits until LootContainerProxy is
        // attached. At SetActive(true), IsProxy already holds and the Awake patch skips it.
        var obj = new GameObject("VS_LootContainer");
        obj.SetActive(false);
        obj.transform.position = patient.transform.position;
        proxy = obj.AddComponent<LootContainerProxy>();
        proxy.Patient = patient;
        var container = obj.AddComponent<Container>();
        container.enabled = false;
        container.m_name = patient.Body.m_name;
        container.m_width = Source.GetWidth();
        container.m_height = Source.GetHeight();
        // The proxy shares the victim's own inventory object, so moves in the window edit the
        // victim's items directly.
        AccessTools.Field(typeof(Container), "m_inventory").SetValue(container, Source);
        AccessTools.Field(typeof(Container), "m_nview").SetValue(container, patient.GetComponent<ZNetView>());

        // The delegate is stored so Close can unsubscribe this exact instance from both
        // inventories.
        changed = Changed;
        Source.m_onChanged += changed;
        Destination.m_onChanged += changed;
        obj.SetActive(true);
        NativeInventoryBridge.ShowContainerFor(actor, container);
    }

    /// <summary>
    /// DirectVictimAction stops the Humanoid patches from redirecting this unequip. The previous
    /// value is restored, so nested calls keep the outer setting.
    /// </summary>
    public static void Unequip(ItemDrop.ItemData item) {
        if (!Victim || item == null || !item.m_equipped) return;
        var previous = DirectVictimAction;
        DirectVictimAction = true;
        try {
            var body = Victim.Body;
            if (body is Player player) {
                using (new InventoryLease<Inventory>(
                    () => (Inventory) ActorInventory.GetValue(player),
                    value => ActorInventory.SetValue(player, value), Source))
                    Victim.Body.UnequipItem(item, false);
            }
            else Victim.Body.UnequipItem(item, false);
        }
        finally { DirectVictimAction = previous; }
    }

    public static void UnequipAll() {
        if (Source == null) return;
        // Iterates a snapshot, because unequipping can change the inventory during the loop.
        foreach (var item in Source.GetAllItems().ToArray())
            Unequip(item);
    }

    static void Changed() {
        // The reconciling guard stops re-entry when Unequip itself fires m_onChanged.
        if (reconciling || !Victim) return;
        reconciling = true;
        try {
            if (worn != null)
                foreach (var item in worn)
                    if (!Source.ContainsItem(item)) Unequip(item);
            Victim.Body.GetComponent<SquadAgent>()?.PersistInventory();
            if (Recipient) Recipient.GetComponent<SquadAgent>()?.PersistInventory();
        }
        finally { reconciling = false; }
    }

    public static void Close() {
        if (changed != null) {
            if (Source != null) Source.m_onChanged -= changed;
            if (Destination != null) Destination.m_onChanged -= changed;
        }
        if (proxy) {
            proxy.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(proxy.gameObject);
        }
        changed = null;
        proxy = null;
        Victim = null; Recipient = null; Source = null; Destination = null; worn = null;
    }

    /// <summary>
    /// Three outcomes. With no session, stale fields are cleared. If the window no longer shows
    /// this proxy or a different actor is bound, the session ends quietly. If the recipient or
    /// victim becomes invalid or the gap exceeds 4 units, the window is cancelled too.
    /// </summary>
    public static void Tick() {
        if (!Active) { if (Victim != null) Close(); return; }
        if (!InventoryGui.IsVisible() || NativeInventoryBridge.Actor != Recipient
            || !(CurrentContainer.GetValue(InventoryGui.instance) is Container current)
            || current != proxy.GetComponent<Container>()) {
            Close();
            return;
        }
        if (!Recipient || Recipient.IsDead() || BodyHealth.Incapacitated(Recipient) || Victim.Body.IsDead()
            || !Victim.LyingDown || Vector3.Distance(Recipient.transform.position, Victim.transform.position) > 4f) {
            NativeInventoryBridge.CancelWindow();
            Close();
            return;
        }
        proxy.transform.position = Victim.transform.position;
        // The reputation effect fires once per session, on the first valid tick.
        if (!witnessChecked) {
            witnessChecked = true;
            HumanReputation.Loot(Recipient, Victim.Body, false);
        }
    }

    public static void Draw() { }

    /// <summary>
    /// Shows the victim's name as the container title, but only while the proxy is the open
    /// container.
    /// </summary>
    public static void Label(InventoryGui gui) {
        if (!Active || !(CurrentContainer.GetValue(gui) is Container current) || current != proxy.GetComponent<Container>()) return;
        if (AccessTools.Field(typeof(InventoryGui), "m_containerName").GetValue(gui) is TMP_Text name) name.text = Victim.Body.m_name;
    }
}

/// <summary>
/// Marker component that lets the Container patches recognise the loot proxy and reach its patient.
/// </summary>
public sealed class LootContainerProxy : MonoBehaviour {
    public BodyHealth Patient;
}

[HarmonyPatch(typeof(Container), "Awake")]
static class LootContainerAwake {
    /// <summary>
    /// Skips Container.Awake for the proxy, so the inventory and ZNetView set by NativeLoot.Open
    /// are kept.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Container __instance) => !NativeLoot.IsProxy(__instance);
}

[HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
static class LootContainerOwner {
    /// <summary>
    /// The proxy counts as owned only while the patient exists, is not in a fatal state and is
    /// lying down.
    /// </summary>
    static bool Prefix(Container __instance, ref bool __result) {
        if (!NativeLoot.IsProxy(__instance)) return true;
        var patient = __instance.GetComponent<LootContainerProxy>().Patient;
        __result = patient && !patient.State.Fatal && patient.LyingDown;
        return false;
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
static class LootContainerUse {
    static bool Prefix(Container __instance) => !NativeLoot.IsProxy(__instance);
}

[HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
static class LootContainerStack {
    /// <summary>
    /// Stack-all on the proxy moves matching stacks from the victim's inventory into the
    /// recipient's.
    /// </summary>
    static bool Prefix(Container __instance) {
        if (!NativeLoot.IsProxy(__instance)) return true;
        if (NativeLoot.Active) NativeLoot.Source.StackAll(NativeLoot.Destination, false);
        return false;
    }
}
