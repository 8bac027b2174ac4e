// Stand-in for Unity's LayerMask (only the members the plugins use): the game's layer names by index.
using System;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain" };

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(s_layers, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0)
                {
                    mask |= 1 << i;
                }
            }
            return mask;
        }
    }
}
