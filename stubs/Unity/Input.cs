// Stand-in for UnityEngine.Input: the key state that Engine.Press/Engine.Hold set.
namespace UnityEngine
{
    public static partial class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return Engine.s_held.Contains(key) || Engine.s_down.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return Engine.s_down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return Engine.s_up.Contains(key);
        }
    }
}
