// Stand-in for Unity's RenderTextureFormat (only the members the plugins use).
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32
    }
}
