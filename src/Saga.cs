using System;

namespace ValheimSquad
{
    // Durable, versioned war fact. No UI, world pointer or route cache may become authority.
    [Serializable]
    public sealed class EncounterRecord
    {
        /// <summary>
        /// Zero or less means no refill timer is running.
        /// </summary>
        public double ReadyAt;
        public string[] Members = Array.Empty<string>();
    }

    public static class EncounterPolicy
    {
        public const int CellSize = 256;
        public const int LocalLimit = 15;
        public const int PatrolLimit = 2;

        public static bool OccupiesSlot(bool alive, bool recruited, bool prisoner)
        {
            return alive && !recruited && !prisoner;
        }

        /// <summary>
        /// A group needs 2 to 15 members and must not push the nearby count above 15. Example: with
        /// 10 nearby, a group of 5 fits but a group of 6 does not.
        /// </summary>
        public static bool Fits(int nearby, int groupSize)
        {
            return groupSize >= 2 && groupSize <= LocalLimit && !(nearby + groupSize > LocalLimit);
        }

        // A dead vanilla spawner/one below the local cap may warn; terminal casualties never do.
        public static bool Replenish(EncounterRecord record, int alive, double now, float delay)
        {
            // Any living member cancels the timer. The first call with none alive starts it, at
            // least 60 s out, and returns false. Later calls return true once that time is
            // reached, and keep doing so until a member lives again.
            if (alive > 0)
            {
                record.ReadyAt = 0d;
                return false;
            }
            if (record.ReadyAt <= 0d)
            {
                record.ReadyAt = now + Math.Max(60f, delay);
                return false;
            }
            return now >= record.ReadyAt;
        }
    }
}
