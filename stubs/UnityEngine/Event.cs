// Stand-in for Unity's IMGUI Event and EventType: the event an OnGUI pass is handling (set by IMGUI.Pass).
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }
        EventType _type;
        Vector2 screenMouse;
        public Event() { }
        public Event(EventType type, Vector2 guiMouse) { _type = rawType = type; screenMouse = guiMouse; }
        public EventType type { get => _type; set => _type = rawType = value; }
        public EventType rawType { get; private set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        // Local to the current GUI group / scroll view / area, as in Unity.
        public Vector2 mousePosition { get => screenMouse - IMGUI.Offset; set => screenMouse = value + IMGUI.Offset; }
        public void Use() { if (_type != EventType.Repaint && _type != EventType.Layout) _type = EventType.Used; }
    }
}
