// Stand-in for Unity's UnityAction (only the members the plugins use).
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
