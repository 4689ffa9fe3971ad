/*
 * Exposes one static Piece field that any code can read or set.
 */
namespace ValheimSquad;

internal static class NativeBuildRequirementsContext
{
    public static Piece Piece;
}
