/*
 * For player-side characters, replaces the native skill-up effect with the plugin's own notice and
 * hides the native "$msg_skillup" messages. Native handles level-ups reported by the game, and
 * Advanced handles fractional progress that crosses a whole level.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    internal static class SquadSkillLevelEffect
    {
        private static bool Prefix(Player __instance, Skills.SkillType __0, float __1)
        {
            if (!SkillLevelNotices.Enabled(__instance)) return true;
            SkillLevelNotices.Native(__instance, __0, __1);
            // Returning false skips the native effect.
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    internal static class SquadSkillLevelMessage
    {
        private static bool Prefix(Player __instance, string __1)
        {
            // Only skill-up messages for player-side characters are suppressed; every other
            // message passes.
            return !SkillLevelNotices.Enabled(__instance) || __1 == null ||
                !__1.StartsWith("$msg_skillup", System.StringComparison.Ordinal);
        }
    }

    public static class SkillLevelNotices
    {
        public static bool Enabled(Character actor)
        {
            return Plugin.Ready && HumanFactions.PlayerSide(actor);
        }

        public static void Native(Character actor, Skills.SkillType type, float level)
        {
            if (!Enabled(actor)) return;
            string token = "$skill_" + type.ToString().ToLowerInvariant();
            // Magic skills are labeled "Magia". Others are localized from a "$skill_" token, such
            // as "$skill_swords", with the enum name as a fallback.
            string label = MagicSkills.IsMagic(type) ? "Magia" :
                Localization.instance != null ? Localization.instance.Localize(token) : type.ToString();
            Plugin.Instance?.SkillNotice(actor, label, Mathf.FloorToInt(level));
        }

        public static void Advanced(Character actor, string skill, float before, float after)
        {
            // Notifies only when the whole level rises: before 4.9 and after 5.1 gives a notice
            // for level 5.
            if (Mathf.FloorToInt(after) > Mathf.FloorToInt(before) && Enabled(actor))
                Plugin.Instance?.SkillNotice(actor, skill, Mathf.FloorToInt(after));
        }
    }
}
