// Stand-in for Unity's Graphics (Blit copies pixels, nearest sampling) and GraphicsBuffer (a byte array).
using System;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest returns here without drawing anything, whereas Unity blits to the screen
            // when dest is null.
            if (!source || !dest) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Pixel((int)((x + .5f) * source.width / dest.width), (int)((y + .5f) * source.height / dest.height));
        }
    }

    public class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, Structured = 16, Raw = 32 }
        internal byte[] data;
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public GraphicsBuffer(Target target, int count, int stride) : this(target, count, stride, new byte[count * stride]) { }
        internal GraphicsBuffer(Target target, int count, int stride, byte[] bytes) { this.target = target; this.count = count; this.stride = stride; data = bytes; }
        public bool IsValid() => data != null;
        public void Release() => data = null;
        public void Dispose() => data = null;
    }
}
