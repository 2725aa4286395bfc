// Stand-in for UnityEngine.RectTransformUtility, computed from the RectTransform's rect and world
// transform. No camera projection exists here: a null or any camera means screen space, where
// screen pixels are world x/y (as a ScreenSpaceOverlay canvas is laid out).
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        // Casts the screen ray (along +z) onto the plane of the rect; false if it runs parallel.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            var origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
            var direction = Vector3.forward;
            var normal = rect.rotation * Vector3.back;
            float denominator = Vector3.Dot(direction, normal);
            if (Mathf.Abs(denominator) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / denominator;
            worldPoint = origin + direction * distance;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var worldPoint)) return false;
            localPoint = rect.InverseTransformPoint(worldPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var localPoint) && rect.rect.Contains(localPoint);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }
}
