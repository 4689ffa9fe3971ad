/*
 * Removes Dvergr wood doors whose network data marks them as restored with the "torre" model and a
 * non-empty base. The Awake patch attaches a RetiredTowerDoor. That component waits until the
 * plugin is ready, then in single-player claims ownership and destroys the networked object.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(Door), "Awake")]
    static class RemoveRetiredTowerDoor
    {
        static void Postfix(Door __instance)
        {
            if (!__instance.name.StartsWith("piece_dvergr_wood_door", StringComparison.OrdinalIgnoreCase)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid()
                && view.GetZDO().GetString("vs_restored_model", "") == "torre"
                && view.GetZDO().GetString("vs_restored_base", "") != "")
                __instance.gameObject.AddComponent<RetiredTowerDoor>();
        }
    }

    public sealed class RetiredTowerDoor : MonoBehaviour
    {
        IEnumerator Start()
        {
            var view = GetComponent<ZNetView>();
            while (view && view.IsValid() && !Plugin.Ready) yield return null;
            if (view && view.IsValid() && ZNetScene.instance && ZNet.IsSinglePlayer)
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                if (view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
            }
            // This also runs when the view became invalid or ownership was refused, so the helper
            // component does not stay behind.
            if (this) Destroy(this);
        }
    }
}
