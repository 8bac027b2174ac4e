// Stand-in for Unity's Shader (only the members the plugins use): one shader object per name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader s) || !s)
            {
                s = s_shaders[name] = new Shader { name = name };
            }
            return s;
        }
    }
}
