// Stand-in for UnityEngine.Screen: a fixed 1920x1080 screen.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
