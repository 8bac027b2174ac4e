// Stand-in for Unity's PlayerPrefs (only the members the plugins use): kept in memory for the process.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        private static readonly Dictionary<string, int> s_ints = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue)
        {
            return s_ints.TryGetValue(key, out int v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            s_ints[key] = value;
        }

        public static void Save()
        {
        }

        // Engine.Reset forgets every value (for tests).
        internal static void Clear()
        {
            s_ints.Clear();
        }
    }
}
