// Stand-in for Unity's Mesh: vertex attributes kept per attribute (with their declared layout), indices per submesh,
// bounds, readability, and byte-exact vertex/index buffers. State is replaced, never mutated, so shallow copies stay independent.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        static readonly int[] FormatSize = { 4, 2, 1, 1, 2, 2, 1, 1, 2, 2, 4, 4 };
        VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];
        Dictionary<VertexAttribute, float[]> data = new Dictionary<VertexAttribute, float[]>();
        int[][] subs = { new int[0] };

        public Mesh() { }
        public int vertexCount { get; private set; }
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        internal Mesh Copy() => new Mesh
        {
            name = name + " Instance", layout = layout, data = data, subs = subs, vertexCount = vertexCount, isReadable = isReadable,
            indexFormat = indexFormat, bounds = bounds
        };

        /// <summary>
        /// Nothing is uploaded and the attribute and index data are kept, so GetVertexBuffer and
        /// GetIndexBuffer still return the full contents afterwards; in Unity, passing true frees
        /// the CPU-side copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear()
        {
            layout = new VertexAttributeDescriptor[0]; data = new Dictionary<VertexAttribute, float[]>(); subs = new[] { new int[0] };
            vertexCount = 0; bounds = default;
        }

        int Index(VertexAttribute a) => Array.FindIndex(layout, d => d.attribute == a);
        int Dim(VertexAttribute a) { int i = Index(a); return i < 0 ? 0 : layout[i].dimension; }

        // Reads n components per vertex of an attribute (missing components are 0). Unreadable meshes give nothing, as in Unity.
        float[] Read(VertexAttribute a, int n)
        {
            if (!isReadable || !data.TryGetValue(a, out var f)) return null;
            int d = Dim(a); var r = new float[vertexCount * n];
            for (int i = 0; i < vertexCount; i++) for (int k = 0; k < Math.Min(n, d); k++) r[i * n + k] = f[i * d + k];
            return r;
        }

        void Write(VertexAttribute a, int n, int count, Func<int, int, float> comp)
        {
            if (Dim(a) == 0)
                layout = layout.Append(new VertexAttributeDescriptor(a, VertexAttributeFormat.Float32, n, 0)).OrderBy(d => d.stream).ThenBy(d => d.attribute).ToArray();
            // Any attribute array whose length differs from vertexCount resizes every attribute to
            // that length, padding with zeros or cutting off the end. Unity instead rejects
            // normals or uv arrays of the wrong length with an error and leaves the mesh
            // unchanged.
            if (count != vertexCount) Resize(count);
            int dim = Dim(a); var f = new float[count * dim];
            for (int i = 0; i < count; i++) for (int k = 0; k < Math.Min(n, dim); k++) f[i * dim + k] = comp(i, k);
            data = new Dictionary<VertexAttribute, float[]>(data) { [a] = f };
        }

        void Resize(int count)
        {
            var next = new Dictionary<VertexAttribute, float[]>();
            foreach (var d in layout)
            {
                var f = new float[count * d.dimension];
                if (data.TryGetValue(d.attribute, out var old)) Array.Copy(old, f, Math.Min(old.Length, f.Length));
                next[d.attribute] = f;
            }
            data = next; vertexCount = count;
        }

        static Vector3[] V3(float[] f) { if (f == null) return new Vector3[0]; var r = new Vector3[f.Length / 3]; for (int i = 0; i < r.Length; i++) r[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]); return r; }
        static Vector2[] V2(float[] f) { if (f == null) return new Vector2[0]; var r = new Vector2[f.Length / 2]; for (int i = 0; i < r.Length; i++) r[i] = new Vector2(f[i * 2], f[i * 2 + 1]); return r; }

        public Vector3[] vertices
        {
            get => V3(Read(VertexAttribute.Position, 3));
            set => Write(VertexAttribute.Position, 3, value.Length, (i, k) => k == 0 ? value[i].x : k == 1 ? value[i].y : value[i].z);
        }
        public Vector3[] normals
        {
            get => V3(Read(VertexAttribute.Normal, 3));
            set => Write(VertexAttribute.Normal, 3, value.Length, (i, k) => k == 0 ? value[i].x : k == 1 ? value[i].y : value[i].z);
        }
        public Vector2[] uv
        {
            get => V2(Read(VertexAttribute.TexCoord0, 2));
            set => Write(VertexAttribute.TexCoord0, 2, value.Length, (i, k) => k == 0 ? value[i].x : value[i].y);
        }

        public void RecalculateBounds()
        {
            var f = data.TryGetValue(VertexAttribute.Position, out var p) ? p : null;
            int d = Dim(VertexAttribute.Position);
            if (f == null || vertexCount == 0 || d < 3) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(new Vector3(f[0], f[1], f[2]), Vector3.zero);
            for (int i = 1; i < vertexCount; i++) b.Encapsulate(new Vector3(f[i * d], f[i * d + 1], f[i * d + 2]));
            bounds = b;
        }

        public int subMeshCount
        {
            get => subs.Length;
            set { var s = new int[Math.Max(0, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < subs.Length ? subs[i] : new int[0]; subs = s; }
        }

        public int[] triangles
        {
            get => isReadable ? subs.SelectMany(s => s).ToArray() : new int[0];
            set { subs = new[] { new int[0] }; SetTriangles(value, 0); }
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public int[] GetIndices(int submesh) => isReadable ? (int[])subs[submesh].Clone() : new int[0];
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;
        public uint GetIndexStart(int submesh) => (uint)subs.Take(submesh).Sum(s => s.Length);

        /// <summary>
        /// No check is made that the index count is a multiple of 3 or that each index plus
        /// baseVertex falls within 0..vertexCount-1; Unity reports either case as an error and
        /// keeps the old indices.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subs.Length) throw new ArgumentOutOfRangeException(nameof(submesh));
            var s = (int[][])subs.Clone();
            s[submesh] = triangles.Select(t => t + baseVertex).ToArray();
            subs = s;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public SubMeshDescriptor GetSubMesh(int index)
        {
            var s = subs[index];
            // The bounds set here are the whole mesh's bounds, while Unity's descriptor holds
            // bounds for the submesh's own vertices only.
            return new SubMeshDescriptor((int)GetIndexStart(index), s.Length)
            { firstVertex = s.Length > 0 ? s.Min() : 0, vertexCount = s.Length > 0 ? s.Max() - s.Min() + 1 : 0, bounds = bounds };
        }

        // Vertex layout and raw buffers.
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])layout.Clone();
        public bool HasVertexAttribute(VertexAttribute attr) => Index(attr) >= 0;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Dim(attr);
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { int i = Index(attr); return i < 0 ? VertexAttributeFormat.Float32 : layout[i].format; }
        public int GetVertexAttributeStream(VertexAttribute attr) { int i = Index(attr); return i < 0 ? -1 : layout[i].stream; }
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int i = Index(attr);
            return i < 0 ? -1 : layout.Take(i).Where(d => d.stream == layout[i].stream).Sum(Size);
        }
        static int Size(VertexAttributeDescriptor d) => FormatSize[(int)d.format] * d.dimension;
        public int vertexBufferCount => layout.Length == 0 ? 0 : layout.Max(d => d.stream) + 1;
        public int GetVertexBufferStride(int stream) => layout.Where(d => d.stream == stream).Sum(Size);

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = (VertexAttributeDescriptor[])attributes.Clone();
            data = new Dictionary<VertexAttribute, float[]>();
            Resize(vertexCount);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = Encode(stream);
            var source = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            source.CopyTo(bytes.AsSpan(meshBufferStart * System.Runtime.CompilerServices.Unsafe.SizeOf<T>()));
            Decode(stream, bytes);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        /// <summary>
        /// Each call encodes a fresh byte snapshot of the stream, so later edits to the mesh never
        /// reach a buffer returned earlier. In Unity the returned buffer refers to the mesh's own
        /// GPU vertex buffer.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(GraphicsBuffer.Target.Vertex, vertexCount, GetVertexBufferStride(index), Encode(index));

        public GraphicsBuffer GetIndexBuffer()
        {
            var all = subs.SelectMany(s => s).ToArray();
            int stride = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            var bytes = new byte[all.Length * stride];
            for (int i = 0; i < all.Length; i++)
                if (stride == 4) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), (uint)all[i]);
                else BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), (ushort)all[i]);
            return new GraphicsBuffer(GraphicsBuffer.Target.Index, all.Length, stride, bytes);
        }

        byte[] Encode(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            var bytes = new byte[vertexCount * stride];
            foreach (var d in layout.Where(d => d.stream == stream))
            {
                int offset = GetVertexAttributeOffset(d.attribute), size = FormatSize[(int)d.format];
                if (!data.TryGetValue(d.attribute, out var f)) continue;
                for (int i = 0; i < vertexCount; i++)
                    for (int k = 0; k < d.dimension; k++) Put(bytes.AsSpan(i * stride + offset + k * size), d.format, f[i * d.dimension + k]);
            }
            return bytes;
        }

        void Decode(int stream, byte[] bytes)
        {
            int stride = GetVertexBufferStride(stream);
            var next = new Dictionary<VertexAttribute, float[]>(data);
            foreach (var d in layout.Where(d => d.stream == stream))
            {
                int offset = GetVertexAttributeOffset(d.attribute), size = FormatSize[(int)d.format];
                var f = new float[vertexCount * d.dimension];
                for (int i = 0; i < vertexCount; i++)
                    for (int k = 0; k < d.dimension; k++) f[i * d.dimension + k] = Get(bytes.AsSpan(i * stride + offset + k * size), d.format);
                next[d.attribute] = f;
            }
            data = next;
        }

        static void Put(Span<byte> s, VertexAttributeFormat format, float v)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: BinaryPrimitives.WriteSingleLittleEndian(s, v); break;
                case VertexAttributeFormat.Float16: BinaryPrimitives.WriteHalfLittleEndian(s, (Half)v); break;
                case VertexAttributeFormat.UNorm8: s[0] = (byte)Math.Clamp(MathF.Round(v * 255f), 0, 255); break;
                case VertexAttributeFormat.SNorm8: s[0] = (byte)(sbyte)Math.Clamp(MathF.Round(v * 127f), -127, 127); break;
                case VertexAttributeFormat.UNorm16: BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)Math.Clamp(MathF.Round(v * 65535f), 0, 65535)); break;
                case VertexAttributeFormat.SNorm16: BinaryPrimitives.WriteInt16LittleEndian(s, (short)Math.Clamp(MathF.Round(v * 32767f), -32767, 32767)); break;
                case VertexAttributeFormat.UInt8: s[0] = (byte)v; break;
                case VertexAttributeFormat.SInt8: s[0] = (byte)(sbyte)v; break;
                case VertexAttributeFormat.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); break;
                case VertexAttributeFormat.SInt16: BinaryPrimitives.WriteInt16LittleEndian(s, (short)v); break;
                case VertexAttributeFormat.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(s, (uint)v); break;
                default: BinaryPrimitives.WriteInt32LittleEndian(s, (int)v); break;
            }
        }

        static float Get(ReadOnlySpan<byte> s, VertexAttributeFormat format) => format switch
        {
            VertexAttributeFormat.Float32 => BinaryPrimitives.ReadSingleLittleEndian(s),
            VertexAttributeFormat.Float16 => (float)BinaryPrimitives.ReadHalfLittleEndian(s),
            VertexAttributeFormat.UNorm8 => s[0] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)s[0] / 127f),
            VertexAttributeFormat.UNorm16 => BinaryPrimitives.ReadUInt16LittleEndian(s) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(-1f, BinaryPrimitives.ReadInt16LittleEndian(s) / 32767f),
            VertexAttributeFormat.UInt8 => s[0],
            VertexAttributeFormat.SInt8 => (sbyte)s[0],
            VertexAttributeFormat.UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(s),
            VertexAttributeFormat.SInt16 => BinaryPrimitives.ReadInt16LittleEndian(s),
            VertexAttributeFormat.UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(s),
            _ => BinaryPrimitives.ReadInt32LittleEndian(s),
        };
    }
}
