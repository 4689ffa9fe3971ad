// Stand-in for UnityEngine.Random (engine): a seeded xorshift128 generator whose state can be saved and restored.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable] public struct State { internal uint s0, s1, s2, s3; }
        static State st = Seed(Environment.TickCount);

        public static State state { get => st; set => st = value; }
        public static void InitState(int seed) => st = Seed(seed);
        static State Seed(int seed)
        {
            uint a = (uint)seed, b = a * 1812433253u + 1, c = b * 1812433253u + 1, d = c * 1812433253u + 1;
            return new State { s0 = a, s1 = b, s2 = c, s3 = d };
        }
        static uint Next()
        {
            uint t = st.s0 ^ (st.s0 << 11);
            st.s0 = st.s1; st.s1 = st.s2; st.s2 = st.s3;
            return st.s3 = st.s3 ^ (st.s3 >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>
        /// Unity throws when its Random is used off the main thread, while this stub has no such
        /// check.
        /// </summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive >= maxExclusive ? minInclusive : (int)(minInclusive + (long)(Next() % (ulong)((long)maxExclusive - minInclusive)));
        public static Vector3 insideUnitSphere
        {
            get { while (true) { var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } }
        }
        public static Vector2 insideUnitCircle
        {
            get { while (true) { var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); if (v.sqrMagnitude <= 1f) return v; } }
        }
        public static Vector3 onUnitSphere
        {
            get { while (true) { var v = insideUnitSphere; if (v.sqrMagnitude > 1e-6f) return v.normalized; } }
        }
    }
}
