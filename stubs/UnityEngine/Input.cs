// Stand-in for UnityEngine.Input (engine): key, mouse and scroll state that a run or test sets before a frame (SetKey, SetMousePosition, SetScroll).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        static Vector3 mouse, lastMouse;
        static float scroll;

        public static void SetKey(KeyCode key, bool isDown)
        {
            if (isDown ? held.Add(key) : held.Remove(key)) (isDown ? down : up).Add(key);
        }
        public static void SetMousePosition(Vector3 position) => mouse = position;
        public static void SetScroll(float y) => scroll = y;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition => mouse;
        public static Vector2 mouseScrollDelta => new Vector2(0, scroll);

        // Axes as in Unity's default input settings (no smoothing): mouse motion since the last frame, scroll, WASD/arrow keys.
        public static float GetAxis(string axisName) => axisName switch
        {
            "Mouse X" => (mouse.x - lastMouse.x) * 0.1f,
            "Mouse Y" => (mouse.y - lastMouse.y) * 0.1f,
            "Mouse ScrollWheel" => scroll * 0.1f,
            "Horizontal" => Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow),
            "Vertical" => Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow),
            _ => throw new System.ArgumentException("Input Axis " + axisName + " is not setup."),
        };
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        static float Axis(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        internal static void EndFrame() { down.Clear(); up.Clear(); scroll = 0; lastMouse = mouse; }
        internal static void Reset() { held.Clear(); EndFrame(); mouse = lastMouse = Vector3.zero; }
    }

    /// <summary>
    /// Only a subset of Unity's key codes is listed, with no punctuation or joystick keys, but the
    /// listed ones keep Unity's numbers.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
