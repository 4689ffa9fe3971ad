/*
 * Name-based rules that classify trees and materials by lowercase substrings, plus the distance
 * and split thresholds used elsewhere; null names are treated as empty.
 */
namespace ValheimSquad
{
    public static class CanopyPolicy
    {
        public const float Radius = 20f;

        public static bool Large(float height, string name)
        {
            name = (name ?? "").ToLowerInvariant();
            return height >= 9f && !name.Contains("small") && !name.Contains("sapling") && !name.Contains("young");
        }

        /// <summary>
        /// Squared distance is compared with 20 squared, 400, avoiding a square root.
        /// </summary>
        public static bool Near(float distanceSquared)
        {
            return distanceSquared <= Radius * Radius;
        }
        public static bool PartialCanopy(int leaves, int total)
        {
            return leaves > 0 && leaves < total;
        }

        /// <summary>
        /// Wood and log names are rejected before the pine/fir match; material "Pine_Needles" on
        /// tree "PineTree" passes, "pine_bark" does not.
        /// </summary>
        public static bool ConiferAtlas(string material, string tree)
        {
            material = (material ?? "").ToLowerInvariant();
            tree = (tree ?? "").ToLowerInvariant();
            return (tree.Contains("fir") || tree.Contains("pine"))
                && !Wood(material) && !material.Contains("log")
                && (material.Contains("pine") || material.Contains("fir"));
        }

        /// <summary>
        /// The material name decides first; the renderer name counts only when the material is
        /// neither wood nor foliage, so material "Mat01" with renderer "Tree_Leaves" gives true.
        /// </summary>
        public static bool Leaf(string material, string renderer)
        {
            material = (material ?? "").ToLowerInvariant();
            renderer = (renderer ?? "").ToLowerInvariant();
            if (Wood(material)) return false;
            if (Foliage(material)) return true;
            return !Wood(renderer) && Foliage(renderer);
        }

        private static bool Wood(string n)
        {
            return n.Contains("trunk") || n.Contains("bark") || n.Contains("wood")
                || n.Contains("stem") || n.Contains("branch");
        }

        private static bool Foliage(string n)
        {
            return n.Contains("leaf") || n.Contains("leaves") || n.Contains("foliage")
                || n.Contains("canopy") || n.Contains("crown") || n.Contains("needle");
        }
    }
}
