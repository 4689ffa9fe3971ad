/*
 * Characters with CompanionSkills report their own level as the skill factor: level 45 gives 0.45
 * and levels over 100 clamp to 1; other characters keep the game's value.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Character),nameof(Character.GetSkillFactor))]
static class NpcCombatSkill
{
    static void Postfix(Character __instance,Skills.SkillType __0,ref float __result)
    {
        var skills=CompanionSkills.Of(__instance);
        if(skills)__result=Mathf.Clamp01(skills.Level(__0)/100);
    }
}
