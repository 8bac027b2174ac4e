// Stand-in for UnityEngine.GUIStyle (only the members the plugins use); sizes are a plain estimate from the
// text length and font size.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public TextClipping clipping;
        public float fixedWidth;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
        }

        public static GUIStyle none => new GUIStyle();

        private float Size => fontSize > 0 ? fontSize : 14f;

        // A character is taken as half the font size wide (bold a little wider), a line as 1.2 times it high.
        private float TextWidth(string line)
        {
            return line.Length * Size * (fontStyle == FontStyle.Bold ? 0.55f : 0.5f);
        }

        private string Plain(string text)
        {
            text = text ?? "";
            // Every span between angle brackets is removed, whereas Unity strips only the
            // rich-text tags it recognises and shows other bracketed text as it is.
            return richText ? Regex.Replace(text, "<[^>]+>", "") : text;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content.text).Split('\n');
            float w = 0f;
            foreach (string l in lines)
            {
                w = Math.Max(w, TextWidth(l));
            }
            return new Vector2(w + padding.horizontal, lines.Length * Size * 1.2f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.horizontal);
            int count = 0;
            foreach (string l in Plain(content.text).Split('\n'))
            {
                // Wrapped lines are counted as estimated width over inner width, rounded up, not
                // broken at word boundaries as Unity does.
                count += wordWrap ? Math.Max(1, (int)Math.Ceiling(TextWidth(l) / inner)) : 1;
            }
            return count * Size * 1.2f + padding.vertical;
        }
    }
}
