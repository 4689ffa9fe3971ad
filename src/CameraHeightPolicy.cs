using System;
namespace ValheimSquad;

/// <summary>Camera smoothing and obstacle-support policy.</summary>
public static class CameraHeightPolicy
{
    /// <summary>
    /// Determines that a hit under the feet is continuous support rather than
    /// an overhead roof that must be discarded.
    /// </summary>
    public static bool IsSupport(float surface, float feet, float normalUp)
    {
        // The surface may sit up to 0.4 above the feet and must face at least 0.35 upward.
        return surface <= feet + 0.4f && normalUp >= 0.35f;
    }

    /// <summary>
    /// Exponential smoothing that is monotonic toward the target and clamps a
    /// pathological frame delta instead of producing camera overshoot.
    /// </summary>
    public static float Follow(float current, float target, float dt)
    {
        // Clamped to 0–0.1 s. At dt 0.1 the factor is 1−e^−1.2 ≈ 0.70 of the gap. Because the
        // factor is always below 1, the camera never passes the target.
        var safeDelta = (float)Math.Max(0.0, Math.Min(0.1f, dt));
        return current + (target - current) * (float)(1.0 - Math.Exp(-12.0 * safeDelta));
    }
}
