/*
 * Pure stamina arithmetic: spending clamped to the valid range, a strict availability check, and
 * regeneration.
 */
using System;

namespace ValheimSquad;

public static class StaminaRules
{
    public static float Spend(float current, float amount, float worldRate, float maximum)
    {
        if (float.IsNaN(amount) || float.IsInfinity(amount)) return current;
        return Math.Max(0f, Math.Min(maximum, current - amount * worldRate));
    }
    public static bool Have(float current, float requested) { return current > requested; }
    public static float Regen(float current, float maximum, float baseline, float missingBonus, float effects, bool blocking, bool busy)
    {
        if (maximum <= 0f || busy) return 0f;
        // Missing stamina adds a bonus: at 50/100 with baseline 5 and bonus 1, regen is 5 + 0.5 ×
        // 5 = 7.5, times 0.8 while blocking.
        return Math.Max(0f, (baseline + (1f - current / maximum) * baseline * missingBonus) * (blocking ? 0.8f : 1f) * effects);
    }
}
