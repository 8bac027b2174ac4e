// Stand-in for Unity's GradientMode (only the members the plugins use).
namespace UnityEngine
{
    public enum GradientMode
    {
        Blend
    }
}
