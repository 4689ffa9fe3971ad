/*
 * Lets crafting draw on nearby chests, keeps the death overlay hidden while recruits live, adds a
 * terrain-levelling console command, names work-base stations, and adjusts hints, map, input and
 * status messages in strategic mode. Crafting works through a per-thread CraftingStock that a
 * scope prefix opens before the crafting UI and crafting methods run and that a finalizer closes
 * afterwards. While it is open, the CountItems postfix adds chest totals, the GetFirstRequiredItem
 * prefix searches a merged inventory, and transpiled RemoveItem calls take from chests. Death
 * overlay hiding starts on the local player's death and is re-checked after each black-screen
 * update. Notices track per-character state so messages appear only when a condition begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimSquad;

// Pools the crafter's inventory with nearby chests while a crafting action runs.
public sealed class CraftingStock : IDisposable
{
    /// <summary>
    /// The stock active on this thread. Only a constructor that finishes sets it, and only that
    /// same instance clears it, so an inner scope opened while one is active changes nothing.
    /// </summary>
    [ThreadStatic]
    public static CraftingStock Current;
    /// <summary>
    /// True while a native count or lookup runs on a source, so the CountItems postfix does not add
    /// chest totals a second time from inside its own counting.
    /// </summary>
    [ThreadStatic]
    private static bool counting;
    /// <summary>
    /// Set only when the constructor got to the end, so an early-exited instance's Dispose leaves
    /// Current alone.
    /// </summary>
    private readonly bool owns;
    public readonly Inventory ActorInventory;
    private Inventory lookup;
    /// <summary>
    /// Actor inventory first, then chests with no duplicates; this order decides which source gives
    /// up items first.
    /// </summary>
    private readonly List<Inventory> sources = new List<Inventory>();

    /// <summary>
    /// With an interaction point, the chests come from around that point and no station is needed;
    /// otherwise the actor must be within use distance of a station.
    /// </summary>
    public CraftingStock(Humanoid interactionActor = null, Vector3? interactionPoint = null)
    {
        // Returning here leaves owns false and Current untouched, so the matching Dispose has no
        // effect.
        if (Current != null || !Plugin.Ready || !Plugin.Strategic) return;
        Player local = Player.m_localPlayer;
        // The actor is the explicit one, else the current native inventory bridge actor, else the
        // local player; Unity's object truth test treats destroyed objects as absent.
        Humanoid actor = interactionActor ? interactionActor : NativeInventoryBridge.Current ? NativeInventoryBridge.Current : local;
        // An actor other than the local player counts only when its SquadAgent is recruited.
        if (!actor || actor.IsDead() || (actor != local && actor.GetComponent<SquadAgent>()?.Recruited != true)) return;
        CraftingStation station = actor == local ? local.GetCurrentCraftingStation() : StationInteraction.For(actor);
        if (!interactionPoint.HasValue)
        {
            if (!station || !station.InUseDistance(actor)) return;
        }
        // Prefers the inventory owned by the actor's BodyHealth and falls back to the character's
        // own inventory.
        ActorInventory = BodyHealth.Of(actor)?.OwnedInventory ?? actor.GetInventory();
        sources.Add(ActorInventory);
        foreach (Inventory chest in interactionPoint.HasValue ? BuildResources.InteractionChests(interactionPoint.Value, local) : BuildResources.CraftingChests(station, local))
        {
            if (!sources.Contains(chest)) sources.Add(chest);
        }
        // Published only after sources are complete, so patches never see a half-built stock.
        Current = this;
        owns = true;
    }

    public void Dispose()
    {
        if (owns && Current == this) Current = null;
    }

    /// <summary>
    /// Saves and restores the previous flag instead of clearing it, so a nested call leaves an
    /// outer count still guarded.
    /// </summary>
    private static int NativeCount(Inventory inventory, string name, int quality, bool worldLevel)
    {
        bool previous = counting;
        counting = true;
        try
        {
            return inventory.CountItems(name, quality, worldLevel);
        }
        finally
        {
            counting = previous;
        }
    }

    /// <summary>
    /// Adds every other source's count to the native result, only for the actor's inventory.
    /// Example: actor holds 3 wood and one chest 10, so the native 3 becomes 13.
    /// </summary>
    public static void Count(Inventory inventory, string name, int quality, bool worldLevel, ref int result)
    {
        CraftingStock stock = Current;
        if (counting || stock == null || inventory != stock.ActorInventory) return;
        foreach (Inventory source in stock.sources)
        {
            if (source != inventory) result += NativeCount(source, name, quality, worldLevel);
        }
    }

    /// <summary>
    /// Fills a result only when the native search found nothing; the first other source with a
    /// match wins.
    /// </summary>
    public static void Find(Inventory inventory, string name, int quality, bool worldLevel, ref ItemDrop.ItemData result)
    {
        CraftingStock stock = Current;
        if (result != null || counting || stock == null || inventory != stock.ActorInventory) return;
        counting = true;
        try
        {
            foreach (Inventory source in stock.sources)
            {
                if (source == inventory) continue;
                result = source.GetItem(name, quality, worldLevel);
                if (result != null) return;
            }
        }
        finally
        {
            counting = false;
        }
    }

    public static bool RemoveOne(Inventory inventory, ItemDrop.ItemData item) => RemoveExact(inventory, item, 1);

    /// <summary>
    /// Removes from the first source holding that exact item, actor inventory first; returns false
    /// if no source has it. Outside a scope, or for another inventory, it is the plain removal.
    /// </summary>
    public static bool RemoveExact(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        CraftingStock stock = Current;
        if (stock == null || inventory != stock.ActorInventory) return inventory.RemoveItem(item, amount);
        foreach (Inventory source in stock.sources)
        {
            if (source.ContainsItem(item)) return source.RemoveItem(item, amount);
        }
        return false;
    }

    /// <summary>
    /// Built once per scope from the item lists of all sources in order, so it reflects the
    /// contents at the first call.
    /// </summary>
    public Inventory Lookup()
    {
        if (lookup == null)
        {
            lookup = new Inventory("VS_CraftingLookup", null, 1, 1);
            foreach (Inventory source in sources) lookup.GetAllItems().AddRange(source.GetAllItems());
        }
        return lookup;
    }

    /// <summary>
    /// Takes the patched RemoveItem's place: the instance becomes the first argument. It drains
    /// sources in order. Example: need 5, actor has 3, chest has 10, so 3 are taken from the actor
    /// and 2 from the chest.
    /// </summary>
    public static void Remove(Inventory inventory, string name, int amount, int quality, bool worldLevel)
    {
        CraftingStock stock = Current;
        if (stock == null || inventory != stock.ActorInventory)
        {
            inventory.RemoveItem(name, amount, quality, worldLevel);
            return;
        }
        int remaining = amount;
        foreach (Inventory source in stock.sources)
        {
            int take = Math.Min(remaining, NativeCount(source, name, quality, worldLevel));
            if (take > 0)
            {
                source.RemoveItem(name, take, quality, worldLevel);
                remaining -= take;
            }
            if (remaining <= 0) break;
        }
        // Reached when all sources together held fewer than the amount asked for.
        if (remaining > 0) throw new InvalidOperationException("Os materiais disponíveis mudaram durante a fabricação.");
    }
}

/// <summary>
/// Opens a crafting scope around each target method. The finalizer runs even when the method
/// throws, so Current cannot outlive the call.
/// </summary>
[HarmonyPatch]
internal static class CraftingMaterialScopes
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "UpdateCraftingPanel", "UpdateRecipeList", "SetupRequirement", "OnCraftPressed", "DoCrafting" })
            yield return AccessTools.Method(typeof(InventoryGui), name);
        // Only the HaveRequirements overload taking a Recipe, a bool and two ints is wrapped.
        yield return AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
    }

    private static void Prefix(out CraftingStock __state)
    {
        __state = new CraftingStock(null, null);
    }

    /// <summary>
    /// Returning the incoming exception lets it propagate unchanged after the scope is closed.
    /// </summary>
    private static Exception Finalizer(Exception __exception, CraftingStock __state)
    {
        __state?.Dispose();
        return __exception;
    }
}

[HarmonyPatch(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) })]
internal static class CraftingMaterialCount
{
    private static void Postfix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
    {
        CraftingStock.Count(__instance, __0, __1, __2, ref __result);
    }
}

/// <summary>
/// Replaces the actor inventory with the merged lookup, so alternative ingredients stored in chests
/// can be chosen.
/// </summary>
[HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
internal static class CraftingAlternativeIngredient
{
    private static void Prefix(ref Inventory __0)
    {
        CraftingStock stock = CraftingStock.Current;
        if (stock != null && __0 == stock.ActorInventory) __0 = stock.Lookup();
    }
}

[HarmonyPatch]
internal static class CraftingMaterialConsumption
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Player), "ConsumeResources");
        yield return AccessTools.Method(typeof(InventoryGui), "DoCrafting");
    }

    /// <summary>
    /// Rewrites each call to Inventory.RemoveItem(string, int, int, bool) into a static call to
    /// CraftingStock.Remove. The receiver already on the stack becomes Remove's first argument, so
    /// no other instruction changes.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo remove = AccessTools.Method(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
        MethodInfo shared = AccessTools.Method(typeof(CraftingStock), "Remove");
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(remove))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = shared;
            }
            yield return instruction;
        }
    }
}

// Keeps the loading/death overlay hidden while recruited squad members are still alive.
public static class SquadDeathScreen
{
    /// <summary>
    /// The screen whose CanvasGroup flags were overridden; blocks and interactable hold its
    /// original values for Restore.
    /// </summary>
    private static CanvasGroup hidden;
    private static bool blocks;
    private static bool interactable;
    private static bool deathSequence;
    /// <summary>
    /// Original enabled state of each hidden graphic, recorded once per graphic.
    /// </summary>
    private static readonly Dictionary<Graphic, bool> graphics = new Dictionary<Graphic, bool>();

    /// <summary>
    /// The sequence starts only in strategic mode, so Update does nothing for ordinary deaths.
    /// </summary>
    public static void Begin()
    {
        deathSequence = Plugin.Strategic;
    }

    /// <summary>
    /// Puts back graphics and flags that were changed. With reset false the sequence stays active,
    /// so Update can hide the overlay again later.
    /// </summary>
    public static void Restore(bool reset = true)
    {
        foreach (KeyValuePair<Graphic, bool> entry in graphics)
        {
            if (entry.Key) entry.Key.enabled = entry.Value;
        }
        graphics.Clear();
        if (hidden)
        {
            hidden.blocksRaycasts = blocks;
            hidden.interactable = interactable;
        }
        hidden = null;
        if (reset) deathSequence = false;
    }

    /// <summary>
    /// Runs after every Hud.UpdateBlackScreen. The checks run in order: leaving strategic mode or
    /// shutdown ends the sequence, sleeping or teleporting ends it so their fades show, a respawned
    /// player with a faded-out screen ends it, and no living active recruit only un-hides the
    /// overlay.
    /// </summary>
    public static void Update(Hud hud)
    {
        if (!deathSequence) return;
        Game game = Game.instance;
        if (!Plugin.Ready || !Plugin.Strategic || !game || game.IsShuttingDown())
        {
            Restore(true);
            return;
        }
        // The private field is looked up by reflection on every call.
        CanvasGroup screen = AccessTools.Field(typeof(Hud), "m_loadingScreen").GetValue(hud) as CanvasGroup;
        if (!screen) return;
        Player player = Player.m_localPlayer;
        if (player && !player.IsDead())
        {
            if (player.IsSleeping() || player.IsTeleporting())
            {
                Restore(true);
                return;
            }
        }
        // An alpha of 0.001 or less is treated as fully faded out.
        if (player && !player.IsDead() && !game.WaitingForRespawn() && screen.alpha <= 0.001f)
        {
            Restore(true);
            return;
        }
        if (!SquadAgent.All.Any(a => a && a.Recruited && a.Body && !a.Body.IsDead() && a.gameObject.activeInHierarchy))
        {
            Restore(false);
            return;
        }
        // A different screen object first gets the old one restored, then its own flags captured
        // before they are changed.
        if (hidden != screen)
        {
            Restore(false);
            hidden = screen;
            blocks = screen.blocksRaycasts;
            interactable = screen.interactable;
        }
        // Includes inactive children. The first recorded state is kept, so later frames do not
        // store the false set here.
        foreach (Graphic graphic in screen.GetComponentsInChildren<Graphic>(true))
        {
            if (!graphics.ContainsKey(graphic)) graphics[graphic] = graphic.enabled;
            graphic.enabled = false;
        }
        screen.blocksRaycasts = false;
        screen.interactable = false;
    }
}

/// <summary>
/// Only the local player's death starts the sequence.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class SquadSurvivorDeathScreen
{
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) SquadDeathScreen.Begin();
    }
}

[HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
internal static class SquadRespawnPresentation
{
    private static void Postfix(Hud __instance)
    {
        SquadDeathScreen.Update(__instance);
    }
}

// Console command that levels a 25 x 25 m square at the camera focus.
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class SquadFlattenCommand
{
    private const float Side = 25f;
    /// <summary>
    /// Used as both the level radius and the probe spacing; with a square level it gives a 25 m
    /// side.
    /// </summary>
    private const float Half = 12.5f;
    private const string PrefabName = "VS_LevelTerrain25";
    /// <summary>
    /// Keeps the command from being added again when InitTerminal runs more than once.
    /// </summary>
    private static bool registered;
    /// <summary>
    /// True while Confirm polls, so a second run cannot overlap.
    /// </summary>
    private static bool busy;
    private static GameObject root;
    private static TerrainOp template;
    private static readonly FieldInfo TerrainRegister = AccessTools.Field(typeof(ObjectDB), "m_terrainOpsByHash");
    /// <summary>
    /// Per-compiler operation counter; a rise in it shows the levelling was applied.
    /// </summary>
    private static readonly FieldInfo Operations = AccessTools.Field(typeof(TerrainComp), "m_operations");

    private static void Postfix()
    {
        if (registered) return;
        registered = true;
        new Terminal.ConsoleCommand("squad_terreno", "squad_terreno [25] — nivela um quadrado de 25 x 25 m no foco da câmera, na altura do solo central", Run, false, false, false, false, false, false, null, false, false, false);
    }

    /// <summary>
    /// Builds the template once under an inactive, persistent root, so the template itself never
    /// acts. It re-registers in ObjectDB on each call and checks that a lookup by name returns it.
    /// </summary>
    private static TerrainOp EnsureTerrainTemplate()
    {
        if (!template)
        {
            root = new GameObject("VS_TerrainTemplates");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            GameObject go = new GameObject(PrefabName);
            go.transform.SetParent(root.transform, false);
            template = go.AddComponent<TerrainOp>();
            template.m_settings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = Half,
                m_levelOffset = 0f,
                m_square = true,
                m_raise = false,
                m_smooth = false,
                m_paintCleared = false,
                m_rotation = false,
                m_halfOffset = false
            };
            template.m_onPlacedEffect = new EffectList { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };
            template.m_spawnOnPlaced = null;
        }
        ObjectDB db = ObjectDB.instance;
        if (!db) throw new InvalidOperationException("Catálogo de terreno indisponível.");
        if (!db.m_terrainOps.Contains(template)) db.m_terrainOps.Add(template);
        ((Dictionary<int, TerrainOp>)TerrainRegister.GetValue(db))[PrefabName.GetStableHashCode()] = template;
        if (!db.TryGetTerrainOp(PrefabName, out TerrainOp found) || found != template)
            throw new InvalidOperationException("Operação não registrada no catálogo nativo.");
        return template;
    }

    /// <summary>
    /// Casts from 150 m above the point down 300 m on the terrain layer, so ground between 150 m
    /// above and below is found, and only where RegionReadiness reports terrain.
    /// </summary>
    private static bool Ground(Vector3 point, out RaycastHit hit)
    {
        hit = default;
        return RegionReadiness.Terrain(point) && Physics.Raycast(point + Vector3.up * 150f, Vector3.down, out hit, 300f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        // Accepts no argument or exactly "25".
        if (args.Args.Length > 2 || (args.Args.Length == 2 && args.Args[1] != "25"))
        {
            args.Context.AddString("Uso: squad_terreno ou squad_terreno 25. O tamanho é 25 x 25 metros, não raio.");
            return;
        }
        if (!Plugin.Ready || !Player.m_localPlayer || !ZNetScene.instance || !ZoneSystem.instance || !ZNet.IsSinglePlayer)
        {
            args.Context.AddString("Entre em um mundo singleplayer.");
            return;
        }
        if (busy)
        {
            args.Context.AddString("Aguarde o nivelamento atual terminar.");
            return;
        }
        // The camera focus in strategic mode, otherwise the player's position.
        Vector3 center = Plugin.Strategic ? Plugin.Instance.ViewFocus : Player.m_localPlayer.transform.position;
        if (Character.InInterior(center) || !Ground(center, out RaycastHit centerHit))
        {
            args.Context.AddString("Escolha terreno carregado na superfície, no foco da câmera RTS.");
            return;
        }
        center = centerHit.point;
        // A 5 x 5 grid with 6.25 m spacing samples offsets from -12.5 to 12.5 m, corners included.
        // All 25 samples must hit ground, or nothing is changed.
        for (int x = -2; x <= 2; x++)
        {
            for (int z = -2; z <= 2; z++)
            {
                if (!Ground(center + new Vector3(x * Half / 2f, 0f, z * Half / 2f), out _))
                {
                    args.Context.AddString("Carregue toda a área de 25 x 25 m antes de nivelar. Nenhuma alteração realizada.");
                    return;
                }
            }
        }
        // The global disable flag is forced off only around the instantiation and restored in
        // finally, even on failure.
        bool disabled = TerrainOp.m_forceDisableTerrainOps;
        try
        {
            TerrainOp op = EnsureTerrainTemplate();
            List<Heightmap> heightmaps = new List<Heightmap>();
            Heightmap.FindHeightmap(center, Half, heightmaps);
            Dictionary<TerrainComp, int> before = new Dictionary<TerrainComp, int>();
            foreach (Heightmap heightmap in heightmaps)
            {
                TerrainComp comp = heightmap.GetAndCreateTerrainCompiler();
                if (!comp) throw new InvalidOperationException("Compilador de terreno indisponível.");
                // Records each overlapped compiler's operation count so Confirm can require every
                // one to increase.
                before[comp] = (int)Operations.GetValue(comp);
            }
            if (before.Count == 0) throw new InvalidOperationException("Nenhum terreno carregado.");
            TerrainOp.m_forceDisableTerrainOps = false;
            // A parentless copy of the template is placed at the ground centre; that copy, not the
            // template, does the levelling.
            UnityEngine.Object.Instantiate(op.gameObject, center, Quaternion.identity);
            busy = true;
            Plugin.Instance.StartCoroutine(Confirm(before, center.y, message => args.Context.AddString(message)));
        }
        catch (Exception e)
        {
            // Clears busy because no Confirm coroutine was started.
            busy = false;
            args.Context.AddString("Falha ao nivelar: " + e.Message);
            Plugin.Instance?.RestorationLog("Nivelamento de teste: " + e, true);
        }
        finally
        {
            TerrainOp.m_forceDisableTerrainOps = disabled;
        }
    }

    /// <summary>
    /// Polls up to 10 frames. Success needs every recorded compiler to still exist and its count to
    /// exceed the baseline. If the plugin stops being ready, it exits without a message; finally
    /// clears busy.
    /// </summary>
    private static IEnumerator Confirm(Dictionary<TerrainComp, int> before, float height, Action<string> report)
    {
        try
        {
            int frame = 0;
            while (frame < 10)
            {
                yield return null;
                if (!Plugin.Ready) yield break;
                bool applied = true;
                foreach (KeyValuePair<TerrainComp, int> entry in before)
                {
                    if (!entry.Key || (int)Operations.GetValue(entry.Key) <= entry.Value)
                    {
                        applied = false;
                        break;
                    }
                }
                if (applied)
                {
                    report("Nivelamento de 25 x 25 m confirmado na altura central " + height.ToString("F1") + " m. Respeita a grade e os limites nativos do terreno.");
                    yield break;
                }
                frame++;
            }
            report("O jogo não confirmou o nivelamento em toda a área. Nenhuma mensagem de sucesso foi emitida; consulte o log.");
            Plugin.Instance?.RestorationLog("Nivelamento não confirmado em todos os setores após a operação registrada.", true);
        }
        finally
        {
            busy = false;
        }
    }
}

// Crafting stations the player named as work bases.
internal static class WorkBases
{
    /// <summary>
    /// Horizontal radius in metres around a named station.
    /// </summary>
    internal const float WorkRadius = 60f;
    /// <summary>
    /// Empty or missing means the station is not a work base.
    /// </summary>
    private const string NameKey = "vs_work_base_name";

    internal static ZNetView View(Component c)
    {
        if (!c) return null;
        return c.GetComponentInParent<ZNetView>();
    }

    internal static string Name(CraftingStation station)
    {
        ZNetView view = View(station);
        if (!view || !view.IsValid()) return "";
        return view.GetZDO().GetString(NameKey, "");
    }

    /// <summary>
    /// Requires a player-placed piece, a valid network view and private-area access at the station.
    /// </summary>
    internal static bool CanRegister(CraftingStation station)
    {
        Piece piece = station ? station.GetComponentInParent<Piece>() : null;
        ZNetView view = View(station);
        return piece && piece.IsPlacedByPlayer() && view && view.IsValid() && PrivateArea.CheckAccess(station.transform.position, 0f, false, false);
    }

    /// <summary>
    /// Leaves already-named stations alone; the default name uses the ZDO's uid ID. Ownership is
    /// claimed first, and nothing is written if it was not obtained.
    /// </summary>
    internal static void Register(CraftingStation station)
    {
        if (!CanRegister(station) || Name(station) != "") return;
        ZNetView view = View(station);
        if (!view.IsOwner()) view.ClaimOwnership();
        if (view.IsOwner()) view.GetZDO().Set(NameKey, ModText.Format("Base {0}", new object[] { view.GetZDO().m_uid.ID }));
    }

    /// <summary>
    /// Does not check the current name; setting an empty string removes the station from Registered
    /// and At.
    /// </summary>
    internal static void Rename(CraftingStation station, string name)
    {
        if (!CanRegister(station)) return;
        ZNetView view = View(station);
        if (!view.IsOwner()) view.ClaimOwnership();
        if (view.IsOwner()) view.GetZDO().Set(NameKey, name);
    }

    /// <summary>
    /// Ignores height. Example: centre (0,0,0) and point (30,50,40) give a horizontal distance of
    /// 50, which is within 60.
    /// </summary>
    internal static bool Contains(Vector3 center, Vector3 point, float radius = WorkRadius)
    {
        Vector3 offset = point - center;
        offset.y = 0f;
        return offset.sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Sorted by name and copied into an array.
    /// </summary>
    internal static IEnumerable<CraftingStation> Registered()
    {
        return BuildResources.WorkStations().Where(s => Name(s) != "").OrderBy(Name).ToArray();
    }

    /// <summary>
    /// The nearest named station whose 60 m circle contains the point, or null.
    /// </summary>
    internal static CraftingStation At(Vector3 point)
    {
        return BuildResources.WorkStations()
            .Where(s => Name(s) != "" && Contains(s.transform.position, point, WorkRadius))
            .OrderBy(s => (s.transform.position - point).sqrMagnitude)
            .FirstOrDefault();
    }

    internal static CraftingStation Resolve(string id)
    {
        GameObject go = FactionBases.Instance(id);
        if (!go) return null;
        return go.GetComponentInChildren<CraftingStation>();
    }
}

[HarmonyPatch(typeof(KeyHints), "UpdateHints")]
internal static class SquadKeyHints
{
    private static readonly FieldInfo Enabled = AccessTools.Field(typeof(KeyHints), "m_keyHintsEnabled");

    /// <summary>
    /// In strategic mode the hints flag is turned off for the duration of UpdateHints; a null state
    /// means nothing was changed.
    /// </summary>
    private static void Prefix(KeyHints __instance, out bool? __state)
    {
        __state = null;
        if (!Plugin.Ready || !Plugin.Strategic) return;
        __state = (bool)Enabled.GetValue(__instance);
        Enabled.SetValue(__instance, false);
    }

    /// <summary>
    /// Restores the saved flag even when UpdateHints throws.
    /// </summary>
    private static Exception Finalizer(KeyHints __instance, bool? __state, Exception __exception)
    {
        if (__state.HasValue) Enabled.SetValue(__instance, __state.Value);
        return __exception;
    }
}

[Serializable]
public sealed class MapRecord
{
    public string Id;
    public string Name;
    public string StableId;
    public Vector3 Position;
}

[Serializable]
public sealed class MapRecords
{
    public List<MapRecord> Units = new List<MapRecord>();
    public List<MapRecord> Deaths = new List<MapRecord>();
    public List<string> RemovedDeaths = new List<string>();
}

/// <summary>
/// Refreshes the plugin's map presentation after each minimap update.
/// </summary>
[HarmonyPatch(typeof(Minimap), "Update")]
internal static class MapPresentationPatch
{
    private static void Postfix(Minimap __instance)
    {
        Plugin.Instance?.RefreshMapPresentation(__instance);
    }
}

// Map input delays keep counting in real time during a tactical pause.
[HarmonyPatch(typeof(Minimap), "Update")]
internal static class TacticalPauseMapInputClock
{
    /// <summary>
    /// Uses real time during a tactical pause so map input delays still run out.
    /// </summary>
    private static float DeltaTime()
    {
        if (!TacticalPause.Active) return Time.deltaTime;
        return Time.unscaledDeltaTime;
    }

    /// <summary>
    /// Swaps only the Time.deltaTime reads directly preceded by loading m_pauseUpdate or
    /// inputDelay. Every other deltaTime use keeps scaled time. The loop starts at 1 because it
    /// looks at the previous instruction.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        MethodInfo deltaTime = AccessTools.PropertyGetter(typeof(Time), "deltaTime");
        MethodInfo replacement = AccessTools.Method(typeof(TacticalPauseMapInputClock), "DeltaTime");
        FieldInfo pauseUpdate = AccessTools.Field(typeof(Minimap), "m_pauseUpdate");
        FieldInfo inputDelay = AccessTools.Field(typeof(Minimap), "inputDelay");
        for (int i = 1; i < code.Count; i++)
        {
            if (code[i].Calls(deltaTime))
            {
                if (code[i - 1].LoadsField(pauseUpdate, false) || code[i - 1].LoadsField(inputDelay, false))
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = replacement;
                }
            }
        }
        return code;
    }
}

[HarmonyPatch(typeof(Minimap), "CenterMap")]
internal static class SquadCameraMapCenter
{
    /// <summary>
    /// Shifts the target by the camera's offset from the player, so the map centres on the camera.
    /// Example: player (100,30,100), camera (110,60,90), so (10,30,-10) is added.
    /// </summary>
    private static void Prefix(ref Vector3 __0)
    {
        if (!Plugin.Ready || !Plugin.Strategic || !Player.m_localPlayer) return;
        Camera camera = Camera.main;
        if (!camera) return;
        __0 += camera.transform.position - Player.m_localPlayer.transform.position;
    }
}

[HarmonyPatch(typeof(ZInput), "GetButtonDown", new[] { typeof(string) })]
internal static class SquadDisableSheatheShortcut
{
    // In strategic mode Hide, Inventory and GP report not pressed and the original is skipped;
    // every other button runs normally.
    private static bool Prefix(string __0, ref bool __result)
    {
        if ((__0 != "Hide" && __0 != "Inventory" && __0 != "GP") || !Plugin.Ready || !Plugin.Strategic) return true;
        __result = false;
        return false;
    }
}

// Short HUD messages for cold, warmth, weight and death of the player and recruits.
internal static class SquadNotices
{
    /// <summary>
    /// Real time of the next allowed check, which limits checks to one every 0.25 s.
    /// </summary>
    private static float next;
    private static readonly int Cold = "Cold".GetStableHashCode();
    private static readonly int Freezing = "Freezing".GetStableHashCode();
    private static readonly int Campfire = "CampFire".GetStableHashCode();
    private static readonly int Encumbered = "Encumbered".GetStableHashCode();
    /// <summary>
    /// Per-character last-seen flags; the weak table does not keep characters alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Conditions> previous = new ConditionalWeakTable<Character, Conditions>();

    internal static bool Active => Plugin.Ready && Plugin.Strategic && ZNet.instance && ZNet.IsSinglePlayer;

    /// <summary>
    /// The effects whose native messages are replaced by these notices.
    /// </summary>
    internal static bool ReplacedEffect(StatusEffect effect)
    {
        int hash = effect.NameHash();
        return hash == Cold || hash == Freezing || hash == Campfire || hash == Encumbered;
    }

    private static void Show(Character actor, string message)
    {
        if (!MessageHud.instance) return;
        string name = actor is Player player ? player.GetPlayerName() : actor.m_name;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, name + " " + message, 0, null, false, true);
    }

    /// <summary>
    /// Announces a death once; Check clears Dead when the character is alive again.
    /// </summary>
    internal static void Death(Character actor)
    {
        if (!Active || !actor) return;
        Conditions state = previous.GetValue(actor, _ => new Conditions());
        if (state.Dead) return;
        state.Dead = true;
        Show(actor, "morreu");
    }

    /// <summary>
    /// Checks the local player and each recruited agent's body.
    /// </summary>
    internal static void Tick()
    {
        if (!Active || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.25f;
        Check(Player.m_localPlayer);
        foreach (SquadAgent agent in SquadAgent.All)
        {
            if (agent && agent.Recruited) Check(agent.Body);
        }
    }

    /// <summary>
    /// Messages appear only when a condition starts. Warming is shown when cold ends, or when
    /// campfire warmth begins while not cold. Example: Cold was true and is now false, so the
    /// warming message shows.
    /// </summary>
    private static void Check(Character actor)
    {
        // Skipped actors keep their old state, so a change is still reported once checks resume.
        if (!actor || actor.IsDead() || RegionLoadingGuard.Holding(actor)) return;
        SEMan effects = actor.GetSEMan();
        if (effects == null) return;
        Conditions state = previous.GetValue(actor, _ => new Conditions());
        bool cold = effects.HaveStatusEffect(Cold) || effects.HaveStatusEffect(Freezing);
        bool warm = effects.HaveStatusEffect(Campfire);
        bool heavy = actor.IsEncumbered();
        if (cold && !state.Cold) Show(actor, "está com frio");
        if (!cold)
        {
            if (state.Cold || (warm && !state.Warm)) Show(actor, "está se aquecendo");
        }
        if (heavy && !state.Heavy) Show(actor, "está carregando muito peso");
        state.Cold = cold;
        state.Heavy = heavy;
        state.Warm = warm;
        // Clears Dead so a later death is announced again.
        state.Dead = false;
    }

    private sealed class Conditions
    {
        public bool Cold;
        public bool Heavy;
        public bool Warm;
        public bool Dead;
    }
}

[HarmonyPatch]
internal static class QuietNativeSquadStatus
{
    /// <summary>
    /// True on this thread while a replaced effect's Setup, Stop or UpdateStatusEffect runs.
    /// </summary>
    [ThreadStatic]
    internal static bool Suppress;

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(StatusEffect), "Setup");
        yield return AccessTools.Method(typeof(StatusEffect), "Stop");
        yield return AccessTools.Method(typeof(StatusEffect), "UpdateStatusEffect");
    }

    /// <summary>
    /// Saves the previous value and sets the flag only for replaced effects; the finalizer restores
    /// the saved value, so nested calls unwind correctly.
    /// </summary>
    private static void Prefix(StatusEffect __instance, out bool __state)
    {
        __state = Suppress;
        if (SquadNotices.Active && SquadNotices.ReplacedEffect(__instance)) Suppress = true;
    }

    private static Exception Finalizer(Exception __exception, bool __state)
    {
        Suppress = __state;
        return __exception;
    }
}
