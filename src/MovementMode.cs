/*
 * Declares four movement modes, valued 0 to 3 in order.
 */
namespace ValheimSquad;

public enum MovementMode
{
    Walk,
    Normal,
    Sprint,
    Hold
}
