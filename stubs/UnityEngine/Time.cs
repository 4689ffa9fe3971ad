// Stand-in for UnityEngine.Time (engine): clocks advanced by Engine.Step (scaled by timeScale, and unscaled).
namespace UnityEngine
{
    public static class Time
    {
        static float t, ut, ft, dt = 0.02f, udt = 0.02f, fdt = 0.02f, scale = 1f;
        static int frames;
        internal static bool inFixed;

        public static float time => inFixed ? ft : t;
        public static float fixedTime => ft;
        public static float deltaTime => inFixed ? fdt : dt;
        public static float fixedDeltaTime { get => fdt; set => fdt = value; }
        public static float unscaledTime => ut;
        public static float unscaledDeltaTime => udt;
        public static float timeScale { get => scale; set => scale = value < 0 ? 0 : value; }
        public static int frameCount => frames;
        /// <summary>
        /// This advances only with frames here, while Unity's realtimeSinceStartup is a live clock
        /// that also moves within a frame.
        /// </summary>
        public static float realtimeSinceStartup => ut;

        internal static void BeginFrame(float delta) { frames++; udt = delta; ut += delta; dt = delta * scale; t += dt; }
        internal static void BeginFixed() { inFixed = true; ft += fdt; }
        internal static void Reset() { t = ut = ft = 0; dt = udt = fdt = 0.02f; scale = 1; frames = 0; inFixed = false; }
    }
}
