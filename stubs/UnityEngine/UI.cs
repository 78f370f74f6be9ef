// Stand-in for UnityEngine: canvases, fonts, screen-rectangle maths and the UnityEngine.UI graphics
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    // Rectangles are laid out from anchors, pivot, anchoredPosition and sizeDelta up the RectTransform
    // chain; a RectTransform without a RectTransform parent covers the whole screen. Rotation and scale are ignored.
    public static class RectTransformUtility
    {
        /// <summary>
        /// Rectangles with no RectTransform parent span this fixed 1920 by 1080, whereas a Unity
        /// overlay canvas follows the real screen size.
        /// </summary>
        internal static Vector2 ScreenSize = new Vector2(1920f, 1080f);

        /// <summary>
        /// Unlike Unity, cam is ignored and no rotation or projection applies: this is an
        /// edge-inclusive box test against the rectangle ScreenRect computes.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 min, max;
            ScreenRect(rect, out min, out max);
            return screenPoint.x >= min.x && screenPoint.x <= max.x && screenPoint.y >= min.y && screenPoint.y <= max.y;
        }

        // The point relative to the rectangle's pivot.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector2 min, max;
            ScreenRect(rect, out min, out max);
            Vector2 pivotPoint = new Vector2(min.x + (max.x - min.x) * rect.pivot.x, min.y + (max.y - min.y) * rect.pivot.y);
            localPoint = new Vector2(screenPoint.x - pivotPoint.x, screenPoint.y - pivotPoint.y);
            // This stub always returns true, whereas Unity returns false when the ray from cam
            // misses the rectangle's plane.
            return true;
        }

        internal static void ScreenRect(RectTransform rect, out Vector2 min, out Vector2 max)
        {
            RectTransform parent = rect.parent as RectTransform;
            if (parent == null)
            {
                min = new Vector2(0f, 0f);
                max = ScreenSize;
                return;
            }
            Vector2 pMin, pMax;
            ScreenRect(parent, out pMin, out pMax);
            float pw = pMax.x - pMin.x;
            float ph = pMax.y - pMin.y;
            float aMinX = pMin.x + rect.anchorMin.x * pw, aMaxX = pMin.x + rect.anchorMax.x * pw;
            float aMinY = pMin.y + rect.anchorMin.y * ph, aMaxY = pMin.y + rect.anchorMax.y * ph;
            float w = aMaxX - aMinX + rect.sizeDelta.x;
            float h = aMaxY - aMinY + rect.sizeDelta.y;
            float px = aMinX + (aMaxX - aMinX) * rect.pivot.x + rect.anchoredPosition.x;
            float py = aMinY + (aMaxY - aMinY) * rect.pivot.y + rect.anchoredPosition.y;
            min = new Vector2(px - w * rect.pivot.x, py - h * rect.pivot.y);
            max = new Vector2(min.x + w, min.y + h);
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
