/*
 * Unifies the mod's Athletics and Defense attributes with Valheim's native Run and Blocking
 * skills. Migrate copies the higher value of each pair into the mod data once, marked by
 * UnifiedRevision. Afterwards, the GetSkillLevel postfix makes native reads of those skills return
 * the mod value, adjusted by posture, hunger and status effects. The RaiseSkill prefix hands the
 * local player's practice to CombatLearning.Scale instead of native progression.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class UnifiedSkillRules
    {
        /// <summary>
        /// Takes the larger value, clamped to 1–100. For example, mod 30 and native 45 give 45, and
        /// 0 and 0 give 1.
        /// </summary>
        public static float Merge(float mod, float native) => Math.Max(1f, Math.Min(100f, Math.Max(mod, native)));
    }

    /// <summary>Athletics is always native Run; Defense is always native Block.</summary>
    public static class UnifiedSkills
    {
        static readonly MethodInfo Skill = AccessTools.Method(typeof(Skills), "GetSkill");

        public static bool Merged(Skills.SkillType type) => type == Skills.SkillType.Run || type == Skills.SkillType.Blocking;

        public static void Migrate(Individual individual, Character actor)
        {
            Attributes data = individual.Data;
            // Returns early once revision 1 is recorded, so the merge runs only once per
            // individual.
            if (data == null || data.UnifiedRevision >= 1) return;
            Skills native = (actor as Player)?.GetSkills() ?? CompanionSkills.Of(actor)?.Native;
            if (!native) return;
            float native_running = ((Skills.Skill)Skill.Invoke(native, new object[] { Skills.SkillType.Run })).m_level;
            float native_block = ((Skills.Skill)Skill.Invoke(native, new object[] { Skills.SkillType.Blocking })).m_level;
            data.Athletics = UnifiedSkillRules.Merge(data.Athletics, native_running);
            data.Defense = UnifiedSkillRules.Merge(data.Defense, native_block);
            data.UnifiedRevision = 1;
            individual.Save();
        }

        public static bool Level(Character actor, Skills.SkillType type, out float level)
        {
            level = 0f;
            if (!Plugin.Ready || !Merged(type) || !CombatLearning.Human(actor)) return false;
            Individual individual = Individual.Of(actor);
            individual?.Ensure();
            Attributes data = individual?.Data;
            if (data == null) return false;
            level = type == Skills.SkillType.Run ? data.Athletics : data.Defense;
            // Only the Defense path is scaled by posture and hunger.
            if (type == Skills.SkillType.Blocking) level = CombatPosture.DefenseLevel(actor, level) * HumanHunger.Factor(actor);
            actor.GetSEMan()?.ModifySkillLevel(type, ref level);
            // Status-effect modifiers are applied before the final clamp to 0–100.
            level = Mathf.Clamp(level, 0f, 100f);
            return true;
        }
    }

    // Every native consumer reads the effective shared progression, not a stale Skills value.
    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    static class UnifiedNativeSkillLevel
    {
        static void Postfix(Skills __instance, Skills.SkillType __0, ref float __result)
        {
            if (UnifiedSkills.Level(__instance.GetComponent<Character>(), __0, out float level)) __result = level;
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    static class UnifiedDirectPlayerPractice
    {
        static bool Prefix(Skills __instance, Skills.SkillType __0, float __1)
        {
            Player player = __instance.GetComponent<Player>();
            if (!Plugin.Ready || player != Player.m_localPlayer || !player || !UnifiedSkills.Merged(__0)) return true;
            CombatLearning.Scale(player, __0, ref __1);
            // Returning false means native RaiseSkill never advances Run or Blocking for the local
            // player.
            return false;
        }
    }
}
