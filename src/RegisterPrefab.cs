using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Lets the plugin build its prefab once ZNetScene wakes.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterPrefab
    {
        /// <summary>
        /// Runs after the scene's own Awake. Nothing happens while the plugin instance is null.
        /// </summary>
        static void Postfix(ZNetScene __instance)
        {
            Plugin.Instance?.BuildPrefab(__instance);
        }
    }

    // Positions the strategy camera after the game's own camera update.
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class CameraPatch
    {
        static void Postfix(GameCamera __instance)
        {
            // Running after the game's LateUpdate lets the strategy camera override the game's
            // placement.
            Plugin.Instance?.CameraTick(__instance);
        }
    }

    // Keeps the cursor free and visible while strategic.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class CursorPatch
    {
        static bool Prefix()
        {
            // Returning true runs the game's mouse capture. Returning false skips it while
            // strategic and ready.
            if (!Plugin.Strategic || !Plugin.Ready) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }

    // Skips the player controller's movement input while strategic.
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class InputPatch
    {
        /// <summary>
        /// The original FixedUpdate is skipped only when strategic and ready are both true.
        /// </summary>
        static bool Prefix() => !Plugin.Strategic || !Plugin.Ready;
    }

    // Skips the player controller's look input while strategic.
    [HarmonyPatch(typeof(PlayerController), "LateUpdate")]
    internal static class LookPatch
    {
        static bool Prefix() => !Plugin.Strategic || !Plugin.Ready;
    }
}
