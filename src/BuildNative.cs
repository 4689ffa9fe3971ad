/*
 * Runs the game's own placement-ghost routines on a separate preview object by briefly swapping a
 * player's private placement fields through reflection and then restoring them. Select creates the
 * preview through SetupPlacementGhost, Tick raycasts from the mouse and runs UpdatePlacementGhost,
 * Color tints the preview, and Clear destroys it along with materials it created. While Run
 * executes, Scoped is true, and the Harmony patches below feed the preview's prefab, raycast hit,
 * ground point and position to the game and mute some inputs. When Plugin.Ready and
 * Plugin.Strategic are both true, the normal placement update is skipped and its ghost hidden.
 * Placing, PlacementPart, Created and TerrainApplied let a caller see the piece and terrain
 * operation a real placement produced.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad {
public static class BuildNative {
    /// <summary>
    /// Player whose fields Run borrows; set by Select, and Run throws while it is null.
    /// </summary>
    private static Player owner;
    private static PieceTable table;
    private static GameObject marker;
    /// <summary>
    /// Nearest accepted hit from the last Point call; read only when hasPointer is true.
    /// </summary>
    private static RaycastHit pointer;
    private static bool hasPointer;
    public static Player Placing;
    public static Piece Created;
    public static Piece PlacementPart;
    public static bool TerrainApplied;
    /// <summary>
    /// Written into the player's m_placeRotation on each Run, so the preview keeps its own rotation
    /// apart from the player's.
    /// </summary>
    public static int Rotation;
    private static readonly FieldInfo GhostField = Field("m_placementGhost");
    private static readonly FieldInfo MarkerField = Field("m_placementMarkerInstance");
    private static readonly FieldInfo TableField = Field("m_buildPieces");
    private static readonly FieldInfo StatusField = Field("m_placementStatus");
    private static readonly FieldInfo RotationField = Field("m_placeRotation");
    private static readonly FieldInfo BiomeField = Field("m_currentBiome");
    private static readonly FieldInfo LastField = Field("m_placementGhostLast");
    private static readonly FieldInfo SnapField = Field("m_manualSnapPoint");
    private static readonly FieldInfo RipplesField = Field("m_ghostRippleDistance");
    /// <summary>
    /// Every field Run snapshots and restores, including StatusField and BiomeField, which Run may
    /// not overwrite.
    /// </summary>
    private static readonly FieldInfo[] Fields = {
        GhostField, MarkerField, TableField, StatusField, RotationField,
        BiomeField, LastField, SnapField, RipplesField
    };
    private static readonly MethodInfo Setup = AccessTools.Method(typeof(Player), "SetupPlacementGhost");
    private static readonly MethodInfo Update = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
    private static readonly MethodInfo Tint = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
    private static readonly FieldInfo ForceView = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
    private static readonly FieldInfo ForceTerrain = AccessTools.Field(typeof(TerrainOp), "m_forceDisableTerrainOps");
    /// <summary>
    /// Snapshot buffer indexed like Fields; cleared after each Run so it holds no references
    /// between calls.
    /// </summary>
    private static readonly object[] saved = new object[Fields.Length];
    private static readonly Dictionary<Material, float> ripples = new Dictionary<Material, float>();
    /// <summary>
    /// Shared materials of the selected prefab, so Clear never destroys them.
    /// </summary>
    private static readonly HashSet<Material> sourceMaterials = new HashSet<Material>();
    /// <summary>
    /// Materials found on the preview but not on the prefab; these are the copies Clear destroys.
    /// </summary>
    private static readonly HashSet<Material> ownedMaterials = new HashSet<Material>();
    /// <summary>
    /// Reused raycast buffer; a full buffer triggers the RaycastAll fallback in Point.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[128];
    private static readonly int WaterLayer = LayerMask.NameToLayer("Water");
    private static readonly MethodInfo PlantSpace = AccessTools.Method(typeof(Plant), "HaveGrowSpace");
    private static FieldInfo Field(string name) => AccessTools.Field(typeof(Player), name);
    public static GameObject Preview { get; private set; }
    public static Piece Piece { get; private set; }
    public static bool Scoped { get; private set; }
    public static Player.PlacementStatus Status { get; private set; }
    /// <summary>
    /// True when the last accepted hit lies on the Water layer.
    /// </summary>
    public static bool HitWater => hasPointer && pointer.collider && pointer.collider.gameObject.layer == WaterLayer;

    /// <summary>
    /// Snapshots the player's placement fields, installs the preview's state, runs the action, then
    /// copies back any ghost or marker the action created and restores the snapshot and both static
    /// force-disable flags. The finally block restores everything even when the action throws, and
    /// it throws if Run is entered again while Scoped.
    /// </summary>
    private static void Run(Action action) {
        if (!owner || Scoped) throw new InvalidOperationException("Prévia indisponível.");
        for (int i = 0; i < Fields.Length; i++) saved[i] = Fields[i].GetValue(owner);
        object view = ForceView.GetValue(null), terrain = ForceTerrain.GetValue(null);
        try {
            Scoped = true;
            GhostField.SetValue(owner, Preview);
            MarkerField.SetValue(owner, marker);
            TableField.SetValue(owner, table);
            RotationField.SetValue(owner, Rotation);
            SnapField.SetValue(owner, -1);
            LastField.SetValue(owner, Piece ? Piece.name : "");
            RipplesField.SetValue(owner, ripples);
            // Without a hit, the biome stays at the player's own value.
            if (hasPointer) BiomeField.SetValue(owner, Heightmap.FindBiome(pointer.point));
            action();
        } finally {
            // Read before restoring, because the game's setup or update may replace the ghost or
            // marker objects.
            Preview = GhostField.GetValue(owner) as GameObject;
            marker = MarkerField.GetValue(owner) as GameObject;
            for (int i = 0; i < Fields.Length; i++) Fields[i].SetValue(owner, saved[i]);
            Array.Clear(saved, 0, saved.Length);
            ForceView.SetValue(null, view);
            ForceTerrain.SetValue(null, terrain);
            Scoped = false;
        }
    }

    /// <summary>
    /// Clears any earlier preview first, then records the prefab's materials and builds the preview
    /// through SetupPlacementGhost. If setup fails or yields no ghost, everything is cleared again
    /// before rethrowing, so no half-built preview stays behind. The preview starts inactive until
    /// Tick shows it.
    /// </summary>
    public static void Select(Player player, Piece choice, PieceTable hammer) {
        Clear(); owner = player; Piece = choice; table = hammer;
        foreach (Renderer renderer in choice.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.sharedMaterials) if (material) sourceMaterials.Add(material);
        try {
            Run(() => Setup.Invoke(owner, null));
            if (!Preview) throw new InvalidOperationException("O jogo não criou a prévia.");
            Preview.SetActive(false);
        } catch {
            Clear();
            throw;
        }
    }

    public static void Hide() {
        if (Preview) Preview.SetActive(false);
        if (marker) marker.SetActive(false);
    }

    public static void HideVanilla(Player actor) {
        if (!actor || Scoped) return;
        GameObject ghost = GhostField.GetValue(actor) as GameObject;
        GameObject mark = MarkerField.GetValue(actor) as GameObject;
        if (ghost) ghost.SetActive(false);
        if (mark) mark.SetActive(false);
    }

    /// <summary>
    /// Materials are gathered from the preview before it is destroyed; anything not in
    /// sourceMaterials counts as owned and is destroyed too.
    /// </summary>
    public static void Clear() {
        Hide();
        if (Preview) {
            foreach (Renderer renderer in Preview.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material && !sourceMaterials.Contains(material)) ownedMaterials.Add(material);
            UnityEngine.Object.Destroy(Preview);
        }
        foreach (Material material in ownedMaterials) if (material) UnityEngine.Object.Destroy(material);
        ownedMaterials.Clear();
        sourceMaterials.Clear();
        if (marker) UnityEngine.Object.Destroy(marker);
        Preview = null; marker = null; owner = null;
        table = null; Piece = null; hasPointer = false;
        ripples.Clear();
    }

    /// <summary>
    /// Casts from the mouse through the camera up to 300 units and keeps the nearest acceptable
    /// hit. The Water layer is added only when requested and present. Filters can change a hit by
    /// ref, so the distance check runs after them.
    /// </summary>
    private static bool Point(Camera camera, bool water) {
        hasPointer = false;
        if (!camera) return false;
        Ray ray = camera.ScreenPointToRay(Input.mousePosition);
        int mask = LayerMask.GetMask(
            "terrain", "piece", "Default", "Default_small",
            "static_solid", "small_solid", "piece_nonsolid"
        ) | (water && WaterLayer >= 0 ? 1 << WaterLayer : 0);
        int total = Physics.RaycastNonAlloc(ray, hits, 300f, mask, QueryTriggerInteraction.Collide);
        RaycastHit[] frame = hits;
        // A full buffer of 128 may have dropped hits, so the ray is repeated with RaycastAll to
        // get every one.
        if (total == hits.Length) {
            frame = Physics.RaycastAll(ray, 300f, mask, QueryTriggerInteraction.Collide);
            total = frame.Length;
        }
        float nearest = float.MaxValue;
        for (int i = 0; i < total; i++) {
            RaycastHit hit = frame[i];
            Collider hitCollider = hit.collider;
            if (!hitCollider) continue;
            // Triggers are skipped except water, so water surfaces can be hit.
            if (hitCollider.isTrigger && hitCollider.gameObject.layer != WaterLayer) continue;
            if (Preview && hitCollider.transform.IsChildOf(Preview.transform)) continue;
            if (marker && hitCollider.transform.IsChildOf(marker.transform)) continue;
            if (hitCollider.GetComponentInParent<Character>()) continue;
            if (hitCollider.GetComponentInParent<DownedBodyProxy>()) continue;
            if (RoofVisibility.Ignores(hitCollider)) continue;
            if (!DungeonCutaway.FilterHit(ray, ref hit)) continue;
            if (!CanopyVisibility.FilterHit(ray, ref hit)) continue;
            if (hit.distance >= nearest) continue;
            nearest = hit.distance; pointer = hit; hasPointer = true;
        }
        return hasPointer;
    }

    /// <summary>
    /// Hides the preview and returns false when the player, piece or preview is gone or the player
    /// is dead. Otherwise it raycasts, with water included for water pieces and pieces barred from
    /// water, and runs the game's ghost update inside Run.
    /// </summary>
    public static bool Tick(Camera camera) {
        if (!owner || owner.IsDead() || !Piece || !Preview) { Hide(); return false; }
        Point(camera, Piece.m_waterPiece || Piece.m_noInWater);
        Run(() => {
            Update.Invoke(owner, new object[] { false });
            // Read inside Run, because the finally block restores the player's own status field.
            Status = (Player.PlacementStatus)StatusField.GetValue(owner);
        });
        // Returns true only with a hit and a preview that is still present and active after the
        // update; the hovered structure is then highlighted.
        if (!hasPointer || !Preview || !Preview.activeSelf) return false;
        WearNTear hoverWear = pointer.collider.GetComponentInParent<WearNTear>();
        if (hoverWear) hoverWear.Highlight();
        return true;
    }

    public static void Color(bool valid) {
        if (!Preview || !owner) return;
        Run(() => Tint.Invoke(owner, new object[] { valid }));
    }

    /// <summary>
    /// Returns an empty string when the preview is not a plant or has room to grow, and a message
    /// otherwise.
    /// </summary>
    public static string PlantFailure() {
        if (!Preview) return "";
        Plant plant = Preview.GetComponent<Plant>();
        if (!plant) return "";
        // Colliders changed by CreateGhost/local trigger activation are not
        // necessarily visible to PhysX before Plant.HaveGrowSpace queries.
        Physics.SyncTransforms();
        if (!(bool)PlantSpace.Invoke(plant, null)) return "Espaço insuficiente para a planta crescer.";
        return "";
    }

    /// <summary>
    /// Replaces the queried point with the raycast hit only for ground pieces during Run; all other
    /// calls keep their point.
    /// </summary>
    public static Vector3 GroundReference(Vector3 point) {
        return Scoped && hasPointer && Piece && Piece.m_groundPiece ? pointer.point : point;
    }

    /// <summary>
    /// Places the piece with the actor's own rotation field restored afterwards and the
    /// terrain-modifier placement trigger reset, even when PlacePiece throws.
    /// </summary>
    public static void Place(Player actor, Piece piece, Vector3 point, Quaternion rotation) {
        object saved = RotationField.GetValue(actor);
        try {
            actor.PlacePiece(piece, point, rotation, false, false);
            Physics.SyncTransforms();
        } finally {
            RotationField.SetValue(actor, saved);
            TerrainModifier.SetTriggerOnPlaced(false);
        }
    }
    /// <summary>
    /// Prefix body for PieceRayTest: for the owner during Run it writes the stored hit into the out
    /// values and returns false so the game's raycast is skipped. Without a hit, every value is
    /// zeroed or nulled and the result is false. For any other player, or outside Run, it returns
    /// true and the game's raycast runs.
    /// </summary>
    public static bool Ray(
        Player actor, ref Vector3 point, ref Vector3 normal, ref Piece piece,
        ref Heightmap heightmap, ref Collider waterSurface, ref bool result
    ) {
        if (!Scoped || actor != owner) return true;
        result = hasPointer;
        if (hasPointer) {
            Collider hit = pointer.collider;
            point = pointer.point; normal = pointer.normal;
            piece = hit.GetComponentInParent<Piece>();
            heightmap = hit.GetComponent<Heightmap>();
            waterSurface = BuildSurface.WaterSurface<Collider>(hit, hit.gameObject.layer, WaterLayer);
        } else {
            point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        }
        return false;
    }
}

[HarmonyPatch(typeof(ZoneSystem), "GetGroundHeight", typeof(Vector3))]
internal static class RtsTerrainGroundReference {
    private static void Prefix(ref Vector3 __0) => __0 = BuildNative.GroundReference(__0);
}

[HarmonyPatch(typeof(TerrainComp), "ApplyOperation")]
internal static class ConfirmRtsTerrainOperation {
    /// <summary>
    /// Flags the terrain operation of a real placement only outside Run, so operations the preview
    /// triggers don't count. "(Clone)" is stripped, so an instance named "path(Clone)" matches a
    /// piece named "path".
    /// </summary>
    private static void Postfix(TerrainOp __0) {
        if (BuildNative.Placing && !BuildNative.Scoped && __0 && BuildNative.Piece &&
            __0.name.Replace("(Clone)", "") == BuildNative.Piece.name)
            BuildNative.TerrainApplied = true;
    }
}

}
namespace ValheimSquad {
[HarmonyPatch(typeof(PieceTable), "GetSelectedPrefab")]
internal static class BuildPreviewPrefab {
    /// <summary>
    /// During Run, the table's selected prefab becomes the preview piece, or null if none is
    /// selected.
    /// </summary>
    private static bool Prefix(ref GameObject __result) {
        if (!BuildNative.Scoped) return true;
        __result = BuildNative.Piece ? BuildNative.Piece.gameObject : null;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "PieceRayTest")]
internal static class BuildPointerRay {
    private static bool Prefix(
        Player __instance, ref Vector3 __0, ref Vector3 __1, ref Piece __2,
        ref Heightmap __3, ref Collider __4, ref bool __result
    ) => BuildNative.Ray(__instance, ref __0, ref __1, ref __2, ref __3, ref __4, ref __result);
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class BuildPreviewUpdate {
    /// <summary>
    /// The game's ghost update runs outside strategic mode, before Plugin.Ready is true, or when
    /// Run invokes it itself.
    /// </summary>
    private static bool Prefix() => !Plugin.Ready || !Plugin.Strategic || BuildNative.Scoped;
}

[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class BuildSuppressVanillaPlacement {
    /// <summary>
    /// In strategic mode, the game's placement update is skipped for every player and any of their
    /// ghosts is hidden.
    /// </summary>
    private static bool Prefix(Player __instance) {
        if (!Plugin.Ready || !Plugin.Strategic) return true;
        BuildNative.HideVanilla(__instance);
        return false;
    }
}

// The hidden vanilla ghost also owns several hotkey/feedback routines. The
// RTS preview tolerates those while empty; once visible, these scoped
// predicates keep the original vanilla inputs and tooltips out of the loop.
[HarmonyPatch(typeof(Player), "IsPlacementGhost")]
internal static class RecognizeSquadBuildGhost {
    /// <summary>
    /// Adds the preview to what the game treats as a placement ghost.
    /// </summary>
    private static void Postfix(GameObject __0, ref bool __result) {
        if (__0 && __0 == BuildNative.Preview) __result = true;
    }
}

[HarmonyPatch(typeof(ZInput), "GetButton", typeof(string))]
internal static class KeepBuildAutoSnap {
    private static bool Prefix(string __0, ref bool __result) {
        // AltPlace reads as released during Run, so auto-snap stays on.
        if (!BuildNative.Scoped || (__0 != "AltPlace" && __0 != "JoyAltPlace")) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ZInput), "GetButtonDown", typeof(string))]
internal static class KeepCameraKeysOutOfBuildSnapping {
    private static bool Prefix(string __0, ref bool __result) {
        // Tab presses during Run are reported as not pressed, so the camera keys don't cycle snap
        // points.
        if (!BuildNative.Scoped || (__0 != "TabLeft" && __0 != "TabRight")) return true;
        __result = false;
        return false;
    }
}

// A construction recall is a command, not a physical worker at the remembered
// ghost. Suppress noise only if that recall resolves to its owner.
[HarmonyPatch(typeof(Character), "AddNoise")]
internal static class NoRemoteConstructionNoiseAtSurvivor {
    /// <summary>
    /// When Placing is null, all noise passes through.
    /// </summary>
    private static bool Prefix(Character __instance) =>
        !BuildNative.Placing || __instance != BuildNative.Placing;
}

[HarmonyPatch(typeof(Character), "GetCharactersInRange", typeof(Vector3), typeof(float), typeof(List<Character>))]
internal static class BuildCharacterCollisionAtPiece {
    /// <summary>
    /// During Run, character lookups are centered on the preview instead of the given point.
    /// </summary>
    private static void Prefix(ref Vector3 __0) {
        if (BuildNative.Scoped && BuildNative.Preview) __0 = BuildNative.Preview.transform.position;
    }
}

[HarmonyPatch(typeof(Piece), "Awake")]
internal static class BuildCreatedPiece {
    /// <summary>
    /// Records the first networked piece that wakes during a placement and matches PlacementPart,
    /// or Piece when PlacementPart is null. Once Created is set, later pieces are ignored until a
    /// caller clears it, and pieces without a ZNetView are never recorded.
    /// </summary>
    private static void Prefix(Piece __instance) {
        Piece requested = BuildNative.PlacementPart ? BuildNative.PlacementPart : BuildNative.Piece;
        if (!BuildNative.Placing || BuildNative.Created || !requested ||
            __instance.name.Replace("(Clone)", "") != requested.name) return;
        if (__instance.GetComponent<ZNetView>()) BuildNative.Created = __instance;
    }
}
}
