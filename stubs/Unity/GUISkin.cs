// Stand-in for UnityEngine.GUISkin (only the members the plugins use).
namespace UnityEngine
{
    public partial class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 15f };
    }
}
