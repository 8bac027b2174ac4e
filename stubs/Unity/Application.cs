// Stand-in for UnityEngine.Application (only the members the plugins use).
namespace UnityEngine
{
    public static partial class Application
    {
        // No browser here: the request is printed.
        public static void OpenURL(string url)
        {
            System.Console.WriteLine("[OpenURL] " + url);
        }
    }
}
