/*
 * Holds the survivor stat formulas and replaces native death skill loss. A transpiler swaps both
 * the Skills.OnDeath and Skills.Clear calls inside Player.OnDeath for SurvivorSkillLoss entries.
 * Other characters, or a plugin that is not ready, still get the native calls. The local player
 * loses the configured percentage of mod attributes and native skills, but only on a hard death.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class SurvivorRules
    {
        public const float SprintDrainScale = 0.75f;
        /// <summary>
        /// Strength is clamped to 1–100 and maps linearly to 200–400. For example, strength 50.5
        /// gives 200 + 49.5 × 200 / 99 = 300.
        /// </summary>
        public static float CarryCapacity(float strength) => 200f + (Math.Max(1f, Math.Min(100f, strength)) - 1f) * 200f / 99f;
        /// <summary>
        /// Toughness 1 gives 5 and toughness 100 gives 123.75, so Health spans 30 to 148.75.
        /// </summary>
        public static float HealthBonus(float toughness) => 5f + (Math.Max(1f, Math.Min(100f, toughness)) - 1f) / 99f * 118.75f;
        /// <summary>
        /// The bonus is 0 at athletics 1 and 100 at athletics 100, so Stamina spans 50 to 150.
        /// </summary>
        public static float StaminaBonus(float athletics) => (Math.Max(1f, Math.Min(100f, athletics)) - 1f) * 100f / 99f;
        public static float Health(float toughness) => 25f + HealthBonus(toughness);
        public static float Stamina(float athletics) => 50f + StaminaBonus(athletics);
        /// <summary>
        /// The level, clamped to 0–100, adds up to 25 percent; for example, level 40 gives 1.1.
        /// </summary>
        public static float RunFactor(float level) => 1f + Math.Max(0f, Math.Min(100f, level)) * 0.0025f;
        public static float NormalFactor(float level) => RunFactor(level);
        /// <summary>
        /// Ranges from 5 at level 0 to 8.5 at level 100.
        /// </summary>
        public static float AdvanceSpeed(float athletics) => 5f + Math.Max(0f, Math.Min(100f, athletics)) * 0.035f;
        /// <summary>
        /// Cost falls by 0.5 percent per level, down to half at level 100.
        /// </summary>
        public static float RunCostFactor(float level) => 1f - Math.Max(0f, Math.Min(100f, level)) * 0.005f;
        // Keeps the current share of the new maximum without spending or granting hidden stamina.
        public static float Rebase(float current, float oldMaximum, float maximum) => oldMaximum <= 0f ? maximum : Math.Max(0f, Math.Min(1f, current / oldMaximum)) * maximum;
    }

    internal static class SurvivorSkillLoss
    {
        static ConfigEntry<float> loss;
        static readonly MethodInfo HardDeath = AccessTools.Method(typeof(Player), "HardDeath");
        public static void Configure(ConfigFile config) => loss = config.Bind("Death", "SurvivorSkillLossPercent", 50f,
            new ConfigDescription("Percentage of native skills and mod attributes lost on the initial survivor's permanent death. Replaces native skill loss; preserves native repeated-death protection. 0 disables loss.", new AcceptableValueRange<float>(0f, 100f)));

        public static void NativePenalty(Skills skills) => Apply(skills, false);

        public static void ClearPenalty(Skills skills) => Apply(skills, true);

        static void Apply(Skills skills, bool nativeClear)
        {
            Player player = skills.GetComponent<Player>();
            // Other players, or any player before the plugin is ready, keep native behaviour:
            // Clear for the purge path, OnDeath otherwise.
            if (!Plugin.Ready || !player || player != Player.m_localPlayer)
            {
                if (nativeClear) skills.Clear();
                else skills.OnDeath();
                return;
            }
            // When HardDeath returns false, or the setting is 0 percent, nothing is lost.
            if (!(bool)HardDeath.Invoke(player, null) || loss.Value <= 0f) return;
            Individual individual = Individual.Of(player);
            individual?.Ensure();
            MagicSkills.Level(player);
            Attributes data = individual?.Data;
            if (data != null)
            {
                data.Strength = DeathSkillRules.Remaining(data.Strength, loss.Value);
                data.Athletics = DeathSkillRules.Remaining(data.Athletics, loss.Value);
                data.Toughness = DeathSkillRules.Remaining(data.Toughness, loss.Value);
                data.Combat = DeathSkillRules.Remaining(data.Combat, loss.Value);
                data.Defense = DeathSkillRules.Remaining(data.Defense, loss.Value);
                individual.Save();
            }
            // Every native skill is also reduced, and its partial progress toward the next level
            // is discarded.
            foreach (Skills.Skill skill in skills.GetSkillList()) { skill.m_level = DeathSkillRules.Remaining(skill.m_level, loss.Value); skill.m_accumulator = 0f; }
            Plugin.Instance.LoggerForDeathPenalty(loss.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class ReplaceSurvivorSkillPenalty
    {
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var normal = AccessTools.Method(typeof(Skills), nameof(Skills.OnDeath));
            var clear = AccessTools.Method(typeof(Skills), nameof(Skills.Clear));
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(normal) || instruction.Calls(clear))
                {
                    bool purge = instruction.Calls(clear);
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    // Each call site gets the replacement that matches the method it called, so
                    // the Clear and OnDeath paths stay distinct.
                    instruction.operand = AccessTools.Method(typeof(SurvivorSkillLoss), purge ? nameof(SurvivorSkillLoss.ClearPenalty) : nameof(SurvivorSkillLoss.NativePenalty));
                    replaced++;
                }
                yield return instruction;
            }
            // Throws during patching unless exactly two calls were replaced, so a changed OnDeath
            // body fails loudly instead of being patched partly.
            if (replaced != 2) throw new InvalidOperationException("Player.OnDeath mudou: os dois caminhos nativos de penalidade precisam ser revisados.");
        }
    }
}
