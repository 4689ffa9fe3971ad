// Stand-in for Unity's EventSystems (UIBehaviour, EventSystem, PointerEventData, RaycastResult): selection and a plain UI raycast over live Graphics.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        readonly EventSystem system;
        public BaseEventData(EventSystem eventSystem) { system = eventSystem; }
        public GameObject selectedObject { get => system ? system.currentSelectedGameObject : null; set { if (system) system.SetSelectedGameObject(value); } }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance, index;
        public int depth;
        public Vector2 screenPosition;
        public bool isValid => gameObject;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem s_current;
        public static EventSystem current { get => s_current ? s_current : null; set => s_current = value; }
        GameObject selected;
        public GameObject currentSelectedGameObject => selected ? selected : null;
        /// <summary>
        /// This only stores the object in this stub, whereas Unity's version also sends deselect
        /// and select events to the old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        void OnEnable() { if (!s_current) s_current = this; }
        void OnDisable() { if (s_current == this) s_current = null; }

        // Every active raycast-target Graphic whose rect contains the pointer, deepest (front-most) first;
        // Graphics under a CanvasGroup that does not block raycasts are skipped.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Unity asks each registered raycaster and ranks hits by sorting order and draw depth,
            // whereas this stub tests every Graphic directly, leaves distance at zero and ranks by
            // transform nesting depth alone.
            foreach (var g in FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!g || !g.isActiveAndEnabled || !g.raycastTarget || !g.rectTransform) continue;
                var canvas = g.canvas;
                if (!canvas) continue;
                var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam) || !Blocks(g.transform)) continue;
                int depth = 0;
                for (var t = g.transform.parent; t; t = t.parent) depth++;
                raycastResults.Add(new RaycastResult { gameObject = g.gameObject, depth = depth, screenPosition = eventData.position });
            }
            raycastResults.Sort((a, b) => b.depth.CompareTo(a.depth));
            for (int i = 0; i < raycastResults.Count; i++) { var r = raycastResults[i]; r.index = i; raycastResults[i] = r; }
        }

        static bool Blocks(Transform t)
        {
            for (; t; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (!group || !group.enabled) continue;
                if (!group.blocksRaycasts) return false;
                if (group.ignoreParentGroups) return true;
            }
            return true;
        }
    }
}
