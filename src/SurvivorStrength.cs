/*
 * Ties carry capacity and encumbrance to a per-individual Strength value and adjusts a few native
 * player routines. Player.GetMaxCarryWeight and companion encumbrance both go through
 * StrengthCapacity.For, which derives a base from Strength through SurvivorRules and lets status
 * effects modify it. Other patches wrap the local player's AutoPickup in an InventoryLease over
 * the auto-pickup flag, make UpdateBiome read the biome sector, and give a local player's death a
 * placeholder hit record when none exists.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimSquad
{
    // One Strength stat governs both manual improvement and encumbrance.
    public static class StrengthCapacity
    {
        public static float For(Character actor)
        {
            Individual individual = Individual.Of(actor);
            individual?.Ensure();
            // An actor with no Individual or no data uses Strength 1. The result is passed to
            // ModifyMaxCarryWeight as both base and ref output, so status effects adjust the
            // Strength-derived value.
            float weight = SurvivorRules.CarryCapacity(individual?.Data?.Strength ?? 1f);
            actor.GetSEMan()?.ModifyMaxCarryWeight(weight, ref weight);
            return weight;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class IndividualCarryCapacity
    {
        private static bool Prefix(Player __instance, ref float __result)
        {
            if (!Plugin.Ready)
            {
                return true;
            }
            // While NativeInventoryBridge.Depth is above zero, the bridge's current actor is
            // measured instead of the player. If that actor is missing, the player is used.
            Humanoid actor = NativeInventoryBridge.Depth > 0
                ? NativeInventoryBridge.Current
                : __instance;
            __result = StrengthCapacity.For(actor ? actor : __instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.IsEncumbered))]
    // Squad companions are encumbered by the same Strength-derived capacity.
    internal static class CompanionCarryCapacity
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            if (!Plugin.Ready || __instance is not Humanoid actor ||
                !CompanionSkills.Of(__instance))
            {
                return;
            }
            // Only companions are overridden, and the comparison is strict: with capacity 300, a
            // weight of 300 is not encumbered but 300.5 is.
            __result = actor.GetInventory().GetTotalWeight() > StrengthCapacity.For(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
    // Temporarily override the local player's auto-pickup setting and restore it afterwards,
    // without permanently changing the saved preference.
    internal static class SurvivorAutoPickup
    {
        private static readonly FieldInfo Enabled =
            AccessTools.Field(typeof(Player), "m_enableAutoPickup");

        private static void Prefix(Player __instance, out InventoryLease<bool> __state)
        {
            __state = null;
            // A null state makes the Finalizer do nothing outside Strategic mode or for non-local
            // players.
            if (!Plugin.Ready || !Plugin.Strategic || __instance != Player.m_localPlayer)
            {
                return;
            }
            // The flag's static getter and setter, plus the value true, are handed to an
            // InventoryLease that the Finalizer disposes.
            __state = new InventoryLease<bool>(
                () => (bool)Enabled.GetValue(null),
                value => Enabled.SetValue(null, value), true);
        }

        private static Exception Finalizer(Exception __exception,
                                           InventoryLease<bool> __state)
        {
            // The Finalizer runs even when AutoPickup throws; returning __exception passes any
            // failure on unchanged.
            __state?.Dispose();
            return __exception;
        }
    }

    // Native UpdateBiome calls GetBiome for the player's point. Prefer the biome sector for
    // that point and fall back to GetBiome when there is none.
    [HarmonyPatch(typeof(Player), "UpdateBiome")]
    internal static class SurvivorBiomeConsistency
    {
        public static Heightmap.Biome Query(WorldGenerator generator, Vector3 position)
        {
            if (!Plugin.Ready)
            {
                return generator.GetBiome(position);
            }
            // The sector's biome wins, and GetBiome answers only when the point has no sector.
            BiomeSector sector = generator.GetBiomeSector(position, false);
            return sector != null ? sector.Biome : generator.GetBiome(position);
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // The instance call GetBiome(Vector3) becomes a static call to Query. The stack
            // already holds the generator and then the position, which match Query's two
            // parameters.
            MethodInfo legacy = AccessTools.Method(typeof(WorldGenerator),
                nameof(WorldGenerator.GetBiome), new[] { typeof(Vector3) });
            MethodInfo replacement = AccessTools.Method(typeof(SurvivorBiomeConsistency),
                nameof(Query));
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(legacy))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
                yield return instruction;
            }
            // Anything other than exactly one replaced call aborts patching, so a changed
            // UpdateBiome fails loudly instead of running half-patched.
            if (count != 1)
            {
                throw new InvalidOperationException(
                    "Player.UpdateBiome mudou; revisar consulta de bioma.");
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class SupplyPassiveDeathContext
    {
        private static readonly System.Reflection.FieldInfo LastHit =
            AccessTools.Field(typeof(Character), "m_lastHit");

        // A local death without a recorded hit gets an empty, undefined hit context so later
        // readers of m_lastHit always find one.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance)
        {
            // A hit that is already recorded is left as it is; this Prefix runs first among
            // OnDeath prefixes.
            if (!Plugin.Ready || __instance != Player.m_localPlayer ||
                LastHit.GetValue(__instance) != null)
            {
                return;
            }
            LastHit.SetValue(__instance, new HitData
            {
                m_hitType = global::HitData.HitType.Undefined,
            });
        }
    }
}
