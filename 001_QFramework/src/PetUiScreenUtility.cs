/*
 * Screen-space helpers for UGUI: projecting a RectTransform's corners to a pixel box, pushing an
 * object back inside the screen, choosing the camera a canvas needs, placing a rect at a screen
 * point and forcing layout to settle. ClampToViewport chains TryGetScreenBoundsAsRect and
 * ViewportCorrection, then turns the pixel offset back into a world move. Screen coordinates start
 * at the bottom-left, with y growing upward.
 */
using UnityEngine;
using UnityEngine.UI;

public static class PetUiScreenUtility
{
    /// <summary>
    /// Returns the shift that puts the box inside the viewport minus padding on each side. Example:
    /// width 1920, padding 10, xMin 1850 and box width 200 allow xMin from 10 to 1710, so x shifts
    /// by -140. A box wider than the space is pinned at the padding edge.
    /// </summary>
    public static Vector2 ViewportCorrection(Rect bounds, Vector2 viewport, float padding)
    {
        var x = Mathf.Clamp(
            bounds.xMin,
            padding,
            Mathf.Max(padding, viewport.x - padding - bounds.width));
        var y = Mathf.Clamp(
            bounds.yMin,
            padding,
            Mathf.Max(padding, viewport.y - padding - bounds.height));
        return new Vector2(x - bounds.xMin, y - bounds.yMin);
    }

    public static void ClampToViewport(RectTransform visual, Transform movable, Camera camera, float padding)
    {
        if (visual == null || movable == null || camera == null)
        {
            return;
        }

        var corners = new Vector3[4];
        if (!TryGetScreenBoundsAsRect(visual, camera, corners, out var bounds))
        {
            return;
        }

        var correction = ViewportCorrection(bounds, new Vector2(Screen.width, Screen.height), padding);
        // Shifts under about 0.1 px (0.01 squared) are ignored, so rounding noise does not move
        // the object.
        if (correction.sqrMagnitude < 0.01f)
        {
            return;
        }

        // The screen point keeps its depth in z, so ScreenToWorldPoint lands at the same camera
        // distance, moved only in screen x and y.
        var movableScreen = (Vector3)camera.WorldToScreenPoint(movable.position);
        movable.position = camera.ScreenToWorldPoint(movableScreen + (Vector3)correction);
    }

    /// <summary>
    /// Canvas 的交互 Camera：<see cref="RenderMode.ScreenSpaceOverlay"/> 下为 null；
    /// 未找到 Canvas 时返回 <see cref="Camera.main"/>。
    /// </summary>
    public static Camera ResolveCanvasCameraOrMain(RectTransform rectTransform)
    {
        var canvas = rectTransform != null
            ? rectTransform.GetComponentInParent<Canvas>()
            : null;
        if (canvas == null)
        {
            return Camera.main;
        }

        // For non-overlay canvases the assigned worldCamera is returned with no Camera.main
        // fallback, so the result may be null.
        if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            return canvas.worldCamera;
        }

        return null;
    }

    /// <summary>
    /// <see cref="RectTransformUtility.ScreenPointToLocalPointInRectangle"/> 的 UGUI 摄影机（与
    /// <see cref="PetUiScreenUtility.ResolveCanvasCameraOrMain"/> 区分）：Overlay 必须为空；
    /// 非 Overlay 的 Canvas 未绑 worldCamera 时，选择 <see cref="Camera.main"/>。
    /// </summary>
    public static Camera ResolveCanvasCameraForAnchoredPlacement(RectTransform rectTransform)
    {
        var canvas = rectTransform != null
            ? rectTransform.GetComponentInParent<Canvas>()
            : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
    }

    public static bool TryGetScreenBounds(
        RectTransform rectTransform,
        Camera eventCamera,
        Vector3[] worldCornersBuffer,
        out float minX,
        out float maxX,
        out float minY,
        out float maxY)
    {
        minX = 0.0f;
        maxX = 0.0f;
        minY = 0.0f;
        maxY = 0.0f;
        // GetWorldCorners writes four corners, hence the minimum buffer length; on failure every
        // output stays zero.
        if (rectTransform == null || worldCornersBuffer == null || worldCornersBuffer.Length < 4)
        {
            return false;
        }

        // Taking the min and max of the projected corners gives an axis-aligned box even for a
        // rotated rect; a null eventCamera, as for overlay canvases, uses the world x and y
        // directly.
        rectTransform.GetWorldCorners(worldCornersBuffer);
        var minPoint = RectTransformUtility.WorldToScreenPoint(eventCamera, worldCornersBuffer[0]);
        var maxPoint = minPoint;
        for (var index = 1; index < worldCornersBuffer.Length; index++)
        {
            var point = RectTransformUtility.WorldToScreenPoint(eventCamera, worldCornersBuffer[index]);
            minPoint = Vector2.Min(minPoint, point);
            maxPoint = Vector2.Max(maxPoint, point);
        }

        minX = minPoint.x;
        maxX = maxPoint.x;
        minY = minPoint.y;
        maxY = maxPoint.y;
        return true;
    }

    public static bool TryGetScreenBoundsAsRect(
        RectTransform rectTransform,
        Camera eventCamera,
        Vector3[] worldCornersBuffer,
        out Rect screenBounds)
    {
        screenBounds = default;
        if (!TryGetScreenBounds(
                rectTransform,
                eventCamera,
                worldCornersBuffer,
                out var minX,
                out var maxX,
                out var minY,
                out var maxY))
        {
            return false;
        }

        screenBounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }

    public static bool TrySetAnchoredPositionAtScreenPoint(
        RectTransform rectTransform,
        Vector2 screenPoint,
        Camera eventCamera)
    {
        if (rectTransform == null)
        {
            return false;
        }

        var parent = rectTransform.parent as RectTransform;
        if (parent == null)
        {
            return false;
        }

        // Fails when the screen point cannot be mapped onto the parent's plane, and
        // anchoredPosition is then left unchanged.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                screenPoint,
                eventCamera,
                out var localPoint))
        {
            return false;
        }

        rectTransform.anchoredPosition = localPoint;
        return true;
    }

    public static bool IsBeyondScreenLeft(float minX)
    {
        return minX < 0.0f;
    }

    /// <summary>
    /// Compared against the current Screen size; the top check uses maxY because screen y grows
    /// upward.
    /// </summary>
    public static bool IsBeyondScreenRight(float maxX)
    {
        return maxX > Screen.width;
    }

    public static bool IsBeyondScreenTop(float maxY)
    {
        return maxY > Screen.height;
    }

    public static bool IsBeyondScreenBottom(float minY)
    {
        return minY < 0.0f;
    }

    public static void RebuildLayoutImmediate(RectTransform rectTransform, bool rebuildChildren)
    {
        if (rectTransform == null)
        {
            return;
        }

        // Canvases are updated first, and then the direct children are rebuilt before the rect
        // itself, so its layout reads their settled sizes.
        Canvas.ForceUpdateCanvases();
        if (rebuildChildren)
        {
            for (var index = 0; index < rectTransform.childCount; index++)
            {
                if (rectTransform.GetChild(index) is RectTransform childRectTransform)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(childRectTransform);
                }
            }
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        rectTransform.ForceUpdateRectTransforms();
    }
}
