// Stand-in for Unity's UnityEngine.Rendering types used with meshes, materials and GPU readback: enums, descriptors and a synchronous readback.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = firstVertex = vertexCount = 0; bounds = default; }
    }

    // Readback completes at once: the request holds a copy of the buffer's or texture's bytes.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src) => new AsyncGPUReadbackRequest(src != null && src.IsValid() ? (byte[])src.data.Clone() : null);
        public static AsyncGPUReadbackRequest Request(Texture src)
        {
            if (!src) return new AsyncGPUReadbackRequest(null);
            // Every texture is read back as four bytes per pixel in RGBA order, while Unity
            // returns the data in the texture's own format, so a float texture would give wider
            // pixels.
            var bytes = new byte[src.pixels.Length * 4];
            for (int i = 0; i < src.pixels.Length; i++)
            {
                var c = Texture.To32(src.pixels[i]);
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
            return new AsyncGPUReadbackRequest(bytes);
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] data;
        internal AsyncGPUReadbackRequest(byte[] data) { this.data = data; }
        public bool done => true;
        public bool hasError => data == null;
        public int layerDataSize => data?.Length ?? 0;
        public void WaitForCompletion() { }
        public void Update() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (data == null) throw new InvalidOperationException("Cannot access the data as the readback has failed.");
            // The layer argument is ignored, while Unity returns the data of the requested layer.
            return new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data).ToArray(), Allocator.Temp);
        }
    }
}
