/*
 * Helps an agent get through doors on its way to a goal. TryOpen looks for doors within 2.8 m and
 * interacts with those lying across the route toward the goal. TryApproach searches 14 m for such
 * doors and returns the nearest reachable floor point beside one. Both share Candidate's route
 * test and PassageCenter's per-door cache of its largest collider. TryOpen stamps each door it
 * touches so that door is skipped for 2 seconds, and Clean prunes both maps at most every 10
 * seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad
{
    // Opens only doors in front of the intended route.
    public static class DoorNavigation
    {
        /// <summary>
        /// Shared overlap buffer: colliders beyond 512 are dropped, and each slot is nulled after
        /// reading so no collider stays referenced.
        /// </summary>
        static readonly Collider[] hits = new Collider[512];
        static readonly HashSet<Door> seen = new HashSet<Door>();
        /// <summary>
        /// Maps each door to the time before which it is not tried again.
        /// </summary>
        static readonly Dictionary<Door, float> requested = new Dictionary<Door, float>();
        /// <summary>
        /// Maps each door to the collider whose bounds center stands for the doorway.
        /// </summary>
        static readonly Dictionary<Door, Collider> leaves = new Dictionary<Door, Collider>();
        static readonly List<Door> expired = new List<Door>();
        static float cleanup;
        static readonly int mask = LayerMask.GetMask("piece", "Default", "static_solid");

        static Vector3 PassageCenter(Door door)
        {
            Collider leaf;
            if (!leaves.TryGetValue(door, out leaf) || !leaf)
            {
                var area = -1f;
                foreach (var collider in door.GetComponentsInChildren<Collider>())
                {
                    // Skips triggers and colliders that belong to another door nested under this
                    // one.
                    if (collider.isTrigger || collider.GetComponentInParent<Door>() != door) continue;
                    var size = collider.bounds.size;
                    // Ranks colliders by the square of their horizontal bounds diagonal, taking
                    // the largest as the panel.
                    var candidate = size.x * size.x + size.z * size.z;
                    if (candidate <= area) continue;
                    leaf = collider;
                    area = candidate;
                }
                if (leaf) leaves[door] = leaf;
            }
            // Falls back to the door's pivot when it has no solid collider of its own.
            return !leaf ? door.transform.position : leaf.bounds.center;
        }

        static void Clean()
        {
            if (Time.time < cleanup) return;
            cleanup = Time.time + 10f;
            expired.Clear();
            // Drops stamps whose door has been destroyed or whose time has passed.
            foreach (var entry in requested)
                if (!entry.Key || entry.Value <= Time.time) expired.Add(entry.Key);
            foreach (var key in expired) requested.Remove(key);
            expired.Clear();
            foreach (var entry in leaves)
                if (!entry.Key || !entry.Value) expired.Add(entry.Key);
            foreach (var key in expired) leaves.Remove(key);
            expired.Clear();
        }

        static bool Candidate(Door door, Character actor, Vector3 goal, Vector3 center)
        {
            // Excludes doors whose name contains dvergr, doors that need a key item, and actors
            // that are incapacitated or held prisoner.
            if (!door || door.name.IndexOf("dvergr", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                door.m_keyItem || BodyHealth.Incapacitated(actor) || PrisonerCustody.Held(actor)) return false;
            if (requested.TryGetValue(door, out var when) && Time.time < when) return false;
            var netView = door.GetComponent<ZNetView>();
            // Only doors whose synced state is 0 are considered.
            if (!netView || !netView.IsValid() || netView.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return false;

            var origin = actor.transform.position;
            // Ignores doors more than 4 m above or below the actor.
            if (Mathf.Abs(center.y - origin.y) > 4f) return false;
            var direction = goal - origin;
            direction.y = 0f;
            var distance = direction.magnitude;
            // A goal within 0.5 m horizontally gives no usable route direction.
            if (distance < .5f) return false;
            direction /= distance;
            var relative = center - origin;
            relative.y = 0f;
            var ahead = Vector3.Dot(relative, direction);
            // The doorway must project onto the route between 0.3 m behind the actor and 1 m past
            // the goal, and the next line keeps it within 2.5 m to either side of that line.
            if (ahead < -.3f || ahead > distance + 1f) return false;
            if ((relative - direction * ahead).sqrMagnitude > 2.5f * 2.5f) return false;
            var normal = door.transform.forward;
            normal.y = 0f;
            var before = Vector3.Dot(origin - center, normal);
            var after = Vector3.Dot(goal - center, normal);
            // Passes when the actor and the goal lie on opposite sides of the door plane, or when
            // the goal is within 0.8 of it. For example, offsets of +2 and -3 along the door's
            // facing multiply to -6, so the door counts as crossed.
            return before * after <= 0f || Mathf.Abs(after) < .8f;
        }

        public static bool TryOpen(Character actor, Vector3 goal)
        {
            var humanoid = actor as Humanoid;
            if (humanoid == null) return false;
            Clean();
            var count = Physics.OverlapSphereNonAlloc(actor.transform.position + Vector3.up, 2.8f, hits, mask, QueryTriggerInteraction.Ignore);
            var opened = false;
            seen.Clear();
            for (var i = 0; i < count; ++i)
            {
                var collider = hits[i];
                hits[i] = null;
                var door = collider ? collider.GetComponentInParent<Door>() : null;
                // Using seen keeps a door with several colliders from being tested twice in one
                // call.
                if (!door || !seen.Add(door) || !Candidate(door, actor, goal, PassageCenter(door))) continue;
                // Stamped before Interact, so a door whose interaction does nothing is still
                // skipped for 2 seconds.
                requested[door] = Time.time + 2f;
                var zdo = door.GetComponent<ZNetView>().GetZDO();
                var state = zdo.GetInt(ZDOVars.s_state, 0);
                door.Interact(humanoid, false, false);
                // Counts as opened only when Interact changed the synced state.
                if (zdo.GetInt(ZDOVars.s_state, 0) != state) opened = true;
            }
            return opened;
        }

        public static bool TryApproach(Character actor, Vector3 goal, out Vector3 approach)
        {
            approach = Vector3.zero;
            var humanoid = actor as Humanoid;
            if (humanoid == null || !Pathfinding.instance) return false;
            var count = Physics.OverlapSphereNonAlloc(actor.transform.position + Vector3.up, 14f,
                hits, mask, QueryTriggerInteraction.Ignore);
            seen.Clear();
            var found = false;
            var best = float.PositiveInfinity;
            for (var i = 0; i < count; ++i)
            {
                var collider = hits[i];
                hits[i] = null;
                var door = collider ? collider.GetComponentInParent<Door>() : null;
                if (!door || !seen.Add(door)) continue;
                var center = PassageCenter(door);
                if (!Candidate(door, actor, goal, center)) continue;

                // Sample a point on the actor's side of the panel and require a walkable,
                // reachable surface that does not belong to a door.
                center.y = door.transform.position.y;
                var normal = door.transform.forward;
                normal.y = 0f;
                normal.Normalize();
                // Selects the actor's side of the door: +1 when the actor is in front of the
                // door's facing, -1 otherwise.
                var side = Vector3.Dot(actor.transform.position - center, normal) >= 0f ? 1f : -1f;
                // Casts down 6 m, starting 2 m above a point 1.8 m out from the doorway on that
                // side.
                if (!Physics.Raycast(center + normal * (side * 1.8f) + Vector3.up * 2f, Vector3.down, out var hit,
                    6f, LayerMask.GetMask("piece", "terrain", "static_solid"), QueryTriggerInteraction.Ignore)) continue;
                // Rejects surfaces steeper than 60 degrees, where the normal's y is below 0.5.
                if (hit.normal.y < .5f || hit.collider.GetComponentInParent<Door>()) continue;
                var distance = (hit.point - actor.transform.position).sqrMagnitude;
                // Keeps the nearest point to which Pathfinding reports a humanoid path; the
                // distance test runs first, so farther points cost no path query.
                if (distance >= best || !Pathfinding.instance.HavePath(actor.transform.position, hit.point,
                    Pathfinding.AgentType.Humanoid)) continue;
                approach = hit.point;
                best = distance;
                found = true;
            }
            return found;
        }
    }
}
