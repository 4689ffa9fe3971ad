/*
 * Lets an enemy be acquired only when it is aggressive, has hit an ally, or is attacking the
 * squad.
 */
namespace ValheimSquad
{
    public static class CombatInitiativeRules
    {
        public static bool MayAcquire(bool aggressive, bool enemy, bool attackingNow, bool targetsSquad,
            bool allyHit = false)
        {
            return enemy && (aggressive || allyHit || (attackingNow && targetsSquad));
        }
    }
}
