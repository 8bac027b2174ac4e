// Stand-in for UnityEngine.HideFlags (only the members the plugins use).
namespace UnityEngine
{
    [System.Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
