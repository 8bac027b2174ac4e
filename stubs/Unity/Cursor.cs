// Stand-in for Unity's Cursor (only the members the plugins use).
namespace UnityEngine
{
    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
