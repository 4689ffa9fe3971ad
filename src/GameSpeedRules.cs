/*
 * Holds a speed of 1 to 3 and multiplies the native time scale by it only while enabled, unpaused
 * and positive.
 */
namespace ValheimSquad;

public sealed class GameSpeedRules
{
    public int Speed { get; private set; } = 1;
    public void Select(int speed) => Speed = speed < 1 ? 1 : speed > 3 ? 3 : speed;
    public void Reset() => Speed = 1;
    public float Scale(float nativeScale, bool enabled, bool paused)
    {
        return enabled && !paused && nativeScale > 0 ? nativeScale * Speed : nativeScale;
    }
}
