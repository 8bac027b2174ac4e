// Stand-in for UnityEngine.Event: the IMGUI event of the current OnGUI pass (set by Engine).
namespace UnityEngine
{
    public sealed partial class Event
    {
        // Where the mouse is, in screen coordinates.
        internal Vector2 m_screen;

        public static Event current { get; internal set; }

        public EventType type { get; set; }

        public int button { get; set; }

        public Vector2 delta { get; set; }

        // In the coordinates of the current GUI matrix and scroll views, as the code draws.
        public Vector2 mousePosition
        {
            get { return GUI.ScreenToGui(m_screen); }
            set { m_screen = GUI.GuiToScreen(value); }
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
