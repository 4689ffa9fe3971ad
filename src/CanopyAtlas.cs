/*
 * Splits a conifer tree mesh into trunk triangles and leaf triangles by sampling the alpha of its
 * atlas textures. Inspect is the entry point. It reads each matching texture's alpha through
 * ReadAlpha and gets CPU-side UVs and indices plus an owned mesh copy from ReadableCopy. It then
 * classifies triangles with LeafTriangle and lets ExpandCards add small loose clusters before the
 * submeshes are rebuilt from the remaining wood. Both static caches hold their entries until
 * Clear, which also destroys the trunk meshes the cache owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimSquad
{
    public static class CanopyAtlas
    {
        /// <summary>
        /// Downsampled alpha of one texture; Cutout is true when any texel has alpha below 128, and
        /// only cutout textures lead to triangle sampling.
        /// </summary>
        private sealed class Alpha
        {
            public Color32[] Pixels;
            public bool Cutout;
        }

        /// <summary>
        /// Trunk is the copy with leaf triangles removed, or null when no partial split was found;
        /// Leaves holds triangle numbers counted across all submeshes in submesh order.
        /// </summary>
        public sealed class Result
        {
            public Mesh Trunk;
            public readonly HashSet<int> Leaves = new HashSet<int>();
        }

        private const int Size = 128;
        private static readonly Dictionary<Texture, Alpha> textures = new Dictionary<Texture, Alpha>();
        /// <summary>
        /// Keyed by the shared mesh and the comma-joined instance IDs of its materials, so the same
        /// mesh under different material instances is inspected separately.
        /// </summary>
        private static readonly Dictionary<(Mesh, string), Result> meshes =
            new Dictionary<(Mesh, string), Result>();

        /// <summary>
        /// Blitting into a 128x128 sRGB temporary resizes any source to the fixed sampling grid
        /// before ReadPixels copies it to the CPU. The finally block restores the previous render
        /// target and frees the temporary and the Texture2D even when reading throws, so only the
        /// pixel array survives in the cache.
        /// </summary>
        private static Alpha ReadAlpha(Texture source)
        {
            if (textures.TryGetValue(source, out Alpha cached)) return cached;

            var temp = RenderTexture.GetTemporary(Size, Size, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            Texture2D texture = null;
            try
            {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true);
                texture.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                texture.Apply();
                var pixels = texture.GetPixels32();
                cached = new Alpha { Pixels = pixels };
                cached.Cutout = Array.Exists(cached.Pixels, p => p.a < 128);
                textures[source] = cached;
                return cached;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
                if (texture) UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Repeat wraps tiled UVs into [0,1) and the clamp keeps the index on the grid; for example
        /// uv (1.25, -0.5) wraps to (0.25, 0.5), giving x 32, y 64 and pixel 64*128+32 = 8224.
        /// </summary>
        private static bool Transparent(Alpha alpha, Vector2 uv)
        {
            int x = Mathf.Clamp((int)(Mathf.Repeat(uv.x, 1f) * Size), 0, Size - 1);
            int y = Mathf.Clamp((int)(Mathf.Repeat(uv.y, 1f) * Size), 0, Size - 1);
            return alpha.Pixels[y * Size + x].a < 128;
        }

        /// <summary>
        /// Samples 21 barycentric points with weights i/8, j/8 and (8-i-j)/8, each at least 1/8, so
        /// every sample lies strictly inside the triangle. The triangle counts as leaf once two of
        /// them hit transparent texels, which keeps a single stray texel from flipping it.
        /// </summary>
        private static bool LeafTriangle(Alpha alpha, Vector2 a, Vector2 b, Vector2 c)
        {
            int transparent = 0, opaque = 0;
            for (int i = 1; i < 8; i++)
                for (int j = 1; j < 8 - i; j++)
                {
                    var uv = a * (i / 8f) + b * (j / 8f) + c * ((8 - i - j) / 8f);
                    if (Transparent(alpha, uv)) transparent++;
                    else opaque++;
                }
            return transparent >= 2;
        }

        /// <summary>
        /// Blocks until the GPU readback completes and disposes the buffer through using, so each
        /// handle passed in is released; a failed readback throws.
        /// </summary>
        private static byte[] ReadBuffer(GraphicsBuffer buffer)
        {
            using (buffer)
            {
                var request = AsyncGPUReadback.Request(buffer);
                request.WaitForCompletion();
                if (request.hasError) throw new InvalidOperationException("Falha na leitura da malha de conífera.");
                var data = request.GetData<byte>();
                return data.ToArray();
            }
        }

        /// <summary>
        /// Returns an owned mesh plus per-vertex UV0 and absolute vertex indices per submesh. A
        /// readable mesh is instantiated directly. Otherwise every vertex stream is read from the
        /// GPU into a new mesh with the same layout, and UV0 and indices are decoded from raw
        /// bytes. It throws when async readback is unsupported, UV0 is not at least two Float16 or
        /// Float32 components, or a submesh is not triangles, destroying the partial copy before
        /// rethrowing.
        /// </summary>
        public static Mesh ReadableCopy(Mesh source, out Vector2[] uv, out int[][] indices)
        {
            indices = new int[source.subMeshCount][];
            if (source.isReadable)
            {
                uv = source.uv;
                for (int i = 0; i < indices.Length; i++) indices[i] = source.GetIndices(i);
                return UnityEngine.Object.Instantiate(source);
            }

            bool half = source.HasVertexAttribute(VertexAttribute.TexCoord0)
                && source.GetVertexAttributeFormat(VertexAttribute.TexCoord0) == VertexAttributeFormat.Float16;
            if (!SystemInfo.supportsAsyncGPUReadback
                || !source.HasVertexAttribute(VertexAttribute.TexCoord0)
                || source.GetVertexAttributeDimension(VertexAttribute.TexCoord0) < 2
                || (!half && source.GetVertexAttributeFormat(VertexAttribute.TexCoord0) != VertexAttributeFormat.Float32))
                throw new InvalidOperationException("Formato UV indisponível para separar a copa.");

            Mesh copy = null;
            try
            {
                copy = new Mesh { name = "VS_ConiferTrunk", indexFormat = source.indexFormat };
                // Copying the attribute layout keeps strides and offsets identical, so raw stream
                // bytes can be uploaded unchanged.
                copy.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
                int sourceStream = source.GetVertexAttributeStream(VertexAttribute.TexCoord0);
                int offset = source.GetVertexAttributeOffset(VertexAttribute.TexCoord0);
                byte[] sourceVertices = null;
                for (int stream = 0; stream < source.vertexBufferCount; stream++)
                {
                    var bytes = ReadBuffer(source.GetVertexBuffer(stream));
                    copy.SetVertexBufferData(bytes, 0, 0, bytes.Length, stream,
                        MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
                    if (stream == sourceStream) sourceVertices = bytes;
                }
                uv = new Vector2[source.vertexCount];
                int vertexStride = source.GetVertexBufferStride(sourceStream);
                for (int i = 0; i < uv.Length; i++)
                {
                    // Example: stride 32, UV offset 24 and vertex 10 give byte 344; Float16 reads
                    // halves at 344 and 346, while Float32 reads floats at 344 and 348.
                    int element = i * vertexStride + offset;
                    uv[i] = half
                        ? new Vector2(Mathf.HalfToFloat(BitConverter.ToUInt16(sourceVertices, element)),
                            Mathf.HalfToFloat(BitConverter.ToUInt16(sourceVertices, element + 2)))
                        : new Vector2(BitConverter.ToSingle(sourceVertices, element),
                            BitConverter.ToSingle(sourceVertices, element + 4));
                }
                var indexBytes = ReadBuffer(source.GetIndexBuffer());
                bool wide = source.indexFormat == IndexFormat.UInt32;
                for (int sub = 0; sub < indices.Length; sub++)
                {
                    var descriptor = source.GetSubMesh(sub);
                    if (descriptor.topology != MeshTopology.Triangles) throw new InvalidOperationException("Topologia de copa não triangular.");
                    indices[sub] = new int[descriptor.indexCount];
                    for (int i = 0; i < indices[sub].Length; i++)
                    {
                        // All submeshes share one index buffer: indexStart locates this submesh's
                        // run, and baseVertex is added so stored values address vertices directly;
                        // with UInt16 indices and indexStart 300, the first index sits at byte
                        // 600.
                        int index = descriptor.indexStart + i;
                        indices[sub][i] = (int)(wide
                            ? BitConverter.ToUInt32(indexBytes, index * 4)
                            : BitConverter.ToUInt16(indexBytes, index * 2)) + descriptor.baseVertex;
                    }
                }
                copy.subMeshCount = source.subMeshCount;
                // Bounds are copied because vertex uploads used DontRecalculateBounds.
                copy.bounds = source.bounds;
                return copy;
            }
            catch
            {
                if (copy) UnityEngine.Object.Destroy(copy);
                throw;
            }
        }

        // One costly inspection per instantiated mesh and material set; normal trees do not recalculate.
        public static Result Inspect(Renderer renderer, Material[] materials, string tree)
        {
            // Returns null when there is no mesh or no material passes the conifer rule; otherwise
            // a Result is always returned, possibly empty.
            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return null;
            if (!materials.Any(m => m && CanopyPolicy.ConiferAtlas(m.name, tree))) return null;
            var source = filter.sharedMesh;
            var key = (source, string.Join(",", materials.Select(m => m ? m.GetInstanceID().ToString() : "0")));
            if (meshes.TryGetValue(key, out Result cached)) return cached;
            var result = new Result();
            // The Result is cached before any work, so a failure logged below still leaves an
            // empty entry and this mesh is not retried until Clear.
            meshes[key] = result;

            Mesh copy = null;
            try
            {
                var alpha = new Alpha[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i] || !CanopyPolicy.ConiferAtlas(materials[i].name, tree)) continue;
                    var material = materials[i];
                    var texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex")
                        : material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : null;
                    if (texture) alpha[i] = ReadAlpha(texture);
                }
                // Without any cutout texture the empty Result is returned and no copy is made.
                if (!alpha.Any(a => a != null && a.Cutout)) return result;

                copy = ReadableCopy(source, out Vector2[] uv, out int[][] indices);
                int triangle = 0;
                for (int sub = 0; sub < indices.Length; sub++)
                {
                    var wood = new List<int>();
                    var triangles = indices[sub];
                    // triangle keeps counting across submeshes, matching the numbering ExpandCards
                    // uses.
                    for (int v = 0; v + 2 < triangles.Length; v += 3, triangle++)
                    {
                        bool leaf = false;
                        // The material index doubles as the submesh index; submeshes without a
                        // cutout material at that index stay wood.
                        if (sub < alpha.Length && alpha[sub]?.Cutout == true)
                        {
                            var property = materials[sub].HasProperty("_MainTex") ? "_MainTex" : "_BaseMap";
                            // Material tiling and offset are applied so sampling matches what is
                            // drawn; scale (2,1), offset (0.1,0) and uv (0.3,0.5) give (0.7,0.5).
                            var scale = materials[sub].GetTextureScale(property);
                            var offset = materials[sub].GetTextureOffset(property);
                            leaf = LeafTriangle(alpha[sub], Vector2.Scale(uv[triangles[v]], scale) + offset,
                                Vector2.Scale(uv[triangles[v + 1]], scale) + offset,
                                Vector2.Scale(uv[triangles[v + 2]], scale) + offset);
                        }
                        if (leaf) result.Leaves.Add(triangle);
                        else { wood.Add(triangles[v]); wood.Add(triangles[v + 1]); wood.Add(triangles[v + 2]); }
                    }
                    // This first wood set is overwritten by ExpandCards once it has added
                    // clusters.
                    copy.SetTriangles(wood, sub, false);
                }
                ExpandCards(result, copy, indices, uv, renderer);
                // A split is kept only when some but not all triangles are leaves; 0 of 500 or 500
                // of 500 clears Leaves and leaves Trunk null. Nulling copy hands ownership to the
                // Result, so finally does not destroy it.
                if (CanopyPolicy.PartialCanopy(result.Leaves.Count, triangle))
                {
                    copy.name = "VS_ConiferTrunk";
                    copy.bounds = source.bounds;
                    result.Trunk = copy;
                    copy = null;
                }
                else result.Leaves.Clear();
            }
            catch (Exception error)
            {
                Plugin.Instance?.MedicalLog("Não foi possível separar a copa de " + source.name + ": " + error.Message);
            }
            finally
            {
                if (copy) UnityEngine.Object.Destroy(copy);
            }
            return result;
        }

        // Connect triangles by actual vertices. Only small or genuinely unsupported card components move.
        private static void ExpandCards(Result result, Mesh copy, int[][] indices, Vector2[] uv, Renderer renderer)
        {
            var vertices = copy.vertices;
            var triangles = new List<int[]>();
            foreach (int[] submeshTriangles in indices)
                for (int v = 0; v + 2 < submeshTriangles.Length; v += 3)
                    triangles.Add(new[] { submeshTriangles[v], submeshTriangles[v + 1], submeshTriangles[v + 2] });

            // Union-find over triangles with path halving in root. Triangles join when they share
            // a vertex position and UV, so separate vertex indices holding equal data still
            // connect.
            var parent = new int[triangles.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            int root(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
                return i; }
            var owner = new Dictionary<(Vector3, Vector2), int>();
            for (int i = 0; i < triangles.Count; i++)
                foreach (int v in triangles[i])
                {
                    var key = (vertices[v], uv[v]);
                    if (owner.TryGetValue(key, out int j)) parent[root(i)] = root(j);
                    else owner[key] = i;
                }
            var components = new Dictionary<int, List<int>>();
            for (int i = 0; i < parent.Length; i++)
            {
                int key = root(i);
                if (!components.TryGetValue(key, out var list)) components[key] = list = new List<int>();
                list.Add(i);
            }
            var tree = renderer.GetComponentInParent<TreeBase>();
            foreach (var component in components.Values)
            {
                // Components over 12 triangles never move. Smaller ones move when they already
                // contain a leaf triangle. A component of at most 4 triangles under a TreeBase
                // also moves when its world bounds start over 3 above the tree origin, are wider
                // than 0.6 and are under twice as tall as wide. For example, a card 1.0 wide and
                // 1.5 tall whose bottom is 5 up is moved.
                if (component.Count > 12) continue;
                bool unsupported = component.Any(t => result.Leaves.Contains(t));
                if (!unsupported && component.Count <= 4 && tree)
                {
                    var bounds = new Bounds(renderer.transform.TransformPoint(vertices[triangles[component[0]][0]]), Vector3.zero);
                    foreach (int t in component) foreach (int v in triangles[t]) bounds.Encapsulate(renderer.transform.TransformPoint(vertices[v]));
                    float width = Mathf.Max(bounds.size.x, bounds.size.z);
                    unsupported = bounds.min.y > tree.transform.position.y + 3f && width > .6f && bounds.size.y < width * 2f;
                }
                if (unsupported) foreach (int t in component) result.Leaves.Add(t);
            }
            // Rebuilds each submesh from the triangles not in Leaves, after the clusters were
            // added.
            int triangle = 0;
            for (int sub = 0; sub < indices.Length; sub++)
            {
                var wood = new List<int>();
                var values = indices[sub];
                for (int v = 0; v + 2 < values.Length; v += 3, triangle++)
                    if (!result.Leaves.Contains(triangle)) { wood.Add(values[v]); wood.Add(values[v + 1]); wood.Add(values[v + 2]); }
                copy.SetTriangles(wood, sub, false);
            }
        }

        /// <summary>
        /// Destroys every cached trunk mesh and empties both caches; Results already handed out
        /// still reference the destroyed trunks.
        /// </summary>
        public static void Clear()
        {
            foreach (var entry in meshes.Values)
                if (entry.Trunk) UnityEngine.Object.Destroy(entry.Trunk);
            meshes.Clear();
            textures.Clear();
        }
    }
}
