/*
 * Provides a generic nearest-candidate picker and a squad_spawn console command, registered once.
 * The command checks world state and arguments, places one to ten agents on a ring around the
 * camera focus or the player, snaps each to dry loaded terrain, and joins them into a fresh world
 * group.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    public static class TargetChoice
    {
        /// <summary>
        /// Returns null when nothing is eligible. On ties the earlier candidate is kept, because
        /// only a strictly smaller distance replaces it.
        /// </summary>
        public static T Closest<T>(IEnumerable<T> candidates, Func<T, bool> eligible, Func<T, float> distance) where T : class
        {
            T closest = null; float best = float.MaxValue;
            foreach (T candidate in candidates) if (eligible(candidate)) { float d = distance(candidate); if (d < best) { closest = candidate; best = d; } }
            return closest;
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class TestSpawnCommand
    {
        /// <summary>
        /// The postfix may run on each InitTerminal call, so this flag keeps the command to a
        /// single registration.
        /// </summary>
        static bool registered;
        static void Postfix()
        {
            if (registered) return;
            new Terminal.ConsoleCommand("squad_spawn", "squad_spawn neutro|inimigo [1-10] — NPCs de teste perto da câmera", Run);
            registered = true;
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            if (!Plugin.Ready || !Player.m_localPlayer || !ZNetScene.instance || !Plugin.HumanPrefab) { args.Context.AddString("Entre em um mundo singleplayer antes de usar o comando."); return; }
            if (args.Args.Length < 2 || args.Args.Length > 3 || args.Args[1] != "neutro" && args.Args[1] != "inimigo") { args.Context.AddString("Uso: squad_spawn neutro|inimigo [1-10]"); return; }
            int count = 1;
            // Without a third argument the count stays 1. A parse failure or a value outside 1–10
            // rejects the command.
            if (args.Args.Length == 3 && (!int.TryParse(args.Args[2], out count) || count < 1 || count > 10)) { args.Context.AddString("Escolha uma quantidade entre 1 e 10."); return; }
            bool enemy = args.Args[1] == "inimigo";
            Vector3 origin = Plugin.Strategic ? Plugin.Instance.ViewFocus : Player.m_localPlayer.transform.position;
            string worldGroup = Guid.NewGuid().ToString("N"); int created = 0; Vector3 leader = origin;
            for (int i = 0; i < count; i++)
            {
                // Points are spread evenly on a circle: 6 m for neutral agents, 18 m for hostile
                // ones. For example, a count of 4 gives angles of 0, 90, 180 and 270 degrees.
                Vector3 point = origin + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * (enemy ? 18 : 6);
                // Points below water level plus 0.5 m, or without a loaded heightmap, are skipped,
                // so created can end up below count.
                if (!Physics.Raycast(point + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 250f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
                    || hit.point.y < ZoneSystem.instance.m_waterLevel + .5f || !Heightmap.FindHeightmap(hit.point)) continue;
                point = hit.point + Vector3.up * .2f;
                SquadAgent agent = UnityEngine.Object.Instantiate(Plugin.HumanPrefab, point, Quaternion.identity).GetComponent<SquadAgent>();
                agent.Initialize(enemy, 0, -1, -1, 0);
                // The first placed agent fixes the leader position. created - 1 gives each agent a
                // gap-free index, even when points are skipped.
                if (created++ == 0) leader = point;
                agent.AssignWorldGroup(worldGroup, created - 1, leader);
            }
            args.Context.AddString(created + " NPC(s) " + (enemy ? "hostis" : "neutros") + " criado(s)." + (created < count ? " Alguns pontos não tinham solo seco carregado." : ""));
        }
    }
}
