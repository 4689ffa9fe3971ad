/*
 * Maps a level clamped to 1–100 linearly onto 25–150 eitr; health cost is eitr × 1.25.
 */
using System;
namespace ValheimSquad
{
    public static class MagicRules
    {
        public static float Eitr(float level)
            => 25f + (Math.Max(1f, Math.Min(100f, level)) - 1f) * 125f / 99f;

        public static float ConvertHealthCost(float eitr) => eitr * 1.25f;
    }
}
