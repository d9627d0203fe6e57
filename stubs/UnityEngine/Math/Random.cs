// Stand-in for UnityEngine.Random: a global xorshift128 generator, seeded from the clock at
// start and reseeded by InitState, so a given seed always yields the same sequence.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        private static uint s0, s1, s2, s3;

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        private static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // 0..1, both ends included.
        public static float value { get { return (NextUInt() & 0x7FFFFFu) / 8388607f; } }

        // min..max, both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        // min included, max excluded; min when they are equal. With max < min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            if (span > 0) return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
            return (int)(minInclusive - (long)(NextUInt() % (ulong)(-span)));
        }

        // A point spread evenly over the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
