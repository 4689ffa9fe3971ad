// Stand-in for UnityEngine.Collider, BoxCollider, CapsuleCollider and MeshCollider (engine): shapes placed by the transform, with real bounds, closest points and ray tests.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// This is computed even when the collider is disabled or its object inactive, unlike
        /// Unity, where bounds are empty then.
        /// </summary>
        public Bounds bounds => WorldBounds();

        internal bool Live => this != null && enabled && gameObject.activeInHierarchy;
        internal Matrix4x4 World => transform.localToWorldMatrix;

        // The shape's box in the collider's local space; false when there is no shape.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = size = Vector3.zero; return false; }

        // Oriented world box: centre and three half-axis vectors.
        internal bool Obb(out Vector3 c, out Vector3[] h)
        {
            bool any = LocalBox(out Vector3 center, out Vector3 size);
            Matrix4x4 m = World;
            c = m.MultiplyPoint3x4(center);
            h = new[] { m.MultiplyVector(new Vector3(size.x * 0.5f, 0f, 0f)), m.MultiplyVector(new Vector3(0f, size.y * 0.5f, 0f)), m.MultiplyVector(new Vector3(0f, 0f, size.z * 0.5f)) };
            return any;
        }

        internal virtual Bounds WorldBounds()
        {
            if (!Obb(out Vector3 c, out Vector3[] h)) return new Bounds(transform.position, Vector3.zero);
            Vector3 e = Vector3.zero;
            foreach (Vector3 v in h) e += new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
            return new Bounds(c, e * 2f);
        }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            if (!LocalBox(out Vector3 center, out Vector3 size)) return position;
            Matrix4x4 m = World;
            Vector3 local = m.inverse.MultiplyPoint3x4(position), half = size * 0.5f;
            return m.MultiplyPoint3x4(Vector3.Max(center - half, Vector3.Min(center + half, local)));
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Live && ray.direction != Vector3.zero && Cast(ray, maxDistance, out hitInfo);
        }

        internal virtual bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!LocalBox(out Vector3 center, out Vector3 size)) return false;
            Matrix4x4 m = World, inv = m.inverse;
            Vector3 half = size * 0.5f;
            if (!Bounds.Slab(inv.MultiplyPoint3x4(ray.origin), inv.MultiplyVector(ray.direction), center - half, center + half, out float t, out Vector3 n)
                || t < 0f || t > maxDistance) return false;
            hit = Hit(ray, t, inv.transpose.MultiplyVector(n).normalized, -1);
            return true;
        }

        internal RaycastHit Hit(Ray ray, float t, Vector3 normal, int face) =>
            new() { m_Point = ray.GetPoint(t), m_Normal = normal, m_Distance = t, m_Collider = this, m_FaceID = face };
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        int Axis => Mathf.Clamp(direction, 0, 2);

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = new Vector3(radius * 2f, radius * 2f, radius * 2f);
            s[Axis] = Math.Max(height, radius * 2f);
            return true;
        }

        // World segment a-b and radius.
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Matrix4x4 m = World;
            Vector3 scale = m.lossyScale, axis = Vector3.zero;
            int i = Axis;
            axis[i] = 1f;
            r = radius * Math.Max(Math.Abs(scale[(i + 1) % 3]), Math.Abs(scale[(i + 2) % 3]));
            float half = Math.Max(height * Math.Abs(scale[i]) * 0.5f - r, 0f);
            Vector3 c = m.MultiplyPoint3x4(center), w = m.MultiplyVector(axis).normalized;
            a = c - w * half;
            b = c + w * half;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Bounds bounds = default;
            bounds.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
            return bounds;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = OnSegment(a, b, position), d = position - q;
            return d.magnitude <= r ? position : q + d.normalized * r;
        }

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ro = ray.origin, rd = ray.direction, ba = b - a, oa = ro - a;
            float best = float.PositiveInfinity;
            // Side of the cylinder (only where it lies between the end caps).
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard, k1 = baba * Vector3.Dot(oa, rd) - baoa * bard, k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
            if (k2 > 1e-9f)
            {
                float h = k1 * k1 - k2 * k0;
                if (h >= 0f)
                {
                    float t = (-k1 - (float)Math.Sqrt(h)) / k2, y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = t;
                }
            }
            // The two end spheres.
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 oc = ro - c;
                float bb = Vector3.Dot(rd, oc), h = bb * bb - (Vector3.Dot(oc, oc) - r * r);
                if (h < 0f) continue;
                float t = -bb - (float)Math.Sqrt(h);
                if (t >= 0f && t < best) best = t;
            }
            if (float.IsPositiveInfinity(best) || best > maxDistance) return false;
            Vector3 p = ray.GetPoint(best);
            hit = Hit(ray, best, (p - OnSegment(a, b, p)).normalized, -1);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            if (!sharedMesh) { c = s = Vector3.zero; return false; }
            Bounds b = sharedMesh.bounds;
            c = b.center; s = b.size;
            return true;
        }

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!sharedMesh) return false;
            Vector3[] v = sharedMesh.vertices;
            // A convex mesh is cast against the mesh's local bounding box (the base box test), not
            // its convex hull as in Unity.
            if (convex || v == null || v.Length == 0) return base.Cast(ray, maxDistance, out hit);
            // Concave: test each front-facing triangle in local space (the ray parameter is the same in both spaces).
            Matrix4x4 m = World, inv = m.inverse;
            Vector3 o = inv.MultiplyPoint3x4(ray.origin), d = inv.MultiplyVector(ray.direction);
            float best = maxDistance;
            int face = -1, baseIndex = 0;
            Vector3 normal = Vector3.zero;
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
            {
                int[] tri = sharedMesh.GetIndices(s);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 p0 = v[tri[i]], e1 = v[tri[i + 1]] - p0, e2 = v[tri[i + 2]] - p0, n = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(n, d) >= 0f) continue;
                    Vector3 pv = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, pv);
                    if (Math.Abs(det) < 1e-12f) continue;
                    Vector3 tv = o - p0, qv = Vector3.Cross(tv, e1);
                    float u = Vector3.Dot(tv, pv) / det, w = Vector3.Dot(d, qv) / det, t = Vector3.Dot(e2, qv) / det;
                    if (u < 0f || w < 0f || u + w > 1f || t < 0f || t > best) continue;
                    best = t; face = (baseIndex + i) / 3; normal = n;
                }
                baseIndex += tri.Length;
            }
            if (face < 0) return false;
            hit = Hit(ray, best, inv.transpose.MultiplyVector(normal).normalized, face);
            return true;
        }

        // Concave: the nearest point on any triangle (in world space), so overlaps test the surface, not its box.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            // Unity answers ClosestPoint only for convex mesh colliders, while this stub also
            // handles concave ones, triangle by triangle; a convex mesh gets its bounding box's
            // closest point here, not its hull's.
            Vector3[] v = sharedMesh ? sharedMesh.vertices : null;
            if (convex || v == null || v.Length == 0) return base.ClosestPoint(position);
            Matrix4x4 m = World;
            Vector3 p = m.inverse.MultiplyPoint3x4(position), best = p;
            float bestDistance = float.PositiveInfinity;
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
            {
                int[] tri = sharedMesh.GetIndices(s);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 a = v[tri[i]], b = v[tri[i + 1]], c = v[tri[i + 2]];
                    Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c));
                    if ((Vector3.Max(lo, Vector3.Min(hi, p)) - p).sqrMagnitude >= bestDistance) continue;
                    Vector3 q = OnTriangle(p, a, b, c);
                    float d = (q - p).sqrMagnitude;
                    if (d < bestDistance) { bestDistance = d; best = q; }
                }
            }
            return m.MultiplyPoint3x4(best);
        }

        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
