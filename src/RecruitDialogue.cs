/*
 * Chance falls from the larger of beginner and veteran at level 1 to the smaller at level 100,
 * adds 0.1 per reputation point above required (capped by maximumBonus), and clamps to that range.
 * Calculate prices level L at scale × (0.08 + 0.005L²), with a minimum of 5. Example: level 10 at
 * scale 100 costs 58.
 */
using System;
using UnityEngine;

namespace ValheimSquad;

public static class RecruitDialogueRules
{
    public static float Chance(float level, int reputation, int required, float beginner, float veteran, float maximumBonus)
    {
        float low = Math.Min(beginner, veteran), high = Math.Max(beginner, veteran);
        float skill = (Math.Max(1f, Math.Min(100f, level)) - 1f) / 99f;
        float reward = Math.Min(Math.Max(0f, maximumBonus), Math.Max(0, reputation - required) * .1f);
        return Math.Max(low, Math.Min(high, high + (low - high) * skill + reward));
    }
}

public static class RecruitPricing
{
    public static int Calculate(int level, int scale)
    {
        level = Math.Max(1, Math.Min(100, level));
        return scale <= 0 ? 0 : Math.Max(5, (int)Math.Round(Math.Min(10000, scale) *
            (.08 + level * level * .005)));
    }
}
