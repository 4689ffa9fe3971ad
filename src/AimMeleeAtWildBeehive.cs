/*
 * Points a melee swing at a nearby wild beehive by overriding the attack's height and offset for
 * one DoMeleeAttack call. The prefix picks the hive collider, using the plugin's survivor hive for
 * the local player and the SquadAgent's hive for everyone else, and saves the old values in the
 * Harmony state tuple. The finalizer writes those values back afterwards, even when the attack
 * throws.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
internal static class AimMeleeAtWildBeehive
{
    private static void Prefix(Humanoid ___m_character, ref float ___m_attackHeight, ref float ___m_attackOffset, out (bool Changed, float Height, float Offset) __state)
    {
        __state = default;
        if (!Plugin.Ready || !Plugin.Strategic || !___m_character)
            return;
        Collider hive = ___m_character == Player.m_localPlayer ? Plugin.Instance?.SurvivorHiveCollider : ___m_character.GetComponent<SquadAgent>()?.HiveCollider;
        if (!hive)
            return;
        Transform origin = ___m_character.transform;
        Vector3 local = hive.bounds.center - origin.position;
        // Squared distance above 9 means more than 3 units away, so a hive 4 units off (16) leaves
        // the normal swing alone.
        if (local.sqrMagnitude > 9f)
            return;
        __state = (true, ___m_attackHeight, ___m_attackOffset);
        ___m_attackHeight = local.y;
        ___m_attackOffset = 0f;
    }

    private static Exception Finalizer(Exception __exception, ref float ___m_attackHeight, ref float ___m_attackOffset, (bool Changed, float Height, float Offset) __state)
    {
        if (__state.Changed)
        {
            ___m_attackHeight = __state.Height;
            ___m_attackOffset = __state.Offset;
        }
        return __exception;
    }
}
