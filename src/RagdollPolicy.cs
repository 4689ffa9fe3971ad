/*
 * Accepts a finite, non-negative squared distance only when it lies within a radius that widens
 * with elapsed seconds.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace ValheimSquad
{
    public static class RagdollPolicy
    {
        public static bool Accept(float distanceSquared, float seconds)
        {
            if (float.IsNaN(distanceSquared) || float.IsInfinity(distanceSquared) || distanceSquared < 0f)
                return false;
            // Seconds clamp to 0–0.25, so 0.1 gives a radius of 3.2 and the radius never exceeds
            // 5.
            float radius = 2f + 12f * Math.Max(0f, Math.Min(0.25f, seconds));
            return distanceSquared <= radius * radius;
        }
    }
}
