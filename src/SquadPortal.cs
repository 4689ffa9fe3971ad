/*
 * Lets recruited non-player humanoids use world portals by running the native teleport for the
 * local player while SquadPortal.Actor names the recruit. The trigger postfix calls Use for a
 * recruit, which applies a per-body cooldown and then sets Actor around portal.Teleport. While
 * Actor is set, the patches on Player.Message, Humanoid.IsTeleportable and Player.TeleportTo send
 * the local player's part of that call to the recruit: its inventory check, its destination move,
 * and a world notice in place of the player's message.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

internal static class SquadPortal
{
    /// <summary>
    /// Non-null only inside Use's Teleport call; every redirect patch below checks it first.
    /// </summary>
    [System.ThreadStatic] internal static Humanoid Actor;

    internal static void Use(TeleportWorld portal, Humanoid body)
    {
        // Wounds, capture and a still-loading region each hold the body where it is.
        if (!portal || !body || !Player.m_localPlayer
            || BodyHealth.Incapacitated(body) || PrisonerCustody.Held(body)
            || RegionLoadingGuard.Holding(body))
        {
            return;
        }

        var transit = body.GetComponent<DungeonTransit>();
        if (transit && Time.time < transit.Until)
            return; // still riding the previous gate
        var attempt = body.GetComponent<PortalAttempt>();
        if (!attempt)
            attempt = body.gameObject.AddComponent<PortalAttempt>();
        if (Time.time < attempt.Until)
            return;
        // Half-second cooldown per body, so a recruit standing in the trigger does not retry on
        // every contact.
        attempt.Until = Time.time + 0.5f;
        // The previous value is restored in finally, so an exception or a nested Use leaves Actor
        // as it was.
        var previous = Actor;
        try
        {
            Actor = body;
            // The local player is passed because Teleport works on a Player; the patches below
            // divert its checks and its move to body.
            portal.Teleport(Player.m_localPlayer);
        }
        finally
        {
            Actor = previous;
        }
    }
}

public sealed class PortalAttempt : MonoBehaviour
{
    internal float Until;
}

[HarmonyPatch(typeof(Player), nameof(Player.Message))]
internal static class PortalTravellerNotice
{
    static bool Prefix(Player __instance, string __1)
    {
        if (!SquadPortal.Actor || __instance != Player.m_localPlayer)
            return true;
        // The message is localized here and shown as a world notice at the recruit rather than the
        // player's own message.
        Plugin.Instance.WorldNotice(Localization.instance.Localize(__1), SquadPortal.Actor);
        return false;
    }
}

[HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
internal static class RecruitsWorldPortal
{
    /// <summary>
    /// Private field read through reflection to reach the portal this trigger belongs to.
    /// </summary>
    private static readonly FieldInfo Portal = AccessTools.Field(typeof(TeleportWorldTrigger), "m_teleportWorld");

    static void Postfix(TeleportWorldTrigger __instance, Collider __0)
    {
        if (!Plugin.Ready || !Plugin.Strategic || !__0)
            return;
        var body = __0.GetComponentInParent<Humanoid>();
        if (!body || body is Player)
            return;
        var agent = body.GetComponent<SquadAgent>();
        // Only recruited agents travel this way; players keep the native trigger behaviour.
        if (agent?.Recruited != true)
            return;
        SquadPortal.Use(Portal.GetValue(__instance) as TeleportWorld, body);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
internal static class PortalTravellerInventory
{
    static bool Prefix(Humanoid __instance, bool __0, ref bool __result)
    {
        if (!SquadPortal.Actor || __instance != Player.m_localPlayer)
            return true;
        __result = SquadPortal.Actor.IsTeleportable(__0);
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo), typeof(Vector3), typeof(Quaternion), typeof(bool))]
internal static class PortalTravellerDestination
{
    static bool Prefix(Player __instance, Vector3 __0, Quaternion __1, bool __2, ref bool __result)
    {
        if (!SquadPortal.Actor || __instance != Player.m_localPlayer)
            return true;
        __result = SquadPortal.Actor.TeleportTo(__0, __1, __2);
        return false;
    }
}
