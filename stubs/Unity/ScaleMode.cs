// Stand-in for UnityEngine.ScaleMode (only the members the plugins use).
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }
}
