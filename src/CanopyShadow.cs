/*
 * Keeps one shadow-only duplicate of a renderer, built on the first Set with hidden true and
 * reused afterward. The duplicate is a child object sharing the source mesh, or its skinned mesh
 * and bones, and is added to every LOD level of a parent LODGroup that lists the source. Set with
 * hidden false only deactivates it. Clear removes it from the LOD levels and destroys it, after
 * which Set builds a fresh one.
 */
using UnityEngine;

namespace ValheimSquad
{
    public sealed class CanopyShadow
    {
        private GameObject root;
        private Renderer shadow;
        private LODGroup lodGroup;

        public void Set(Renderer source, Material[] materials, bool hidden)
        {
            if (!hidden)
            {
                if (root) root.SetActive(false);
                return;
            }
            // No duplicate is built or shown when the source casts no shadows.
            if (!source || source.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off) return;

            if (!root)
            {
                var filter = source.GetComponent<MeshFilter>();
                var skinned = source as SkinnedMeshRenderer;
                if (!skinned && (!filter || !filter.sharedMesh)) return;
                root = new GameObject("VS_LeafShadow");
                // The object starts inactive and is activated only after setup completes.
                root.SetActive(false);
                root.layer = source.gameObject.layer;
                root.transform.SetParent(source.transform, false);
                if (skinned)
                {
                    var deformed = root.AddComponent<SkinnedMeshRenderer>();
                    deformed.sharedMesh = skinned.sharedMesh;
                    deformed.bones = skinned.bones;
                    deformed.rootBone = skinned.rootBone;
                    deformed.localBounds = skinned.localBounds;
                    deformed.quality = skinned.quality;
                    deformed.updateWhenOffscreen = skinned.updateWhenOffscreen;
                    shadow = deformed;
                }
                else
                {
                    var copy = root.AddComponent<MeshFilter>();
                    copy.sharedMesh = filter.sharedMesh;
                    shadow = root.AddComponent<MeshRenderer>();
                }
                // The materials passed in are used, not the source's own.
                shadow.sharedMaterials = materials;
                shadow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                shadow.receiveShadows = false;
                // Per-renderer property overrides are copied once at creation and not refreshed on
                // later calls.
                var block = new MaterialPropertyBlock();
                source.GetPropertyBlock(block);
                shadow.SetPropertyBlock(block);
                // The duplicate joins each LOD that lists the source, so it appears and disappears
                // with the same LOD levels.
                lodGroup = source.GetComponentInParent<LODGroup>();
                if (lodGroup)
                {
                    var lods = lodGroup.GetLODs();
                    for (int i = 0; i < lods.Length; i++)
                        if (System.Array.IndexOf(lods[i].renderers, source) >= 0)
                        {
                            var renderers = new System.Collections.Generic.List<Renderer>(lods[i].renderers);
                            renderers.Add(shadow);
                            lods[i].renderers = renderers.ToArray();
                        }
                    lodGroup.SetLODs(lods);
                }
            }
            if (root) root.SetActive(true);
        }

        public void Clear()
        {
            if (lodGroup && shadow)
            {
                var lods = lodGroup.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    var renderers = new System.Collections.Generic.List<Renderer>(lods[i].renderers);
                    renderers.Remove(shadow);
                    lods[i].renderers = renderers.ToArray();
                }
                lodGroup.SetLODs(lods);
            }
            if (root)
            {
                root.SetActive(false);
                Object.Destroy(root);
            }
            root = null;
            shadow = null;
        }
    }
}
