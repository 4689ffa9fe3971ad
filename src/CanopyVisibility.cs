/*
 * Hides the leaf materials of large trees while the camera is close to them and lets raycasts pass
 * through those hidden leaves. Trees are registered from the TreeBase Awake postfix and start with
 * a null entry. Update inspects a tree once it comes within 50 m horizontally of the camera, then
 * toggles each tree through Set. Restore and Clear undo every swap. FilterHit reads the same
 * per-tree data to keep, drop or move a hit on a hidden tree, and is meaningful only while Update
 * keeps trees hidden.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Hide the leaf materials of large trees near the camera, then restore them
    // when the camera moves away or the feature is turned off. Trunks and
    // unclassified geometry remain native.
    public static class CanopyVisibility
    {
        /// <summary>
        /// One inspected renderer. Original, Hidden and Shadows are parallel to its
        /// sharedMaterials. LeafSlots marks the indices Hidden replaced. TriangleEnds holds running
        /// triangle totals per submesh: submeshes of 30 and 12 triangles give {30, 42}.
        /// </summary>
        private sealed class Slot
        {
            public Renderer Renderer;
            public Material[] Original, Hidden, Shadows;
            public Mesh Mesh;
            public CanopyAtlas.Result Atlas;
            public int[] TriangleEnds;
            public bool[] LeafSlots;
            public readonly CanopyShadow Shadow = new CanopyShadow();
        }
        /// <summary>
        /// Radius and Height describe the fallback trunk cylinder FilterHit tests when the tree has
        /// no trunk collider. Slots holds only renderers that have something to hide. Picking holds
        /// every inspected renderer, so hits on pure trunk meshes can still be matched.
        /// </summary>
        private sealed class Tree
        {
            public TreeBase Source;
            public Renderer[] Renderers;
            public bool Large, Hidden, NativeTrunk;
            public float Radius = 0.45f, Height;
            public readonly List<Slot> Slots = new List<Slot>();
            public readonly List<Slot> Picking = new List<Slot>();
        }
        /// <summary>
        /// A null value means registered but not yet inspected; once inspected, a tree is never
        /// inspected again.
        /// </summary>
        private static readonly Dictionary<TreeBase, Tree> trees = new Dictionary<TreeBase, Tree>();
        /// <summary>
        /// Reused buffers so the dictionary is never changed while it is being enumerated.
        /// </summary>
        private static readonly List<TreeBase> expired = new List<TreeBase>();
        private static readonly List<TreeBase> discovered = new List<TreeBase>();
        private static float nextPrune, nextScan;
        private static Material invisible;
        /// <summary>
        /// Lets Restore skip walking every tree when nothing has been hidden since the last
        /// restore.
        /// </summary>
        private static bool hasHidden;

        /// <summary>
        /// Grows by one on every real hide or show change, so readers can detect that materials
        /// were swapped.
        /// </summary>
        public static int Revision { get; private set; }

        public static void Register(TreeBase source)
        {
            // The null placeholder defers the costly inspection; a second registration of the same
            // tree is ignored.
            if (source && !trees.ContainsKey(source)) trees[source] = null;
        }

        /// <summary>
        /// Built once and shared. Blend Zero/One writes source*0 + destination*1, so the pixel
        /// keeps its colour; with ZWrite off nothing is drawn at all. It returns null when the
        /// shader is missing, which stops Inspect from hiding anything.
        /// </summary>
        private static Material Invisible()
        {
            if (invisible) return invisible;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (!shader) return null;
            invisible = new Material(shader) { name = "VS_LocalInvisibleFoliage" };
            invisible.SetColor("_Color", Color.clear);
            invisible.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            invisible.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            invisible.SetInt("_ZWrite", 0);
            invisible.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            invisible.hideFlags = HideFlags.HideAndDontSave;
            return invisible;
        }

        private static Tree Inspect(TreeBase source)
        {
            Tree tree = new Tree { Source = source, Renderers = source.GetComponentsInChildren<Renderer>(true) };
            // The union of all renderer bounds seeds from the first non-null renderer; if there is
            // none, first stays true and the tree can never be Large.
            Bounds vertical = new Bounds(source.transform.position, Vector3.zero);
            bool first = true;
            foreach (Renderer renderer in tree.Renderers)
            {
                if (renderer == null) continue;
                if (first) { vertical = renderer.bounds; first = false; }
                else vertical.Encapsulate(renderer.bounds);
            }
            tree.Height = vertical.size.y;
            // A trunk collider is solid, not broad, not leaf-named, starts no more than 2.5 m
            // above the pivot and reaches at least 0.5 m above it. Radius is half the narrower
            // horizontal size, clamped: 0.8 by 1.2 gives 0.4, while 4 by 4 gives 1.25.
            foreach (Collider collider in source.GetComponentsInChildren<Collider>(true))
            {
                if (collider && !collider.isTrigger
                    && !CanopyPicking.Broad(collider.bounds.size.x, collider.bounds.size.z)
                    && !CanopyPolicy.Leaf(collider.name, ""))
                {
                    float low = collider.bounds.min.y - source.transform.position.y;
                    if (low <= 2.5f && collider.bounds.max.y >= source.transform.position.y + 0.5f)
                    {
                        tree.NativeTrunk = true;
                        tree.Radius = Mathf.Clamp(Mathf.Min(collider.bounds.size.x, collider.bounds.size.z) * 0.5f, 0.15f, 1.25f);
                        break;
                    }
                }
            }
            tree.Large = !first && CanopyPolicy.Large(vertical.size.y, source.name);
            // Small trees, or a missing invisible material, still get a Tree record, but one with
            // no slots, so Set and FilterHit do nothing for them.
            if (!tree.Large || !Invisible()) return tree;
            foreach (Renderer renderer in tree.Renderers)
            {
                if (renderer == null) continue;
                Material[] original = renderer.sharedMaterials;
                // A copy, so Original stays intact for restoring.
                Material[] hidden = (Material[])original.Clone();
                bool found = false;
                for (int index = 0; index < original.Length; index++)
                {
                    if (original[index] && CanopyPolicy.Leaf(original[index].name, renderer.name))
                    {
                        hidden[index] = invisible;
                        found = true;
                    }
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter ? filter.sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
                Slot slot = new Slot {
                    Renderer = renderer, Original = original, Hidden = hidden,
                    Mesh = mesh, LeafSlots = new bool[original.Length]
                };
                // An index counts as leaf exactly when its material was replaced above.
                for (int index = 0; index < original.Length; index++) slot.LeafSlots[index] = hidden[index] != original[index];
                if (mesh)
                {
                    slot.TriangleEnds = new int[mesh.subMeshCount];
                    int total = 0;
                    for (int index = 0; index < mesh.subMeshCount; index++)
                    {
                        // Three indices per triangle, so 90 indices add 30 triangles.
                        total += (int)mesh.GetIndexCount(index) / 3;
                        slot.TriangleEnds[index] = total;
                    }
                }
                // Only a mesh renderer with no leaf-named material is sent to the atlas check; a
                // Trunk mesh there means hiding swaps the whole mesh instead of materials.
                if (!found && filter)
                {
                    slot.Atlas = CanopyAtlas.Inspect(renderer, original, source.name);
                    if (slot.Atlas?.Trunk)
                    {
                        found = true;
                        slot.Shadows = original;
                    }
                }
                if (found)
                {
                    if (slot.Atlas?.Trunk) slot.Shadows = original;
                    else
                    {
                        // For material-split renderers, the shadow set is the inverse of Hidden:
                        // leaf materials stay and every non-leaf index gets the invisible
                        // material.
                        slot.Shadows = (Material[])original.Clone();
                        for (int index = 0; index < original.Length; index++)
                            if (!slot.LeafSlots[index]) slot.Shadows[index] = invisible;
                    }
                    tree.Slots.Add(slot);
                }
                // Added whether or not anything was found, so FilterHit can match trunk-only
                // meshes.
                tree.Picking.Add(slot);
            }
            return tree;
        }

        /// <summary>
        /// Returns early when the state is unchanged, so Revision counts only real transitions.
        /// Null trees, meaning those never inspected, are skipped.
        /// </summary>
        private static void Set(Tree tree, bool hide)
        {
            if (tree == null || tree.Hidden == hide) return;
            foreach (Slot slot in tree.Slots)
            {
                if (!slot.Renderer) continue;
                slot.Shadow.Set(slot.Renderer, slot.Shadows, hide);
                if (slot.Atlas?.Trunk)
                {
                    MeshFilter filter = slot.Renderer.GetComponent<MeshFilter>();
                    // The atlas trunk mesh replaces the shared mesh while hidden; the recorded
                    // mesh is put back on show.
                    if (filter) filter.sharedMesh = hide ? slot.Atlas.Trunk : slot.Mesh;
                }
                slot.Renderer.sharedMaterials = hide ? slot.Hidden : slot.Original;
            }
            tree.Hidden = hide;
            Revision++;
            if (hide) hasHidden = true;
        }

        public static void Restore()
        {
            // Resetting the deadline makes the next active Update scan at once.
            nextScan = 0;
            if (!hasHidden) return;
            foreach (Tree tree in trees.Values) Set(tree, false);
            hasHidden = false;
        }

        public static void Update(bool active, Camera camera)
        {
            // Pruning runs even while the feature is off, so destroyed trees never linger.
            if (Time.unscaledTime >= nextPrune)
            {
                nextPrune = Time.unscaledTime + 5;
                expired.Clear();
                foreach (KeyValuePair<TreeBase, Tree> entry in trees)
                    if (!entry.Key) expired.Add(entry.Key);
                foreach (TreeBase key in expired)
                {
                    // The value may still be null for a tree never inspected.
                    if (trees[key] != null) foreach (Slot slot in trees[key].Slots) slot.Shadow.Clear();
                    trees.Remove(key);
                }
                expired.Clear();
            }
            if (!active || !camera) { Restore(); return; }
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.35f;
            discovered.Clear();
            foreach (KeyValuePair<TreeBase, Tree> entry in trees)
            {
                // Only trees that are live, active and not yet inspected are candidates; y is
                // zeroed, so 2500 is 50 m measured horizontally.
                if (!entry.Key || entry.Value != null || !entry.Key.gameObject.activeInHierarchy) continue;
                Vector3 offset = entry.Key.transform.position - camera.transform.position;
                offset.y = 0;
                if (offset.sqrMagnitude < 2500f) discovered.Add(entry.Key);
            }
            // Assigned after the loop, because writing dictionary values during its enumeration
            // throws.
            foreach (TreeBase source in discovered) trees[source] = Inspect(source);
            foreach (Tree tree in trees.Values)
            {
                if (tree == null || !tree.Source || !tree.Large) continue;
                bool near = false;
                foreach (Slot slot in tree.Slots)
                {
                    if (!slot.Renderer) continue;
                    // Distance to the nearest point of the renderer bounds, which is zero when the
                    // camera is inside them.
                    Vector3 offset = slot.Renderer.bounds.ClosestPoint(camera.transform.position) - camera.transform.position;
                    if (CanopyPolicy.Near(offset.sqrMagnitude)) { near = true; break; }
                }
                // A tree whose object went inactive is shown again even when the camera is near.
                Set(tree, near && tree.Source.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Returns true to keep the hit, which may have been moved onto the trunk cylinder, and
        /// false to discard it. Only hidden trees with slots are filtered.
        /// </summary>
        public static bool FilterHit(Ray ray, ref RaycastHit hit)
        {
            TreeBase source = hit.collider.GetComponentInParent<TreeBase>();
            Tree tree;
            if (!source || !trees.TryGetValue(source, out tree) || tree == null || !tree.Hidden || tree.Slots.Count == 0) return true;
            bool leaf = false, matched = false;
            MeshCollider collider = hit.collider as MeshCollider;
            if (collider != null && hit.triangleIndex >= 0)
            {
                foreach (Slot slot in tree.Picking)
                {
                    // Slots are matched to the hit by mesh identity with the MeshCollider's shared
                    // mesh.
                    if (!slot.Mesh || slot.Mesh != collider.sharedMesh || slot.TriangleEnds == null) continue;
                    if (slot.Atlas?.Trunk) { leaf = slot.Atlas.Leaves.Contains(hit.triangleIndex); matched = true; break; }
                    for (int index = 0; index < slot.TriangleEnds.Length; index++)
                    {
                        // The first submesh whose running total exceeds the index owns the
                        // triangle: with {30, 42}, triangle 30 is in submesh 1.
                        if (hit.triangleIndex >= slot.TriangleEnds[index]) continue;
                        leaf = index < slot.LeafSlots.Length && slot.LeafSlots[index];
                        matched = true;
                        break;
                    }
                    if (matched) break;
                }
            }
            if (matched && !leaf) return true;
            // With no matching mesh, a leaf-named or broad collider counts as leaf.
            if (!matched)
                leaf = CanopyPolicy.Leaf(hit.collider.name, "") || CanopyPicking.Broad(hit.collider.bounds.size.x, hit.collider.bounds.size.z);
            if (!leaf) return true;
            if (tree.NativeTrunk) return false;
            // The ray is only shifted to the tree position, not rotated. On a cylinder hit, only
            // distance and point change; the collider and normal of the leaf hit remain.
            Vector3 origin = ray.origin - source.transform.position, direction = ray.direction;
            if (!CanopyPicking.Trunk(origin.x, origin.y, origin.z, direction.x, direction.y, direction.z,
                tree.Radius, tree.Height, out float distance)) return false;
            hit.distance = distance;
            hit.point = ray.GetPoint(distance);
            return true;
        }

        /// <summary>
        /// Also clears the atlas cache and destroys the shared invisible material, so the next
        /// inspection builds a new one.
        /// </summary>
        public static void Clear()
        {
            Restore();
            foreach (Tree tree in trees.Values) if (tree != null) foreach (Slot slot in tree.Slots) slot.Shadow.Clear();
            trees.Clear();
            CanopyAtlas.Clear();
            discovered.Clear(); expired.Clear();
            nextPrune = 0;
            if (invisible) Object.Destroy(invisible);
            invisible = null;
        }
    }

    [HarmonyPatch(typeof(TreeBase), "Awake")]
    static class TrackCanopyTrees
    {
        static void Postfix(TreeBase __instance) => CanopyVisibility.Register(__instance);
    }
}
