/*
 * Adds a console command that restores every faction's starting reputation through
 * HumanFactions.ResetDefaults, and refuses until a world is loaded.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class ReputationResetCommand
    {
        static bool registered;

        static void Postfix()
        {
            // InitTerminal can run more than once, and the flag keeps the command from being
            // created twice.
            if (registered) return;
            registered = true;
            new Terminal.ConsoleCommand("squad_reputacao_reset",
                "Restaura as reputações iniciais de todas as facções no mundo atual", (Terminal.ConsoleEventArgs args) =>
                {
                if (!Plugin.Ready || !ZoneSystem.instance) { args.Context.AddString("Entre em um mundo singleplayer."); return; }
                HumanFactions.ResetDefaults();
                args.Context.AddString("Reputações restauradas aos valores iniciais: facções neutras 0; " +
                    "Os Traidores do Corvo, Legião da Chama Esmeralda e Vanguarda da Coroa Quebrada −60.");
            });
        }
    }
}
