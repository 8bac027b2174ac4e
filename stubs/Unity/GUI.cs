// Stand-in for UnityEngine.GUI (only the members the plugins use). Nothing is rendered: the repaint pass records
// each label, button, box and texture in screen coordinates into Engine.Drawn, and a queued mouse-down makes the
// enabled button under it return true (and uses the event). Points pass through GUI.matrix and the scroll views.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUI
    {
        private struct Clip
        {
            public Vector2 offset;
            public Rect screen;
        }

        private static readonly Stack<Clip> s_clips = new Stack<Clip>();
        private static bool s_repaint;
        private static GUISkin s_skin;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        public static GUISkin skin
        {
            get { return s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); }
        }

        // Engine: each OnGUI call starts from the default state, as in Unity.
        internal static void BeginPass(bool repaint)
        {
            s_repaint = repaint;
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            depth = 0;
            s_clips.Clear();
            s_clips.Push(new Clip { offset = Vector2.zero, screen = new Rect(0f, 0f, Screen.width, Screen.height) });
        }

        private static Vector2 Offset => s_clips.Count > 0 ? s_clips.Peek().offset : Vector2.zero;

        private static Rect ClipRect => s_clips.Count > 0 ? s_clips.Peek().screen : new Rect(0f, 0f, Screen.width, Screen.height);

        internal static Vector2 GuiToScreen(Vector2 p)
        {
            return matrix.MultiplyPoint3x4(p + Offset);
        }

        internal static Vector2 ScreenToGui(Vector2 p)
        {
            return matrix.InversePoint2D(p) - Offset;
        }

        private static Rect ToScreen(Rect r)
        {
            Vector2 a = GuiToScreen(new Vector2(r.xMin, r.yMin)), b = GuiToScreen(new Vector2(r.xMax, r.yMin));
            Vector2 c = GuiToScreen(new Vector2(r.xMin, r.yMax)), d = GuiToScreen(new Vector2(r.xMax, r.yMax));
            float x0 = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), x1 = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float y0 = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), y1 = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        private static void Record(string kind, Rect position, string text)
        {
            if (!s_repaint)
            {
                return;
            }
            Rect r = ToScreen(position);
            if (r.Overlaps(ClipRect))
            {
                Engine.Record(kind, r, text);
            }
        }

        public static void Label(Rect position, string text)
        {
            Record("Label", position, text);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", position, text);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Label", position, content.text);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Record("Box", position, text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Record("Texture", position, image != null ? image.name : "");
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            // The scale mode is ignored, and the whole position is recorded; Unity's ScaleToFit
            // and ScaleAndCrop draw inside a rect fitted to the image's aspect ratio.
            Record("Texture", position, image != null ? image.name : "");
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            Record("Texture", position, image != null ? image.name : "");
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return DoButton(position, text);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return DoButton(position, content.text);
        }

        private static bool DoButton(Rect position, string text)
        {
            if (s_repaint)
            {
                Record(enabled ? "Button" : "DisabledButton", position, text);
                return false;
            }
            Event e = Event.current;
            // This button returns true on the left mouse-down itself and ignores mouse-up; Unity's
            // button returns true on the mouse-up that ends a press begun on it.
            if (e == null || e.type != EventType.MouseDown || e.button != 0 || !enabled)
            {
                return false;
            }
            Rect r = ToScreen(position);
            if (r.Contains(e.m_screen) && ClipRect.Contains(e.m_screen))
            {
                e.Use();
                return true;
            }
            return false;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false);
        }

        // The wheel scrolls 20 units per step over the view; the offset is kept inside the content.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical)
        {
            Event e = Event.current;
            Rect screen = ToScreen(position);
            if (e != null && e.type == EventType.ScrollWheel && screen.Contains(e.m_screen))
            {
                scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Rect clip = ClipRect;
            float x0 = Mathf.Max(clip.xMin, screen.xMin), y0 = Mathf.Max(clip.yMin, screen.yMin);
            float x1 = Mathf.Min(clip.xMax, screen.xMax), y1 = Mathf.Min(clip.yMax, screen.yMax);
            s_clips.Push(new Clip
            {
                offset = Offset + new Vector2(position.x, position.y) - scrollPosition + new Vector2(viewRect.x, viewRect.y),
                screen = new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0))
            });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_clips.Count > 1)
            {
                s_clips.Pop();
            }
        }
    }
}
