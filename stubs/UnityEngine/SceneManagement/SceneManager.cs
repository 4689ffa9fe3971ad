// Stand-in for UnityEngine.SceneManagement.Scene and SceneManager (engine): the one loaded scene, and DontDestroyOnLoad's scene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public bool IsValid() => handle != 0;
        public override string ToString() => name;
    }
    public static class SceneManager
    {
        static readonly Scene active = new Scene(1, "main");
        internal static readonly Scene dontDestroyScene = new Scene(-1, "DontDestroyOnLoad");
        /// <summary>
        /// Always the fixed scene "main", unlike Unity's currently active scene.
        /// </summary>
        public static Scene GetActiveScene() => active;
    }
}
