/*
 * Once a second, gets a base-resident agent out of its rest bed when it is not down and either
 * Safe fails or BaseAssistanceNeeded returns true.
 */
using UnityEngine;

namespace ValheimSquad
{
    public sealed class BaseBedWake : MonoBehaviour
    {
        /// <summary>
        /// The time of the next check; frames before it return at once.
        /// </summary>
        private float next;

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            BodyHealth health = GetComponent<BodyHealth>();
            SquadAgent agent = GetComponent<SquadAgent>();
            if (health && agent && agent.BaseResident && health.RestBed && !health.State.Down
                && (!AutomaticMedicine.Safe(agent.Body) || agent.BaseAssistanceNeeded()))
            {
                health.GetOutOfBed();
            }
        }
    }
}
