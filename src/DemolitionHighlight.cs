/*
 * Tints a piece's renderers as a local demolition preview and later restores them. Show switches
 * targets by snapshotting each renderer's property block, then repaints only when the valid flag
 * changes. Clear writes every snapshot back and forgets the target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad
{
    // A local preview of the target. Property blocks avoid material assets and
    // their cached instances while restoring every renderer's original tint.
    public sealed class DemolitionHighlight
    {
        sealed class Entry
        {
            public Renderer Renderer;
            /// <summary>
            /// Snapshot taken before tinting, which Clear writes back.
            /// </summary>
            public MaterialPropertyBlock Original;
            /// <summary>
            /// Starts as a copy of the original, so tinting keeps the renderer's other block
            /// properties.
            /// </summary>
            public MaterialPropertyBlock Overlay;
        }

        readonly List<Entry> renderers = new List<Entry>();
        Piece target;
        bool allowed;

        public void Clear()
        {
            foreach (var entry in renderers)
                if (entry.Renderer) entry.Renderer.SetPropertyBlock(entry.Original);
            renderers.Clear();
            target = null;
        }

        public void Show(Piece piece, bool valid)
        {
            if (target != piece)
            {
                Clear();
                target = piece;
                if (!piece) return;
                // The true argument also snapshots renderers on inactive objects.
                foreach (var renderer in piece.GetComponentsInChildren<Renderer>(true))
                {
                    var entry = new Entry { Renderer = renderer, Original = new MaterialPropertyBlock(), Overlay = new MaterialPropertyBlock() };
                    renderer.GetPropertyBlock(entry.Original);
                    renderer.GetPropertyBlock(entry.Overlay);
                    renderers.Add(entry);
                }
                // Set opposite to valid so the check below always paints a newly chosen target.
                allowed = !valid;
            }
            // Repaints only when validity flips, so calls with true, true, false paint twice.
            if (!target || allowed == valid) return;
            allowed = valid;
            // Orange when the demolition is allowed, red when it is not.
            var color = valid ? new Color(1f, 0.45f, 0.035f, 1f) : new Color(0.95f, 0.12f, 0.035f, 1f);
            foreach (var entry in renderers)
            {
                if (!entry.Renderer) continue;
                entry.Overlay.SetColor(Tint, color);
                entry.Overlay.SetColor(Base, color);
                entry.Overlay.SetColor(Emission, color * 0.6f);
                entry.Renderer.SetPropertyBlock(entry.Overlay);
            }
        }
        static readonly int Tint = Shader.PropertyToID("_Color");
        static readonly int Base = Shader.PropertyToID("_BaseColor");
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    }
}
