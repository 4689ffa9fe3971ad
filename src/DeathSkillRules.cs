using System;

namespace ValheimSquad
{
    public static class DeathSkillRules
    {
        // Preserve a fraction of the finite value; any trained skill keeps at least one point.
        public static float Remaining(float level, float lossPercent)
        {
            if (level <= 0f) return 0f;
            var preserved = level * (1f - Math.Max(0f, Math.Min(100f, lossPercent)) / 100f);
            // Example: level 10 at 25% loss keeps 7.5. A level below 1 is returned unchanged.
            return Math.Min(level, Math.Max(1f, preserved));
        }
    }
}
