/*
 * Companion humanoids (non-player Humanoids that carry a SquadAgent) get body armor worked out the
 * way a player's is. A postfix on GetBodyArmor replaces its result with the sum of the companion's
 * four armor slots. A transpiler on RPC_Damage swaps its IsPlayer test for UsesNativeArmor, so
 * these companions also take the player armor branch during damage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValheimSquad;

public static class CompanionArmor
{
    /// <summary>
    /// Read by reflection each time Equipped runs; a slot holding no ItemData adds nothing.
    /// </summary>
    private static readonly FieldInfo[] Slots =
    {
        AccessTools.Field(typeof(Humanoid), "m_chestItem"),
        AccessTools.Field(typeof(Humanoid), "m_legItem"),
        AccessTools.Field(typeof(Humanoid), "m_helmetItem"),
        AccessTools.Field(typeof(Humanoid), "m_shoulderItem")
    };

    public static bool Applies(Character actor)
    {
        return Plugin.Ready && actor && !(actor is Player) && actor is Humanoid &&
               actor.GetComponent<SquadAgent>();
    }

    public static bool UsesNativeArmor(Character actor)
    {
        return actor.IsPlayer() || Applies(actor);
    }

    /// <summary>
    /// Example: chest armor 10 and legs 8, with helmet and shoulders empty, gives 18 before
    /// ApplyArmorMods lets status effects adjust it.
    /// </summary>
    public static float Equipped(Humanoid actor)
    {
        var total = 0f;

        foreach (var slot in Slots)
        {
            if (slot.GetValue(actor) is ItemDrop.ItemData item) total += item.GetArmor();
        }

        actor.GetSEMan()?.ApplyArmorMods(ref total);
        return total;
    }
}

[HarmonyPatch(typeof(Character), "GetBodyArmor")]
internal static class CompanionEquipmentProtection
{
    private static void Postfix(Character __instance, ref float __result)
    {
        if (CompanionArmor.Applies(__instance))
            __result = CompanionArmor.Equipped((Humanoid)__instance);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class CompanionNativeArmorPath
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var source = new List<CodeInstruction>(instructions);
        var playerTest = AccessTools.Method(typeof(Character), "IsPlayer");
        var getArmor = AccessTools.Method(typeof(Character), "GetBodyArmor");
        var replacements = 0;

        // Looks for an IsPlayer call followed three instructions later by a GetBodyArmor call. The
        // Character already on the stack becomes the argument of the static UsesNativeArmor, so
        // the opcode must become a plain call.
        for (var i = 0; i + 3 < source.Count; i++)
        {
            if (!source[i].Calls(playerTest) || !source[i + 3].Calls(getArmor)) continue;

            source[i].opcode = System.Reflection.Emit.OpCodes.Call;
            source[i].operand = AccessTools.Method(typeof(CompanionArmor),
                nameof(CompanionArmor.UsesNativeArmor));
            replacements++;
        }

        // Zero or several matches mean the game method no longer has the expected shape, so
        // patching stops with an exception instead of rewriting the wrong test.
        if (replacements != 1)
            throw new InvalidOperationException(
                "Fluxo nativo de armadura mudou; adaptação de NPCs cancelada.");

        return source;
    }
}
