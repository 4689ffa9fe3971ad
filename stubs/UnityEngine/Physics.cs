// Stand-in for UnityEngine.Physics, RaycastHit and QueryTriggerInteraction (engine): queries over the live enabled colliders by shape, layer and trigger rule; trigger entries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal int m_FaceID;
        internal Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public int triangleIndex => m_FaceID;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static bool queriesHitTriggers = true;
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> ignored = new();

        // Live, enabled colliders with a shape, on a layer in the mask, triggers only when the rule lets them in.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger) && c.LocalBox(out _, out _)) list.Add(c);
            return list;
        }

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero) return hits;
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Cast(ray, maxDistance, out RaycastHit hit)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(ray, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        // A sphere swept along the ray: steps by the gap to the collider (exact for convex shapes).
        static bool Sweep(Collider c, Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            // The march gives up after 96 steps, so a long sweep that grazes a collider can report
            // no hit where Unity, which computes the sweep exactly, would find one.
            for (int i = 0; i < 96; i++)
            {
                Vector3 p = ray.GetPoint(t), q = c.ClosestPoint(p);
                float gap = (q - p).magnitude - radius;
                if (gap <= 1e-4f)
                {
                    // Unity's rule for a start inside: distance 0, zero point, normal against the sweep.
                    if (i == 0 && gap <= 0f) { hit = c.Hit(ray, 0f, -ray.direction, -1); hit.m_Point = Vector3.zero; }
                    else { Vector3 n = (p - q).normalized; hit = c.Hit(ray, t, n == Vector3.zero ? -ray.direction : n, -1); hit.m_Point = q; }
                    return true;
                }
                t += gap;
                if (t > maxDistance) return false;
            }
            return false;
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (Sweep(c, ray, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).FindAll(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(new List<Collider>(OverlapSphere(position, radius, layerMask, queryTriggerInteraction)), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3[] box = { orientation * new Vector3(halfExtents.x, 0f, 0f), orientation * new Vector3(0f, halfExtents.y, 0f), orientation * new Vector3(0f, 0f, halfExtents.z) };
            return Candidates(layerMask, queryTriggerInteraction).FindAll(c => c.Obb(out Vector3 cc, out Vector3[] h) && ObbOverlap(center, box, cc, h)).ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        // Separating-axis test of two oriented boxes given by centres and half-axis vectors.
        static bool ObbOverlap(Vector3 ca, Vector3[] a, Vector3 cb, Vector3[] b)
        {
            Vector3 d = cb - ca;
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1e-12f) return false;
                float r = 0f;
                for (int i = 0; i < 3; i++) r += Math.Abs(Vector3.Dot(axis, a[i])) + Math.Abs(Vector3.Dot(axis, b[i]));
                return Math.Abs(Vector3.Dot(axis, d)) > r;
            }
            for (int i = 0; i < 3; i++)
                if (Separated(a[i]) || Separated(b[i])) return false;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Separated(Vector3.Cross(a[i], b[j]))) return false;
            return true;
        }

        // Nearest points of the segment and the (convex) collider found by alternating projection.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Vector3 p = (start + end) * 0.5f;
                for (int i = 0; i < 24; i++)
                {
                    Vector3 q = c.ClosestPoint(p);
                    if ((q - p).sqrMagnitude <= radius * radius) return true;
                    Vector3 next = CapsuleCollider.OnSegment(start, end, q);
                    if ((next - p).sqrMagnitude < 1e-10f) break;
                    p = next;
                }
            }
            return false;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add((collider1, collider2));
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
            ignored.RemoveWhere(p => !p.Item1 || !p.Item2);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));

        // After each fixed step: a trigger's components get OnTriggerEnter once when a collider of another body first overlaps it.
        static HashSet<(Collider, Collider)> touching = new();
        /// <summary>
        /// Only enters are sent here, never OnTriggerStay or OnTriggerExit. The other collider must
        /// have its own Rigidbody, while Unity also fires when only the trigger has one. The layer
        /// collision matrix is not consulted, unlike in Unity.
        /// </summary>
        internal static void SendTriggerEnters()
        {
            var live = Candidates(AllLayers, QueryTriggerInteraction.Collide);
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider t in live)
            {
                if (!t.isTrigger || !t.Obb(out Vector3 ct, out Vector3[] ht)) continue;
                foreach (Collider o in live)
                    if (o != t && o.attachedRigidbody is Rigidbody body && body != t.attachedRigidbody && !GetIgnoreCollision(t, o)
                        && o.Obb(out Vector3 co, out Vector3[] ho) && ObbOverlap(ct, ht, co, ho) && now.Add((t, o)) && !touching.Contains((t, o)))
                        foreach (MonoBehaviour script in t.GetComponents<MonoBehaviour>()) script.Send("OnTriggerEnter", o);
            }
            touching = now;
        }

        // Collider shapes are read from their transforms at query time, so there is nothing pending to push.
        public static void SyncTransforms() { }
    }
}
