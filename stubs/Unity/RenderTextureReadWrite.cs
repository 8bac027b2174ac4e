// Stand-in for Unity's RenderTextureReadWrite (only the members the plugins use).
namespace UnityEngine
{
    public enum RenderTextureReadWrite
    {
        Default
    }
}
