/*
 * Harmony patches tie prison beds to engine lifecycles. A prefix on ZNetScene.Destroy detaches a
 * prisoner from a bed object that is about to be destroyed. Postfixes on ZNetScene.Awake and on
 * ObjectDB Awake and CopyOtherDB register the prison furniture.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(ZNetScene), "Destroy", new System.Type[] { typeof(GameObject) })]
    internal static class DestroyPrisonReleasesOccupant
    {
        private static void Prefix(GameObject __0)
        {
            if (!Plugin.Ready || !__0) return;
            PrisonBed bed = __0.GetComponent<PrisonBed>();
            ZNetView view = __0.GetComponent<ZNetView>();
            // Only the owner of the bed's ZDO edits the prisoner link.
            if (!bed || !view || !view.IsValid() || !view.IsOwner()) return;
            ZDOID bedId = view.GetZDO().m_uid;
            ZDOID whoseId = view.GetZDO().GetZDOID("vs_prisoner");
            BodyHealth occupant = bed.Occupant();
            // A loaded occupant goes through PrisonerCustody.Release. Otherwise, the prisoner's
            // ZDO is edited directly, but only while its anchor still names this bed.
            if (occupant) PrisonerCustody.Release(occupant.Body, null, false);
            else
            {
                ZDO body = ZDOMan.instance.GetZDO(whoseId);
                if (body != null && body.GetZDOID("vs_prison_anchor") == bedId)
                {
                    body.Set("vs_prison_anchor", ZDOID.None);
                    body.Set("vs_prison_released_from", bedId);
                }
            }
            // The bed's prisoner link is cleared in both branches before the object is gone.
            view.GetZDO().Set("vs_prisoner", ZDOID.None);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterPrisonFurniture
    {
        private static void Postfix(ZNetScene __instance) { PrisonFurniture.Register(__instance); }
    }

    [HarmonyPatch]
    internal static class RegisterPrisonFurnitureDatabase
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        private static void Postfix()
        {
            // Plugin.Awake runs before Valheim's ZNetScene object is created. Re-applying the
            // authoritative registry once that singleton exists covers its Awake and DB rebuilds.
            if (ZNetScene.instance) PrisonFurniture.Register(ZNetScene.instance);
        }
    }
}
