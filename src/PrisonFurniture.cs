/*
 * Hands custody furniture registration for the scene to WoodenCells.
 */
namespace ValheimSquad
{
    // Registers custody furniture.
    public static class PrisonFurniture
    {
        public static void Register(ZNetScene scene) => WoodenCells.Register(scene);
    }
}
