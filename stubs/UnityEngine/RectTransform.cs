// Stand-in for Unity's RectTransform and RectTransformUtility: anchors/pivot/size rect math over the Transform, and screen/rect conversions.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        // Changing anchors or pivot keeps anchoredPosition, moving the local position, as in Unity.
        public Vector2 anchorMin { get => min; set { var a = anchoredPosition; min = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => max; set { var a = anchoredPosition; max = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { var a = anchoredPosition; piv = value; anchoredPosition = a; } }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        Vector2 AnchorReference
        {
            get
            {
                var p = ParentRect;
                return new Vector2(p.x + p.width * Mathf.Lerp(min.x, max.x, piv.x), p.y + p.height * Mathf.Lerp(min.y, max.y, piv.y));
            }
        }

        public Vector2 anchoredPosition
        {
            get { var r = AnchorReference; var l = localPosition; return new Vector2(l.x - r.x, l.y - r.y); }
            set { var r = AnchorReference; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        public Rect rect
        {
            get
            {
                DriveRoot();
                var p = ParentRect;
                float w = sizeDelta.x + (max.x - min.x) * p.width, h = sizeDelta.y + (max.y - min.y) * p.height;
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = ParentRect; var s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - p.width * (max.x - min.x); else s.y = size - p.height * (max.y - min.y);
            sizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array or one shorter than four throws here, while Unity logs an error and
            // returns without writing any corners.
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // The root overlay canvas of this hierarchy is kept sized and placed on the screen.
        internal void DriveRoot()
        {
            Canvas top = null;
            for (Transform t = this; t; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) top = c; }
            if (top) top.Drive();
        }

        internal void SetDriven(Vector2 size) { min = max = Vector2.zero; piv = new Vector2(.5f, .5f); sizeDelta = size; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (!cam) return new Vector2(worldPoint.x, worldPoint.y);
            var s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        // Intersects the screen ray (straight into the screen for a null camera) with the rect's plane.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            rect.DriveRoot();
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, -100f), direction = Vector3.forward;
            if (cam) { var ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f)); origin = ray.origin; direction = ray.direction; }
            var normal = rect.forward;
            float d = Vector3.Dot(direction, normal);
            if (Mathf.Abs(d) < 1e-6f) return false;
            worldPoint = origin + direction * (Vector3.Dot(rect.position - origin, normal) / d);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            var local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
    }
}
