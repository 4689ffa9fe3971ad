// Stand-in for UnityEngine's Application, Screen, Cursor, CursorLockMode, SystemInfo and Resources (engine): plain stored values and look-ups.
using System.Linq;

namespace UnityEngine
{
    public static class Application { public static bool isFocused { get; set; } = true; }
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
    public static class SystemInfo { public static bool supportsAsyncGPUReadback { get; set; } = true; }
    public static class Resources
    {
        // Every object of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>(true).ToArray();
    }
}
