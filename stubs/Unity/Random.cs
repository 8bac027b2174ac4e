// Stand-in for UnityEngine.Random (only the members the plugins use).
namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>
        /// Fixed seed: every run repeats one sequence, while Unity seeds randomly at startup.
        /// </summary>
        internal static System.Random s_rng = new System.Random(12345);

        public static float value => (float)s_rng.NextDouble();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }
    }
}
