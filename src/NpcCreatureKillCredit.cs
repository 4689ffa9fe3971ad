using HarmonyLib;

namespace ValheimSquad;

/// <summary>
/// When a creature loses health, its owner records whether the attacker was an
/// unrecruited squad agent, before the native drop resolver runs.
/// </summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class NpcCreatureKillCredit
{
    static void Prefix(Character __instance, out float __state)
    {
        // Health before damage, so the Postfix acts only on hits that actually lowered health.
        __state = __instance.GetHealth();
    }

    static void Postfix(Character __instance, HitData __0, float __state)
    {
        if (!Plugin.Ready || __0 == null || __instance.IsBoss() ||
            __instance is Player ||
            __instance.GetComponent<SquadAgent>() ||
            __instance.GetHealth() >= __state) return;

        var attacker = __0.GetAttacker();
        if (!attacker) return;

        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;

        var npc = attacker.GetComponent<SquadAgent>();
        // Every damaging hit overwrites the flag, so the last attacker decides. A recruited member
        // or any non-squad attacker clears it. Only the owner writes.
        view.GetZDO().Set("vs_no_npc_kill_loot",
            npc != null && !npc.Recruited);
    }
}
