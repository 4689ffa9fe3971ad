/*
 * Pure helpers for base placement. Quota splits a total evenly across models and gives the
 * remainder to the lowest indices, so 10 over 3 gives 4, 3, 3. Platform returns the midpoint and
 * accepts spans no larger than maximum or 10.
 */
using System;

namespace ValheimSquad
{
    public static class BasePlacementRules
    {
        public static int Quota(int total, int models, int index)
        {
            return models > 0 && index >= 0 && index < models
                ? Math.Max(0, total) / models + (index < Math.Max(0, total) % models ? 1 : 0) : 0;
        }

        public static bool Platform(float low, float high, float maximum, out float height)
        {
            height = (low + high) * .5f;
            if (float.IsNaN(height) || float.IsInfinity(height)) return false;
            return high >= low && maximum > 0f && high - low <= Math.Min(10f, maximum);
        }
    }
}
