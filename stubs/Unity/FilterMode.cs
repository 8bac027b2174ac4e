// Stand-in for Unity's FilterMode (only the members the plugins use).
namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear,
        Trilinear
    }
}
