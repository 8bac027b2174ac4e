// Stand-in for Unity's TextureWrapMode (only the members the plugins use).
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }
}
