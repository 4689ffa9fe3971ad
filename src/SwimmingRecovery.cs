/*
 * Checks whether a swimming or wading unit can take a short horizontal step toward a destination.
 * It rejects climbs of more than 2 m and moves under 0.1 m.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class SwimmingRecovery
    {
        public static bool ClearStep(Character unit, Vector3 from, Vector3 destination)
        {
            if (!unit || (!unit.IsSwimming() && !unit.InWater()) || destination.y > from.y + 2f) return false;
            Vector3 direction = destination - from; direction.y = 0f;
            float distance = Mathf.Min(3f, direction.magnitude);
            if (distance < .1f) return false;
            int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "Default_small", "vehicle");
            // Hits that DownedBodyProxy resolves to the unit itself are ignored; any other hit
            // within 3 m blocks the step.
            foreach (RaycastHit hit in Physics.SphereCastAll(unit.GetCenterPoint(), .3f, direction.normalized, distance, mask, QueryTriggerInteraction.Ignore))
                if (DownedBodyProxy.Resolve(hit.collider) != unit) return false;
            return true;
        }
    }
}
