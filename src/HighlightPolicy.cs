/*
 * Eligible only when within radius (compared squared), at positive depth, and with x and y inside
 * 0–1.
 */
namespace ValheimSquad
{
    public static class HighlightPolicy
    {
        public static bool Eligible(float squaredDistance, float radius,
            float x, float y, float depth)
        {
            return squaredDistance <= radius * radius && depth > 0f
                && x >= 0f && x <= 1f && y >= 0f && y <= 1f;
        }
    }
}
