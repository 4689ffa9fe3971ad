/*
 * Every half second, turns off physics collisions between nearby non-hostile humans, and between
 * any pair where one is incapacitated. When a pair stops qualifying, it puts back the collision
 * setting that pair had before. Update rebuilds a spatial grid of live, active characters with
 * enabled colliders. Each character is checked against those already in the surrounding 3x3 cells,
 * and every pair that qualifies is stamped with the current revision. Pairs without the stamp are
 * restored and removed. Clear restores every tracked pair at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad;

public static class FriendlyClearance
{
    /// <summary>
    /// Original is the ignore-collision state seen the first time the pair was tracked. Seen is the
    /// last revision in which the pair qualified.
    /// </summary>
    private sealed class Pair { public Collider A, B; public bool Original; public int Seen; }
    private struct Person { public Character Actor; public Collider Collider; public Vector3 Position; public bool Human, Down; }
    private static readonly Dictionary<long, Pair> pairs = new();
    private static readonly List<long> expired = new();
    private static readonly NearbyGrid<Person> nearby = new(12);
    private static float next;
    private static int revision;

    private static void Restore(Pair pair)
    {
        if (pair.A && pair.B) Physics.IgnoreCollision(pair.A, pair.B, pair.Original);
    }
    public static void Clear()
    {
        foreach (var pair in pairs.Values) Restore(pair);
        pairs.Clear(); nearby.Clear(); expired.Clear(); next = 0;
    }
    private static void Check(Person a, Person b)
    {
        // Pairs more than 12 units apart are never cleared.
        if ((a.Position - b.Position).sqrMagnitude > 12f * 12f) return;
        var localRescue = a.Down || b.Down;
        var teammates = a.Human && b.Human && !BaseAI.IsEnemy(a.Actor, b.Actor) && !BaseAI.IsEnemy(b.Actor, a.Actor);
        if (!localRescue && !teammates) return;
        var firstId = a.Collider.GetInstanceID();
        var secondId = b.Collider.GetInstanceID();
        // The key does not depend on argument order. The larger ID is cast to uint so a negative
        // ID does not sign-extend over the high 32 bits.
        var key = ((long)Mathf.Min(firstId, secondId) << 32) ^ (uint)Mathf.Max(firstId, secondId);
        if (!pairs.TryGetValue(key, out var pair))
        {
            // The original state is recorded only on first sight, so restoring returns the state
            // from before this class changed it.
            pair = new Pair { A = a.Collider, B = b.Collider, Original = Physics.GetIgnoreCollision(a.Collider, b.Collider) };
            pairs[key] = pair;
        }
        pair.Seen = revision;
        if (!Physics.GetIgnoreCollision(a.Collider, b.Collider)) Physics.IgnoreCollision(a.Collider, b.Collider, true);
    }
    public static void Update()
    {
        // Runs at most every 0.5 s of game time.
        if (!Plugin.Ready || Time.time < next) return;
        next = Time.time + .5f;
        revision++;
        nearby.Clear();
        foreach (var actor in Character.GetAllCharacters())
        {
            if (!actor || actor.IsDead() || !actor.gameObject.activeInHierarchy) continue;
            var collider = actor.GetComponent<Collider>();
            if (!collider || !collider.enabled) continue;
            var person = new Person { Actor = actor, Collider = collider, Position = actor.transform.position, Human = actor is Player || actor.GetComponent<SquadAgent>(), Down = BodyHealth.Incapacitated(actor) };
            var column = nearby.Cell(person.Position.x); var row = nearby.Cell(person.Position.z);
            for (int first = -1; first <= 1; first++) for (int second = -1; second <= 1; second++)
            {
                var candidates = nearby.At(column + first, row + second);
                if (candidates != null) for (int index = 0; index < candidates.Count; index++) Check(person, candidates[index]);
            }
            // A character joins the grid only after its own checks. This way each pair is checked
            // once and nobody is checked against itself.
            nearby.Add(person.Position.x, person.Position.z, person);
        }
        expired.Clear();
        // A pair not stamped this round is out of range, dead, disabled or no longer qualifies.
        // Removal is deferred to the list because the dictionary cannot change while it is being
        // enumerated.
        foreach (var item in pairs)
        {
            if (item.Value.Seen == revision) continue;
            Restore(item.Value);
            expired.Add(item.Key);
        }
        for (int index = 0; index < expired.Count; index++) pairs.Remove(expired[index]);
        expired.Clear();
    }
}
