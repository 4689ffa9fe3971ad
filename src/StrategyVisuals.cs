/*
 * Hides native HUD parts and tree foliage while Strategic mode is on, recording each object's
 * prior state the first time it is hidden so that state can be put back exactly. NativeHud runs
 * after Hud.Update and Hud.UpdateCrosshair. It rebinds its target list when the Hud instance
 * changes or a second has passed, then deactivates hotkey bars, reflected HUD fields and food
 * widgets. RestoreNativeHud writes the saved values back and forgets them, and ClearTrees and
 * RestoreTrees do the same for foliage renderers between the camera and a focus character. Two
 * more patches disable Player.Interact and empty the player's hover targets in Strategic mode.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimSquad
{
    // Presentation only. Every setting is restored before mod-owned panels draw, so chat, the
    // inventory, start, death, and load menus are preserved unchanged.
    public static class StrategyVisuals
    {
        /// <summary>
        /// Renderer to its forceRenderingOff value before first hidden. Only the first value is
        /// kept, so hiding again does not overwrite the original with true.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> Hidden =
            new Dictionary<Renderer, bool>();
        /// <summary>
        /// GameObject to its activeSelf value before NativeHud first deactivated it.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Hud =
            new Dictionary<GameObject, bool>();
        /// <summary>
        /// Food widget to its enabled value before HideFood first disabled it.
        /// </summary>
        private static readonly Dictionary<Behaviour, bool> FoodGraphics =
            new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Targets collected by BindHud; hotbars also serves as a reusable buffer for
        /// GetComponentsInChildren.
        /// </summary>
        private static readonly List<GameObject> hudObjects = new List<GameObject>();
        private static readonly List<Behaviour> hudGraphics = new List<Behaviour>();
        private static readonly List<HotkeyBar> hotbars = new List<HotkeyBar>();
        private static Hud boundHud;
        private static float nextHudBind;
        /// <summary>
        /// HUD fields whose GameObjects are deactivated. A name that AccessTools.Field cannot find
        /// gives null, which the `?.` in BindHud skips.
        /// </summary>
        private static readonly FieldInfo[] HudFields = Fields(
            "m_crosshair", "m_crosshairBow", "m_hoverName",
            "m_healthPanel", "m_healthBarRoot", "m_staminaBar2Root",
            "m_healthText", "m_staminaText", "m_foodBarRoot",
            "m_gpRoot", "m_statusEffectListRoot");
        /// <summary>
        /// Food fields may hold a single Behaviour or a collection of them; these are disabled
        /// rather than deactivated.
        /// </summary>
        private static readonly FieldInfo[] FoodFields = Fields(
            "m_foodBars", "m_foodIcons", "m_foodTime", "m_foodIcon",
            "m_foodText");

        private static FieldInfo[] Fields(params string[] names)
        {
            FieldInfo[] fields = new FieldInfo[names.Length];
            for (int x = 0; x < names.Length; x++)
            {
                fields[x] = AccessTools.Field(typeof(Hud), names[x]);
            }
            return fields;
        }

        private static void BindHud(Hud hud)
        {
            boundHud = hud;
            // The next rebind is due one second later in unscaled time, so time scaling does not
            // delay it.
            nextHudBind = Time.unscaledTime + 1f;
            hudObjects.Clear();
            hudGraphics.Clear();
            hotbars.Clear();
            // The true argument includes inactive hotkey bars, so bars hidden by this class stay
            // in the list.
            hud.GetComponentsInChildren(true, hotbars);
            foreach (HotkeyBar bar in hotbars)
            {
                if (bar)
                {
                    hudObjects.Add(bar.gameObject);
                }
            }
            foreach (FieldInfo field in HudFields)
            {
                if (field?.GetValue(hud) is Component component && component)
                {
                    hudObjects.Add(component.gameObject);
                }
            }
            foreach (FieldInfo field in FoodFields)
            {
                object value = field?.GetValue(hud);
                // Accepts one Behaviour or any enumerable of them. Other values, and items that
                // are not Behaviours, are ignored.
                if (value is Behaviour graphic)
                {
                    hudGraphics.Add(graphic);
                }
                else if (value is IEnumerable collection)
                {
                    foreach (object item in collection)
                    {
                        if (item is Behaviour child)
                        {
                            hudGraphics.Add(child);
                        }
                    }
                }
            }
        }

        public static bool Obscured(Collider collider)
        {
            return RoofVisibility.Ignores(collider);
        }

        public static void RestoreTrees()
        {
            // Writes back each renderer's original forceRenderingOff value. Destroyed renderers
            // are skipped, and the map is cleared either way.
            foreach (System.Collections.Generic.KeyValuePair<Renderer, bool> pair in Hidden)
            {
                if (pair.Key)
                {
                    pair.Key.forceRenderingOff = pair.Value;
                }
            }
            Hidden.Clear();
        }

        // A temporary tree-ray clear, with foliage separated from trunk and bark. It avoids
        // random canopy dithering but does not erase the tree or wall the character away.
        public static void ClearTrees(Camera camera, Character focus)
        {
            if (!camera || !focus)
            {
                return;
            }
            // A 0.45-radius sphere is cast from the camera toward a point one unit above the
            // focus, across all layers and ignoring triggers.
            Vector3 target = focus.transform.position + Vector3.up;
            Vector3 direction = target - camera.transform.position;
            float distance = direction.magnitude;
            foreach (RaycastHit hit in Physics.SphereCastAll(camera.transform.position, 0.45f,
                         direction.normalized, distance, ~0,
                         QueryTriggerInteraction.Ignore))
            {
                TreeBase tree = hit.collider.GetComponentInParent<TreeBase>();
                if (!tree)
                {
                    continue;
                }
                foreach (Renderer renderer in tree.GetComponentsInChildren<Renderer>())
                {
                    // The trunk, bark and stem test comes first, so "leaf_stem" stays visible
                    // while "Beech_Leaves" is hidden. Names matching neither list are left alone.
                    string name = renderer.name.ToLowerInvariant();
                    if (name.Contains("trunk") || name.Contains("bark") || name.Contains("stem"))
                    {
                        continue;
                    }
                    if (!(name.Contains("leaf") || name.Contains("leaves") ||
                          name.Contains("canopy") || name.Contains("crown") ||
                          name.Contains("foliage")))
                    {
                        continue;
                    }
                    // Renderers accumulate across calls and are never shown again here; only
                    // RestoreTrees brings them back.
                    if (!Hidden.ContainsKey(renderer))
                    {
                        Hidden[renderer] = renderer.forceRenderingOff;
                    }
                    renderer.forceRenderingOff = true;
                }
            }
        }

        // Native Hud updates can reactivate these elements after this camera's Update. Apply
        // after that native pass and restore the exact captured state later.
        public static void NativeHud(object hud)
        {
            // Leaving Strategic mode puts the HUD back but keeps the bindings for later use.
            if (!Plugin.Ready || !Plugin.Strategic)
            {
                RestoreNativeHud();
                return;
            }
            Hud current = (Hud)hud;
            if (!ReferenceEquals(boundHud, current) || Time.unscaledTime >= nextHudBind)
            {
                BindHud(current);
            }
            foreach (GameObject obj in hudObjects)
            {
                if (!obj)
                {
                    continue;
                }
                // The first-seen activeSelf is kept, so repeated passes over an already hidden
                // object do not record false as its original state.
                if (!Hud.ContainsKey(obj))
                {
                    Hud[obj] = obj.activeSelf;
                }
                obj.SetActive(false);
            }
            foreach (Behaviour graphic in hudGraphics)
            {
                HideFood(graphic);
            }
        }

        private static void HideFood(Behaviour graphic)
        {
            if (!graphic)
            {
                return;
            }
            // Like the HUD map, only the first-seen enabled value is stored.
            if (!FoodGraphics.ContainsKey(graphic))
            {
                FoodGraphics[graphic] = graphic.enabled;
            }
            graphic.enabled = false;
        }

        public static void RestoreNativeHud()
        {
            // Bindings stay in place, so the next NativeHud call can hide again without rebinding.
            // Destroyed objects are skipped.
            foreach (System.Collections.Generic.KeyValuePair<GameObject, bool> pair in Hud)
            {
                if (pair.Key)
                {
                    pair.Key.SetActive(pair.Value);
                }
            }
            Hud.Clear();
            foreach (System.Collections.Generic.KeyValuePair<Behaviour, bool> pair in FoodGraphics)
            {
                if (pair.Key)
                {
                    pair.Key.enabled = pair.Value;
                }
            }
            FoodGraphics.Clear();
        }

        public static void ReleaseHudBindings()
        {
            // Restores the HUD and drops every binding. Resetting nextHudBind to 0 forces a rebind
            // on the next NativeHud call.
            RestoreNativeHud();
            hudObjects.Clear();
            hudGraphics.Clear();
            hotbars.Clear();
            boundHud = null;
            nextHudBind = 0f;
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    internal static class ReticlePatch
    {
        /// <summary>
        /// Runs after the native crosshair pass, which can reactivate hidden elements.
        /// </summary>
        private static void Postfix(Hud __instance)
        {
            StrategyVisuals.NativeHud(__instance);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    internal static class SquadVitalsVisibility
    {
        /// <summary>
        /// Runs after the native Update pass for the same reason.
        /// </summary>
        private static void Postfix(Hud __instance)
        {
            StrategyVisuals.NativeHud(__instance);
        }
    }

    // Player.Interact receives E's key-down and key-hold. UpdateHover receives the native
    // hover/raycast result before activation. Both are bypassed in Strategic mode only.
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class KeyboardInteractionPatch
    {
        private static bool Prefix()
        {
            // Returning false skips native interaction entirely in Strategic mode.
            return !Plugin.Strategic || !Plugin.Ready;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateHover))]
    internal static class HoverPatch
    {
        private static bool Prefix(Player __instance)
        {
            if (!Plugin.Strategic || !Plugin.Ready)
            {
                return true;
            }
            // All three hover targets are emptied, so nothing is hovered. The field lookups repeat
            // on every call.
            AccessTools.Field(typeof(Player), "m_hovering").SetValue(__instance, null);
            AccessTools.Field(typeof(Player), "m_hoveringCreature").SetValue(__instance, null);
            AccessTools.Field(typeof(Player), "m_hoveringPiece").SetValue(__instance, null);
            return false;
        }
    }
}
