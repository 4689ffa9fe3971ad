// Stand-in for Unity's Renderer family (Renderer, MeshRenderer, SkinnedMeshRenderer, ParticleSystemRenderer) and MeshFilter:
// stored render settings and materials; bounds from the mesh and the transform.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class MeshFilter : Component
    {
        Mesh shared; bool instanced;
        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }
        // Like Unity, the first read of mesh gives this filter its own copy.
        public Mesh mesh
        {
            get { if (shared && !instanced) { shared = shared.Copy(); instanced = true; } return shared; }
            set { shared = value; instanced = true; }
        }
    }

    public class Renderer : Component
    {
        // Arrays and the property set are replaced, never changed in place, so copied renderers stay independent.
        Material[] mats = new Material[0];
        bool[] own = new bool[0];
        Dictionary<int, object> props = new Dictionary<int, object>();
        Bounds? local;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>
        /// This only combines the enabled flag, forceRenderingOff and the active state, while
        /// Unity's isVisible reports whether any camera actually rendered the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); own = new bool[mats.Length]; }
        }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; var o = new bool[m.Length]; Array.Copy(own, o, own.Length); m[0] = value; o[0] = false; mats = m; own = o; }
        }
        // Reading material(s) gives this renderer its own copies, as Unity does.
        public Material[] materials
        {
            get
            {
                var m = (Material[])mats.Clone(); var o = (bool[])own.Clone();
                for (int i = 0; i < m.Length; i++)
                    if (m[i] && !o[i]) { m[i] = new Material(m[i]) { name = m[i].name + " (Instance)" }; o[i] = true; }
                mats = m; own = o;
                return (Material[])m.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material { get => materials.Length > 0 ? materials[0] : null; set => sharedMaterial = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in props) properties.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => props = properties == null ? new Dictionary<int, object>() : new Dictionary<int, object>(properties.values);

        internal virtual Mesh RenderedMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
        internal virtual Transform BoundsSpace => transform;

        public Bounds localBounds
        {
            get { if (local.HasValue) return local.Value; var m = RenderedMesh; return m ? m.bounds : new Bounds(Vector3.zero, Vector3.zero); }
            set => local = value;
        }

        // World-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                var space = BoundsSpace;
                if (!local.HasValue && !RenderedMesh) return new Bounds(space.position, Vector3.zero);
                var lb = localBounds; Vector3 min = lb.min, max = lb.max;
                var world = new Bounds(space.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(space.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        /// <summary>
        /// This flag is only stored, and bounds here never follow bone poses, while Unity
        /// recomputes the bounds from the skinned pose each frame when it is set.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh RenderedMesh => sharedMesh;
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;
    }
}
