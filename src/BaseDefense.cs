/*
 * Harmony postfixes connect FactionBases to the game. When ZNetScene wakes, its registry is
 * registered. A successful container interaction is reported as a crime. Console commands spawn
 * occupied test bases, place them at the strategic-view focus when Plugin.Strategic is set and at
 * the local player otherwise, and print the message that FactionBases.Start returns.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class BaseRegistryPrefab
    {
        private static void Postfix(ZNetScene __instance)
        {
            FactionBases.RegisterRegistry(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class BaseChestWitness
    {
        /// <summary>
        /// __0 is the interacting Humanoid, __1 the method's bool argument and __result whether
        /// Interact succeeded. A crime with the value 5 is reported only when the plugin is ready,
        /// __1 is false and the interaction succeeded.
        /// </summary>
        private static void Postfix(Container __instance, Humanoid __0, bool __1, bool __result)
        {
            if (Plugin.Ready && !__1 && __result) FactionBases.Crime(__0, __instance.gameObject, 5);
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class BaseOccupationCommand
    {
        /// <summary>
        /// Commands are created only on the first postfix call, so later InitTerminal runs do not
        /// construct them again.
        /// </summary>
        private static bool registered;
        private static void Postfix()
        {
            if (registered) return;
            registered = true;
            new Terminal.ConsoleCommand("squad_base_forte", "Cria um forte ocupado pelos Andarilhos no foco da câmera", args => SpawnAndarilhos(args, "forte"));
            new Terminal.ConsoleCommand("squad_base_salao", "Cria um salão ocupado pelos Andarilhos no foco da câmera", args => SpawnAndarilhos(args, "salao"));
            new Terminal.ConsoleCommand("squad_base_faccao", "squad_base_faccao forte|torre|salao [facção 1-10] — base ocupada de teste; listar mostra o total", args =>
            {
                if (!Plugin.Ready || !ZNetScene.instance || !Plugin.HumanPrefab) { args.Context.AddString("Entre em um mundo singleplayer."); return; }
                // "listar" and "remover" are matched before the argument check, so they are never
                // treated as a base model.
                if (args.Args.Length == 2 && args.Args[1] == "listar") { args.Context.AddString(FactionBases.Summary()); return; }
                if (args.Args.Length == 2 && args.Args[1] == "remover") { args.Context.AddString(FactionBases.RemoveTest(Plugin.Strategic ? Plugin.Instance.ViewFocus : Player.m_localPlayer.transform.position)); return; }
                int faction = 1;
                // With three arguments the third must parse as a faction that is Active and not
                // Minor. That leaves exactly 1, 2, 4, 5, 7, 9 and 10, the list the usage text
                // prints. Two arguments keep faction 1.
                if (args.Args.Length < 2 || args.Args.Length > 3 || args.Args.Length == 3 && (!int.TryParse(args.Args[2], out faction) || !FactionRules.Active(faction) || FactionRules.Minor(faction)))
                    args.Context.AddString("Uso: squad_base_faccao forte|torre|salao [1,2,4,5,7,9,10]");
                else { Vector3 p = Plugin.Strategic ? Plugin.Instance.ViewFocus : Player.m_localPlayer.transform.position; FactionBases.Start(args.Args[1], p, 0f, faction, true, out string msg); args.Context.AddString(msg); }
            });
        }
        /// <summary>
        /// Backs both the forte and salao commands. It always spawns faction 1 and, unlike
        /// squad_base_faccao, also requires a local player before reading its position.
        /// </summary>
        private static void SpawnAndarilhos(Terminal.ConsoleEventArgs args, string model)
        {
            if (!Plugin.Ready || !ZNetScene.instance || !Plugin.HumanPrefab || !Player.m_localPlayer) { args.Context.AddString("Entre em um mundo singleplayer."); return; }
            Vector3 p = Plugin.Strategic ? Plugin.Instance.ViewFocus : Player.m_localPlayer.transform.position;
            FactionBases.Start(model, p, 0f, 1, true, out string msg);
            args.Context.AddString(msg);
        }
    }
}
