/*
 * Holds one portal and one humanoid as a pending interaction and draws a small immediate-mode
 * panel for them. Open fills this shared pair and Close empties it. Active needs both, so every
 * other method does nothing once either is gone. InputTick runs per frame and drops the panel when
 * strategic mode ends, the actor dies or is incapacitated, or it is more than 6 units from the
 * portal.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimSquad
{
    // Lists a portal's actions on a fixed screen rectangle.
    internal static class PortalInteraction
    {
        private static TeleportWorld portal;
        private static Humanoid actor;

        // Centred on screen.
        private static Rect Bounds => new Rect(
            Screen.width / 2 - 150f, Screen.height / 2 - 67f, 300f, 134f);

        internal static bool Active => portal && actor;

        internal static void Close()
        {
            portal = null;
            actor = null;
        }

        internal static void Open(TeleportWorld target, Humanoid user)
        {
            portal = target;
            actor = user;
        }

        internal static bool Contains(Vector2 point) => Active && Bounds.Contains(point);

        internal static bool InputTick()
        {
            if (!Active) return false;
            if (!Plugin.Strategic || actor.IsDead() || BodyHealth.Incapacitated(actor)
                || Vector3.Distance(actor.transform.position, portal.transform.position) > 6f)
            {
                Close();
                return false;
            }
            // Escape or a right click closes the panel, yet the method still returns true for this
            // tick.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) Close();
            return true;
        }

        internal static void Draw()
        {
            if (!Active) return;
            var box = Bounds;
            GUI.Box(box, "");
            GUILayout.BeginArea(new Rect(box.x + 10f, box.y + 8f, box.width - 20f, box.height - 16f));
            GUILayout.Label("Portal");
            // Copies the pair before Close nulls the fields. A Player goes through the portal's
            // own Teleport, and any other humanoid goes through SquadPortal.Use.
            if (GUILayout.Button(ModText.Get("Atravessar"))) { var target = portal; var user = actor; Close(); if (user is Player venturer) target.Teleport(venturer); else SquadPortal.Use(target, user); }
            // The Active checks skip the remaining buttons once an earlier click in the same GUI
            // pass has closed the panel.
            if (Active && GUILayout.Button(ModText.Get("Alterar nome"))) { var target = portal; var user = actor; Close(); target.Interact(user, false, false); }
            if (Active && GUILayout.Button(ModText.Get("Cancelar"))) Close();
            GUILayout.EndArea();
        }
    }
}
