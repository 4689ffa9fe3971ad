/*
 * Registers single-player location definitions that reserve faction base sites. Each definition is
 * a clone of the Dvergr guard tower, one per biome and base model. A coroutine then runs the
 * game's time-sliced generator over them once per world and records completion in a global key.
 * Harmony patches give the clones name-based hashes, keep their counts apart from the tower's
 * count, and make placement only clear the reserved area. MarkPlaced and Pending track which
 * reservations have been built since.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimSquad;

public static class NativeBaseLocations
{
    /// <summary>
    /// Every owned definition's name starts with Prefix, and Revision is the global key that marks
    /// a world whose distribution has already finished.
    /// </summary>
    private const string Prefix = "VS_FactionSite_", Revision = "vs_native_base_distribution_v3";
    private static readonly FieldInfo Definitions = AccessTools.Field(typeof(ZoneSystem), "m_locations"), ByHash = AccessTools.Field(typeof(ZoneSystem), "m_locationsByHash"), Instances = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances");
    private static readonly MethodInfo Generate = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced", new[] { typeof(ZoneSystem.ZoneLocation), typeof(System.Diagnostics.Stopwatch), typeof(ZPackage) });
    /// <summary>
    /// Holds the definitions from the latest Register call, and Distribute generates exactly these.
    /// </summary>
    private static readonly List<ZoneSystem.ZoneLocation> definitions = [];
    /// <summary>
    /// generating blocks a second concurrent coroutine, and completed remembers the zone system
    /// that is already done.
    /// </summary>
    private static ZoneSystem generating, completed;
    private static ConfigEntry<int> quantity;
    private static ConfigEntry<float> maxDelta;
    public static void Configure(ConfigFile config)
    {
        // This is a per-biome target, split across the models with BasePlacementRules.Quota, and
        // eligible terrain can yield fewer sites.
        quantity = config.Bind("Bases", "QuantidadePorBioma", 90, new ConfigDescription("Meta de locais reservados por bioma, dividida entre os modelos. Independente da distância mínima; terrenos elegíveis podem limitar o total.", new AcceptableValueRange<int>(0, 300)));
        maxDelta = config.Bind("Bases", "DesnivelMaximo", 10f, new ConfigDescription("Desnível máximo na implantação, em metros. Torres Dvergr usam 10; a base prepara seu próprio piso.", new AcceptableValueRange<float>(1.5f, 10f)));
    }
    public static float MaximumDelta => maxDelta?.Value ?? 10;
    public static bool IsOurs(ZoneSystem.ZoneLocation location) => location is not null && location.m_name is not null && location.m_name.StartsWith(Prefix, StringComparison.Ordinal);
    /// <summary>
    /// Takes the text after the prefix up to the first underscore, so "VS_FactionSite_salao_6"
    /// gives "salao"; a model key containing an underscore would come back cut short.
    /// </summary>
    public static string Model(ZoneSystem.ZoneLocation location) => location.m_name[Prefix.Length..].Split('_')[0];
    private static Dictionary<Vector2s, ZoneSystem.LocationInstance> Map(ZoneSystem owner) => (Dictionary<Vector2s, ZoneSystem.LocationInstance>)Instances.GetValue(owner);
    /// <summary>
    /// This is true only when the zone holds an instance whose definition is one of ours.
    /// </summary>
    public static bool Reservation(ZoneSystem owner, Vector2s zone, out ZoneSystem.LocationInstance location) => Map(owner).TryGetValue(zone, out location) && IsOurs(location.m_location);
    public static void Register(ZoneSystem owner)
    {
        // A null quantity means Configure has not run yet.
        if (!ZNet.IsSinglePlayer || quantity is null) return;
        var locations = (List<ZoneSystem.ZoneLocation>)Definitions.GetValue(owner);
        // Every clone copies its fields from this tower definition, including its prefab, so
        // without the tower nothing is registered.
        var template = locations.FirstOrDefault(l => l.m_name == "Mistlands_GuardTower1_new");
        if (template is null)
        {
            Plugin.Instance?.RestorationLog("Distribuição de bases: configuração nativa da torre Dvergr ausente.", true);
            return;
        }
        // Cleared so that calling Register again does not queue the same definitions twice.
        definitions.Clear();
        var byHash = (Dictionary<int, ZoneSystem.ZoneLocation>)ByHash.GetValue(owner);
        Heightmap.Biome[] biomes = [Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth];
        for (var biome = 0; biome < biomes.Length; biome++)
        {
            // Biome index 6 is AshLands, which drops the "salao" model, so its quota is split
            // across one fewer model.
            var models = RestoredBases.Models.Where(m => biome != 6 || m.Key != "salao").ToArray();
            for (var index = 0; index < models.Length; index++)
            {
                // Meadows with model "salao" gives Prefix + "salao_0". An existing definition is
                // reused, so setting up again updates it in place instead of appending a
                // duplicate.
                var model = models[index]; var name = Prefix + model.Key + "_" + biome; var location = locations.FirstOrDefault(l => l.m_name == name);
                if (location is null)
                {
                    location = new();
                    // Copies every writable instance field, public or private, from the template;
                    // readonly fields keep their defaults.
                    foreach (var field in typeof(ZoneSystem.ZoneLocation).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!field.IsInitOnly) field.SetValue(location, field.GetValue(template));
                    locations.Add(location);
                }
                // Left disabled; Distribute hands each definition to the generator explicitly.
                location.m_name = location.m_prefabName = name; location.m_enable = false; location.m_biome = biomes[biome]; location.m_biomeArea = Heightmap.BiomeArea.Everything;
                location.m_quantity = BasePlacementRules.Quota(quantity.Value, models.Length, index); location.m_group = "VS_FactionBases"; location.m_minDistanceFromSimilar = FactionBases.MinimumSpacing;
                AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_altBiomeParent")?.SetValue(location, ""); location.m_groupMax = "";
                location.m_maxDistanceFromSimilar = 0;
                location.m_minDistanceFromCenter = 150; location.m_minAltitude = 2; location.m_maxAltitude = 1000;
                // The exterior radius is the model radius plus 4 m, and
                // DeferredNativeBasePlacement later clears that radius.
                location.m_exteriorRadius = model.Radius + 4; location.m_interiorRadius = 0; location.m_maxTerrainDelta = MaximumDelta;
                // Indexed under the stable hash of its name, which matches the value returned by
                // the Hash getter patch below.
                location.m_minTerrainDelta = 0; location.m_iconAlways = location.m_iconPlaced = false; byHash[name.GetStableHashCode()] = location;
                definitions.Add(location);
            }
        }
    }
    public static void EnsureDistribution(ZoneSystem owner)
    {
        // Runs only after native locations exist, while no distribution is in progress, and for a
        // zone system not yet completed.
        if (!owner || !owner.LocationsGenerated || generating || completed == owner) return;
        // A world that already carries the key is just recorded as completed.
        if (owner.GetGlobalKey(Revision)) { completed = owner; return; }
        generating = owner;
        Plugin.Instance.StartCoroutine(Distribute(owner));
    }
    private static IEnumerator Distribute(ZoneSystem owner)
    {
        try
        {
            // One stopwatch and one package are shared by every generator call in this run.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var package = new ZPackage();
            // A snapshot, so a Register call during the run cannot change the loop's collection.
            foreach (var location in definitions.ToArray())
            {
                // If the zone system was replaced or destroyed, the run stops without setting the
                // key, and the finally block clears generating so a later EnsureDistribution can
                // retry.
                if (!owner || ZoneSystem.instance != owner) yield break;
                var search = (IEnumerator)Generate.Invoke(owner, [location, watch, package]);
                while (owner && ZoneSystem.instance == owner && search.MoveNext()) yield return search.Current;
                (search as IDisposable)?.Dispose(); yield return null;
            }
            // The key is set only after every definition has been generated for this same zone
            // system.
            if (owner && ZoneSystem.instance == owner) { owner.SetGlobalKey(Revision); completed = owner; Plugin.Instance?.RestorationLog($"Distribuição nativa concluída: {owner.GetLocationList().Count(l => IsOurs(l.m_location))} locais de bases reservados; mínimo {FactionBases.MinimumSpacing} m.", false); }
        }
        finally { generating = null; }
    }
    /// <summary>
    /// Lists reservations that have not yet been built.
    /// </summary>
    public static IEnumerable<ZoneSystem.LocationInstance> Pending(ZoneSystem owner) => owner.GetLocationList().Where(l => IsOurs(l.m_location) && !l.m_placed);
    /// <summary>
    /// Matches on horizontal distance under 1 m (squared &lt; 1) and ignores height.
    /// </summary>
    public static bool OwnReservation(ZoneSystem.LocationInstance location, Vector3 point) => IsOurs(location.m_location) && new Vector2(location.m_position.x - point.x, location.m_position.z - point.z).sqrMagnitude < 1;
    public static void MarkPlaced(Vector3 point)
    {
        // Finds the reservation by the zone containing the point, so at most one reservation per
        // zone can be marked.
        var owner = ZoneSystem.instance; if (!owner) return; var map = Map(owner); var zone = ZoneSystem.GetZone(point);
        if (!map.TryGetValue(zone, out var location) || !IsOurs(location.m_location)) return;
        // The updated instance is stored back under the same zone so later lookups see it as
        // placed.
        location.m_placed = true; map[zone] = location;
    }
    public static float Yaw(Vector3 point, float radius)
    {
        WorldGenerator.instance.GetTerrainDelta(point, radius, out _, out var normal); normal.y = 0;
        // Faces the horizontal terrain normal, snapped to 22.5° steps, so 100° gives round(4.44) ×
        // 22.5 = 90°. Near-flat ground, whose horizontal part is under 0.001 squared, gives 0.
        return normal.sqrMagnitude > 0.001f ? Mathf.Round(Quaternion.LookRotation(normal).eulerAngles.y / 22.5f) * 22.5f : 0;
    }
    public static string Summary()
    {
        if (!ZoneSystem.instance) return "";
        var all = ZoneSystem.instance.GetLocationList().Where(l => IsOurs(l.m_location)).ToArray();
        var text = $"\nDistribuição nativa: {all.Length} locais; {all.Count(l => !l.m_placed)} ainda não construídos.";
        // Lists up to five unbuilt reservations, nearest to the local player first.
        if (Player.m_localPlayer) foreach (var location in all.Where(l => !l.m_placed).OrderBy(l => (l.m_position - Player.m_localPlayer.transform.position).sqrMagnitude).Take(5))
            text += $"\nReservado: {Model(location.m_location)} • {location.m_position} • {Mathf.Round(Vector3.Distance(location.m_position, Player.m_localPlayer.transform.position))} m";
        return text;
    }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
internal static class RegisterNativeBaseLocations
{
    /// <summary>
    /// Runs after the game builds its location list, so the clones can be appended to it.
    /// </summary>
    private static void Postfix(ZoneSystem __instance) => NativeBaseLocations.Register(__instance);
}

[HarmonyPatch(typeof(ZoneSystem.ZoneLocation), nameof(ZoneSystem.ZoneLocation.Hash), MethodType.Getter)]
internal static class NativeBaseLocationIdentity
{
    /// <summary>
    /// Gives clones the stable hash of their own name, matching the key Register used in
    /// m_locationsByHash.
    /// </summary>
    private static bool Prefix(ZoneSystem.ZoneLocation __instance, ref int __result)
    {
        if (!NativeBaseLocations.IsOurs(__instance)) return true;
        __result = __instance.m_name.GetStableHashCode(); return false;
    }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CountNrOfLocation))]
internal static class NativeBaseLocationCount
{
    /// <summary>
    /// Clones are counted by name, because they all share the tower's prefab.
    /// </summary>
    private static bool Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation __0, ref int __result)
    {
        if (!NativeBaseLocations.IsOurs(__0)) return true;
        __result = __instance.GetLocationList().Count(l => l.m_location.m_name == __0.m_name); return false;
    }
    /// <summary>
    /// For any other location, subtracts our reservations that use the same prefab asset, so the
    /// tower's own count leaves out the clones.
    /// </summary>
    private static void Postfix(ZoneSystem __instance, ZoneSystem.ZoneLocation __0, ref int __result)
    {
        if (NativeBaseLocations.IsOurs(__0)) return;
        __result -= __instance.GetLocationList().Count(l => NativeBaseLocations.IsOurs(l.m_location) && l.m_location.m_prefab.m_assetID.Equals(__0.m_prefab.m_assetID));
    }
}

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
internal static class DeferredNativeBasePlacement
{
    private static readonly System.Type Area = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
    /// <summary>
    /// In a zone we reserved, nothing is spawned and the native method is skipped. Only a ClearArea
    /// of the exterior radius at the reserved position is added to the list.
    /// </summary>
    private static bool Prefix(ZoneSystem __instance, Vector2s __0, IList __4)
    {
        if (!NativeBaseLocations.Reservation(__instance, __0, out var location)) return true;
        __4.Add(Activator.CreateInstance(Area, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [location.m_position, location.m_location.m_exteriorRadius], null)); return false;
    }
}
