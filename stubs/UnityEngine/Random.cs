// Stand-in for the Unity engine's Random (seeded pseudo-random numbers).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static int s_Seed = Environment.TickCount;
        static System.Random rng = new System.Random(s_Seed);
        /// <summary>
        /// Unlike the engine's inclusive float range, max is practically never returned here.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            return min < max ? rng.Next(min, max) : rng.Next(max + 1, min + 1);
        }
    }
}
