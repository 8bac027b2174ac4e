// Stand-in for UnityEngine.EventType (only the members the plugins and Engine use).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        Repaint = 7,
        ScrollWheel = 6,
        Used = 12
    }
}
