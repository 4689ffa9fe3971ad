/*
 * Keeps a bound group of characters moving at one pace and sprinting only together. Bind maps each
 * member to a shared TravelGroup. The postfix on the jog and run speed factor methods sends every
 * result through Limit, which first applies the actor's own modifiers and then caps the factor so
 * its speed does not exceed the slowest active member's. Allows decides sprinting: every active
 * member must request Sprint, and the lowest stamina percentage goes through the group's
 * SprintGate. Limit reads members' factors through the same patched methods, so the reading flag
 * stops that nested call from applying the group cap again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

public static class SquadPace
{
    /// <summary>
    /// Every member maps to the one TravelGroup object it shares; Active compares against this map
    /// by identity, so a member rebound to another group stops counting for the old one.
    /// </summary>
    private static readonly Dictionary<Character, TravelGroup> groups = new();
    /// <summary>
    /// Reflection lookups cached per runtime type, so each character class is searched only once.
    /// </summary>
    private static readonly Dictionary<System.Type, SpeedMethods> speedMethods = new();
    /// <summary>
    /// True only while Limit gathers member speeds; those calls re-enter Limit through the patch
    /// and must return just the individual factor.
    /// </summary>
    private static bool reading;

    private sealed class TravelGroup
    {
        public Character[] Members;
        public readonly SprintGate Gate = new();
        /// <summary>
        /// Lowest m_speed × jog factor among active members; Run holds the same for m_runSpeed ×
        /// run factor.
        /// </summary>
        public float Jog;
        public float Run;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Limit call always fills Jog and Run.
        /// </summary>
        public int Frame = -1;
    }

    private sealed class SpeedMethods
    {
        public MethodInfo Jog;
        public MethodInfo Run;
    }

    private static SpeedMethods Speeds(Character c)
    {
        var type = c.GetType();
        if (!speedMethods.TryGetValue(type, out var value))
        {
            value = new SpeedMethods
            {
                Jog = AccessTools.Method(type, nameof(Character.GetJogSpeedFactor)),
                Run = AccessTools.Method(type, nameof(Character.GetRunSpeedFactor))
            };
            speedMethods[type] = value;
        }

        return value;
    }

    private static bool Enabled => Plugin.Ready && Plugin.Strategic && Plugin.Instance.SyncPace.Value;

    public static void Clear() => groups.Clear();

    public static void Release(Character c)
    {
        if (c != null)
            groups.Remove(c);
    }

    /// <summary>
    /// Each listed unit first leaves any earlier group. With fewer than two living, distinct units,
    /// they end up ungrouped. Other members of an old group keep that group, but Active no longer
    /// counts the moved ones.
    /// </summary>
    public static void Bind(IEnumerable<Character> units)
    {
        var members = units.Where(c => c && !c.IsDead()).Distinct().ToArray();
        foreach (var character in members)
            Release(character);
        if (members.Length < 2)
            return;
        var group = new TravelGroup { Members = members };
        foreach (var character in members)
            groups[character] = group;
    }

    /// <summary>
    /// A member counts only while alive, still mapped to this exact group, and not ordered to Hold.
    /// </summary>
    private static bool Active(Character c, TravelGroup group) =>
        c && !c.IsDead() && groups.TryGetValue(c, out var own) && own == group
        && Plugin.Instance.RequestedMode(c) != MovementMode.Hold;

    /// <summary>
    /// Ungrouped actors may always sprint. A grouped actor may sprint only if no active member
    /// requests anything but Sprint, and the SprintGate accepts the lowest stamina percentage.
    /// </summary>
    public static bool Allows(Character actor)
    {
        if (!Enabled || !groups.TryGetValue(actor, out var group))
            return true;
        var lowest = 100f;
        var present = 0;
        foreach (var c in group.Members)
        {
            if (!Active(c, group))
                continue;
            if (Plugin.Instance.RequestedMode(c) != MovementMode.Sprint)
                return false;
            float stamina, max;
            if (c is Player player)
            {
                stamina = player.GetStamina();
                max = player.GetMaxStamina();
            }
            else
            {
                var individual = Individual.Of(c);
                stamina = individual?.Data?.Stamina ?? 0f;
                max = individual?.MaxStamina ?? 0f;
            }

            // Example: stamina 30 of max 120 gives 25; stamina of 0.05 or less, or a max of 0,
            // counts as 0.
            lowest = Mathf.Min(lowest, stamina <= 0.05f || max <= 0f ? 0f : stamina / max * 100f);
            ++present;
        }

        // Fewer than two active members leave nobody to wait for, so sprinting is allowed.
        return present < 2 || group.Gate.Allows(lowest, 100f);
    }

    /// <summary>
    /// Example: after the actor's own modifiers the factor is 1, m_speed is 4, and the slowest
    /// member's m_speed × jog factor is 3; the result is min(1, 3/4) = 0.75.
    /// </summary>
    public static float Limit(Character actor, bool running, float factor)
    {
        factor = CompanionSkills.MovementFactor(actor, running, factor);
        factor *= HumanHunger.Factor(actor);
        var wounds = BodyHealth.Of(actor);
        if (wounds)
            factor *= wounds.State.LegFactor * (wounds.Passenger ? 0.6f : 1f);
        if (Plugin.Ready && !running && actor is Player)
            factor *= SurvivorRules.NormalFactor(MovementProgression.Level(actor));
        // Rescales walking speed by AdvanceSpeed over m_speed × NormalFactor at the actor's
        // progression level. This applies to unrecruited, non-resident agents that are fighting or
        // catching up with a patrol, and to player-side characters in strategic mode. It is
        // skipped while holding or stealthy, and m_speed > 0 keeps the division finite.
        if (!running && Plugin.Ready && actor.m_speed > 0f
            && Plugin.Instance.RequestedMode(actor) != MovementMode.Hold
            && !StealthState.Enabled(actor))
        {
            var agent = actor.GetComponent<SquadAgent>();
            var rider = agent && !agent.Recruited && !agent.BaseResident
                        && (agent.CombatTarget || agent.CatchingUpWithPatrol);
            var escort = Plugin.Strategic && HumanFactions.PlayerSide(actor);
            if (rider || escort)
            {
                var progress = MovementProgression.Level(actor);
                factor *= SurvivorRules.AdvanceSpeed(progress)
                          / (actor.m_speed * SurvivorRules.NormalFactor(progress));
            }
        }

        // While reading is set, this is the nested call from the loop below, so only the
        // individual factor is returned.
        if (reading || !Enabled || !groups.TryGetValue(actor, out var group)
            || Plugin.Instance.RequestedMode(actor) == MovementMode.Hold)
        {
            return factor;
        }

        // The group minimum is rebuilt at most once per frame, however many members ask.
        if (group.Frame != Time.frameCount)
        {
            group.Frame = Time.frameCount;
            group.Jog = float.MaxValue;
            group.Run = float.MaxValue;
            reading = true;
            try
            {
                foreach (var c in group.Members)
                {
                    if (!Active(c, group))
                        continue;
                    var methods = Speeds(c);
                    // Calls through the patched method, so the member's own modifiers are
                    // included, but reading keeps the group cap out.
                    var jog = (float)methods.Jog.Invoke(c, null);
                    var run = (float)methods.Run.Invoke(c, null);
                    group.Jog = Mathf.Min(group.Jog, c.m_speed * jog);
                    group.Run = Mathf.Min(group.Run, c.m_runSpeed * run);
                }
            }
            finally
            {
                reading = false;
            }
        }

        var self = running ? actor.m_runSpeed : actor.m_speed;
        // A base speed of zero or less would make the ratio meaningless, so the individual factor
        // is kept as is.
        return self <= 0f ? factor : Mathf.Min(factor, (running ? group.Run : group.Jog) / self);
    }
}

[HarmonyPatch]
internal static class GroupPaceSpeed
{
    /// <summary>
    /// AccessTools.Method can resolve Player's lookup to the same inherited method as Character's;
    /// the set patches each method once.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        var seen = new HashSet<MethodBase>();
        foreach (var type in new[] { typeof(Character), typeof(Player) })
        foreach (var name in new[] { nameof(Character.GetJogSpeedFactor), nameof(Character.GetRunSpeedFactor) })
        {
            var method = AccessTools.Method(type, name);
            if (method != null && seen.Add(method))
                yield return method;
        }
    }

    /// <summary>
    /// The original method's name tells Limit whether it is capping the run factor or the jog
    /// factor.
    /// </summary>
    static void Postfix(Character __instance, MethodBase __originalMethod, ref float __result)
        => __result = SquadPace.Limit(__instance, __originalMethod.Name == nameof(Character.GetRunSpeedFactor),
            __result);
}
