// Stand-in for Unity's IMGUI styling types (GUIStyle, GUIStyleState, RectOffset, GUIContent, GUISkin, text enums): plain values and simple text measuring.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public Texture image;
        public string tooltip;
        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(string text, Texture image) : this(text, image, "") { }
        public GUIContent(Texture image) : this("", image, "") { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) : this(src.text, src.image, src.tooltip) { }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public TextAnchor alignment;
        public TextClipping clipping;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy();
            alignment = other.alignment; clipping = other.clipping; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        // Plain metrics: 7 px per character and 18 px per line at font size 14, scaled by the font size.
        float Size => fontSize > 0 ? fontSize : 14f;
        float CharWidth => 7f * Size / 14f * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 1.1f : 1f);
        public float lineHeight => Mathf.Round(18f * Size / 14f);
        string[] Lines(GUIContent content)
        {
            string text = content?.text ?? "";
            // This strips every angle-bracket span, whereas Unity removes only the tags it
            // supports and shows others as text.
            if (richText) text = Regex.Replace(text, "<[^>]*>", "");
            return text.Split('\n');
        }

        public Vector2 CalcSize(GUIContent content)
        {
            int longest = 0; var lines = Lines(content);
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            // An image adds a fixed 20 px here instead of its own width.
            float w = fixedWidth > 0 ? fixedWidth : longest * CharWidth + padding.horizontal + (content?.image ? 20f : 0f);
            float h = fixedHeight > 0 ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            // This wraps by character count, not at word breaks as Unity does, so the number of
            // wrapped lines can differ from Unity's.
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth)), count = 0;
            foreach (var line in Lines(content)) count += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return count * lineHeight + padding.vertical;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box, button, label, textField, textArea, toggle, window;
        public GUISkin()
        {
            label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), wordWrap = true };
            box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter, wordWrap = true };
            button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.MiddleCenter };
            textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4), richText = false };
            textArea = new GUIStyle(textField) { wordWrap = true };
            toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 0), margin = new RectOffset(4, 4, 4, 4) };
            window = new GUIStyle { padding = new RectOffset(8, 8, 20, 8), alignment = TextAnchor.UpperCenter };
            foreach (var s in new[] { label, box, button, textField, textArea, toggle, window }) s.normal.textColor = new Color(.9f, .9f, .9f, 1f);
        }
    }
}
