// Stand-in for UnityEngine.TextClipping (only the members the plugins use).
namespace UnityEngine
{
    public enum TextClipping
    {
        Overflow,
        Clip
    }
}
