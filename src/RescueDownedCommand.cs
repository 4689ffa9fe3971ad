/*
 * Adds a console command that gathers downed test humans near the local player. It scans every
 * VS_Human object and parses the health JSON stored on each one. Those marked Down are placed in a
 * grid beside the player, five per row. A loaded body moves through BodyHealth.RescuePosition. An
 * unloaded object is taken over by this session and its stored position rewritten. A downed local
 * player is moved onto the origin too, and the count is reported.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Test helper: moves incapacitated humans next to the survivor without touching their health state.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class RescueDownedCommand
    {
        static bool registered;
        static void Postfix()
        {
            if (registered) return;
            registered = true;
            new Terminal.ConsoleCommand("squad_resgatar_caidos",
                "Traz humanos incapacitados de teste para perto do sobrevivente, preservando ferimentos.", Run);
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Ready || !player || !ZoneSystem.instance || ZDOMan.instance == null)
            { args.Context.AddString("Entre no mundo singleplayer."); return; }
            Vector3 origin = player.transform.position;
            float ground;
            if (!Heightmap.FindHeightmap(origin) || !ZoneSystem.instance.GetGroundHeight(origin, out ground))
            { args.Context.AddString("Solo ainda não carregado perto do sobrevivente."); return; }
            // Targets sit 0.3 units above the ground.
            origin.y = ground + 0.3f;

            var found = new List<ZDO>();
            int cursor = 0;
            // The iterative scan returns false until it has covered every object, so the empty
            // loop repeats it to completion.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VS_Human", found, ref cursor)) { }
            int moved = 0;
            foreach (ZDO zdo in found)
            {
                if (!zdo.IsValid()) continue;
                string json = zdo.GetString("vs_body_health_v1", "");
                if (json == "") continue;
                HealthState state;
                // Malformed JSON skips that object instead of aborting the command.
                try { state = JsonUtility.FromJson<HealthState>(json); } catch { continue; }
                if (state == null || !state.Down) continue;
                // The grid starts 2 units off and is 1.3 apart: with moved = 7, x = 2 + 2 × 1.3 =
                // 4.6 and z = 2 + 1 × 1.3 = 3.3.
                Vector3 target = origin + new Vector3(2f + (moved % 5) * 1.3f, 0f, 2f + (moved / 5) * 1.3f);
                float targetGround;
                // A slot with no ground height is skipped without advancing moved, so the next
                // body tries the same slot.
                if (ZoneSystem.instance.GetGroundHeight(target, out targetGround))
                {
                    target.y = targetGround + 0.3f;
                    GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                    BodyHealth body = instance ? instance.GetComponent<BodyHealth>() : null;
                    if (body) body.RescuePosition(target); else { zdo.SetOwner(ZDOMan.GetSessionID()); zdo.SetPosition(target); }
                    moved++;
                }
            }
            BodyHealth self = BodyHealth.Of(player);
            if (self && self.State.Down) { self.RescuePosition(origin); moved++; }
            args.Context.AddString(moved + " humano(s) incapacitado(s) reposicionado(s). Saúde e inventários preservados.");
        }
    }
}
