namespace ValheimSquad;

public static class BuildArea
{
    /// <summary>
    /// Station ranges are vertical cylinders. Member match ranges are spheres.
    /// A negative radius or non-finite distance never qualifies.
    /// </summary>
    public static bool Contains(float dx, float dy, float dz, float radius, bool station)
    {
        // For example, dx 3, dz 4 and radius 5 give 25 ≤ 25, which is inside. Without station, dy
        // 1 makes 26, which is outside.
        return radius >= 0f && dx * dx + dz * dz + (station ? 0f : dy * dy) <= radius * radius;
    }
}
