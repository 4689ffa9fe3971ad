using HarmonyLib;
using UnityEngine;

namespace ValheimSquad;

[HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Vector3), typeof(float) })]
static class DeleteCompanionDeathPin
{
    static bool Prefix(Minimap __instance, Vector3 __0, float __1, ref bool __result)
    {
        // When the companion pin is handled, the result is true and the native removal is skipped.
        // Otherwise the native path removes the pin.
        if (!Plugin.Instance || !Plugin.Instance.RemoveCompanionPin(__instance, __0, __1)) return true;
        // EN: ButtonVisibility.DeleteOnly exposes native Remove, which consumes the click before InteractedWith.
        //     Delete only the remembered companion pin; every real player pin continues through the native path.
        // PT-BR: DeleteOnly expõe Remove nativo e consome o clique antes de InteractedWith. Exclui apenas o pin do companheiro.
        __result = true; return false;
    }
}
