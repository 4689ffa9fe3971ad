/*
 * Pure numeric rules for skill gain, opponent challenge and which contacts count; they touch no
 * game objects.
 */
using System;

namespace ValheimSquad;

public static class CombatProgressionRules
{
    public static float Gain(float level, float amount, float challenge = 1f)
    {
        if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return 0f;
        var scaled = Math.Max(0f, Math.Min(100f, level)) / 30f;
        // Gain shrinks with the square of level: one unit at level 30 with challenge 1 gives 1 /
        // (1 + 1) = 0.5, and at level 60 only 1 / (1 + 4) = 0.2.
        return amount * Math.Max(0.25f, Math.Min(1.5f, challenge)) / (1f + scaled * scaled);
    }
    public static float Advance(float level, float amount, float challenge = 1f)
    {
        return Math.Max(0f, Math.Min(100f, level + Gain(level, amount, challenge)));
    }
    public static float Challenge(float learner, float opponent)
    {
        return (float)Math.Max(0.25, Math.Min(1.5, Math.Sqrt((Math.Max(0f, opponent) + 10f) / (Math.Max(0f, learner) + 10f))));
    }
    public static bool ValidContact(bool same, bool friendly, bool down, bool dead, float amount)
    {
        return !same && !friendly && !down && !dead && amount > 0f && !float.IsNaN(amount) && !float.IsInfinity(amount);
    }
}
