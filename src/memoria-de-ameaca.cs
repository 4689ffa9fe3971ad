using System;
using UnityEngine;
using HarmonyLib;

namespace ValheimSquad
{
    // Shared recent-threat memory; callers still validate range, alertness, visibility and line of sight.
    public sealed class ThreatMemory<T> where T : class
    {
        readonly Func<T, bool> valid;
        T actor;
        float expires;
        public ThreatMemory(Func<T, bool> valid) { this.valid = valid; }
        public bool Record(T candidate, float now, float lifetime)
        {
            // A rejected candidate leaves the current memory untouched.
            if (candidate == null || !valid(candidate)) return false;
            actor = candidate;
            // A negative lifetime clamps to 0, so the entry lasts only while now equals the
            // recording time.
            expires = now + Math.Max(0f, lifetime);
            return true;
        }
        public T Current(float now)
        {
            if (actor == null) return null;
            // An expired or invalid entry is cleared, so later calls return null without
            // revalidating.
            if (now > expires || !valid(actor)) { Clear(); return null; }
            return actor;
        }
        public void Clear() { actor = null; expires = 0f; }
    }

    // Retaliation is narrow; guard alert needs enough line-of-sight cone to be practical in combat.
    public static class ThreatRules
    {
        public static bool Directed(float distanceSquared, float facingDot, bool knownVictim, bool victimMatches)
        {
            // Beyond 5 m (25 squared) it is never directed, and a known victim that doesn't match
            // rules it out.
            if (distanceSquared > 25f || knownVictim && !victimMatches) return false;
            // Within 0.1 m facing is ignored. A known victim needs a dot above 0.15 (about 81°),
            // otherwise above 0.65 (about 49°).
            return distanceSquared < .01f || facingDot > (knownVictim ? .15f : .65f);
        }
    }
}
