// Stand-in for Unity's CursorLockMode (only the members the plugins use).
namespace UnityEngine
{
    public enum CursorLockMode
    {
        None,
        Locked
    }
}
