// Stand-in for Unity's GUI (IMGUI) class: controls at explicit rects; texts drawn are recorded, buttons click via GUI.Press or real mouse clicks.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // Texts drawn by labels, boxes, buttons, toggles, text fields and windows in the last completed frame (Repaint pass).
        public static List<string> Drawn { get; internal set; } = new List<string>();
        internal static string pendingPress, pendingType;
        // The next frame, the first enabled button/toggle drawn with exactly this text reports a click once.
        public static void Press(string text) => pendingPress = text ?? "";
        // The next frame, the first text field drawn takes this text, as if the user had typed it.
        public static void Type(string text) => pendingType = text ?? "";

        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ? s_skin : (s_skin = new GUISkin()); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        static string focused = "";

        internal static void ResetFrameState()
        {
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; matrix = Matrix4x4.identity;
        }

        static GUIContent C(string text) => new GUIContent(text);

        public static void Label(Rect position, string text) => Label(position, C(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, C(text), style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => IMGUI.Record(content?.text);

        public static void Box(Rect position, string text) => Box(position, C(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, C(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => IMGUI.Record(content?.text);

        public static bool Button(Rect position, string text) => Button(position, C(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, C(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            IMGUI.Record(content?.text);
            return IMGUI.Click(position, content?.text ?? "");
        }
        /// <summary>
        /// This acts as a one-shot Button here, whereas Unity's RepeatButton reports true on every
        /// frame the mouse is held on it.
        /// </summary>
        public static bool RepeatButton(Rect position, string text) => Button(position, C(text), skin.button);

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, C(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, C(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            IMGUI.Record(content?.text);
            if (!IMGUI.Click(position, content?.text ?? "")) return value;
            changed = true; return !value;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string result = IMGUI.Text(text, maxLength);
            if (result != text) changed = true;
            IMGUI.Record(result);
            return result;
        }
        public static string TextArea(Rect position, string text) => TextField(position, text, -1, skin.textArea);
        public static string TextArea(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textArea);

        /// <summary>
        /// This draws nothing and records nothing in this stub.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition = IMGUI.Wheel(position, scrollPosition, viewRect.height);
            IMGUI.PushOffset(position.x - viewRect.x - scrollPosition.x, position.y - viewRect.y - scrollPosition.y);
            return scrollPosition;
        }
        public static void EndScrollView() => IMGUI.EndScrollView(false);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        /// <summary>
        /// This runs the window function at once and returns clientRect unchanged, whereas Unity
        /// returns the rect as moved by dragging.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            IMGUI.Record(text);
            IMGUI.BeginArea(clientRect, style);
            try { func?.Invoke(id); } finally { IMGUI.EndArea(); }
            return clientRect;
        }

        public static string GetNameOfFocusedControl() => focused;
        /// <summary>
        /// Any name is stored here, whereas Unity only focuses a control that was given that name
        /// by SetNextControlName.
        /// </summary>
        public static void FocusControl(string name) => focused = name ?? "";
    }
}
