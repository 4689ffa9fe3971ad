/*
 * Plain-math picking helpers: a footprint width test and a ray test against a capped vertical
 * cylinder whose base is centered on the local origin. Trunk solves the side quadratic and the two
 * cap planes, keeping the smallest non-negative ray parameter that lands on the finite surface.
 */
using System;

namespace ValheimSquad
{
    public static class CanopyPicking
    {
        public static bool Broad(float width, float depth)
        {
            return Math.Min(width, depth) > 2.5f;
        }

        /// <summary>
        /// The ray origin is relative to the trunk base. The distance returned is the parameter t,
        /// which equals world distance only for a unit direction, and hits beyond 300 are rejected.
        /// Example: origin (-5,1,0), direction (1,0,0), radius 1 and height 4 give a=1, b=-10, c=24
        /// and roots 4 and 6, so distance is 4.
        /// </summary>
        public static bool Trunk(float x, float y, float z, float dx, float dy, float dz,
            float radius, float height, out float distance)
        {
            distance = float.PositiveInfinity;
            if (radius <= 0f || height <= 0f) return false;

            float a = dx * dx + dz * dz;
            float b = 2f * (x * dx + z * dz);
            float c = x * x + z * z - radius * radius;
            // Near-vertical rays skip the side test, since the quadratic degenerates and only the
            // caps can be hit.
            if (a > 0.000001f)
            {
                float discriminant = b * b - 4f * a * c;
                if (discriminant >= 0f)
                {
                    float root = (float)Math.Sqrt(discriminant);
                    ConsiderSide((-b - root) / (2f * a), y, dy, height, ref distance);
                    ConsiderSide((-b + root) / (2f * a), y, dy, height, ref distance);
                }
            }

            // The caps are the planes y=0 and y=height, and a hit counts only when it lies inside
            // the radius.
            if (Math.Abs(dy) > 0.000001f)
            {
                ConsiderCap((-y) / dy, x, z, dx, dz, radius, ref distance);
                ConsiderCap((height - y) / dy, x, z, dx, dz, radius, ref distance);
            }
            return !float.IsInfinity(distance) && !float.IsNaN(distance) && distance <= 300f;
        }

        private static void ConsiderSide(float t, float y, float dy, float height, ref float best)
        {
            float sy = y + dy * t;
            if (t >= 0f && sy >= 0f && sy <= height && t < best) best = t;
        }

        private static void ConsiderCap(float t, float x, float z, float dx, float dz,
            float radius, ref float best)
        {
            float sx = x + dx * t, sz = z + dz * t;
            if (t >= 0f && sx * sx + sz * sz <= radius * radius && t < best) best = t;
        }
    }
}
