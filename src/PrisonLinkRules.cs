using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Pure teardown rule. Preserving both flags prevents deleting furniture from
    // resurrecting an automatic bed relationship the player removed earlier.
    public static class PrisonLinkRules
    {
        /// <summary>
        /// True only when every condition holds: no anchor, never released, inside, alive and not
        /// carried.
        /// </summary>
        public static bool Restore(bool noAnchor, bool released, bool inside,
            bool alive, bool carried = false)
        { return noAnchor && !released && inside && alive && !carried; }
    }
}
