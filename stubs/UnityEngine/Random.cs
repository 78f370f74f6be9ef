// Stand-in for UnityEngine: Random (unseeded)
namespace UnityEngine
{
    /// <summary>
    /// Draws from the shared System.Random, so unlike Unity's Random its sequence cannot be seeded
    /// or replayed.
    /// </summary>
    public static class Random
    {
        private static System.Random Rng => System.Random.Shared;

        // 0..1, both ends included.
        public static float value => Rng.Next(0, 16777217) / 16777216f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive) return Rng.Next(minInclusive, maxExclusive);
            return Rng.Next(maxExclusive + 1, minInclusive + 1);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
