// Stand-in for UnityEngine.Resources (only the members the plugins use).
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        // Every live object, active or not, scene object or asset.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Engine.FindAll(typeof(T), true).Cast<T>().ToArray();
        }
    }
}
