/*
 * While strategic mode is active, environment, biome, interior, weather-shader and render-group
 * decisions follow the squad camera focus instead of the local player. Each EnvZone registers on
 * Awake. The EnvMan.FixedUpdate prefix re-evaluates the zone that holds the focus at most every
 * 0.25 s, forces its environment, and sets Reading so InInterior answers for the focus only during
 * that update. Native EnvZone trigger callbacks are suppressed meanwhile. The file also limits
 * automatic weapon choice and identifies beehives.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimSquad
{
    /// <summary>Only squad camera-view zones own Valheim's process-wide environment.</summary>
    public static class ViewEnvironment
    {
        /// <summary>
        /// A snapshot taken at registration. Environment and Force are read once, so later changes
        /// to the zone's fields are not seen.
        /// </summary>
        sealed class Zone {
            public EnvZone Source;
            public Collider[] Bounds;
            public string Environment;
            public bool Force;
        }
        static readonly List<Zone> zones = new List<Zone>();
        static readonly FieldInfo Triggered = AccessTools.Field(typeof(EnvZone), "s_triggered");
        static readonly FieldInfo Forced = AccessTools.Field(typeof(EnvMan), "m_forceEnv");
        static float next;
        /// <summary>
        /// The last environment this class forced. Null means nothing has been applied since Clear,
        /// which lets Clear leave other forced environments alone.
        /// </summary>
        static string applied;
        /// <summary>
        /// True only inside a FixedUpdate scoped by CameraEnvironmentScope. It is thread-static, so
        /// it does not carry over to other threads.
        /// </summary>
        [ThreadStatic] public static bool Reading;

        public static bool Active => Plugin.Ready && Plugin.Strategic && Player.m_localPlayer && Plugin.Instance;

        public static void Register(EnvZone zone)
        {
            zones.Add(new Zone
            {
                Source = zone,
                Bounds = zone.GetComponentsInChildren<Collider>(true),
                Environment = (string)AccessTools.Field(typeof(EnvZone), "m_environment").GetValue(zone),
                Force = (bool)AccessTools.Field(typeof(EnvZone), "m_force").GetValue(zone)
            });
        }

        public static void Update()
        {
            if (!Active || !EnvMan.instance || Time.unscaledTime < next) return;
            next = Time.unscaledTime + .25f;
            // Prunes zones whose EnvZone was destroyed, relying on Unity's overloaded truth test.
            zones.RemoveAll(z => !z.Source);
            Vector3 focus = Plugin.Instance.ViewFocus + Vector3.up * .5f;
            Zone current = null;
            // The first active zone, in registration order, whose trigger holds the focus wins.
            // The bounds test is a cheap reject, and a ClosestPoint within 0.1 m confirms the
            // point lies inside the collider itself.
            foreach (Zone candidate in zones)
                if (current == null && candidate.Source.gameObject.activeInHierarchy)
                    foreach (Collider area in candidate.Bounds)
                        if (area && area.enabled && area.isTrigger && area.bounds.Contains(focus) && (area.ClosestPoint(focus) - focus).sqrMagnitude < .01f) { current = candidate; break; }
            // Diagnostics belong to the environment represented by the squad's camera.
            Triggered.SetValue(null, current?.Source);
            // A matched zone without Force, or no match at all, clears the forced environment.
            string target = current != null && current.Force ? current.Environment : "";
            // SetForceEnvironment is called only on a change, not on every 0.25 s pass.
            if ((string)Forced.GetValue(EnvMan.instance) != target) EnvMan.instance.SetForceEnvironment(target);
            applied = target;
        }

        public static void Clear()
        {
            // Only remove the temporary camera state; never assume a dungeon was active before play.
            if (applied != null && EnvMan.instance && (string)Forced.GetValue(EnvMan.instance) == applied) EnvMan.instance.SetForceEnvironment("");
            applied = null; next = 0f; Reading = false;
            Triggered.SetValue(null, null);
            zones.RemoveAll(z => !z.Source);
        }
    }

    [HarmonyPatch(typeof(EnvZone), "Awake")]
    static class TrackViewEnvironmentZones
    {
        static void Postfix(EnvZone __instance) { ViewEnvironment.Register(__instance); }
    }

    [HarmonyPatch]
    static class NoSurvivorGlobalDungeonEnvironment
    {
        static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(EnvZone), "OnTriggerStay"); yield return AccessTools.Method(typeof(EnvZone), "OnTriggerExit"); }
        /// <summary>
        /// Skipping the native trigger callbacks keeps the player's own position from overriding
        /// the camera-driven environment.
        /// </summary>
        static bool Prefix() => !ViewEnvironment.Active;
    }

    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    static class CameraEnvironmentScope
    {
        /// <summary>
        /// __state saves the previous Reading value, so the finalizer restores it even if
        /// FixedUpdate throws.
        /// </summary>
        static void Prefix(out bool __state) { __state = ViewEnvironment.Reading; if (ViewEnvironment.Active) { ViewEnvironment.Update(); ViewEnvironment.Reading = true; } }
        static Exception Finalizer(Exception __exception, bool __state) { ViewEnvironment.Reading = __state; return __exception; }
    }

    [HarmonyPatch(typeof(Character), "InInterior", new Type[0])]
    static class CameraInteriorPresentation
    {
        static void Postfix(Character __instance, ref bool __result)
        {
            // Only the local player's answer is redirected, and only while the environment update
            // is reading.
            if (ViewEnvironment.Active && ViewEnvironment.Reading && __instance == Player.m_localPlayer) __result = Character.InInterior(Plugin.Instance.ViewFocus);
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetBiome")]
    static class CameraEnvironmentBiome
    {
        static bool Prefix(ref BiomeSector __result)
        {
            if (!ViewEnvironment.Active || WorldGenerator.instance == null) return true;
            // Returning false skips the native GetBiome and uses the biome sector at the focus
            // instead.
            __result = WorldGenerator.instance.GetBiomeSector(Plugin.Instance.ViewFocus, false);
            return false;
        }
    }

    // Weather prefabs read this reference point from the process-wide shader globals.
    [HarmonyPatch(typeof(EnvMan), "Update")]
    static class CameraEnvironmentShaderPosition
    {
        static readonly FieldInfo Reference = AccessTools.Field(typeof(EnvMan), "s_netRefPos");
        static void Postfix() { if (ViewEnvironment.Active) Shader.SetGlobalVector((int)Reference.GetValue(null), Plugin.Instance.ViewFocus); }
    }

    [HarmonyPatch(typeof(RenderGroupSystem), "LateUpdate")]
    static class KeepSquadWorldLayersVisible
    {
        static readonly FieldInfo Groups = AccessTools.Field(typeof(RenderGroupSystem), "m_renderGroups");
        static readonly MethodInfo SetActive = typeof(RenderGroupSystem).GetNestedType("RenderGroupState", BindingFlags.Public | BindingFlags.NonPublic)?.GetProperty("Active", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetSetMethod(true);
        static readonly object[] Enabled = { true };

        static bool Prefix(RenderGroupSystem __instance)
        {
            // Falls back to native behaviour when reflection did not find the nested state type or
            // its Active setter.
            if (!ViewEnvironment.Active || SetActive == null || !(Groups.GetValue(__instance) is System.Collections.IDictionary states)) return true;
            // Sets every render group active and skips the native LateUpdate while the camera view
            // is active.
            foreach (object state in states.Values) SetActive.Invoke(state, Enabled);
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
    static class KeepControlledWeaponChoice
    {
        /// <summary>
        /// Native weapon auto-selection runs only outside strategic mode, or for characters that
        /// are neither the local player nor a recruited agent.
        /// </summary>
        static bool Prefix(Humanoid __instance) => !Plugin.Ready || !Plugin.Strategic || __instance != Player.m_localPlayer && __instance.GetComponent<SquadAgent>()?.Recruited != true;
    }

    /// <summary>Recognizes the generated HiveTree after Valheim strips ZNetView at 50 m.</summary>
    internal static class WildBeehive
    {
        static readonly int PrefabHash = "Beehive".GetStableHashCode();
        internal static bool IsHive(Component target)
        {
            if (!target) return false;
            var view = target.GetComponentInParent<ZNetView>();
            // A valid network view decides by prefab hash. Otherwise the object's name is matched,
            // with or without the (Clone) suffix.
            if (view && view.IsValid()) return view.GetZDO().GetPrefab() == PrefabHash;
            return string.Equals(target.name, "Beehive", StringComparison.OrdinalIgnoreCase) || string.Equals(target.name, "Beehive(Clone)", StringComparison.OrdinalIgnoreCase);
        }

        internal static Component Find(Collider hit)
        {
            // Walks up from the hit collider to the Beehive root, then returns its Destructible
            // or, failing that, its WearNTear.
            for (Transform node = hit ? hit.transform : null; node;) {
                var view = node.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.GetZDO().GetPrefab() == PrefabHash) return (Component)node.GetComponentInChildren<Destructible>() ?? node.GetComponentInChildren<WearNTear>();
                node = node.parent;
            }
            // If no such root is found, a parent Destructible is accepted when IsHive matches it
            // by name.
            var destructible = hit ? hit.GetComponentInParent<Destructible>() : null;
            return IsHive(destructible) ? destructible : null;
        }

        // The trigger zone is 0.1–2 m above the HiveTree; use geometry, never that pick-only handle.
        internal static Collider HitSurface(Component target, Collider clicked)
        {
            // A solid collider is used as clicked. For a trigger, the enabled non-trigger collider
            // whose bounds centre is nearest the target is used, or the trigger if there is none.
            if (!clicked.isTrigger) return clicked;
            var view = target.GetComponentInParent<ZNetView>();
            var root = view ? view.transform : target.transform;
            Collider closest = null; float best = float.MaxValue;
            foreach (Collider surface in root.GetComponentsInChildren<Collider>()) {
                if (surface.isTrigger || !surface.enabled) continue;
                float distance = (surface.bounds.center - target.transform.position).sqrMagnitude;
                if (distance < best) { best = distance; closest = surface; }
            }
            return closest ?? clicked;
        }
    }
}
