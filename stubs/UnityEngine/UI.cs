// Stand-in for Unity UI (uGUI) components used by the plug-in: Graphic, MaskableGraphic, Image, RawImage, Selectable, InputField — stored values.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        void Awake() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// Left unset, this returns null, unlike Unity's Graphic, which falls back to its default
        /// UI material.
        /// </summary>
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        Sprite overridden;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overridden ? overridden : sprite; set => overridden = value; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        // Focus follows the EventSystem's selection.
        internal bool Selected => isActiveAndEnabled && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused => Selected;
    }
}
