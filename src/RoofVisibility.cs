/*
 * Hides roof pieces while the strategic view is active and keeps the game from treating them as
 * visible surfaces. Update rescans at most every half second. It collects pieces whose names
 * mention roof or shingle, saves each renderer's shadow mode and rendering-off flag, and then
 * hides them. Ignores and HiddenSurface let other code skip those pieces, and the particle-decal
 * patch uses HiddenSurface. The depth-camera patch briefly shows the roofs for the depth render
 * and hides them again. Restore puts every saved renderer back when the feature is off or
 * inactive.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimSquad
{
    public static class RoofVisibility
    {
        public static bool Enabled;
        /// <summary>
        /// Roof pieces already processed; a piece in this set is skipped by later scans, so its
        /// renderers are hidden once and not re-collected.
        /// </summary>
        private static readonly HashSet<Piece> pieces = new HashSet<Piece>();
        /// <summary>
        /// Each renderer maps to the state it had when first hidden, and restoring always writes
        /// that state back.
        /// </summary>
        private static readonly Dictionary<Renderer, Previous> hidden = new Dictionary<Renderer, Previous>();
        /// <summary>
        /// Reflection handle to Piece's static list of all pieces, read on every scan.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AllPieces =
            AccessTools.Field(typeof(Piece), "s_allPieces");
        /// <summary>
        /// Scratch list reused by each scan to collect dead renderers, because keys cannot be
        /// removed from the dictionary while it is being enumerated.
        /// </summary>
        private static readonly List<Renderer> expired = new List<Renderer>();
        private static float nextScan;
        public static bool Ignores(Collider hit)
        {
            // True only when the feature is on and the collider sits under a piece that was
            // collected as a roof.
            var piece = hit.GetComponentInParent<Piece>();
            return Enabled && piece && pieces.Contains(piece);
        }
        public static bool HiddenSurface(GameObject hit)
        {
            // A null or destroyed hit yields no piece and therefore false.
            var piece = hit ? hit.GetComponentInParent<Piece>() : null;
            return Enabled && piece && pieces.Contains(piece);
        }
        public static void Restore()
        {
            // Destroyed renderers compare as false in Unity and are skipped rather than written
            // to.
            foreach (var saved in hidden)
                if (saved.Key) saved.Value.Restore(saved.Key);
            hidden.Clear();
            // Clearing the piece set means the next scan collects and saves everything afresh.
            pieces.Clear();
        }
        internal static bool ShowForDepthCamera()
        {
            // Returns false when nothing is hidden, so the finalizer knows there is nothing to
            // hide again.
            if (hidden.Count == 0) return false;
            foreach (var saved in hidden)
                if (saved.Key) saved.Value.Restore(saved.Key);
            return true;
        }
        internal static void HideAfterDepthCamera()
        {
            // Re-hides using the saved original state, not the renderer's current values.
            foreach (var saved in hidden)
                if (saved.Key) saved.Value.Hide(saved.Key);
        }
        public static void Update(bool active)
        {
            // These run on every call, before the early return and the scan throttle, so cutaway
            // and canopy keep updating every frame.
            DungeonCutaway.Update(active, Plugin.Instance ? Plugin.Instance.DungeonFocus : Vector3.zero);
            CanopyVisibility.Update(active && Enabled, Camera.main);
            if (!active || !Enabled)
            {
                Restore();
                // Zeroing the timer makes the first update after re-enabling scan at once.
                nextScan = 0f;
                return;
            }
            // Throttled on unscaled time, so scans keep their half-second pace during pauses and
            // changed time scales.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            pieces.RemoveWhere(p => !p);
            expired.Clear();
            foreach (var renderer in hidden.Keys) if (!renderer) expired.Add(renderer);
            foreach (var renderer in expired) hidden.Remove(renderer);
            expired.Clear();
            // If the field is missing or not a piece list, the scan stops here.
            if (!(AllPieces.GetValue(null) is List<Piece> all)) return;
            foreach (var piece in all)
            {
                if (!piece || pieces.Contains(piece)) continue;
                var view = piece.GetComponent<ZNetView>();
                // Pieces without a valid network view are left alone.
                if (!view || !view.IsValid()) continue;
                // Both the object name and the piece's display token are searched, lowercased, so
                // a match in either one counts.
                var name = (piece.name + " " + piece.m_name).ToLowerInvariant();
                if (!name.Contains("roof") && !name.Contains("shingle")) continue;
                pieces.Add(piece);
                // Renderers under a "destruction" child are excluded and keep their state.
                var destruction = piece.transform.Find("destruction");
                foreach (var renderer in piece.GetComponentsInChildren<Renderer>(true))
                {
                    if (destruction && renderer.transform.IsChildOf(destruction))
                        continue;
                    // TryGetValue keeps the state captured the first time, so a second hide never
                    // saves the already-hidden values.
                    if (!hidden.TryGetValue(renderer, out var previous))
                        hidden[renderer] = previous = new Previous(renderer);
                    previous.Hide(renderer);
                }
            }
        }

        /// <summary>
        /// Snapshot of a renderer's shadow mode and rendering-off flag, taken before any change.
        /// </summary>
        private readonly struct Previous
        {
            private readonly ShadowCastingMode shadow;
            private readonly bool off;
            public Previous(Renderer renderer)
            {
                shadow = renderer.shadowCastingMode;
                off = renderer.forceRenderingOff;
            }
            public void Restore(Renderer renderer)
            {
                renderer.shadowCastingMode = shadow;
                renderer.forceRenderingOff = off;
            }

            public void Hide(Renderer renderer)
            {
                // A renderer that cast no shadow would gain one under ShadowsOnly, so it is
                // switched off entirely; any other renderer keeps only its shadow while its mesh
                // disappears.
                if (shadow == ShadowCastingMode.Off)
                    renderer.forceRenderingOff = true;
                else
                    renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }
    }

    /// <summary>
    /// The prefix restores the roofs for the depth render and passes its result through __state;
    /// the finalizer hides them again even if RenderDepth throws.
    /// </summary>
    [HarmonyPatch(typeof(DepthCamera), "RenderDepth")]
    internal static class KeepHiddenRoofsInSkyDepth
    {
        private static void Prefix(out bool __state)
        {
            __state = RoofVisibility.ShowForDepthCamera();
        }

        private static System.Exception Finalizer(System.Exception __exception, bool __state)
        {
            if (__state) RoofVisibility.HideAfterDepthCamera();
            // Returning the exception unchanged lets it propagate as it would without the patch.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ParticleDecal), "OnParticleCollision")]
    internal static class HiddenRoofParticleImpact
    {
        private static bool Prefix(GameObject __0)
        {
            // The decal handler is skipped when a particle hits a hidden roof.
            return !RoofVisibility.HiddenSurface(__0);
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class SquadNativeLabelPatch
    {
        private static bool Prefix(Character __0, ref bool __result)
        {
            if (!Plugin.Strategic || !__0) return true;
            // Characters with a SquadAgent, or any that the plugin reports as inspected
            // externally, get no native label.
            if (__0.GetComponent<SquadAgent>() ||
                (Plugin.Instance.IsInspectedExternal(__0)))
            { __result = false; return false; }
            var agent = __0.GetComponent<SquadAgent>();
            if (!agent)
            {
                // Other characters are forced to show a label when the plugin wants their world
                // name; otherwise the native test decides.
                if (Plugin.Instance.WantsWorldName(__0)) { __result = true; return false; }
                return true;
            }
            __result = !agent.Recruited && Plugin.Instance.WantsWorldName(__0);
            return false;
        }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    internal static class SquadRuneReader
    {
        private static bool Prefix(ref Humanoid __0, ref bool __result)
        {
            // Players, null actors and non-squad characters go through the native interaction
            // untouched.
            if (!Plugin.Ready || __0 is Player || !__0 || !__0.GetComponent<SquadAgent>())
                return true;
            if (!Player.m_localPlayer || __0.GetComponent<SquadAgent>()?.Recruited != true)
            {
                // Without a local player, or for an unrecruited agent, the interaction is refused
                // and reports false.
                __result = false;
                return false;
            }
            // Because the argument is passed by ref, a recruited agent's read is carried out as if
            // the local player had interacted.
            __0 = Player.m_localPlayer;
            return true;
        }
    }
}
