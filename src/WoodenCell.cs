/*
 * Builds a wooden cell build piece at runtime from the game's floor, pole and beam prefabs, and
 * registers it with the scene and the hammer's build table. Register clones wood_floor once into a
 * hidden template and adds bars, ceiling beams and a gate to it, each made by Part. Part copies a
 * source prefab's visible meshes and solid colliders and rescales them to a target size. The
 * WoodenCell component on each placed cell then turns that gate closed while its PrisonBed is
 * occupied and open otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public sealed class WoodenCell : MonoBehaviour
{
    private Transform gate;
    private PrisonBed prison;
    private float refresh;
    /// <summary>
    /// The cell centre sits 0.15 above the floor. Entrance is 1.7 units along local -Z, past the
    /// front bars at z = -0.96, so it lies outside the cell.
    /// </summary>
    public Vector3 Inside => transform.TransformPoint(new Vector3(0f, 0.15f, 0f));
    public Vector3 Entrance => transform.TransformPoint(new Vector3(0f, 0.15f, -1.7f));

    private void Awake()
    {
        gate = transform.Find("VS_CellGate");
        prison = GetComponent<PrisonBed>();
    }

    private void Update()
    {
        // Updates at most four times per second of unscaled time, so time scaling does not slow
        // the gate. If Awake found no gate or PrisonBed, nothing happens.
        if (!gate || !prison || Time.unscaledTime < refresh)
            return;
        refresh = Time.unscaledTime + 0.25f;
        // Identity is the closed pose across the front gap. The open pose turns the gate 90
        // degrees around its own origin, which is the left edge of the opening.
        gate.localRotation = prison.Occupied ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
    }
}

public static class WoodenCells
{
    private static GameObject root;
    private static GameObject prefab;

    /// <summary>
    /// Walks from node up to root, not including root itself, and fails if any object on the way is
    /// switched off. A node outside root is checked all the way to the top.
    /// </summary>
    private static bool Visible(Transform node, Transform root)
    {
        for (; node && node != root; node = node.parent)
            if (!node.gameObject.activeSelf)
                return false;
        return true;
    }

    /// <summary>
    /// Returns a new child of parent with the given name. Its Geometry child holds copies of
    /// source's meshes and colliders laid out in source's local space. These copies are then
    /// centred and scaled so their combined mesh bounds measure size.
    /// </summary>
    private static Transform Part(GameObject source, Transform parent, string name, Vector3 position, Vector3 size, Quaternion rotation)
    {
        GameObject piece = new(name);
        piece.transform.SetParent(parent, false);
        piece.layer = parent.gameObject.layer;
        GameObject geometry = new("Geometry");
        geometry.transform.SetParent(piece.transform, false);
        geometry.layer = piece.layer;
        Bounds bounds = new();
        bool fitted = false;
        foreach (MeshFilter meshFilter in source.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = meshFilter.GetComponent<MeshRenderer>();
            if (!meshFilter.sharedMesh || !renderer || !renderer.enabled || !Visible(meshFilter.transform, source.transform))
                continue;
            LODGroup group = meshFilter.GetComponentInParent<LODGroup>();
            // Inside an LOD group only renderers of the first level are copied, so lower-detail
            // copies are not drawn on top.
            if (group && group.GetLODs().Length > 0 && !group.GetLODs()[0].renderers.Contains(renderer))
                continue;
            GameObject visual = new(meshFilter.name);
            visual.transform.SetParent(geometry.transform, false);
            visual.layer = piece.layer;
            // Maps the renderer's space into the source root's space, so each copy keeps its place
            // relative to the prefab root wherever that prefab sits.
            Matrix4x4 transform = source.transform.worldToLocalMatrix * meshFilter.transform.localToWorldMatrix;
            visual.transform.localPosition = transform.GetColumn(3);
            visual.transform.localRotation = transform.rotation;
            visual.transform.localScale = transform.lossyScale;
            visual.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            MeshRenderer copy = visual.AddComponent<MeshRenderer>();
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.shadowCastingMode = renderer.shadowCastingMode;
            copy.receiveShadows = renderer.receiveShadows;
            Bounds source_bounds = meshFilter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, which visits all eight corners
                // (i = 0 is min on every axis, i = 7 is max). Transforming every corner keeps the
                // box correct for rotated parts.
                Vector3 point = source_bounds.center + Vector3.Scale(source_bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 local = transform.MultiplyPoint3x4(point);
                if (!fitted)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    fitted = true;
                }
                else
                    bounds.Encapsulate(local);
            }
        }
        foreach (Collider collider in source.GetComponentsInChildren<Collider>(true))
        {
            // Only enabled, solid colliders on active objects are copied. They share the Geometry
            // node, so they get the same centring and scaling as the meshes.
            if (!collider.enabled || collider.isTrigger || !Visible(collider.transform, source.transform))
                continue;
            GameObject solid = new("Solid");
            solid.transform.SetParent(geometry.transform, false);
            solid.layer = piece.layer;
            Matrix4x4 transform = source.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            solid.transform.localPosition = transform.GetColumn(3);
            solid.transform.localRotation = transform.rotation;
            solid.transform.localScale = transform.lossyScale;
            if (collider is BoxCollider box)
            {
                BoxCollider copy = solid.AddComponent<BoxCollider>();
                copy.center = box.center;
                copy.size = box.size;
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh)
            {
                MeshCollider copy = solid.AddComponent<MeshCollider>();
                copy.sharedMesh = mesh.sharedMesh;
                copy.convex = mesh.convex;
            }
        }
        if (fitted)
        {
            // Shifting Geometry by minus the bounds centre puts the part's middle on the piece
            // origin, so position places its centre.
            geometry.transform.localPosition = -bounds.center;
            // Scale on each axis is requested size divided by measured size. For example, a pole
            // measuring 0.2 x 4 x 0.2 and sized 0.08 x 2.2 x 0.08 gets 0.4, 0.55, 0.4. The 0.001
            // floor avoids dividing by zero on a flat axis. With no fitted meshes the piece keeps
            // unit scale.
            piece.transform.localScale = new Vector3(size.x / Mathf.Max(0.001f, bounds.size.x), size.y / Mathf.Max(0.001f, bounds.size.y), size.z / Mathf.Max(0.001f, bounds.size.z));
        }
        piece.transform.localPosition = position;
        piece.transform.localRotation = rotation;
        return piece.transform;
    }

    public static void Register(ZNetScene scene)
    {
        // Does nothing until the scene, ObjectDB and every needed prefab, item and hammer table
        // exist, so it can be called early and again later.
        if (!scene || !ObjectDB.instance)
            return;
        GameObject wood_floor = scene.GetPrefab("wood_floor");
        GameObject wood_pole = scene.GetPrefab("wood_pole");
        GameObject wood_beam = scene.GetPrefab("wood_beam");
        ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
        ItemDrop leather = ObjectDB.instance.GetItemPrefab("LeatherScraps")?.GetComponent<ItemDrop>();
        PieceTable building_table = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (!wood_floor || !wood_pole || !wood_beam || !wood || !leather || !building_table)
            return;
        // The template is built once. Later calls only add it to the lookups again.
        if (!prefab)
        {
            if (!root)
            {
                root = new GameObject("VS_CellPrefabs");
                // An inactive, persistent parent keeps the template clone from running in the
                // world and keeps it across scene loads.
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
            }
            prefab = UnityEngine.Object.Instantiate(wood_floor, root.transform);
            prefab.name = "VS_WoodenCell";
            prefab.transform.localScale = Vector3.one;
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "Cela de madeira";
            piece.m_description = "Cela individual pronta. Botão direito para aprisionar um NPC carregado, interagir com o ocupante ou libertá-lo.";
            piece.m_resources = [new Piece.Requirement { m_resItem = wood, m_amount = 20, m_recover = true }, new Piece.Requirement { m_resItem = leather, m_amount = 4, m_recover = true }];
            for (int i = 0; i <= 6; i++)
            {
                // Seven positions run from -0.9 to 0.9 in 0.3 steps. The left, right and back
                // walls each get a pole at every one.
                float x = -0.9f + i * 0.3f;
                Part(wood_pole, prefab.transform, "Grade esquerda", new Vector3(-0.96f, 1.1f, x), new Vector3(0.08f, 2.2f, 0.08f), Quaternion.identity);
                Part(wood_pole, prefab.transform, "Grade direita", new Vector3(0.96f, 1.1f, x), new Vector3(0.08f, 2.2f, 0.08f), Quaternion.identity);
                Part(wood_pole, prefab.transform, "Grade traseira", new Vector3(x, 1.1f, 0.96f), new Vector3(0.08f, 2.2f, 0.08f), Quaternion.identity);
                // The front keeps only x = -0.9, -0.6, 0.6 and 0.9, which leaves the middle open
                // for the gate.
                if (i <= 1 || i >= 5)
                    Part(wood_pole, prefab.transform, "Frente", new Vector3(x, 1.1f, -0.96f), new Vector3(0.08f, 2.2f, 0.08f), Quaternion.identity);
            }
            foreach (float z in new[] { -0.96f, 0f, 0.96f })
                Part(wood_beam, prefab.transform, "Teto", new Vector3(0f, 2.2f, z), new Vector3(2f, 0.12f, 0.1f), Quaternion.identity);
            foreach (float x in new[] { -0.96f, 0.96f })
                Part(wood_beam, prefab.transform, "Teto lateral", new Vector3(x, 2.2f, 0f), new Vector3(2f, 0.12f, 0.1f), Quaternion.Euler(0f, 90f, 0f));
            GameObject door = new("VS_CellGate");
            door.layer = prefab.layer;
            door.transform.SetParent(prefab.transform, false);
            // The gate origin is the left edge of the opening. Its five poles at 0 to 0.8 span x =
            // -0.4 to 0.4, and the gate turns about that edge.
            door.transform.localPosition = new Vector3(-0.4f, 0f, -0.96f);
            for (int i = 0; i <= 4; i++)
                Part(wood_pole, door.transform, "Porta", new Vector3(i * 0.2f, 1.05f, 0f), new Vector3(0.07f, 2.05f, 0.07f), Quaternion.identity);
            foreach (float height in new[] { 0.15f, 1.9f })
                Part(wood_beam, door.transform, "Travessa", new Vector3(0.4f, height, 0f), new Vector3(0.85f, 0.1f, 0.08f), Quaternion.identity);
            prefab.AddComponent<PrisonBed>();
            prefab.AddComponent<WoodenCell>();
        }
        // The lookup is read by reflection and keyed by the stable hash of the name. Assigning by
        // key and the Contains checks below mean repeat calls add no duplicates.
        Dictionary<int, GameObject> named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
        named[prefab.name.GetStableHashCode()] = prefab;
        if (!scene.m_prefabs.Contains(prefab))
            scene.m_prefabs.Add(prefab);
        if (!building_table.m_pieces.Contains(prefab))
            building_table.m_pieces.Add(prefab);
    }
}
