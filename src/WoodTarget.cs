/*
 * Resolves a hit collider to the natural wood object it belongs to. It checks logs first, then
 * trees, then destructibles that count as wood, and rejects anything that sits under a built
 * Piece.
 */
using UnityEngine;

namespace ValheimSquad;

public static class WoodTarget
{
    public static Component Find(Collider hit)
    {
        // Colliders under a Piece are excluded first, so built structures never count as wood even
        // when they carry tree components.
        if (!hit || hit.GetComponentInParent<Piece>())
            return null;
        TreeLog log = hit.GetComponentInParent<TreeLog>();
        if (log)
            return log;
        TreeBase tree = hit.GetComponentInParent<TreeBase>();
        if (tree)
            return tree;
        Destructible destructible = hit.GetComponentInParent<Destructible>();
        return IsWood(destructible) ? destructible : null;
    }

    public static bool IsWood(Component target)
    {
        if (target is TreeLog || target is TreeBase)
            return true;
        return target is Destructible destructible && !destructible.GetComponentInParent<Piece>() &&
            (destructible.GetDestructibleType() == DestructibleType.Tree || NaturalWood(destructible.name));
    }

    private static bool NaturalWood(string name)
    {
        // An instance name such as "Bush01(Clone)" becomes "bush01", which then matches the "bush"
        // prefix.
        name = name.ToLowerInvariant().Replace("(clone)", "").Trim();
        return name.StartsWith("beech_small") || name.StartsWith("fir_small") || name.StartsWith("firtree_small") ||
            name.StartsWith("pine_small") || name.StartsWith("birch_small") || name.StartsWith("firtree_oldlog") ||
            name.StartsWith("bush") || name.StartsWith("shrub") || name.StartsWith("holerock_rootbush") ||
            name == "stubbe" || name == "stubbe_deepnorth";
    }
}
