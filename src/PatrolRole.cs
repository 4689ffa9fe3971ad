/*
 * Declares five patrol roles. Merchant is pinned to 4, so 3 is unused and Mage is 5.
 */
namespace ValheimSquad;

public enum PatrolRole
{
    Guard,
    Archer,
    Heavy,
    Merchant = 4,
    Mage
}
