/*
 * Builds prefab compositions from an embedded JSON catalog of exactly three models and places them
 * piece by piece in a single-player world. Register runs after ZNetScene.Awake and resolves every
 * part and asset name to a networked prefab, loading soft-referenced assets and adding them to the
 * scene's prefab tables; Clear releases them on shutdown. TryPlace validates ground, slope,
 * overlap and nearby characters, then starts the Place coroutine, which tags each piece's ZDO with
 * the base id, scale and floor flag. Awake patches reapply scale and wear flags from those ZDO
 * values, and a console command lists, places and removes models.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimSquad;

public static class RestoredBases
{
    /// <summary>
    /// One placed piece: a prefab name and a transform relative to the model origin. AlignToFloor
    /// pieces are snapped onto the base's own floor pieces after the others are placed.
    /// </summary>
    [Serializable]
    public sealed class Part
    {
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public bool AlignToFloor;
    }

    /// <summary>
    /// FloorY is the model-space floor height, subtracted from the ground height to set the origin.
    /// Radius sizes the ground samples, the overlap box and the character check.
    /// </summary>
    [Serializable]
    public sealed class Model
    {
        public string Key;
        public string Label;
        public float FloorY;
        public float Radius;
        public Part[] Parts;
    }

    /// <summary>
    /// Maps a prefab name to a soft asset id string, used when the scene has no prefab by that
    /// name.
    /// </summary>
    [Serializable]
    public sealed class Asset
    {
        public string Name;
        public string ID;
    }

    [Serializable]
    private sealed class Catalog
    {
        public Model[] Models = Array.Empty<Model>();
        public Asset[] Assets = Array.Empty<Asset>();
    }

    /// <summary>
    /// ZDO key holding the base id shared by all pieces of one placement; a non-empty value marks a
    /// piece as restored.
    /// </summary>
    private const string Tag = "vs_restored_base";
    private const string ModelKey = "vs_restored_model";
    /// <summary>
    /// Parsed once by ReadCatalog and cached from then on.
    /// </summary>
    private static Catalog? catalog;
    /// <summary>
    /// Scene whose prefabs were last resolved, compared by reference to skip repeat registrations.
    /// </summary>
    private static ZNetScene? registered;
    /// <summary>
    /// True while a Place coroutine runs; it blocks new placements and removal.
    /// </summary>
    private static bool building;
    /// <summary>
    /// Resolved prefabs keyed by part name. TryPlace refuses a model when any of its names is
    /// absent here.
    /// </summary>
    private static readonly Dictionary<string, GameObject> pieces = new();
    /// <summary>
    /// Soft references loaded by Register, held until Clear releases them.
    /// </summary>
    private static readonly List<SoftReferenceableAssets.SoftReference<GameObject>> held = new();

    public static Model[] Models
    {
        get
        {
            ReadCatalog();
            return catalog!.Models;
        }
    }

    private static void ReadCatalog()
    {
        if (catalog is not null)
            return;
        const string resource = "Rentevex.RestoredBases.json";
        using var stream = typeof(RestoredBases).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
            throw new InvalidOperationException("Catálogo das construções restauradas ausente.");
        using var reader = new StreamReader(stream);
        var data = JsonConvert.DeserializeObject<Catalog>(reader.ReadToEnd());
        // Rejects the catalog unless it has exactly three models, at least one asset, and a key
        // and parts for every model. On failure catalog stays null, so the next call parses again.
        if (data?.Models is null || data.Models.Length != 3 || data.Assets is null || data.Assets.Length == 0 || data.Models.Any(m => m is null || string.IsNullOrEmpty(m.Key) || m.Parts is null || m.Parts.Length == 0))
            throw new InvalidOperationException("Catálogo incompleto das construções restauradas.");
        catalog = data;
    }

    public static void Register(ZNetScene scene)
    {
        if (!scene || !ZNet.IsSinglePlayer)
            return;
        // For a scene already resolved, only the VS_WoodenCell entry is retried, after asking
        // PrisonFurniture to register again.
        if (registered == scene)
        {
            if (!pieces.ContainsKey("VS_WoodenCell"))
            {
                PrisonFurniture.Register(scene);
                GameObject cell = scene.GetPrefab("VS_WoodenCell");
                if (cell)
                    pieces["VS_WoodenCell"] = cell!;
            }
            return;
        }
        PrisonFurniture.Register(scene);
        // Drops prefabs and releases soft references kept for any earlier scene before resolving
        // again.
        Clear();
        ReadCatalog();
        // The private name-hash table is read by reflection so that loaded assets can be added to
        // it alongside built-in prefabs.
        var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene)!;
        var ids = catalog!.Assets.ToDictionary(a => a.Name, a => a.ID);
        // Asset names and all part names are resolved together; Distinct stops a name shared by
        // several parts from being loaded twice.
        var required = catalog.Assets.Select(a => a.Name).Concat(catalog.Models.SelectMany(m => m.Parts).Select(p => p.Name));
        foreach (string name in required.Distinct())
        {
            GameObject? prefab = scene.GetPrefab(name);
            // A soft asset is loaded only when the scene lacks the prefab and the catalog has a
            // parsable id for that name.
            if (!prefab && ids.TryGetValue(name, out var raw) && SoftReferenceableAssets.AssetID.TryParse(raw, out var identity))
            {
                var reference = new SoftReferenceableAssets.SoftReference<GameObject>(identity);
                reference.Load();
                prefab = reference.Asset;
                if (prefab)
                {
                    held.Add(reference);
                    int hash = StringExtensionMethods.GetStableHashCode(prefab!.name);
                    // An existing entry for the same hash is left untouched, so the prefab list
                    // does not gain a duplicate.
                    if (!named.ContainsKey(hash))
                    {
                        named[hash] = prefab;
                        scene.m_prefabs.Add(prefab);
                    }
                }
                else
                {
                    // A reference whose asset did not load is released at once and is not held.
                    reference.Release();
                }
            }
            // Only prefabs with a ZNetView are usable, because Place writes to their ZDO. The cell
            // is exempt from the missing-piece log.
            if (prefab && prefab!.GetComponent<ZNetView>())
                pieces[name] = prefab!;
            else if (name != "VS_WoodenCell")
                Plugin.Instance?.RestorationLog("Peça indisponível: " + name, true);
        }
        registered = scene;
        Plugin.Instance?.RestorationLog(catalog.Models.Length + " composições restauradas carregadas; " + pieces.Count + " tipos de peças disponíveis.");
    }

    public static void Clear()
    {
        building = false;
        pieces.Clear();
        registered = null;
        foreach (var reference in held)
            reference.Release();
        held.Clear();
    }

    /// <summary>
    /// Finds the terrain height under a point by casting down from 150 m above over 300 m on the
    /// terrain layer. It fails inside interiors, on unready terrain, with no hit, or within 0.5 m
    /// of water level. Unless natural, it also fails on a surface steeper than a normal y of 0.8,
    /// about 37 degrees.
    /// </summary>
    private static bool Ground(Vector3 point, out float height, bool natural = false)
    {
        height = 0f;
        if (Character.InInterior(point) || !RegionReadiness.Terrain(point))
            return false;
        if (!Physics.Raycast(point + Vector3.up * 150f, Vector3.down, out RaycastHit hit, 300f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
            return false;
        height = hit.point.y;
        return (natural || hit.normal.y >= 0.8f) && height > ZoneSystem.instance!.m_waterLevel + 0.5f;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure with a message, so no piece exists until
    /// every check passes. On success it returns true with building set and the coroutine started;
    /// completed later reports the pieces and whether the placement succeeded.
    /// </summary>
    public static bool TryPlace(string key, Vector3 point, Quaternion rotation, out string message, bool natural = false, string? baseId = null, Action<List<GameObject>, bool>? completed = null, Action<List<GameObject>>? checkpoint = null)
    {
        message = "";
        if (building)
        {
            message = "Aguarde a construção atual terminar.";
            return false;
        }
        if (!Plugin.Ready || !ZNetScene.instance || !ZoneSystem.instance)
        {
            message = "Entre em um mundo singleplayer.";
            return false;
        }
        Register(ZNetScene.instance);
        Model? model = Models.FirstOrDefault(m => m.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (model is null)
        {
            message = "Modelos: forte, torre, salao.";
            return false;
        }
        string[] missing = model.Parts.Select(p => p.Name).Distinct().Where(name => !pieces.ContainsKey(name)).ToArray();
        if (missing.Length > 0)
        {
            message = "Não foi criada nenhuma peça. Faltam: " + string.Join(", ", missing);
            return false;
        }
        if (!Ground(point, out float floorHeight, natural))
        {
            message = "Escolha solo seco e carregado na câmera, fora de dungeons.";
            return false;
        }
        float minimumHeight = floorHeight;
        float maximumHeight = floorHeight;
        // Samples a grid around the point in the model's rotation. When not natural, ringSteps of
        // 1 gives a 3x3 grid reaching Radius. When natural with a Radius of 10, ringSteps is
        // ceil(14 / 2) = 7, a 15x15 grid out to 14 m with samples 2 m apart.
        int ringSteps = natural ? Mathf.CeilToInt((model.Radius + 4f) / 2f) : 1;
        float ringDistance = natural ? model.Radius + 4f : model.Radius;
        for (int x = -ringSteps; x <= ringSteps; x++)
        {
            for (int z = -ringSteps; z <= ringSteps; z++)
            {
                if (!Ground(point + (rotation * new Vector3(x * ringDistance / ringSteps, 0f, z * ringDistance / ringSteps)), out float sample, natural))
                {
                    message = "A área da construção precisa estar carregada e fora da água.";
                    return false;
                }
                minimumHeight = Mathf.Min(minimumHeight, sample);
                maximumHeight = Mathf.Max(maximumHeight, sample);
            }
        }
        // The spread between the lowest and highest sample is capped at 1.5 m, or at the native
        // base limit when natural.
        float allowedDelta = natural ? NativeBaseLocations.MaximumDelta : 1.5f;
        if (maximumHeight - minimumHeight > allowedDelta)
        {
            message = "Solo irregular: diferença de " + (maximumHeight - minimumHeight).ToString("F1") + " m; limite de " + allowedDelta.ToString("F1") + " m.";
            return false;
        }
        // For a natural placement the floor height is replaced by a platform height chosen from
        // the sampled range.
        if (natural && !BasePlacementRules.Platform(minimumHeight, maximumHeight, allowedDelta, out floorHeight))
        {
            message = "Relevo inválido para preparar o piso.";
            return false;
        }
        int solid = LayerMask.GetMask("piece");
        // The box is centred 10 m above the floor with a 20 m half-height, so it covers from 10 m
        // below the floor to 30 m above it.
        foreach (var collider in Physics.OverlapBox(new Vector3(point.x, floorHeight + 10f, point.z), new Vector3(model.Radius, 20f, model.Radius), rotation, solid, QueryTriggerInteraction.Ignore))
        {
            if (collider.GetComponentInParent<Piece>())
            {
                message = "Há uma construção na área. Escolha um espaço vazio.";
                return false;
            }
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            // Characters are checked in a world-axis square with a half-width of Radius + 2 m,
            // ignoring rotation and height.
            if (character && !character.IsDead() && Mathf.Abs(character.transform.position.x - point.x) < model.Radius + 2f && Mathf.Abs(character.transform.position.z - point.z) < model.Radius + 2f)
            {
                message = "Afaste os personagens da área antes de criar o modelo.";
                return false;
            }
        }
        // Lowers the origin so the model's FloorY lands on the chosen floor. For example, a floor
        // at 32 and a FloorY of 0.5 give an origin of 31.5.
        point.y = floorHeight - model.FloorY;
        if (natural && !BaseTerrain.Prepare(point, model.Radius + 4f, out message))
            return false;
        // Set before the coroutine starts so that later calls see the build in progress; Place
        // clears it at the end.
        building = true;
        Plugin.Instance!.StartCoroutine(Place(model, point, rotation, natural, baseId, completed, checkpoint));
        message = "Montando " + model.Label + " (" + model.Parts.Length + " peças).";
        return true;
    }

    /// <summary>
    /// Instantiates parts one at a time, with floor-aligned parts last so the floors they snap to
    /// already exist. Every 24 pieces it invokes checkpoint and yields a frame. Any failure,
    /// including the world closing, destroys every piece created so far before completed reports
    /// false.
    /// </summary>
    private static IEnumerator Place(Model model, Vector3 point, Quaternion rotation, bool natural, string? baseId, Action<List<GameObject>, bool>? completed, Action<List<GameObject>>? checkpoint)
    {
        string id = baseId ?? Guid.NewGuid().ToString("N");
        var created = new List<GameObject>();
        Exception? failure = null;
        bool floorsReady = false;
        foreach (Part part in model.Parts.OrderBy(p => p.AlignToFloor ? 1 : 0))
        {
            if (!Plugin.Ready || !ZNetScene.instance)
            {
                failure = new InvalidOperationException("Mundo encerrado durante a montagem.");
                break;
            }
            // The static random-damage flag is saved, cleared for this instantiation and restored
            // in finally, so the pieces spawn undamaged and the setting is unchanged for other
            // code.
            bool randomDamage = WearNTear.m_randomInitialDamage;
            try
            {
                WearNTear.m_randomInitialDamage = false;
                GameObject prefab = pieces[part.Name];
                Vector3 position = point + (rotation * part.Position);
                if (part.AlignToFloor)
                {
                    // Transforms are synced once, before the first aligned part, so raycasts hit
                    // the floors instantiated earlier in this pass.
                    if (!floorsReady)
                    {
                        Physics.SyncTransforms();
                        floorsReady = true;
                    }
                    position = FloorSurface(position, id);
                }
                // The ground torch is lifted by the depth of its mesh below its pivot.
                if (part.Name == "piece_groundtorch_wood")
                    position.y += TorchBaseOffset(prefab);
                var instance = UnityEngine.Object.Instantiate(prefab, position, rotation * part.Rotation);
                created.Add(instance);
                ZNetView view = instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid())
                    throw new InvalidOperationException("Peça não inicializou: " + part.Name);
                ZDO zdo = view.GetZDO();
                zdo.Set(Tag, id);
                zdo.Set(ModelKey, model.Key);
                zdo.Set("vs_base_scale", part.Scale);
                zdo.Set("vs_restored_test", true);
                // A piece counts as floor when its name contains "floor", or, for the torre model,
                // when it is one of the listed black marble blocks. FloorSurface lands only on
                // such pieces.
                zdo.Set("vs_base_floor", part.Name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 || (model.Key == "torre" && part.Name is "blackmarble_2x2x2" or "blackmarble_2x2x1" or "blackmarble_1x1"));
                // Natural placements are not test bases, so RemoveTestBase skips them; they carry
                // a faction base id instead.
                if (natural)
                {
                    zdo.Set("vs_restored_test", false);
                    zdo.Set("vs_faction_base", id);
                }
                view.m_persistent = true;
                zdo.Persistent = true;
                view.SetLocalScale(part.Scale);
                PreserveStructure(instance.GetComponent<WearNTear>());
                // Fireplaces start with full fuel and containers start empty.
                if (instance.GetComponent<Fireplace>() is Fireplace hearth)
                    zdo.Set("fuel", hearth.m_maxFuel);
                if (instance.GetComponent<Container>() is Container container)
                    container.GetInventory().RemoveAll();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                WearNTear.m_randomInitialDamage = randomDamage;
            }
            if (failure is not null)
                break;
            // The count is checked after each add, so the 24th, 48th and later multiples trigger a
            // checkpoint and a frame yield.
            if (created.Count % 24 == 0)
            {
                checkpoint?.Invoke(created);
                yield return null;
            }
        }
        if (failure is not null)
        {
            foreach (var instance in created)
                if (instance && ZNetScene.instance)
                    ZNetScene.instance.Destroy(instance);
            Plugin.Instance?.RestorationLog("Montagem cancelada e peças retiradas: " + failure, true);
        }
        else
        {
            Plugin.Instance?.RestorationLog(model.Label + " restaurado: " + created.Count + " peças. ID " + id);
        }
        building = false;
        completed?.Invoke(created, failure is null);
    }

    /// <summary>
    /// Returns how far the lowest rendered mesh corner sits below the prefab pivot, as a positive
    /// value. Each of the 8 bounds corners, selected by the bits of i, is moved into prefab space.
    /// Because lowest starts at 0, meshes wholly above the pivot give 0.
    /// </summary>
    private static float TorchBaseOffset(GameObject prefab)
    {
        float lowest = 0f;
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>())
                continue;
            Bounds bounds = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                lowest = Mathf.Min(lowest, prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(corner)).y);
            }
        }
        return -lowest;
    }

    /// <summary>
    /// Casts down 6 m from 3 m above the position and keeps the highest upward-facing hit on a
    /// floor piece of the same base; hits on anything else are ignored. With no match the position
    /// is unchanged; otherwise it is placed 0.02 m above that hit.
    /// </summary>
    private static Vector3 FloorSurface(Vector3 position, string id)
    {
        float height = float.NegativeInfinity;
        foreach (var hit in Physics.RaycastAll(position + Vector3.up * 3f, Vector3.down, 6f, ~4, QueryTriggerInteraction.Ignore))
        {
            ZNetView view = hit.collider.GetComponentInParent<ZNetView>();
            if (!view || !view.IsValid())
                continue;
            ZDO zdo = view.GetZDO();
            if (zdo.GetString(Tag, "") == id && zdo.GetBool("vs_base_floor", false) && hit.normal.y > 0.8f)
                height = Mathf.Max(height, hit.point.y);
        }
        if (!float.IsNegativeInfinity(height))
            position.y = height + 0.02f;
        return position;
    }
    
    /// <summary>
    /// Clearing both flags means the piece is not exempt from support wear or roof wear.
    /// </summary>
    internal static void PreserveStructure(WearNTear? wear)
    {
        if (!wear)
            return;
        wear.m_noSupportWear = false;
        wear.m_noRoofWear = false;
    }

    /// <summary>
    /// Called from the WearNTear Awake patch, so any piece carrying the base tag gets the same
    /// flags whenever it wakes.
    /// </summary>
    internal static void RestoreFlags(WearNTear? wear)
    {
        var view = wear ? wear!.GetComponent<ZNetView>() : null;
        if (view && view.IsValid() && view.GetZDO().GetString(Tag, "") != "")
            PreserveStructure(wear);
    }

    /// <summary>
    /// Finds the nearest loaded test-base piece within 60 m (3600 is 60 squared) and destroys every
    /// loaded piece sharing its base id. Pieces outside loaded areas stay until a later call.
    /// </summary>
    public static string RemoveTestBase(Vector3 point)
    {
        if (building)
            return "Aguarde a montagem terminar.";
        var views = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
        string? nearest = null;
        float best = 3600f;
        foreach (var view in views)
        {
            if (!view || !view.IsValid())
                continue;
            string value = view.GetZDO().GetString(Tag, "");
            // Untagged pieces and natural bases, whose test flag is false, are never chosen.
            if (value == "" || !view.GetZDO().GetBool("vs_restored_test", false))
                continue;
            float distance = (view.transform.position - point).sqrMagnitude;
            if (distance >= best)
                continue;
            best = distance;
            nearest = value;
        }
        if (nearest is null)
            return "Nenhuma base de teste carregada a até 60 m da câmera.";
        int removed = 0;
        foreach (var view in views)
        {
            if (!view || !view.IsValid() || view.GetZDO().GetString(Tag, "") != nearest)
                continue;
            ZNetScene.instance.Destroy(view.gameObject);
            removed++;
        }
        return "Retiradas " + removed + " peças da base de teste. Aproximar a câmera carrega eventuais peças restantes.";
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class RegisterRestoredBasePieces
{
    /// <summary>
    /// Runs after other Awake postfixes. The exceptions it catches are logged, so a bad catalog
    /// does not stop the scene from starting.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ZNetScene __instance)
    {
        try
        {
            RestoredBases.Register(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Instance?.RestorationLog("Falha ao preparar modelos: " + exception, true);
        }
    }
}

[HarmonyPatch(typeof(ZNetScene), "Shutdown")]
internal static class ReleaseRestoredBasePieces
{
    private static void Postfix()
    {
        RestoredBases.Clear();
    }
}

[HarmonyPatch(typeof(ZNetView), "Awake")]
internal static class RestoredBaseScale
{
    private static void Postfix(ZNetView __instance)
    {
        // Reapplies the scale saved by Place whenever a tagged object wakes, defaulting to one
        // when none was stored.
        if (__instance.IsValid() && __instance.GetZDO().GetString("vs_restored_base", "") != "")
            __instance.transform.localScale = __instance.GetZDO().GetVec3("vs_base_scale", Vector3.one);
    }
}

[HarmonyPatch(typeof(WearNTear), "Awake")]
internal static class RestoredBaseSupport
{
    private static void Postfix(WearNTear __instance)
    {
        RestoredBases.RestoreFlags(__instance);
    }
}

[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class RestoredBaseCommand
{
    /// <summary>
    /// Ensures the command is created only on the first InitTerminal call.
    /// </summary>
    private static bool registered;

    private static void Postfix()
    {
        if (registered)
            return;
        registered = true;
        new Terminal.ConsoleCommand("squad_base", "squad_base listar|forte|torre|salao|remover — modelos restaurados na posição da câmera", Run);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        if (args.Args.Length != 2)
        {
            args.Context.AddString("Uso: squad_base listar|forte|torre|salao|remover");
            return;
        }
        if (args.Args[1] == "listar")
        {
            foreach (var model in RestoredBases.Models)
                args.Context.AddString(model.Key + ": " + model.Label + " • " + model.Parts.Length + " peças");
            return;
        }
        if (!Plugin.Ready || !Plugin.Instance)
        {
            args.Context.AddString("Entre em um mundo singleplayer.");
            return;
        }
        // Placement and removal use the camera focus in strategic mode and the local player's
        // position otherwise.
        Vector3 point = Plugin.Strategic ? Plugin.Instance!.ViewFocus : Player.m_localPlayer.transform.position;
        if (args.Args[1] == "remover")
        {
            args.Context.AddString(RestoredBases.RemoveTestBase(point));
            return;
        }
        // Console placement is always unrotated and not natural, so the result is a test base that
        // the remover option can remove.
        RestoredBases.TryPlace(args.Args[1], point, Quaternion.identity, out string message);
        args.Context.AddString(message);
    }
}
