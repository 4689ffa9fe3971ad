/*
 * Pure reputation arithmetic with no game state: scores are clamped to ±100 and mapped to a
 * relation, with aid and death adjustments.
 */
using System;

namespace ValheimSquad
{
    public static class ReputationRules
    {
        public static bool UnjustifiedAggression(bool factionHostile, bool personalConflict, bool retaliating)
        {
            return !factionHostile && !personalConflict && !retaliating;
        }

        public static int Clamp(int score) { return Math.Max(-100, Math.Min(100, score)); }

        public static int Relation(int score)
        {
            // -30 gives -1, 29 gives 0, 30 gives 1.
            return score <= -30 ? -1 : (score >= 30 ? 1 : 0);
        }

        public static int AidGain(int alreadyPaid, bool playerWounds)
        {
            // Gains are capped at 2 and total 6: alreadyPaid 4 gives 2, 5 gives 1 and 6 gives 0.
            return playerWounds ? 0 : Math.Max(0, Math.Min(2, 6 - alreadyPaid));
        }

        public static int DeathPenalty(bool execution, bool hostileCombat, bool witnessed, bool alreadyAccounted = false)
        {
            // Witnessed executions, or witnessed deaths outside hostile combat, cost 20 unless
            // already counted.
            return witnessed && !alreadyAccounted && (execution || !hostileCombat) ? -20 : 0;
        }
    }
}
