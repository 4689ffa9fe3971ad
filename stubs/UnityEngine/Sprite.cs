// Stand-in for Unity's Sprite and Sprites.DataUtility: a texture region with a pivot, and its UVs.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        // (xMin, yMin, xMax, yMax) of the sprite within its texture, 0..1.
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            var uv = new Vector4();
            var t = sprite ? sprite.texture : null;
            if (!t || t.width == 0 || t.height == 0) return uv;
            var r = sprite.textureRect;
            uv.x = r.xMin / t.width; uv.y = r.yMin / t.height; uv.z = r.xMax / t.width; uv.w = r.yMax / t.height;
            return uv;
        }

        // Sprites here have no 9-slice border, so the inner UV is the outer one.
        public static Vector4 GetInnerUV(Sprite sprite) => GetOuterUV(sprite);
    }
}
