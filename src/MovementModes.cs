/*
 * Cycles movement modes and gives their Portuguese labels. It also computes an actor's advance
 * speed from its Run skill, hunger and body state, and scales sprint stamina drain for players and
 * companions.
 */
using HarmonyLib;
using System.Reflection;

namespace ValheimSquad;

public static class MovementModes
{
    /// <summary>
    /// Toggles between Sprint and Normal, so Walk goes to Sprint.
    /// </summary>
    public static MovementMode Next(MovementMode mode) => mode == MovementMode.Sprint ? MovementMode.Normal : MovementMode.Sprint;
    public static MovementMode ToggleWalk(MovementMode mode) => mode == MovementMode.Walk ? MovementMode.Normal : MovementMode.Walk;
    public static string Label(MovementMode mode) => mode switch { MovementMode.Normal => "Normal", MovementMode.Walk => "Caminhar", _ => "Corrida" };
}

public static class MovementProgression
{
    /// <summary>
    /// Players use their native Run skill, others use companion skills, and an actor with neither
    /// counts as level 0.
    /// </summary>
    public static float Level(Character actor) => actor is Player player ? player.GetSkillLevel(Skills.SkillType.Run) : CompanionSkills.Of(actor)?.Level(Skills.SkillType.Run) ?? 0f;
    public static float AdvanceSpeed(Character actor)
    {
        if (!actor) return 0;
        var value = SurvivorRules.AdvanceSpeed(Level(actor));
        var body = BodyHealth.Of(actor);
        value *= HumanHunger.Factor(actor);
        // With LegFactor 0.5 and a passenger, the speed becomes value × 0.5 × 0.6, which is 0.3 of
        // the base.
        return body ? value * body.State.LegFactor * (body.Passenger ? 0.6f : 1) : value;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
internal static class SustainableSprint
{
    private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(SEMan), "m_character");
    private static void Postfix(SEMan __instance, ref float __1)
    {
        if (!Plugin.Ready) return;
        var actor = CharacterField.GetValue(__instance) as Character;
        // In strategic mode, actors on the player's side sprint without any stamina drain.
        if (actor && Plugin.Strategic && HumanFactions.PlayerSide(actor)) { __1 = 0; return; }
        // Otherwise players and companions pay 25% less, so a drain of 10 becomes 7.5.
        if (actor is Player || CompanionSkills.Of(actor)) __1 *= 0.75f;
    }
}
