/*
 * Decides whether a character should bandage itself or a nearby ally, and starts that task. Try is
 * the general entry point: it rules out unfit actors, tries self-treatment through TrySelf, and
 * otherwise picks the most urgent ally found by FindAlly. Every path needs at least one bandage in
 * the actor's inventory and a passing Safe check, which scans 20 m for hostile or retaliating
 * characters. The two static lists are scratch buffers passed to NearbyCharacters.Collect, so
 * their contents only hold until the next call that fills them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimSquad
{
    public static class AutomaticMedicine
    {
        /// <summary>
        /// Filled by Safe on each call, so a check allocates no new list.
        /// </summary>
        private static readonly List<Character> nearbyThreats = new List<Character>();
        private static readonly List<Character> nearbyPatients = new List<Character>();

        /// <summary>
        /// Fails at once if the actor is dead, incapacitated, in a rest bed, has Carrier or
        /// Passenger set, is held prisoner, has no bandage, has nothing treatable or is not safe.
        /// Otherwise it reuses or adds a MedicalTask and treats itself.
        /// </summary>
        public static bool TrySelf(Humanoid actor)
        {
            BodyHealth body = BodyHealth.Of(actor);
            if (!body || actor.IsDead() || BodyHealth.Incapacitated(actor) || body.RestBed || body.Carrier || body.Passenger || PrisonerCustody.Held(actor)
                || actor.GetInventory().CountItems(Bandages.ItemName) < 1 || !CanSelfTreat(body) || !Safe(actor))
            {
                return false;
            }
            Plugin.Instance?.HaltForCarry(actor);
            MedicalTask task = actor.GetComponent<MedicalTask>();
            if (!task)
            {
                task = actor.gameObject.AddComponent<MedicalTask>();
            }
            task.Begin(actor, body, "Curar", true);
            // Begin can decline to start, so the result is whatever Active reports rather than an
            // assumed success.
            return task.Active;
        }

        private static bool CanSelfTreat(BodyHealth patient)
        {
            return patient.State.NeedsTreatment && MedicalTask.CanTreat(patient);
        }

        /// <summary>
        /// Also used to get base residents out of bed, so its 20 m radius and its rules about who
        /// counts as a threat apply there too.
        /// </summary>
        public static bool Safe(Humanoid actor)
        {
            NearbyCharacters.Collect(actor.transform.position, 20f, nearbyThreats);
            foreach (Character threat in nearbyThreats)
            {
                if (!threat || threat == actor || threat.IsDead() || BodyHealth.Incapacitated(threat) || PrisonerCustody.Held(threat))
                {
                    continue;
                }
                // The distance is checked again as a squared value (20 × 20 = 400). Because &&
                // binds tighter than ||, a character is skipped when it is out of range, or when
                // it is not an enemy and no retaliation runs in either direction.
                if ((threat.transform.position - actor.transform.position).sqrMagnitude >= 20f * 20f
                    || !BaseAI.IsEnemy(actor, threat)
                        && !(actor.GetComponent<SquadAgent>()?.RetaliatingAgainst(threat) ?? false)
                        && !(threat.GetComponent<SquadAgent>()?.RetaliatingAgainst(actor) ?? false)) continue;
                // A single qualifying threat is enough to make the spot unsafe.
                return false;
            }
            // Even with no threat nearby, an actor in the middle of an attack is not treated as
            // safe.
            return !actor.InAttack();
        }

        /// <summary>
        /// Dead, fatal, piloting or enemy patients are rejected here. The remaining decision goes
        /// to MedicalPolicy.Automatic, which receives whether the actor is the local player or a
        /// recruited agent, whether the patient is squad-controlled, whether it is self-care, and
        /// whether both share a FactionId.
        /// </summary>
        private static bool Ally(Humanoid actor, BodyHealth patient)
        {
            if (!patient || patient.Body.IsDead() || patient.State.Fatal || StrategicSailing.IsPilot(patient.Body) || BaseAI.IsEnemy(actor, patient.Body)) return false;
            return MedicalPolicy.Automatic(actor == Player.m_localPlayer || actor.GetComponent<SquadAgent>() is { Recruited: true },
                patient.SquadControlled, actor == patient.Body,
                actor.GetComponent<SquadAgent>() && patient.GetComponent<SquadAgent>()
                    && actor.GetComponent<SquadAgent>().FactionId == patient.GetComponent<SquadAgent>().FactionId, true);
        }

        /// <summary>
        /// Scores each treatable ally within 18 m and takes the highest: coma adds 1000, each point
        /// of Bleed adds 100, and missing blood adds 100 − Blood. For example, Bleed 2 and Blood 60
        /// score 240, which beats Bleed 0 and Blood 10 at 90. The result is null when nobody
        /// qualifies.
        /// </summary>
        private static BodyHealth FindAlly(Humanoid actor)
        {
            NearbyCharacters.Collect(actor.transform.position, 18f, nearbyPatients);
            return nearbyPatients.Select(BodyHealth.Of)
                .Where(h => h && h.Body != actor && Ally(actor, h) && !h.Carrier
                    && (h.transform.position - actor.transform.position).sqrMagnitude < 18f * 18f && MedicalTask.CanTreat(h))
                .OrderByDescending(h => (h.State.Coma ? 1000 : 0) + h.State.Bleed * 100f + 100f - h.State.Blood).FirstOrDefault();
        }

        public static bool HasTreatableAlly(Humanoid actor)
        {
            // The bandage count is checked first, so the nearby scan only runs when a treatment is
            // possible.
            return actor && actor.GetInventory().CountItems(Bandages.ItemName) > 0 && FindAlly(actor);
        }

        /// <summary>
        /// replaceRestTask lets treatment start even when MedicalTask.Busy is true for the actor.
        /// The order is self first, then wait if already being treated, then an ally.
        /// </summary>
        public static bool Try(Humanoid actor, bool replaceRestTask = false)
        {
            if (!actor || (MedicalTask.Busy(actor) && !replaceRestTask) || BodyHealth.Incapacitated(actor) || BodyHealth.IsResting(actor) || PrisonerCustody.Held(actor)
                || BodyHealth.Of(actor)?.Passenger || actor.GetInventory().CountItems(Bandages.ItemName) < 1 || !Safe(actor))
            {
                return false;
            }
            if (TrySelf(actor)) return true;
            BodyHealth selfState = BodyHealth.Of(actor);
            // An actor that needs care and is already being treated does not start treating
            // someone else.
            if (selfState && selfState.State.NeedsTreatment && MedicalTask.BeingTreated(selfState))
            {
                return false;
            }
            BodyHealth patient = FindAlly(actor);
            if (!patient) return false;
            Plugin.Instance?.HaltForCarry(actor);
            // The patient is halted as well, unless it has its own medical task running or is
            // incapacitated.
            if (patient.Body != actor && !MedicalTask.Busy(patient.Body) && !BodyHealth.Incapacitated(patient.Body))
            {
                Plugin.Instance?.HaltForCarry(patient.Body);
            }
            MedicalTask task = actor.GetComponent<MedicalTask>();
            if (!task)
            {
                task = actor.gameObject.AddComponent<MedicalTask>();
            }
            task.Begin(actor, patient, "Curar", true);
            return task.Active;
        }
    }
}
