// Stand-in for Unity's TextureFormat (only the members the plugins use).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24,
        RGBA32
    }
}
