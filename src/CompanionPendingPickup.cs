/*
 * Takes over ItemDrop's repeated pickup check when the requester is not a player. A companion with
 * a SquadAgent completes the pickup through Humanoid.Pickup, any other requester has the pickup
 * cancelled, and players keep the native code.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

/// <summary>Conclui a coleta pendente de itens solicitada por companheiros.</summary>
[HarmonyPatch(typeof(ItemDrop), "PickupUpdate")]
internal static class CompanionPendingPickup
{
    private static readonly System.Reflection.FieldInfo Requester =
        AccessTools.Field(typeof(ItemDrop), "m_pickupRequester");

    private static readonly System.Reflection.MethodInfo Save =
        AccessTools.Method(typeof(ItemDrop), "Save");

    private static bool Prefix(ItemDrop __instance)
    {
        var requester = Requester.GetValue(__instance) as Character;
        if (requester is Player && requester) return true;

        // A requester that is gone, dead or has no SquadAgent stops the repeating PickupUpdate
        // invoke.
        if (!requester || requester is not Humanoid body ||
                !body.GetComponent<SquadAgent>() || body.IsDead())
        {
            __instance.CancelInvoke("PickupUpdate");
            return false;
        }

        var view = __instance.GetComponent<ZNetView>();
        // If the item can't be picked up yet, this pass is skipped and the invoke keeps running so
        // it tries again.
        if (!view || !view.IsValid() || !__instance.CanPickup()) return false;

        __instance.CancelInvoke("PickupUpdate");
        // Load refreshes the item from its ZDO before the pickup, and the later Save runs only if
        // the drop still exists.
        __instance.Load();
        Pickup(body, __instance.gameObject);

        // Grava o estado do que restou do item após a coleta.
        if (__instance && view && view.IsValid()) Save.Invoke(__instance, null);
        return false;

        static void Pickup(Humanoid requester, GameObject item)
        {
            requester.Pickup(item, true, true);
        }
    }
}
