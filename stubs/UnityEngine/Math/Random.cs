// Part of the Unity stand-in (stubs/UnityEngine): Random, the engine's shared seedable random numbers (InitState sets the
// seed; the same seed gives the same sequence).
using System;

namespace UnityEngine
{
    public sealed class Random
    {
        static System.Random rng = new System.Random();

        public static void InitState(int seed) { rng = new System.Random(seed); }

        // 0..1 inclusive.
        public static float value { get { return (float)(rng.Next(0, 0x1000001) / (double)0x1000000); } }
        // min..max inclusive.
        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * value; }
        // min..max-1 (max exclusive); min when max <= min.
        public static int Range(int minInclusive, int maxExclusive) { return maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive; }
    }
}
