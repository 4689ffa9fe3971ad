/*
 * Detects a clean tap of a modifier: Update returns true once on release, only when no other input
 * was used while held; disabling clears the state.
 */
namespace ValheimSquad;

public sealed class ModifierTap
{
    private bool wasHeld, consumed;

    public bool Update(bool held, bool usedWithOtherInput, bool enabled)
    {
        if (!enabled)
        {
            Reset();
            return false;
        }

        if (held && !wasHeld) consumed = false;
        if (held && usedWithOtherInput) consumed = true;
        var tapped = !held && wasHeld && !consumed;
        wasHeld = held;
        return tapped;
    }

    public void Reset() => wasHeld = consumed = false;
}
