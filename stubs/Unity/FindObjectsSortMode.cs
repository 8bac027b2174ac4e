// Stand-in for UnityEngine.FindObjectsSortMode (only the members the plugins use).
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }
}
