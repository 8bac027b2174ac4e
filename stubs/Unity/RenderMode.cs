// Stand-in for Unity's RenderMode (only the members the plugins use).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay
    }
}
