// Stand-in for Unity's PlayerPrefs (only the members the plugins use): kept in PlayerPrefs.txt in the current folder,
// as the config is kept there, so the values last between starts.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        private static readonly string s_path = Path.Combine(Directory.GetCurrentDirectory(), "PlayerPrefs.txt");
        private static readonly Dictionary<string, int> s_ints = File.Exists(s_path)
            ? File.ReadAllLines(s_path).Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]))
            : new Dictionary<string, int>();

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
            File.WriteAllLines(s_path, s_ints.Select(kv => kv.Key + "=" + kv.Value));
        }

        // Engine.Reset forgets every value (for tests).
        internal static void Clear()
        {
            s_ints.Clear();
        }
    }
}
