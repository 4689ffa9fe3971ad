/*
 * Static faction tables and predicates indexed by faction id 1..12, where index 0 holds empty or
 * zero entries. Ids 3, 6 and 8 are inactive, and Current maps them to 2 or 7. Ids 11 and 12 are
 * minor factions limited to certain biomes by local rolls. Pick turns a weight array and a roll
 * into a faction id.
 */
using System;
using UnityEngine;

namespace ValheimSquad
{
    public static class FactionRules
    {
        public const int RootCult = 11;
        public const int Fogmen = 12;
        public const int Count = 12;
        public const int ActiveCount = 9;
        public static readonly string[] Keys =
        {
            "", "OsAndarilhos", "JuradosDeOdin", "", "OsTraidoresDoCorvo", "CompanhiaDaPresaRubra", "",
            "CompanhiaDeNjord", "", "LegiaoDaChamaEsmeralda", "VanguardaDaCoroaQuebrada", "CultoDaRaizNegra", "HomensDaNevoa"
        };
        /// <summary>
        /// Group-size and tier tables have 13 entries, one per id from 0 to 12.
        /// </summary>
        public static readonly int[] MinimumGroup = { 0, 2, 4, 3, 4, 2, 2, 4, 2, 4, 3, 3, 13 };
        public static readonly int[] MaximumGroup = { 0, 4, 6, 5, 7, 4, 3, 6, 4, 6, 5, 5, 15 };
        public static readonly int[] MinimumTier = { 0, 0, 2, 1, 0, 1, 1, 1, 2, 2, 2, 0, 0 };
        /// <summary>
        /// Weights[faction][biome] holds eight biome weights. Inactive and minor factions have
        /// all-zero rows.
        /// </summary>
        public static readonly int[][] Weights =
        {
            new int[8], new[] { 38,25,17,11,11,10,8,6 }, new[] { 12,16,17,16,20,20,18,18 }, new int[8],
            new[] { 25,19,22,11,13,8,7,5 }, new[] { 9,14,7,34,11,14,7,37 }, new int[8], new[] { 10,13,7,4,16,14,9,4 },
            new int[8], new[] { 3,4,15,11,16,17,18,12 }, new[] { 3,4,15,13,13,17,33,18 }, new int[8], new int[8]
        };
        public static readonly int[] SkillLow = { 1, 10, 22, 35, 45, 58, 70, 80 }, SkillHigh = { 12, 25, 42, 55, 68, 80, 90, 95 };
        private static readonly int[] LeaderHigh = { 17, 30, 47, 60, 73, 85, 92, 97 };
        /// <summary>
        /// A leader's range starts one above the member maximum. In biome 0 a member rolls 1..12
        /// and a leader 13..17.
        /// </summary>
        public static (int low, int high) PatrolExperience(int biome, bool leader) => leader ? (SkillHigh[biome] + 1, LeaderHigh[biome]) : (SkillLow[biome], SkillHigh[biome]);
        public static bool Minor(int id) => id == RootCult || id == Fogmen;
        /// <summary>
        /// RootCult appears in biome 1 when roll &lt; .05 and in biome 2 when roll &lt; .10. Fogmen
        /// appear in biome 5 when roll &lt; .08. Otherwise 0 is returned, meaning no local patrol.
        /// </summary>
        public static int LocalPatrol(int biome, double roll) => biome == 1 && roll < .05 || biome == 2 && roll < .10 ? RootCult : biome == 5 && roll < .08 ? Fogmen : 0;
        public static bool PatrolBiomeAllowed(int id, int biome) => !Minor(id) || id == RootCult && (biome == 1 || biome == 2) || id == Fogmen && biome == 5;
        public static bool Active(int id) => id >= 1 && id <= Count && id != 3 && id != 6 && id != 8;
        public static int Current(int id) => id == 6 || id == 8 ? 7 : id == 3 ? 2 : id;
        public static bool InitiallyHostile(int id) => id == 4 || id == 9 || id == 10 || Minor(id);
        /// <summary>
        /// Examples: 4 vs 1 is true because 1 is not initially hostile. 4 vs 9 is false because
        /// both are hostile. 9 vs 10 is true, and 1 vs 2 is false. Any pair involving a minor
        /// faction is true.
        /// </summary>
        public static bool Enemies(int a, int b)
        {
            if (!Active(a) || !Active(b) || a == b) return false;
            if (Minor(a) || Minor(b)) return true;
            if (a == 4 || b == 4) return !InitiallyHostile(a) || !InitiallyHostile(b);
            if (InitiallyHostile(a) || InitiallyHostile(b)) return true;
            return false;
        }
        // Biomas vanilla mapeados para os oito tiers de equipamento (0..7).
        public static int Tier(int biome, int minimum, int variation) => Math.Max(minimum, Math.Min(7, Math.Max(0, biome + variation)));
        /// <summary>
        /// Index 0 is skipped, negative weights count as 0, and a zero total returns 0. The roll is
        /// clamped below 1, so point stays under total. Example with the biome-0 column
        /// {0,38,12,0,25,9,0,10,0,3,3,0,0}: the total is 100, and roll .45 gives 45, then 7 after
        /// 38, then -5 after 12, so 2 is returned.
        /// </summary>
        public static int Pick(int[] weights, double roll)
        {
            long total = 0; for (int i = 1; i < weights.Length; i++) total += Math.Max(0, weights[i]); if (total <= 0) return 0;
            double point = Math.Max(0, Math.Min(.999999999, roll)) * total;
            for (int i = 1; i < weights.Length; i++) { point -= Math.Max(0, weights[i]); if (point < 0) return i; }
            return 0;
        }
    }
}
