/*
 * Paces attacks and spreads targets for fights involving players or squad agents through Harmony
 * patches. The StartAttack prefix gates each attack through CanAttack, and its postfix records the
 * strike and commits cadence and spacing. The UpdateTarget postfix swaps a monster's target for a
 * recent squad attacker or a duel assignment from Resolve. The UpdateAI prefix stops creatures
 * that are guarding or waiting for spacing. Tick clears all shared state on the first call after
 * the feature turns off and prunes it every two seconds while on.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Coordinate aggregate tempo and targets without changing Valheim's attack or
    // hit resolution. Each actor keeps its assignment briefly while it stays valid.
    public static class CombatDirector
    {
        public static bool Enabled { get { return Plugin.Ready && Plugin.Strategic; } }
        /// <summary>
        /// The 1.5 s fallback applies while the feature is off.
        /// </summary>
        public static float Interval { get { return Enabled ? Plugin.Instance.CombatInterval.Value : 1.5f; } }
        /// <summary>
        /// The tempo skill falls back to the character level. The arm and hunger factors divide, so
        /// lower factors lengthen the interval: a skilled 2 s with an arm factor of 0.5 becomes 4
        /// s, and with a hunger factor of 0.8 it becomes 5 s.
        /// </summary>
        public static float IntervalFor(Character actor)
        {
            float baseline = Interval;
            float? combat = Individual.Of(actor)?.Data?.Combat;
            float skilled = CombatTempo.AttackInterval(baseline, combat ?? actor.GetLevel());
            float arm = BodyHealth.Of(actor)?.State.ArmFactor ?? 1;
            return skilled / arm / HumanHunger.Factor(actor);
        }
        private static readonly List<Character> nearbyTargets = new List<Character>();
        private static readonly DuelLedger<Character> Duels = new DuelLedger<Character>(Alive);
        private static readonly AttackClock<Character> Attacks = new AttackClock<Character>();
        /// <summary>
        /// reconsider holds the time until which the actor keeps its pick, and assigned holds that
        /// pick.
        /// </summary>
        private static readonly Dictionary<Character, float> reconsider = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, Character> assigned = new Dictionary<Character, Character>();
        private static readonly Dictionary<Character, Strike> strikes = new Dictionary<Character, Strike>();
        private static readonly List<Character> removed = new List<Character>();
        private static bool active;
        private static float nextCleanup;

        private sealed class Strike { public Character Victim; public float Time; }
        public static void RememberStrike(Humanoid actor, Character victim)
        {
            if (!Enabled || !actor || !victim) return;
            strikes[actor] = new Strike { Victim = victim, Time = Time.time };
        }
        /// <summary>
        /// A remembered strike is trusted only while the actor is mid-attack and for under 10 s.
        /// Otherwise the squad agent's combat target comes first, then the monster AI target.
        /// </summary>
        public static Character IntendedVictim(Character actor)
        {
            if (!actor) return null;
            if (actor.InAttack() && strikes.TryGetValue(actor, out Strike memory)
                && Time.time - memory.Time < 10 && memory.Victim) return memory.Victim;
            Character companionTarget = actor.GetComponent<SquadAgent>()?.CombatTarget;
            return companionTarget ?? actor.GetComponent<MonsterAI>()?.GetTargetCreature();
        }

        internal static bool Alive(Character c) {
            return c && !c.IsDead() && !BodyHealth.Incapacitated(c) && !PrisonerCustody.Held(c) && c.gameObject.activeInHierarchy;
        }

        public static void Tick()
        {
            // active is updated only after this check, so the reset runs once per switch to off.
            if (!Enabled && active) { Duels.Clear(); Attacks.Clear(); CombatSpacing.Clear(); strikes.Clear(); reconsider.Clear(); assigned.Clear(); removed.Clear(); nextCleanup = 0; }
            active = Enabled;
            if (!active || Time.time < nextCleanup) return;
            nextCleanup = Time.time + 2;
            CombatSpacing.Prune(); Duels.Prune(Time.time); Attacks.Prune(Time.time, 10, Alive);
            removed.Clear();
            foreach (KeyValuePair<Character, Strike> entry in strikes)
                if (!Alive(entry.Key) || Time.time - entry.Value.Time > 10) removed.Add(entry.Key);
            foreach (Character dead in removed) strikes.Remove(dead);
            removed.Clear();
            // At is the reconsider deadline, so an assignment survives at most 4.5 s after it was
            // chosen, and is dropped sooner if either side stops being alive.
            foreach (KeyValuePair<Character, Character> entry in assigned)
                if (!Alive(entry.Key) || !Alive(entry.Value) || !reconsider.TryGetValue(entry.Key, out float at) || Time.time - at > 4)
                    removed.Add(entry.Key);
            foreach (Character dead in removed) { assigned.Remove(dead); reconsider.Remove(dead); }
            removed.Clear();
        }

        /// <summary>
        /// Checks run in order: within 35 m of the actor, then the preferred target passes
        /// outright. Otherwise a squad humanoid must detect the candidate, the candidate must be an
        /// enemy within 12 m of the preferred target, and it must be engaged: the local player
        /// always is, a squad agent when hostile, recruited or retaliating, and a monster when
        /// alerted or targeting.
        /// </summary>
        private static bool Enemy(Character actor, Character candidate, Character preferred)
        {
            if (!Alive(candidate) || candidate == actor || (actor.transform.position - candidate.transform.position).sqrMagnitude > 35 * 35) return false;
            if (candidate == preferred) return true;
            if (actor.GetComponent<SquadAgent>() && actor is Humanoid detecting
                && !HumanBrain.CanDetect(detecting, candidate)) return false;
            if (!BaseAI.IsEnemy(actor, candidate)) return false;
            if ((candidate.transform.position - preferred.transform.position).sqrMagnitude > 12 * 12) return false;
            if (candidate == Player.m_localPlayer) return true;
            SquadAgent agent = candidate.GetComponent<SquadAgent>();
            if (agent) return agent.Hostile || agent.Recruited || agent.RetaliatingAgainst(actor);
            MonsterAI monster = candidate.GetComponent<MonsterAI>();
            return monster && (monster.IsAlerted() || monster.GetTargetCreature());
        }
        public static bool Manages(Character actor, Character target)
        {
            return Enabled && actor && target &&
                (actor is Player || target is Player || actor.GetComponent<SquadAgent>() ||
                 target.GetComponent<SquadAgent>());
        }
        /// <summary>
        /// Ranged humanoids keep their own target. A cached choice is reused for 0.5 s while it
        /// stays alive. Otherwise the duel ledger picks from enemies within 12 m of the preferred
        /// target, keyed by squared distance to the actor, and falls back to the preferred target.
        /// </summary>
        public static Character Resolve(Character actor, Character preferred)
        {
            if (actor is Humanoid ranged && RangedCombat.IsRanged(ranged)) return preferred;
            if (!Manages(actor, preferred) || !Alive(actor) || !Alive(preferred)) return preferred;

            if (reconsider.TryGetValue(actor, out float at) && Time.time < at && assigned.TryGetValue(actor, out Character cached) && Alive(cached)) return cached;
            reconsider[actor] = Time.time + 0.5f;
            NearbyCharacters.Collect(preferred.transform.position, 12f, nearbyTargets);
            IEnumerable<Character> pool = nearbyTargets.Where(c => Enemy(actor, c, preferred));
            Character chosen = Duels.Choose(actor, pool,
                c => (c.transform.position - actor.transform.position).sqrMagnitude, Time.time);
            assigned[actor] = chosen ?? preferred;
            return chosen ?? preferred;
        }

        public static void Release(Character actor)
        {
            if (!actor) return;
            Duels.Release(actor); CombatSpacing.Release(actor);
            strikes.Remove(actor); reconsider.Remove(actor); assigned.Remove(actor);
        }
        /// <summary>
        /// Order matters: guarding vetoes the attack, and an enemy swinging within 5 m that
        /// threatens the actor triggers a defence attempt instead of an attack this call. The
        /// attack clock checks last, using the actor's adjusted interval.
        /// </summary>
        public static bool CanAttack(Humanoid actor, Character enemy)
        {
            // Never attack a knocked-out or captive target.
            if (BodyHealth.Incapacitated(enemy) || PrisonerCustody.Held(enemy)) return false;
            if (!Manages(actor, enemy) || !Alive(enemy)) return true;
            if (!CombatSpacing.Ready(actor, enemy)) return false;
            if (Defense.IsGuarding(actor)) return false;
            float separation = Vector3.Distance(actor.transform.position, enemy.transform.position);
            if (enemy.InAttack() && separation < 5 && Defense.Threatening(actor, enemy))
            {
                Defense.Try(actor, enemy);
                return false;
            }
            if (!Attacks.Ready(actor, enemy, Time.time, IntervalFor(actor))) return false;
            return true;
        }
        public static void Commit(Humanoid actor, Character enemy)
        {
            if (Enabled)
            {
                Attacks.Commit(actor, Time.time);
                CombatSpacing.Commit(actor, enemy);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class TacticalAttackCadence
    {
        static bool Prefix(Humanoid __instance, Character __0, ref bool __result, out bool __state)
        {
            Character preferred = __0 ?? __instance.GetComponent<MonsterAI>()?.GetTargetCreature();
            // __state carries the managed flag to the postfix, so cadence is committed only for
            // attacks the prefix gated.
            __state = CombatDirector.Manages(__instance, preferred);
            // Blocking vetoes any targeted attack, managed or not; false results skip the original
            // StartAttack.
            if (preferred && CombatPosture.Blocking(__instance)) { __result = false; return false; }
            if (__state && !CombatDirector.CanAttack(__instance, preferred)) { __result = false; return false; }
            return true;
        }
        static void Postfix(Humanoid __instance, Character __0, bool __result, bool __state)
        {
            // Only attacks that started are recorded; the victim falls back to the squad agent
            // target, then the monster AI target.
            if (!__result) return;
            Character victim = __0 ?? __instance.GetComponent<SquadAgent>()?.CombatTarget
                ?? __instance.GetComponent<MonsterAI>()?.GetTargetCreature();
            CombatDirector.RememberStrike(__instance, victim);
            if (__state) CombatDirector.Commit(__instance, victim);
        }
    }

    // A monster struck by a live squad member inside eighteen metres may turn
    // to that attacker for four seconds.
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    static class NpcRetaliationTarget
    {
        /// <summary>
        /// Weak keys let each creature's memory disappear with its MonsterAI.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, ThreatMemory<Character>>
            threats = new System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, ThreatMemory<Character>>();
        private const float PrioritySeconds = 4, RangeSquared = 18 * 18;
        private static bool Valid(Character creature, Character attacker)
        {
            if (!CombatDirector.Alive(creature) || !CombatDirector.Alive(attacker)
                || creature == attacker || (creature.transform.position - attacker.transform.position).sqrMagnitude
                    > RangeSquared) return false;
            // Only squad agents that the creature treats as enemies qualify.
            return attacker.GetComponent<SquadAgent>() && BaseAI.IsEnemy(creature, attacker);
        }

        static void Postfix(MonsterAI __instance, float __0, Character __1)
        {
            if (!CombatDirector.Enabled || __0 <= 0 || !__1) return;
            Character creature = __instance.GetComponent<Character>();
            if (!Valid(creature, __1)) return;
            // The same validity check is handed to the memory, so a remembered attacker can be
            // re-checked against the creature later.
            threats.GetValue(__instance, _ => new ThreatMemory<Character>(
                attacker => Valid(creature, attacker))).Record(__1, Time.time, PrioritySeconds);
        }

        internal static Character Current(MonsterAI creature)
        {
            if (!threats.TryGetValue(creature, out ThreatMemory<Character> threat)) return null;
            return threat.Current(Time.time);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    static class CreatureDuelTarget
    {
        private static readonly System.Reflection.FieldInfo Target
            = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly System.Reflection.FieldInfo StaticTarget
            = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly System.Reflection.FieldInfo LastPosition
            = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
        private static readonly System.Reflection.FieldInfo BeenAtPosition
            = HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos");
        /// <summary>
        /// An incapacitated or captive target is dropped even while the feature is off, unless a
        /// retaliation is pending. Both ref flags are forced false whenever the target is cleared
        /// or replaced.
        /// </summary>
        static void Postfix(MonsterAI __instance, ref bool __2, ref bool __3)
        {
            Character creature = __instance.GetComponent<Character>();
            Character selected = __instance.GetTargetCreature();
            Character retaliation = CombatDirector.Enabled ? NpcRetaliationTarget.Current(__instance) : null;
            if (!retaliation && (BodyHealth.Incapacitated(selected) || PrisonerCustody.Held(selected)))
            {
                Target.SetValue(__instance, null);
                __2 = false;
                __3 = false;
                return;
            }
            if (!CombatDirector.Enabled || !creature) return;
            if (!retaliation && selected && creature is Humanoid)
                retaliation = CombatDirector.Resolve(creature, selected);
            // The redirect clears the static target, sets the last known position to the new
            // target, and marks that position as not yet reached.
            if (retaliation && retaliation != selected)
            {
                Target.SetValue(__instance, retaliation);
                StaticTarget.SetValue(__instance, null);
                LastPosition.SetValue(__instance, retaliation.transform.position);
                BeenAtPosition.SetValue(__instance, false);
                __2 = false;
                __3 = false;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    static class CreatureGuardPause
    {
        private static readonly System.Reflection.MethodInfo Move
            = HarmonyLib.AccessTools.Method(typeof(BaseAI), "MoveTo");
        /// <summary>
        /// Replaces UpdateAI for managed pairs. Defence is tried on every AI update. A guarding
        /// actor stands still at walking pace, while a spacing wait moves the actor via the
        /// reflected MoveTo with the frame delta, the destination, 0.6 and false.
        /// </summary>
        static bool Prefix(MonsterAI __instance, float __0, ref bool __result)
        {
            if (!CombatDirector.Enabled) return true;
            if (!(__instance.GetComponent<Humanoid>() is Humanoid actor)) return true;
            Character target = __instance.GetTargetCreature();
            if (!CombatDirector.Manages(actor, target)) return true;
            Defense.Try(actor, target);
            if (!Defense.IsGuarding(actor))
            {
                if (CombatSpacing.Waiting(actor, target, out Vector3 spaceDestination))
                {
                    Move.Invoke(__instance, new object[] { __0, spaceDestination, 0.6f, false });
                    __result = false;
                    return false;
                }
                return true;
            }
            actor.SetMoveDir(Vector3.zero);
            actor.SetRun(false);
            __result = false;
            return false;
        }
    }
}
