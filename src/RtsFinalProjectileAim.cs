using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Preserve vanilla's bow/crossbow origin, muzzle flash, and projectile velocity. Apply the RTS
    // camera deviation only after vanilla's shoulder offset so the arrow's path reaches the aimed point.
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class RtsFinalProjectileAim
    {
        /// <summary>
        /// m_character is private, so it is read through reflection.
        /// </summary>
        private static readonly FieldInfo Actor = AccessTools.Field(typeof(Attack), "m_character");
        /// <summary>
        /// As a postfix, __0 already holds vanilla's final spawn point, including the shoulder
        /// offset.
        /// </summary>
        private static void Postfix(Attack __instance, Vector3 __0, ref Vector3 __1)
        {
            Humanoid actor = Actor.GetValue(__instance) as Humanoid;
            RangedCombat ranged = actor ? actor.GetComponent<RangedCombat>() : null;
            // Only camera-controlled units get the replaced direction. All others keep vanilla's
            // aim.
            if (ranged && ranged.Controlled) __1 = ranged.Aim(__0);
        }
    }
}
