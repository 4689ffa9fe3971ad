namespace ValheimSquad;

public static class BuildSurface
{
    /// <summary>
    /// Returns the surface only when it lies on a valid water layer.
    /// </summary>
    public static T WaterSurface<T>(T surface, int surfaceLayer, int waterLayer) where T : class
    {
        // A negative water layer means none is known, so nothing qualifies.
        if (waterLayer < 0 || surfaceLayer != waterLayer)
        {
            return default;
        }

        return surface;
    }
}
