/*
 * Spaces out actors that CombatDirector manages when they melee the same enemy. Each enemy gets a
 * formation of stable slots thirty degrees apart, and each actor claims one. While another actor
 * holds the melee turn, an actor is steered to a waiting point on a ring around the enemy.
 * MeleeTurns and the swinging map let one attacker swing at a time. Prune drops stale entries, and
 * Orbit drives navigation toward the waiting point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad;

public static class CombatSpacing
{
    sealed class Formation { public Vector3 Center; public float Shift; public readonly StableSlots<Character> Slots = new StableSlots<Character>(); }
    sealed class Place { public Character Target; public Formation Formation; public int Slot; public float Seen, Repath; public bool WasWaiting; public Vector3 LastGoal; }
    static readonly Dictionary<Character, Formation> formations = new Dictionary<Character, Formation>();
    static readonly Dictionary<Character, Place> places = new Dictionary<Character, Place>();
    static readonly MeleeTurns<Character> turns = new MeleeTurns<Character>(c => c && !c.IsDead() && !BodyHealth.Incapacitated(c));
    /// <summary>
    /// Maps each enemy to the actor that last committed a melee swing at it; Ready holds others
    /// back while that swing lasts.
    /// </summary>
    static readonly Dictionary<Character, Humanoid> swinging = new Dictionary<Character, Humanoid>();
    /// <summary>
    /// Scratch list, so the dictionaries are never changed while being enumerated; it is cleared
    /// around each use.
    /// </summary>
    static readonly List<Character> stale = new List<Character>();

    public static void Clear() { turns.Clear(); swinging.Clear(); formations.Clear(); places.Clear(); stale.Clear(); }
    public static void Prune()
    {
        turns.Prune(Time.time);
        stale.Clear();
        // A place expires when either side is gone or dead, or after 6 s unseen.
        foreach (var item in places) if (!item.Key || item.Key.IsDead() || !item.Value.Target || item.Value.Target.IsDead() || Time.time - item.Value.Seen > 6f) stale.Add(item.Key);
        foreach (var c in stale) { if (places.TryGetValue(c, out var place)) place.Formation.Slots.Release(c); places.Remove(c); }
        stale.Clear();
        foreach (var item in formations) if (!item.Key || item.Value.Slots.Count == 0) stale.Add(item.Key);
        foreach (var c in stale) formations.Remove(c);
        stale.Clear();
        foreach (var item in swinging) if (!item.Key || !item.Value || !item.Value.InAttack()) stale.Add(item.Key);
        foreach (var c in stale) swinging.Remove(c); stale.Clear();
    }
    public static void Release(Character c)
    {
        turns.Release(c);
        if (c && places.TryGetValue(c, out var place)) { place.Formation.Slots.Release(c); places.Remove(c); }
    }
    static bool Melee(Humanoid body)
    {
        var weapon = body.GetCurrentWeapon();
        // No weapon, or a weapon with no attack, counts as melee; only projectile attack types
        // count as ranged.
        return weapon == null || weapon.m_shared.m_attack == null || (weapon.m_shared.m_attack.m_attackType != Attack.AttackType.Projectile && weapon.m_shared.m_attack.m_attackType != Attack.AttackType.TriggerProjectile);
    }
    public static bool Ready(Humanoid actor, Character enemy)
    {
        return !CombatDirector.Manages(actor, enemy) || !Melee(actor) ||
            (turns.Ready(actor, enemy, Time.time) && (!swinging.TryGetValue(enemy, out var attacker) || !attacker || attacker == actor || !attacker.InAttack()));
    }
    public static void Commit(Humanoid actor, Character enemy)
    {
        if (enemy && Melee(actor)) { turns.Commit(actor, enemy, Time.time, 1.6f); swinging[enemy] = actor; }
    }

    /// <summary>One thirty-degree waiting slot per melee actor; noncombatants and ranged soldiers never queue.</summary>
    public static bool Waiting(Humanoid actor, Character enemy, out Vector3 point)
    {
        point = default;
        if (!enemy || enemy.IsDead() || BodyHealth.Incapacitated(enemy) || actor.InAttack() || !Melee(actor) || !CombatDirector.Manages(actor, enemy)) return false;
        // Beyond 7 m (49 squared) the actor gives up its slot.
        if ((actor.transform.position - enemy.transform.position).sqrMagnitude > 49f) { Release(actor); return false; }
        if (!formations.TryGetValue(enemy, out var formation)) formations[enemy] = formation = new Formation { Center = enemy.transform.position, Shift = Time.time };
        if (!places.TryGetValue(actor, out var place) || place.Target != enemy)
        {
            place?.Formation.Slots.Release(actor);
            var to = actor.transform.position - formation.Center;
            // The preferred slot follows the actor's bearing from the center: a bearing of -90°
            // rounds to -3, and (-3 + 12) % 12 = 9, the slot at 270°.
            var preferred = Mathf.RoundToInt(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg / 30f);
            place = new Place { Target = enemy, Formation = formation, Slot = formation.Slots.Claim(actor, (preferred + 12) % 12) };
            places[actor] = place;
        }
        place.Seen = Time.time; var attacking = Ready(actor, enemy);
        // The lone soldier keeps immediate pursuit; spacing only orders an actual group.
        if (formation.Slots.Count < 2) return false;
        // The center follows the enemy at most every 2 s, and only after it moves more than 3 m.
        if (Time.time - formation.Shift > 2f && (enemy.transform.position - formation.Center).sqrMagnitude > 9f) { formation.Center = enemy.transform.position; formation.Shift = Time.time; }
        float desired = place.Slot % 12 * 30;
        var attackerDirection = actor.transform.position - formation.Center;
        var current = Mathf.Atan2(attackerDirection.x, attackerDirection.z) * Mathf.Rad2Deg;
        var shift = Mathf.DeltaAngle(current, desired);
        if (attacking) return false;
        place.WasWaiting = true;
        // Moves at most 45° around per call instead of cutting across: at 0° with the slot at
        // 150°, the point is placed at 45°.
        desired = current + Mathf.Clamp(shift, -45f, 45f);
        // Integer division puts slots 0 to 11 on the 3.5 m ring, and each further twelve slots 1.4
        // m farther out.
        point = formation.Center + Quaternion.Euler(0f, desired, 0f) * Vector3.forward * (3.5f + place.Slot / 12 * 1.4f);
        // Snaps the point to ground or structure found from 1.5 m above it to 2.5 m below.
        if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out var h, 4f, LayerMask.GetMask("terrain", "piece", "static_solid"), QueryTriggerInteraction.Ignore)) point = h.point;
        return true;
    }

    /// <summary>Adjusts the native chase into a modest orbit around the current enemy position.</summary>
    public static bool Orbit(Humanoid actor, Character enemy, Navigation nav, float dt)
    {
        // Stops navigation once when waiting ends, so the native chase takes over again;
        // WasWaiting keeps this from repeating.
        if (!Waiting(actor, enemy, out var point)) { if (places.TryGetValue(actor, out var place) && place.WasWaiting) { place.WasWaiting = false; nav.Stop("Parado"); } return false; }
        // Repaths at most every 1.5 s, and only when idle more than 1 m from the point or when the
        // point has moved over 1.5 m.
        var slot = places[actor]; if (Time.time >= slot.Repath && ((!nav.Active && (actor.transform.position - point).sqrMagnitude > 1f) || (slot.LastGoal - point).sqrMagnitude > 2.25f))
        {
            slot.Repath = Time.time + 1.5f; slot.LastGoal = point; nav.Move(point);
        }
        nav.Tick(dt);
        if (!nav.Active) actor.SetLookDir(SteeringMath.HorizontalUnit(enemy.transform.position - actor.transform.position), 0f);
        return true;
    }
}
