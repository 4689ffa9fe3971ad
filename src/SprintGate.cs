/*
 * Remembers when squad members wound characters outside the player's side, so RecentHit can tell
 * another observer that a nearby squad member hit the target within the last four seconds.
 * SprintGate adds hysteresis to sprinting. SquadKnowledge adds a recruited agent's items to the
 * local player's known materials.
 */
using UnityEngine;
using HarmonyLib;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class SquadCombatSupport
    {
        private const float SupportSeconds = 4f;
        /// <summary>
        /// Keyed weakly, so an entry goes away with its character.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            Character, ThreatMemory<Character>> hits =
            new System.Runtime.CompilerServices.ConditionalWeakTable<
                Character, ThreatMemory<Character>>();
        private static bool SquadMember(Character actor)
        {
            return CombatDirector.Alive(actor) && HumanFactions.PlayerSide(actor);
        }
        /// <summary>
        /// Health before the hit, passed to the postfix through __state.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
        { __state = __instance.GetHealth(); }

        private static void Postfix(Character __instance, HitData __0, float __state)
        {
            // Only a real health drop on a living target counts.
            if (!CombatDirector.Enabled || __0 == null || __instance.GetHealth() >= __state ||
                !CombatDirector.Alive(__instance)) return;
            Character attacker = __0.GetAttacker();
            if (!SquadMember(attacker) || HumanFactions.PlayerSide(__instance)) return;
            // Memory is created per victim on first use and records the attacker with a
            // four-second window.
            hits.GetValue(__instance, _ => new ThreatMemory<Character>(SquadMember))
                .Record(attacker, Time.time, SupportSeconds);
        }

        internal static bool RecentHit(Character observer, Character target)
        {
            if (!CombatDirector.Enabled || !hits.TryGetValue(target, out ThreatMemory<Character> memory))
                return false;
            Character attacker = memory.Current(Time.time);
            // The current attacker must be someone other than the observer and within 18 m of
            // them.
            return attacker && attacker != observer &&
                (attacker.transform.position - observer.transform.position).sqrMagnitude <= 18f * 18f;
        }
    }

    public sealed class SprintGate
    {
        public bool Recovering { get; private set; }
        /// <summary>
        /// Sprinting stops once stamina reaches 0.05 or the maximum is not positive, and resumes
        /// only at 20% of the maximum. For example, with a maximum of 100 it is blocked after a dip
        /// to 0.04 until stamina is back at 20.
        /// </summary>
        public bool Allows(float current, float maximum)
        {
            if (maximum <= 0f || current <= .05f) Recovering = true;
            else if (Recovering && current >= maximum * .2f) Recovering = false;
            return !Recovering;
        }
    }

    public static class SquadKnowledge
    {
        private static readonly System.Reflection.FieldInfo Known = HarmonyLib.AccessTools.Field(typeof(Player), "m_knownMaterial");
        public static void Learn(Humanoid actor)
        {
            Player player = Player.m_localPlayer;
            // Only recruited agents teach the local player.
            if (!player || !actor || actor.GetComponent<SquadAgent>()?.Recruited != true ||
                !MessageHud.instance || !ObjectDB.instance) return;
            if (!(Known.GetValue(player) is System.Collections.Generic.HashSet<string> names)) return;
            // Iterates a copy of the inventory, adding each item whose shared name is not yet
            // known.
            foreach (ItemDrop.ItemData item in actor.GetInventory().GetAllItems().ToArray())
                if (item?.m_shared != null && !names.Contains(item.m_shared.m_name))
                    player.AddKnownItem(item);
        }
    }
}
