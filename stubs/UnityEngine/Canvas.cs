// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and RenderMode: stored values; a root overlay canvas spans the screen.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        // Called once a frame before canvases (and IMGUI) render.
        internal static void FireWillRender() { preWillRenderCanvases?.Invoke(); }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // As in Unity, a Canvas makes its GameObject's Transform a RectTransform.
        void Awake() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>()) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) root = c; }
                return root;
            }
        }

        // A root screen-space-overlay canvas is sized to the screen and centred on it, in pixels.
        internal void Drive()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rt) || !isRootCanvas) return;
            float s = scaleFactor > 0 ? scaleFactor : 1f;
            rt.SetDriven(new Vector2(Screen.width / s, Screen.height / s));
            rt.localScale = new Vector3(s, s, s);
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class CanvasRenderer : Component { }
}
