// Stand-in for Unity's IMGUI machinery: per-frame event passes built from Input, the GUILayout stacking layout, and the record of drawn texts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class IMGUI
    {
        internal sealed class Group
        {
            public bool Horizontal, Expand, Fit;
            public float X, Y, W, H = float.NaN, Cursor, Cross, Fixed;
            public int Id, Expanders;
            public Rect Outer; public Vector2 Scroll; public int Kind; // 0 group, 1 area, 2 layout scroll view
        }
        const float Spacing = 2f;
        static readonly List<Group> groups = new List<Group>();
        static readonly List<Vector2> offsets = new List<Vector2>();
        static Dictionary<int, (float Fixed, int Expanders, float Content)> last = new(), now = new();
        static int nextId;
        static List<string> drawn = new List<string>();
        internal static string pressing, typing;
        static Rect? hot;
        internal static Rect lastRect;

        internal static Vector2 Offset => offsets.Count > 0 ? offsets[offsets.Count - 1] : Vector2.zero;
        internal static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        internal static void Pass(Action invokeOnGui)
        {
            Canvas.FireWillRender();
            pressing = GUI.pendingPress; GUI.pendingPress = null; typing = GUI.pendingType; GUI.pendingType = null;
            drawn = new List<string>();
            // Every event in one pass carries this single mouse position, read once from Input,
            // whereas Unity gives each event the position at which it happened.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event>();
            // Events come from the frame's Input state in a fixed order (button downs, keys,
            // scroll, button ups, then Repaint), not in the order they happened as in Unity.
            for (int b = 0; b < 3; b++) if (Input.GetMouseButtonDown(b)) events.Add(new Event(EventType.MouseDown, mouse) { button = b, clickCount = 1 });
            var seen = new HashSet<KeyCode>();
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                string n = k.ToString();
                if (Convert.ToInt32(k) != 0 && seen.Add(k) && !n.StartsWith("Mouse") && !n.StartsWith("Joystick") && Input.GetKeyDown(k))
                    events.Add(new Event(EventType.KeyDown, mouse) { keyCode = k, character = n.Length == 1 ? n.ToLowerInvariant()[0] : '\0' });
            }
            if (Input.mouseScrollDelta.y != 0) events.Add(new Event(EventType.ScrollWheel, mouse) { delta = new Vector2(0f, -3f * Input.mouseScrollDelta.y) });
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonUp(b) || (b == 0 && pressing != null)) events.Add(new Event(EventType.MouseUp, mouse) { button = b, clickCount = 1 });
            events.Add(new Event(EventType.Repaint, mouse));
            try
            {
                foreach (var e in events)
                {
                    Run(new Event(EventType.Layout, mouse), invokeOnGui);
                    Run(e, invokeOnGui);
                    if (e.rawType == EventType.MouseUp) { hot = null; pressing = null; }
                }
            }
            finally
            {
                Event.current = null; pressing = typing = null;
                GUI.Drawn = drawn;
            }
        }

        static void Run(Event e, Action invokeOnGui)
        {
            Event.current = e;
            groups.Clear(); offsets.Clear(); nextId = 0; now = new();
            GUI.ResetFrameState();
            groups.Add(new Group { W = Screen.width, H = Screen.height, Id = nextId++ });
            try { invokeOnGui?.Invoke(); }
            finally { last = now; groups.Clear(); offsets.Clear(); }
        }

        internal static void Reset() { last = new(); now = new(); hot = null; pressing = typing = null; drawn = new List<string>(); GUI.Drawn = new List<string>(); }

        internal static void Record(string text) { if (Repainting && !string.IsNullOrEmpty(text)) drawn.Add(text); }

        // A click: a pending GUI.Press with this text, or a real mouse down then up on the same rect.
        internal static bool Click(Rect r, string text)
        {
            var e = Event.current;
            if (e == null || !GUI.enabled) return false;
            if (e.type == EventType.MouseUp && pressing != null && text == pressing) { pressing = null; e.Use(); return true; }
            if (e.button != 0 || !r.Contains(e.mousePosition)) return false;
            // The pressed control is matched by its screen rect, not by a control ID as in Unity,
            // so two controls drawn on the same rect share one press.
            var screen = new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);
            if (e.type == EventType.MouseDown) { hot = screen; e.Use(); }
            else if (e.type == EventType.MouseUp && hot.HasValue && hot.Value == screen) { hot = null; e.Use(); return true; }
            return false;
        }

        internal static string Text(string text, int maxLength)
        {
            // Pending typed text replaces the whole value at once, unlike Unity, where a text
            // field edits at its cursor one key event at a time.
            if (typing != null && GUI.enabled) { text = typing; typing = null; }
            text ??= "";
            return maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        internal static void PushOffset(float x, float y) { var o = Offset; offsets.Add(new Vector2(o.x + x, o.y + y)); }
        internal static void PopOffset() { if (offsets.Count > 0) offsets.RemoveAt(offsets.Count - 1); }

        static Group Top => groups[groups.Count - 1];

        static (float?, float?, float, float, float, float, bool?, bool?) Parse(GUILayoutOption[] options)
        {
            float? w = null, h = null; float minW = 0, minH = 0, maxW = float.MaxValue, maxH = float.MaxValue; bool? ew = null, eh = null;
            if (options != null)
                foreach (var o in options)
                    switch (o.type)
                    {
                        case GUILayoutOption.Type.Width: w = o.value; break;
                        case GUILayoutOption.Type.Height: h = o.value; break;
                        case GUILayoutOption.Type.MinWidth: minW = o.value; break;
                        case GUILayoutOption.Type.MinHeight: minH = o.value; break;
                        case GUILayoutOption.Type.MaxWidth: maxW = o.value; break;
                        case GUILayoutOption.Type.MaxHeight: maxH = o.value; break;
                        case GUILayoutOption.Type.ExpandWidth: ew = o.value != 0; break;
                        case GUILayoutOption.Type.ExpandHeight: eh = o.value != 0; break;
                    }
            return (w, h, minW, minH, maxW, maxH, ew, eh);
        }

        // Size of an expanding element: its share of what the fixed elements left over in the previous pass.
        static float Share(Group g, float min)
        {
            float size = g.Horizontal ? g.W : g.H;
            if (float.IsNaN(size) || !last.TryGetValue(g.Id, out var rec) || rec.Expanders == 0) return min;
            return Math.Max(min, (size - rec.Fixed) / rec.Expanders);
        }

        // Reserves the next rect in the current layout group (local coordinates).
        internal static Rect Next(float cw, float ch, GUIStyle style, GUIContent content, GUILayoutOption[] options, bool stretchW, bool stretchH = false)
        {
            var g = Top;
            var (ow, oh, minW, minH, maxW, maxH, ew, eh) = Parse(options);
            if (style != null && style.fixedWidth > 0) ow ??= style.fixedWidth;
            if (style != null && style.fixedHeight > 0) oh ??= style.fixedHeight;
            if (content != null) cw = style.CalcSize(content).x;
            bool expandW = ow == null && (ew ?? stretchW), expandH = oh == null && (eh ?? stretchH);
            float w = ow ?? (g.Horizontal ? (expandW ? Share(g, cw) : cw) : (expandW ? g.W : Math.Min(cw, g.W)));
            w = Math.Clamp(w, minW, Math.Max(minW, maxW));
            if (content != null) ch = style.wordWrap ? style.CalcHeight(content, w) : style.CalcSize(content).y;
            float h = oh ?? (!g.Horizontal && expandH ? Share(g, ch) : g.Horizontal && expandH && !float.IsNaN(g.H) ? g.H : ch);
            h = Math.Clamp(h, minH, Math.Max(minH, maxH));
            Rect r;
            if (g.Horizontal)
            {
                r = new Rect(g.X + g.Cursor, g.Y, w, h);
                g.Cursor += w + Spacing; g.Cross = Math.Max(g.Cross, h);
                if (expandW) g.Expanders++; else g.Fixed += w;
            }
            else
            {
                r = new Rect(g.X, g.Y + g.Cursor, w, h);
                g.Cursor += h + Spacing; g.Cross = Math.Max(g.Cross, w);
                if (expandH) g.Expanders++; else g.Fixed += h;
            }
            g.Fixed += Spacing;
            SaveRecord(g);
            return lastRect = r;
        }

        static void SaveRecord(Group g) => now[g.Id] = (g.Fixed, g.Expanders, g.Cursor);

        internal static void Space(float pixels, bool flexible)
        {
            var g = Top;
            if (flexible) { float s = Share(g, 0); g.Cursor += s; g.Expanders++; }
            else { g.Cursor += pixels; g.Fixed += pixels; }
            SaveRecord(g);
        }

        internal static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var p = Top; int id = nextId++;
            var (ow, oh, _, _, _, _, ew, _) = Parse(options);
            var pad = style?.padding ?? new RectOffset();
            bool expand = ow == null && (ew ?? true);
            last.TryGetValue(id, out var rec);
            float w = ow ?? (!p.Horizontal ? p.W : expand ? Share(p, 0) : rec.Fixed + pad.horizontal);
            var outer = new Rect(p.Horizontal ? p.X + p.Cursor : p.X, p.Horizontal ? p.Y : p.Y + p.Cursor, w, oh ?? float.NaN);
            groups.Add(new Group
            {
                Horizontal = horizontal, Expand = expand, Fit = p.Horizontal && !expand && ow == null, Id = id, Outer = outer, X = outer.x + pad.left, Y = outer.y + pad.top,
                W = w - pad.horizontal, H = oh.HasValue ? oh.Value - pad.vertical : float.NaN
            });
        }

        internal static void EndGroup()
        {
            // An end call that does not match the open group is silently ignored, whereas Unity
            // reports an error for it.
            if (groups.Count <= 1 || Top.Kind != 0) return;
            var g = Top; groups.RemoveAt(groups.Count - 1);
            SaveRecord(g);
            var p = Top;
            float padW = g.Outer.width - g.W, padH = (g.Y - g.Outer.y) * 2;
            float contentW = g.Horizontal ? Math.Max(0, g.Cursor - Spacing) : g.Cross, contentH = g.Horizontal ? g.Cross : Math.Max(0, g.Cursor - Spacing);
            float w = g.Fit ? contentW + padW : g.Outer.width;
            float h = !float.IsNaN(g.Outer.height) ? g.Outer.height : contentH + padH;
            if (p.Horizontal) { p.Cursor += w + Spacing; p.Cross = Math.Max(p.Cross, h); if (g.Expand) p.Expanders++; else p.Fixed += w; }
            else { p.Cursor += h + Spacing; p.Cross = Math.Max(p.Cross, w); p.Fixed += h; }
            p.Fixed += Spacing;
            SaveRecord(p);
            lastRect = new Rect(g.Outer.x, g.Outer.y, w, h);
        }

        internal static void BeginArea(Rect r, GUIStyle style)
        {
            if (style != null) GUI.Box(r, "", style);
            var pad = style?.padding ?? new RectOffset();
            PushOffset(r.x + pad.left, r.y + pad.top);
            groups.Add(new Group { Kind = 1, Id = nextId++, W = r.width - pad.horizontal, H = r.height - pad.vertical });
        }

        internal static void EndArea()
        {
            if (groups.Count <= 1 || Top.Kind != 1) return;
            SaveRecord(Top); groups.RemoveAt(groups.Count - 1); PopOffset();
        }

        internal static Vector2 BeginScrollView(Vector2 pos, GUILayoutOption[] options)
        {
            int id = nextId++;
            last.TryGetValue(id, out var rec);
            // No scrollbars are drawn or taken from the size, unlike Unity, which shows them when
            // the content is larger than the view.
            var r = Next(0, rec.Content, null, null, options, true);
            pos = Wheel(r, pos, rec.Content);
            PushOffset(r.x - pos.x, r.y - pos.y);
            groups.Add(new Group { Kind = 2, Id = id, W = r.width, Outer = r });
            return pos;
        }

        internal static void EndScrollView(bool layout)
        {
            if (layout && groups.Count > 1 && Top.Kind == 2) { var g = Top; SaveRecord(g); groups.RemoveAt(groups.Count - 1); lastRect = g.Outer; }
            PopOffset();
        }

        // Mouse wheel over a scroll view moves its position within the content.
        internal static Vector2 Wheel(Rect r, Vector2 pos, float contentHeight)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && r.Contains(e.mousePosition))
            {
                pos.y = Math.Clamp(pos.y + e.delta.y * 10f, 0f, Math.Max(0f, contentHeight - r.height));
                e.Use();
            }
            return pos;
        }
    }
}
