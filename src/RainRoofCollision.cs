using System;
using UnityEngine;
using HarmonyLib;

namespace ValheimSquad
{
    // Valheim enables rain particle collision only in the dungeon prefab. Weather Rain and Storm use the
    // same system but `WrapParticles` lacks `WrapSystem`, so the actual rain drops fall through overhangs.
    // Leave all other particles untouched: simulating every leaf, spark, and dirt pulse is far too costly.
    [HarmonyPatch(typeof(EnvMan), "SetParticleArrayEnabled")]
    internal static class RainRoofCollision
    {
        private static readonly int RoofLayers = LayerMask.GetMask("piece", "piece_nonsolid",
            "static_solid", "Default", "Default_small");

        private static bool IsRainDrop(GameObject root, ParticleSystem system, bool collides)
        {
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            string material = renderer && renderer.sharedMaterial ? renderer.sharedMaterial.name : "";
            // Weather's rain drop uses the base shader, not `Particles/AdditiveSoftParticle`. Valheim's
            // particle arrays are per stage, and Rain/Storm's later leaf stages have no `WrapParticles`.
            // Never promote a stray rain-named child of an unrelated prefab.
            if (material == "rain_drop" || material == "rain_drops") return true;
            // Soft rain is promoted only where collision was already enabled. Other soft rain
            // stays untouched.
            if (material == "rain_soft" && collides) return true;
            // Any other named material disqualifies the system. The name check applies only to
            // systems without a material.
            if (!string.IsNullOrEmpty(material)) return false;
            return system.GetComponent<WrapParticles>() &&
                (root.name.Equals("rain", StringComparison.OrdinalIgnoreCase) ||
                 system.name.Equals("rain", StringComparison.OrdinalIgnoreCase));
        }

        private static void Prefix(GameObject[] __0, bool __1)
        {
            // Only enabling is handled. Disabling leaves the collision settings as they are.
            if (!__1 || __0 == null) return;
            foreach (GameObject root in __0)
            {
                if (!root) continue;
                // Passing true includes inactive children, so stages switched on later are already
                // set up.
                foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // The collision module is a struct handle whose setters write through to the
                    // particle system.
                    ParticleSystem.CollisionModule collision = system.collision;
                    if (!IsRainDrop(root, system, collision.enabled)) continue;
                    collision.enabled = true;
                    // Collide on the same layers Valheim uses for leaf/particulate collision, killing
                    // the drop at the covering without allocating or spawning any extra split particles.
                    collision.type = ParticleSystemCollisionType.World;
                    collision.mode = ParticleSystemCollisionMode.Collision3D;
                    collision.quality = ParticleSystemCollisionQuality.High;
                    // The roof layers are ORed in, so layers the system already collided with are
                    // kept.
                    collision.collidesWith = collision.collidesWith.value | RoofLayers;
                    // A lifetime loss of 1 ends the drop on its first hit.
                    collision.lifetimeLoss = 1f;
                }
            }
        }
    }
}
