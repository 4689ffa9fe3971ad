// Stand-in for Unity's GUILayout, GUILayoutOption and GUILayoutUtility: controls placed by IMGUI's simple stacking layout.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type { Width, Height, MinWidth, MinHeight, MaxWidth, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Type type; internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.Height, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.ExpandHeight, expand ? 1 : 0);

        static GUIContent C(string text) => new GUIContent(text);
        static Rect R(GUIContent content, GUIStyle style, GUILayoutOption[] options) => IMGUI.Next(0, 0, style, content, options, style.stretchWidth, style.stretchHeight);

        public static void Label(string text, params GUILayoutOption[] options) => Label(C(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(C(text), style, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(R(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(C(text), GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(C(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(R(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(C(text), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(R(content, style, options), content, style);
        /// <summary>
        /// This is a one-shot Button, unlike Unity's RepeatButton, which stays true while the mouse
        /// is held.
        /// </summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(R(C(text), style, options), value, C(text), style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(R(C(text), style, options), text, maxLength, style);
        public static string TextArea(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textArea, options);

        public static void Space(float pixels) => IMGUI.Space(pixels, false);
        public static void FlexibleSpace() => IMGUI.Space(0, true);

        public static void BeginHorizontal(params GUILayoutOption[] options) => IMGUI.BeginGroup(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => IMGUI.BeginGroup(true, style, options);
        public static void EndHorizontal() => IMGUI.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => IMGUI.BeginGroup(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => IMGUI.BeginGroup(false, style, options);
        public static void EndVertical() => IMGUI.EndGroup();

        public static void BeginArea(Rect screenRect) => IMGUI.BeginArea(screenRect, null);
        public static void BeginArea(Rect screenRect, GUIStyle style) => IMGUI.BeginArea(screenRect, style);
        public static void EndArea() => IMGUI.EndArea();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => IMGUI.BeginScrollView(scrollPosition, options);
        /// <summary>
        /// The style argument is ignored in this stub.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => IMGUI.BeginScrollView(scrollPosition, options);
        public static void EndScrollView() => IMGUI.EndScrollView(true);

        /// <summary>
        /// Options are ignored here and the window is not sized to its content as Unity's
        /// GUILayout.Window does; the rect passes straight to GUI.Window.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => IMGUI.Next(width, height, null, null, options, false);
        /// <summary>
        /// This ignores the style argument, which Unity takes into account when reserving the rect.
        /// </summary>
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Next(width, height, null, null, options, false);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Next(0, 0, style, content, options, style.stretchWidth, style.stretchHeight);
        public static Rect GetLastRect() => IMGUI.lastRect;
    }
}
