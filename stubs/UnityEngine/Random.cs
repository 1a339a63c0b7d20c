// Stand-in for UnityEngine's Random (Unity can't be had here): one seeded xorshift128 generator of our own, only the members the mod calls.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        [Serializable]
        public struct State
        {
            private uint s0;
            private uint s1;
            private uint s2;
            private uint s3;

            internal State(uint a, uint b, uint c, uint d)
            {
                s0 = a;
                s1 = b;
                s2 = c;
                s3 = d;
            }

            internal uint Next()
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        private static State current = Seeded(Environment.TickCount);

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed) => current = Seeded(seed);

        /// <summary>
        /// Each of the four words comes from this stub's own 64-bit mix of the seed. A given seed
        /// therefore does not reproduce the sequence that Unity's InitState gives for that seed.
        /// </summary>
        private static State Seeded(int seed)
        {
            ulong z = unchecked((ulong)(uint)seed + 0x9E3779B97F4A7C15ul);
            uint Mix()
            {
                z = unchecked(z + 0x9E3779B97F4A7C15ul);
                ulong v = z;
                v = unchecked((v ^ (v >> 30)) * 0xBF58476D1CE4E5B9ul);
                v = unchecked((v ^ (v >> 27)) * 0x94D049BB133111EBul);
                return (uint)(v ^ (v >> 31)) | 1u;
            }
            return new State(Mix(), Mix(), Mix(), Mix());
        }

        private static uint NextUInt() => current.Next();

        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive)
            {
                return minInclusive;
            }
            return maxExclusive > minInclusive
                ? (int)(minInclusive + NextUInt() % (long)(maxExclusive - (long)minInclusive))
                : (int)(minInclusive - NextUInt() % (long)(minInclusive - (long)maxExclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * MathF.PI * 2f, r = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r);
            }
        }
    }
}
