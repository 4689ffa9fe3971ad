/*
 * Turns the game's native wood pieces into two whole-house blueprints and offers each one as a
 * single tool piece in one build table, under its own category tag. AddTool fills the shared
 * models dictionary and the catalog field, which every other member reads; Clear empties them.
 * When the tool is used, Point finds terrain under the mouse, and Validate checks the footprint
 * and raises the point to the highest sample. Preview then shows a mesh-only copy, and Place
 * spawns every part through Player.PlacePiece, removing what it built if any part fails. The
 * Harmony patches add the tag, its name and its tools to ByUsagePieceList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

internal static class HouseBuilding
{
  /// <summary>
  /// One native piece of a blueprint, posed in the house's local frame. Grounded parts take their
  /// height from the terrain at placement instead of from Point.y.
  /// </summary>
  private sealed class Part
  {
    public Piece Piece;
    public Vector3 Point;
    public Quaternion Rotation;
    public bool Grounded;
  }

  /// <summary>
  /// HalfLength is half the house length along local z in metres. Validate samples and boxes from
  /// -HalfLength to HalfLength.
  /// </summary>
  private sealed class Model
  {
    public int HalfLength;
    public readonly List<Part> Parts = new();
  }

  /// <summary>
  /// previewTool records which tool the cached preview was built for, so Preview can rebuild it
  /// when the tool changes.
  /// </summary>
  private static Piece previewTool;
  private static PieceTable catalog;
  private static GameObject preview;

  /// <summary>
  /// Category id added to the tag list; the patches below compare against it.
  /// </summary>
  internal const int Tag = 10000;

  private static readonly Dictionary<Piece, Model> models = new();
  private static readonly int groundMask = LayerMask.GetMask("terrain");
  private static readonly int obstacleMask = ~LayerMask.GetMask("terrain", "water", "UI");

  internal static bool IsTool(Piece piece) => piece && models.ContainsKey(piece);

  /// <summary>
  /// True only for the table AddModel last registered into, and only while at least one house tool
  /// is available there.
  /// </summary>
  internal static bool InCatalog(PieceTable table) => table && table == catalog && models.Keys.Any(table.IsPieceAvailable);

  /// <summary>
  /// Appends to output without clearing it; any other table adds nothing.
  /// </summary>
  internal static void AvailableModels(PieceTable table, IList<Piece> output)
  {
    if (table != catalog) return;
    foreach (Piece tool in models.Keys) if (table.IsPieceAvailable(tool)) output.Add(tool);
  }

  internal static void Hide() { if (preview) preview.SetActive(false); }

  internal static void Clear()
  {
    Hide();
    if (preview) UnityEngine.Object.Destroy(preview);
    preview = null;
    previewTool = null;
    catalog = null;
    models.Clear();
  }

  /// <summary>
  /// Gives null when the prefab is missing, and every AddModel check relies on that.
  /// </summary>
  private static Piece Native(string name) => ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>();

  /// <summary>
  /// Cast&lt;Transform&gt; enumerates only direct children, so only top-level snap points count.
  /// </summary>
  private static Vector3[] Snaps(Piece piece) => piece.transform.Cast<Transform>().Where(point => point.CompareTag("snappoint")).Select(point => point.localPosition).ToArray();

  internal static void AddTool(PieceTable table)
  {
    // Half-lengths 10 and 3 give the 20 m hall without a hearth and the 6 m house with one.
    AddModel(table, 10, false, "Grande Salão", "VS_WoodHouse8x20");
    AddModel(table, 3, true, "Casa Pequena", "VS_WoodHouse8x6");
  }

  /// <summary>
  /// Returns without registering anything if any native piece is missing.
  /// </summary>
  private static void AddModel(PieceTable table, int halfLength, bool hearthIncluded, string label, string name)
  {
    Model model = new() { HalfLength = halfLength };
    List<Part> parts = model.Parts;
    Piece hearth = hearthIncluded ? Native("fire_pit") : null;
    if (hearthIncluded && !hearth) return;
    Piece floor = Native("wood_floor"), wall = Native("woodwall"), gate = Native("wood_gate"), post = Native("wood_pole2"), roof = Native("wood_roof"), corner = Native("wood_wall_roof"), edge = Native("wood_wall_half");
    if (!floor || !wall || !gate || !post || !roof || !corner || !edge) return;
    Vector3[] snaps = Snaps(roof);
    // Roof rise is the vertical span of the roof's snaps. Fewer than three snaps, or a span
    // outside 0.5–1.5 m, falls back to 1 m.
    float rise = snaps.Length < 3 ? 1 : snaps.Max(p => p.y) - snaps.Min(p => p.y);
    if (rise < 0.5f || rise > 1.5f) rise = 1;
    // doorZ is the z of the 2×2 chimney cell centred at x = -1. Its floor tile and roof panel are
    // left out.
    float doorZ = hearthIncluded ? 0 : 7;
    void Lay(Piece piece, float x, float y, float z, float yaw = 0)
    {
      parts.Add(new() { Piece = piece, Point = new Vector3(x, y, z), Rotation = Quaternion.Euler(0, yaw, 0) });
    }
    // Puts the bottom-centre of the piece's snap bounding box on the given point. Example: snaps
    // spanning x 0..2, lowest y 0, z 0 give anchor (1,0,0), so the pivot lands at point -
    // rotation*(1,0,0).
    void FrameFloor(Piece piece, float x, float y, float z, float yaw = 0)
    {
      Vector3[] p = Snaps(piece);
      Quaternion rotation = Quaternion.Euler(0, yaw, 0);
      Vector3 anchor = p.Length == 0 ? Vector3.zero : new Vector3((p.Min(v => v.x) + p.Max(v => v.x)) * .5f, p.Min(v => v.y), (p.Min(v => v.z) + p.Max(v => v.z)) * .5f);
      parts.Add(new() { Piece = piece, Point = new Vector3(x, y, z) - rotation * anchor, Rotation = rotation });
    }
    // Aligns a sloped piece: the anchor is the mean of its lowest snaps, and the slope direction
    // runs from there to the mean of its top snaps. For triangle gables the anchor is instead the
    // lowest snap lying furthest back along that direction.
    void Cap(Piece piece, Vector3 low, Vector3 inward, bool triangle = false)
    {
      Vector3[] p = Snaps(piece);
      Vector3 anchor = new(0, 0, 1);
      float slopeYaw = 180;
      if (p.Length > 2)
      {
        float min = p.Min(v => v.y), max = p.Max(v => v.y);
        // A 6 cm tolerance groups the snaps on the lower edge and on the ridge. A piece less than
        // 0.4 m tall keeps the default anchor and a 180° yaw.
        Vector3[] bottom = p.Where(v => v.y < min + .06f).ToArray();
        Vector3[] ridge = p.Where(v => v.y > max - .06f).ToArray();
        if (max - min > .4f && bottom.Length > 0 && ridge.Length > 0)
        {
          anchor = bottom.Aggregate(Vector3.zero, (sum, v) => sum + v) / bottom.Length;
          Vector3 direction = ridge.Aggregate(Vector3.zero, (sum, v) => sum + v) / ridge.Length - anchor;
          slopeYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
          if (triangle) anchor = bottom.OrderBy(p => Vector3.Dot(p, direction)).First();
        }
      }
      // Euler(-slopeYaw) turns the piece's own uphill heading onto local +z, and LookRotation then
      // points that heading along inward.
      Quaternion rotation = Quaternion.LookRotation(inward) * Quaternion.Euler(0, -slopeYaw, 0);
      parts.Add(new() { Piece = piece, Point = low - rotation * anchor, Rotation = rotation });
    }
    // Five post columns, 2 m apart, per 2 m row. Their bottoms sit 2 m below the floor so they can
    // reach lower ground; the small house gets 4 rows × 5 = 20.
    foreach (int dx in new[] { -4, -2, 0, 2, 4 }) for (int z = -halfLength; z <= halfLength; z += 2) FrameFloor(post, dx, -2, z);
    // Floor tiles are centred between post lines, e.g. z = -2, 0, 2 for the small house.
    for (int x = -3; x <= 3; x += 2) for (int z = 1 - halfLength; z < halfLength; z += 2) if (x != -1 || z != doorZ) Lay(floor, x, 0, z);
    // Side walls at x = ±4, turned 90° and 270°.
    for (int z = 1 - halfLength; z < halfLength; z += 2) { FrameFloor(wall, -4, 0, z, 90); FrameFloor(wall, 4, 0, z, 270); }
    foreach (int x in new[] { -3, -1, 1, 3 }) FrameFloor(wall, x, 0, halfLength, 180);
    // Only x = ±3 of the front wall is built; the gate and the quarter walls fill the middle.
    foreach (int x in new[] { -3, -1, 1, 3 }) if (Mathf.Abs(x) > 1) FrameFloor(wall, x, 0, -halfLength);
    Piece corridor = Native("wood_wall_quarter");
    // Without the quarter wall the model is abandoned and never added to models.
    if (!corridor) { parts.Clear(); return; }
    // Quarter walls at x = ±1.5, stacked at y 0 and 1, frame the gate.
    foreach (float x in new[] { -1.5f, 1.5f }) { FrameFloor(corridor, x, 0, -halfLength); FrameFloor(corridor, x, 1, -halfLength); }
    FrameFloor(gate, 0, 0, -halfLength);
    // Centre posts skip the rows next to the chimney. They also skip the front
    // row, where the gate stands.
    for (int z = -halfLength; z <= halfLength; z += hearthIncluded ? 2 : 4) if (Mathf.Abs(z - doorZ) != 1 && z != -halfLength) { FrameFloor(post, 0, 0, z); FrameFloor(post, 0, 2, z); }
    // Gable ends at the front and the back.
    foreach (int z in new[] { -halfLength, halfLength })
    {
      for (int x = -3; x <= 3; x += 2)
      {
        if (Mathf.Abs(x) == 1) FrameFloor(edge, x, 2, z, 180);
        // x + sign(x) maps -3, -1, 1, 3 to -4, -2, 2, 4. Outer triangles start at eave height 2,
        // and inner ones start one rise higher, giving a two-step roof on each side.
        Cap(corner, new(x - Mathf.Sign(-x), 2 + (Mathf.Abs(x) == 1 ? rise : 0), z), x < 0 ? Vector3.right : Vector3.left, true);
      }
    }
    // Roof panels follow the same two steps along the whole length. The skipped x = -1 panel would
    // span x -2..0 over the chimney cell.
    for (int z = 1 - halfLength; z < halfLength; z += 2) for (int x = -3; x <= 3; x += 2) if (x != -1 || z != doorZ) { float sign = Mathf.Sign(x); Cap(roof, new(x + sign, 2 + (Mathf.Abs(x) == 1 ? rise : 0), z), -sign * Vector3.right); }
    float high = 2 + rise;
    // Chimney shaft walls on the four sides of the cell, starting at the top of the roof. The
    // small house gets one course and the hall gets two.
    for (int y = 0; y <= (hearthIncluded ? 0 : 2); y += 2) { FrameFloor(wall, -2, high + y, doorZ, 90); FrameFloor(wall, 0, high + y, doorZ, 270); FrameFloor(wall, -1, high + y, doorZ - 1); FrameFloor(wall, -1, high + y, doorZ + 1, 180); }
    // Posts at the shaft's four corners rise from the floor, with their last bottom at y 4 or 6.
    foreach (float x in new[] { -2, 0 }) foreach (float z in new[] { doorZ - 1, doorZ + 1 }) for (int y = 0; y <= (hearthIncluded ? 4 : 6); y += 2) FrameFloor(post, x, y, z);
    // A roof piece caps the shaft at y 6 or 8.
    Cap(roof, new(-2, hearthIncluded ? 6 : 8, doorZ), Vector3.right);
    // The hearth stands in the open floor cell and is grounded onto the terrain.
    if (hearth) parts.Add(new() { Piece = hearth, Point = new(-1, 0, doorZ), Rotation = Quaternion.identity, Grounded = true });
    GameObject root = new(name);
    // The root is deactivated before the Piece is added, so the blueprint object's Unity lifecycle
    // callbacks do not run.
    root.SetActive(false);
    root.transform.SetParent(table.transform, false);
    Piece tool = root.AddComponent<Piece>();
    tool.m_name = label;
    tool.m_description = hearthIncluded ? "Casa de madeira de 8 × 6 m com portão duplo, fogueira e chaminé." : "Salão de madeira de 8 × 20 m com portão duplo e vão de 2 × 2 m sob a chaminé para instalar uma lareira.";
    tool.m_icon = roof.m_icon;
    tool.m_enabled = true;
    tool.m_canRotate = true;
    tool.m_category = Piece.PieceCategory.BuildingWorkbench;
    tool.m_craftingStation = floor.m_craftingStation ?? wall.m_craftingStation;
    // The tool's cost sums all parts' requirements by item name. Example: 10 parts each needing 2
    // of one wood give a single requirement of 20.
    tool.m_resources = parts
      .SelectMany(part => part.Piece.m_resources ?? Array.Empty<Piece.Requirement>())
      .Where(requirement => requirement != null && requirement.m_resItem && requirement.m_amount > 0)
      .GroupBy(requirement => requirement.m_resItem.m_itemData.m_shared.m_name)
      .Select(group => new Piece.Requirement
      {
        m_resItem = group.First().m_resItem,
        m_amount = group.Sum(requirement => requirement.m_amount)
      })
      .ToArray();
    // Each successful model overwrites catalog; both models register into the same table.
    catalog = table;
    models.Add(tool, model);
    table.m_pieces.Add(root);
  }

  /// <summary>
  /// Casts the mouse ray against terrain only, up to 400 m.
  /// </summary>
  internal static bool Point(Camera camera, out Vector3 point)
  {
    point = default;
    if (!camera || !Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 400, groundMask, QueryTriggerInteraction.Ignore)) return false;
    point = hit.point;
    return true;
  }

  /// <summary>
  /// Returns "" when placeable, otherwise the message to show. It samples a 1 m grid of 9 ×
  /// (2·HalfLength+1) points, 63 for the small house, each cast from 12 m above down 24 m.
  /// </summary>
  internal static string Validate(Piece tool, ref Vector3 point, Quaternion rotation, CraftingStation station)
  {
    int halfLength = models[tool].HalfLength;
    if (!ZoneSystem.instance || Character.InInterior(point)) return "Escolha terreno ao ar livre.";
    float min = float.MaxValue, max = float.MinValue;
    for (int x = -4; x <= 4; x++) for (int z = -halfLength; z <= halfLength; z++)
    {
      Vector3 at = point + rotation * new Vector3(x, 0, z);
      if (!RegionReadiness.Area(at) || !Physics.Raycast(at + Vector3.up * 12, Vector3.down, out RaycastHit terrain, 24, groundMask, QueryTriggerInteraction.Ignore)) return "Aguarde todo o terreno da casa carregar.";
      // Rejects samples less than 0.4 m above the water level, or with normal.y below 0.85
      // (steeper than about 32°).
      if (terrain.point.y < ZoneSystem.instance.m_waterLevel + .4f || terrain.normal.y < .85f) return "Escolha terreno seco e plano.";
      min = Mathf.Min(min, terrain.point.y);
      max = Mathf.Max(max, terrain.point.y);
      if (Location.IsInsideNoBuildLocation(terrain.point) || !PrivateArea.CheckAccess(terrain.point, 0, false, false)) return "Parte da casa ficaria em área protegida.";
      if (station)
      {
        // Only horizontal distance counts, compared squared against the squared range.
        Vector3 offset = station.transform.position - terrain.point;
        offset.y = 0;
        if (offset.sqrMagnitude > station.GetStationBuildRange() * station.GetStationBuildRange()) return "Toda a casa precisa ficar dentro da área da bancada.";
      }
    }
    if (max - min > .45f) return "O terreno varia mais de 0,45 m. Nivele a área ou mova a casa.";
    // The floor is set 8 cm above the highest sample, and the posts hanging 2 m below cover lower
    // spots.
    point.y = max + .08f;
    // The box is centred 4.2 m up with half-extents 4.08 × 4.6 × (HalfLength+0.08). It covers x
    // ±4.08 and y from -0.4 to 8.8 relative to the point.
    foreach (Collider hit in Physics.OverlapBox(point + Vector3.up * 4.2f, new(4.08f, 4.6f, halfLength + .08f), rotation, obstacleMask, QueryTriggerInteraction.Ignore))
    {
      // Any piece, tree, log, destructible or character inside the box blocks placement.
      if (hit.GetComponentInParent<Piece>() || hit.GetComponentInParent<TreeBase>() || hit.GetComponentInParent<TreeLog>() || hit.GetComponentInParent<IDestructible>() != null || hit.GetComponentInParent<Character>()) return "Há um obstáculo ou personagem na área da casa.";
      if (hit.gameObject.layer == LayerMask.NameToLayer("static_solid")) return "Há uma rocha ou outra estrutura na área da casa.";
    }
    return "";
  }

  /// <summary>
  /// Builds the cached preview once per tool, then only moves it.
  /// </summary>
  internal static void Preview(Piece tool, Vector3 point, Quaternion rotation)
  {
    List<Part> parts = models[tool].Parts;
    if (preview && previewTool != tool) { Hide(); UnityEngine.Object.Destroy(preview); preview = null; }
    if (!preview)
    {
      previewTool = tool;
      preview = new("VS_WoodHousePreview");
      preview.SetActive(false);
      foreach (Part source in parts)
      {
        GameObject part = new(source.Piece.name);
        part.transform.SetParent(preview.transform, false);
        part.transform.localPosition = source.Point;
        part.transform.localRotation = source.Rotation;
        // Renderers that appear only in lower LOD levels are excluded. Renderers outside any LOD
        // group are still copied.
        HashSet<Renderer> distant = new();
        foreach (LODGroup group in source.Piece.GetComponentsInChildren<LODGroup>(true))
        {
          LOD[] lods = group.GetLODs();
          Renderer[] main = lods.Length == 0 ? Array.Empty<Renderer>() : lods[0].renderers;
          for (int level = 1; level < lods.Length; level++) foreach (Renderer renderer in lods[level].renderers) if (!main.Contains(renderer)) distant.Add(renderer);
        }
        foreach (MeshFilter filter in source.Piece.GetComponentsInChildren<MeshFilter>(true))
        {
          MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
          if (!filter.sharedMesh || !renderer || !renderer.enabled || distant.Contains(renderer)) continue;
          bool visible = true;
          // Walks up from the mesh to the piece root; any inactive object on the way hides the
          // mesh.
          for (Transform branch = filter.transform; branch != source.Piece.transform; branch = branch.parent) if (!branch.gameObject.activeSelf) { visible = false; break; }
          if (!visible) continue;
          GameObject mesh = new("Mesh");
          mesh.transform.SetParent(part.transform, false);
          // The mesh keeps its pose relative to the piece root, and its world scale becomes its
          // local scale.
          mesh.transform.localPosition = source.Piece.transform.InverseTransformPoint(filter.transform.position);
          mesh.transform.localRotation = Quaternion.Inverse(source.Piece.transform.rotation) * filter.transform.rotation;
          mesh.transform.localScale = filter.transform.lossyScale;
          mesh.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
          MeshRenderer copy = mesh.AddComponent<MeshRenderer>();
          copy.sharedMaterials = renderer.sharedMaterials;
          copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
      }
    }
    preview.transform.SetPositionAndRotation(point, rotation);
    // Child i matches parts[i] because children were created in that order. Grounded parts are
    // re-dropped onto terrain on every call.
    for (int i = 0; i < parts.Count; i++) if (parts[i].Grounded) preview.transform.GetChild(i).position = PartPosition(parts[i], point, rotation);
    preview.SetActive(true);
  }

  private static Vector3 PartPosition(Part part, Vector3 point, Quaternion rotation)
  {
    Vector3 at = point + rotation * part.Point;
    // Casts from 2 m above down 4 m; on a miss the planned height stays.
    if (part.Grounded && Physics.Raycast(at + Vector3.up * 2, Vector3.down, out RaycastHit hit, 4, groundMask, QueryTriggerInteraction.Ignore)) at.y = hit.point.y;
    return at;
  }

  /// <summary>
  /// Sets BuildNative.Placing and PlacementPart for each call, and reads BuildNative.Created
  /// afterwards to learn which piece the call made.
  /// </summary>
  internal static void Place(Piece tool, Player player, Vector3 point, Quaternion rotation)
  {
    List<Part> parts = models[tool].Parts;
    List<GameObject> built = new(parts.Count);
    try
    {
      BuildNative.Placing = player;
      foreach (Part source in parts)
      {
        BuildNative.PlacementPart = source.Piece;
        BuildNative.Created = null;
        // The finally records a created piece even when PlacePiece throws, so it can be rolled
        // back.
        try { player.PlacePiece(source.Piece, PartPosition(source, point, rotation), rotation * source.Rotation, false, false); }
        finally { if (BuildNative.Created) built.Add(BuildNative.Created.gameObject); }
        Piece created = BuildNative.Created;
        ZNetView network = created ? created.GetComponent<ZNetView>() : null;
        // A part that has no valid ZNetView aborts the whole house.
        if (!network || !network.IsValid()) throw new InvalidOperationException("Peça sem registro: " + source.Piece.name);
      }
      Physics.SyncTransforms();
    }
    catch
    {
      // Rollback destroys networked pieces through ZNetScene and others locally, then rethrows.
      foreach (GameObject piece in built)
      {
        ZNetView network = piece.GetComponent<ZNetView>();
        if (network && network.IsValid()) ZNetScene.instance.Destroy(piece);
        else UnityEngine.Object.Destroy(piece);
      }
      throw;
    }
    finally { BuildNative.Placing = null; BuildNative.PlacementPart = null; BuildNative.Created = null; TerrainModifier.SetTriggerOnPlaced(false); }
  }
}

/// <summary>
/// Adds the house tag after the original tag list is built, only for the catalog table.
/// </summary>
[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
internal static class AddBuildingsTag
{
  private static void Postfix(PieceTable __0, List<int> ___m_availableTags)
  {
    if (HouseBuilding.InCatalog(__0)) ___m_availableTags.Add(HouseBuilding.Tag);
  }
}

[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetTagDisplayName))]
internal static class NameBuildingsTag
{
  /// <summary>
  /// Here __0 is an index into the tag list. Out-of-range indexes and other tags fall through to
  /// the original; the house tag gets its name and skips it.
  /// </summary>
  private static bool Prefix(int __0, List<int> ___m_availableTags, ref string __result)
  {
    if (__0 < 0 || __0 >= ___m_availableTags.Count || ___m_availableTags[__0] != HouseBuilding.Tag) return true;
    __result = "Edifícios";
    return false;
  }
}

[HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
internal static class BuildingsTagPieces
{
  /// <summary>
  /// Here __0 is the tag id itself, not an index. For the house tag, the available tools are
  /// supplied and the original is skipped.
  /// </summary>
  private static bool Prefix(int __0, PieceTable __1, IList<Piece> __2)
  {
    if (__0 != HouseBuilding.Tag) return true;
    HouseBuilding.AvailableModels(__1, __2);
    return false;
  }
}
