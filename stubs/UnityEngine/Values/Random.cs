// Stand-in for UnityEngine.Random: pseudo-random numbers from System.Random.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random s_Rng = new System.Random();

        // Float range is inclusive of both ends.
        public static float Range(float minInclusive, float maxInclusive)
        {
            lock (s_Rng) return minInclusive + (maxInclusive - minInclusive) * (float)s_Rng.NextDouble();
        }

        // Int range excludes the maximum; an empty range returns the minimum.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (s_Rng) return s_Rng.Next(minInclusive, maxExclusive);
        }
    }
}
