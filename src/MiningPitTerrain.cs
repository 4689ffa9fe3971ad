/*
 * Digs a pit and levels small floors in the game's terrain by spawning copies of one hidden,
 * reusable TerrainOp template, and can roll those edits back. Capture must run before Dig or
 * Restore: it registers the template with ObjectDB and finds every heightmap under the plan's
 * footprint. It also takes ownership of each terrain compiler and clones its modification arrays
 * and operation count. Restore writes those clones back, saves and regenerates the maps.
 * LevelFloor captures its own area and restores it on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

internal static class MiningPitTerrain
{
    private static readonly MethodInfo BaseHeight = AccessTools.Method(typeof(Heightmap), "GetWorldBaseHeight");
    private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save");
    /// <summary>
    /// Selects array fields of TerrainComp by name; Snapshot.Data is filled in this same order, so
    /// index i in Data always belongs to Arrays[i].
    /// </summary>
    private static readonly FieldInfo[] Arrays = typeof(TerrainComp).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(f => f.FieldType.IsArray && (f.Name.Contains("Delta") || f.Name.StartsWith("m_modified") || f.Name == "m_paintMask")).ToArray();
    private static readonly FieldInfo Operations = AccessTools.Field(typeof(TerrainComp), "m_operations");
    private static GameObject root;
    private static TerrainOp operation;
    /// <summary>
    /// Data holds one cloned array per Arrays entry, or null where the field was null; Count holds
    /// the m_operations value read at capture time.
    /// </summary>
    internal sealed class Snapshot { internal Heightmap Map; internal TerrainComp Compiler; internal Array[] Data; internal object Count; }
    /// <summary>
    /// Returns true only when the heightmap exists, the region is ready and both the current and
    /// base heights were read.
    /// </summary>
    internal static bool Sample(Vector3 point, out float current, out float original)
    {
        current = original = 0f;
        var map = Heightmap.FindHeightmap(point);
        if (!map || !RegionReadiness.Terrain(point)) return false;
        if (!map.GetWorldHeight(point, out current)) return false;
        // The second slot receives the out parameter of the reflected call.
        var arguments = new object[] { point, 0f };
        if (!(bool)BaseHeight.Invoke(map, arguments)) return false;
        original = (float)arguments[1]; return true;
    }

    private static void Prepare()
    {
        // An inactive root keeps the template child inactive in the hierarchy, so only the copies
        // made by Instantiate act on terrain.
        if (!root) { root = new GameObject("VS_MiningPitTerrainTemplates"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); }
        if (!operation)
        {
            var child = new GameObject("VS_MiningPitDig");
            child.transform.SetParent(root.transform, false);
            operation = child.AddComponent<TerrainOp>();
            operation.m_settings = new() { m_level = true, m_levelRadius = 1f, m_square = true, m_halfOffset = false, m_paintCleared = true, m_paintRadius = 1f };
            // An empty effect list means placing a copy plays no effects.
            operation.m_onPlacedEffect = new EffectList { m_effectPrefabs = Array.Empty<EffectList.EffectData>() };
        }
        if (!ObjectDB.instance) throw new InvalidOperationException("Catálogo de terreno indisponível.");
        // The dictionary write overwrites by key, so repeated calls never add duplicate entries.
        if (!ObjectDB.instance.m_terrainOps.Contains(operation)) ObjectDB.instance.m_terrainOps.Add(operation);
        ((Dictionary<int, TerrainOp>)AccessTools.Field(typeof(ObjectDB), "m_terrainOpsByHash").GetValue(ObjectDB.instance))[StringExtensionMethods.GetStableHashCode(operation.name)] = operation;
    }

    internal static List<Snapshot> Capture(MiningPitPlan plan, Quaternion rotation)
    {
        var center = plan.Point;
        Prepare();
        var maps = new HashSet<Heightmap>();
        // Samples 1-unit steps in rotated local space, x from -3 to 3 and z from -3 to MaxZ; with
        // MaxZ 5 that is 7 × 9 = 63 points. The HashSet keeps each map once.
        for (var x = -3; x <= 3; x++) for (var z = -3; z <= plan.MaxZ; z++) { var map = Heightmap.FindHeightmap(center + rotation * new Vector3(x, 0f, z)); if (!map) throw new InvalidOperationException("Terreno descarregado."); maps.Add(map); }
        var result = new List<Snapshot>();
        foreach (var map in maps)
        {
            var compiler = map.GetAndCreateTerrainCompiler();
            var view = compiler.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) throw new InvalidOperationException("Terreno indisponível.");
            if (!view.IsOwner()) view.ClaimOwnership();
            // Ownership claimed on earlier maps is kept even when this throws.
            if (!view.IsOwner()) throw new InvalidOperationException("Terreno sem autorização local.");
            result.Add(new Snapshot { Map = map, Compiler = compiler, Data = Arrays.Select(f => (f.GetValue(compiler) as Array)?.Clone() as Array).ToArray(), Count = Operations.GetValue(compiler) });
        }
        return result;
    }

    internal static void Dig(MiningPitPlan plan, Quaternion rotation, List<Snapshot> snapshots)
    {
        // The global disable flag is saved here and restored in finally, even if placement throws.
        var center = plan.Point; var previous = TerrainOp.m_forceDisableTerrainOps;
        try
        {
            TerrainOp.m_forceDisableTerrainOps = false;
            // Places a 3-wide grid at 2-unit spacing; with EntryZ 3, z runs -2, 0, 2, 4, giving 12
            // placements.
            for (var z = -2; z <= plan.EntryZ + 1f; z += 2) for (var x = -2; x <= 2; x += 2)
            {
                var point = center + rotation * new Vector3(x, 0f, z); point.y = plan.DigHeight(z);
                UnityEngine.Object.Instantiate(operation.gameObject, point, Quaternion.identity);
                // Every captured map is regenerated after each placement.
                foreach (var snapshot in snapshots) snapshot.Map.Regenerate();
            }
        }
        finally { TerrainOp.m_forceDisableTerrainOps = previous; }
        Physics.SyncTransforms();
        // With MaxZ 9, grass resets 3 units forward of center in a radius of 8.
        ClutterSystem.instance?.ResetGrass(center + (rotation * Vector3.forward) * (((plan.MaxZ - 3f) * .5f)), (plan.MaxZ + 3f) * .5f + 2f);
    }

    internal static void LevelFloor(Vector3 center, Quaternion rotation)
    {
        // This plan exists only so Capture can cover the area; Capture reads only Point and MaxZ.
        var area = new MiningPitPlan { Point = center + Vector3.up * 4f, Floor = center.y, Entry = center.y + 4f, Steps = 4 };
        var snapshots = Capture(area, rotation);
        var previous = TerrainOp.m_forceDisableTerrainOps;
        var settings = operation.m_settings;
        var levelRadius = settings.m_levelRadius;
        var paintRadius = settings.m_paintRadius;
        try
        {
            foreach (var snapshot in snapshots) snapshot.Map.Regenerate();
            // The template's radii are widened to 3 for this one placement and put back in
            // finally.
            settings.m_levelRadius = settings.m_paintRadius = 3f;
            TerrainOp.m_forceDisableTerrainOps = false;
            UnityEngine.Object.Instantiate(operation.gameObject, center, Quaternion.identity);
            foreach (var snapshot in snapshots) snapshot.Map.Regenerate();
            Physics.SyncTransforms();
            ClutterSystem.instance?.ResetGrass(center, 5f);
        }
        catch { Restore(snapshots); throw; }
        finally { settings.m_levelRadius = levelRadius; settings.m_paintRadius = paintRadius; TerrainOp.m_forceDisableTerrainOps = previous; }
    }

    internal static void Restore(List<Snapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            // Null entries are skipped, leaving that field as it is now.
            for (var i = 0; i < Arrays.Length; i++) if (snapshot.Data[i] is not null) Arrays[i].SetValue(snapshot.Compiler, snapshot.Data[i]);
            Operations.SetValue(snapshot.Compiler, snapshot.Count);
            Save.Invoke(snapshot.Compiler, new object[] { false });
            snapshot.Map.Regenerate();
        }
        Physics.SyncTransforms();
    }
}
