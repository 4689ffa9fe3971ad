// Stand-in for UnityEngine.LayerMask (engine): a bit mask of layers over a fixed table of layer names.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, not from the project's layer settings that Unity
        /// reads.
        /// </summary>
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "character", "piece", "terrain", "item", "static_solid", "piece_nonsolid", "Default_small", "small_solid",
            "vehicle", "water", "character_ghost", "character_net", "character_noenv", "hitbox", "", "",
            "", "", "", "", "", "", "", "",
        };
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }
}
