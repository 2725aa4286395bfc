/*
 * Reuses or adds the component through Attach, stores the pixel target and applies it at once,
 * then repeats Refresh in every LateUpdate. Refresh projects the parent's unit X and Y axes
 * through the canvas camera to learn how many screen pixels one parent unit covers. It divides the
 * DPI-adjusted target by that, and when FitBounds is set it shrinks the result further so those
 * bounds fit on screen.
 */
using UnityEngine;
using UnityEngine.UI;
using ObviTro.NativeWindows;

/// <summary>
/// Scales a world-space Unity UI layer so it matches the desktop pixel density, optionally shrinking it to fit the screen.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class DesktopUiScaleBinding : MonoBehaviour
{
    /// <summary>
    /// Target screen pixels per local unit before DPI scaling; zero or negative makes Refresh
    /// return at once, so a component added without Attach does nothing.
    /// </summary>
    private float mPixelsPerUnit;

    public RectTransform FitBounds { get; set; }

    public static DesktopUiScaleBinding Attach(Component owner, float pixelsPerUnit)
    {
        var binding = owner.GetComponent<DesktopUiScaleBinding>();
        if (binding == null)
        {
            binding = owner.gameObject.AddComponent<DesktopUiScaleBinding>();
        }

        binding.mPixelsPerUnit = pixelsPerUnit;
        binding.Refresh();
        return binding;
    }

    private void LateUpdate()
    {
        Refresh();
    }

    public void Refresh()
    {
        if (mPixelsPerUnit <= 0f || NativeUIKitWindow.Contains(this))
        {
            return;
        }

        var parent = transform.parent;
        if (parent == null)
        {
            return;
        }

        var canvas = GetComponentInParent<Canvas>();
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace)
        {
            return;
        }

        var camera = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        if (camera == null)
        {
            return;
        }

        var worldOrigin = parent.TransformPoint(Vector3.zero);
        var screenOrigin = RectTransformUtility.WorldToScreenPoint(camera, worldOrigin);
        var screenX = RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(Vector3.right));
        var screenY = RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(Vector3.up));
        // Screen lengths of one parent unit along X and Y; a degenerate projection gives zero and
        // the current scale is left untouched.
        var unityPixelsPerUnit = Vector2.Distance(screenOrigin, screenX);
        var unityPixelsPerVerticalUnit = Vector2.Distance(screenOrigin, screenY);
        if (unityPixelsPerUnit <= 0f || unityPixelsPerVerticalUnit <= 0f)
        {
            return;
        }

        // Example: 100 px per unit at DPI factor 1.5 gives 150, and a parent unit spanning 300 px
        // yields local X scale 0.5; Z keeps its value.
        var targetPixelsPerUnit = mPixelsPerUnit * WindowDisplayMetrics.DesktopDpiScale;
        transform.localScale = new Vector3(
            targetPixelsPerUnit / unityPixelsPerUnit,
            targetPixelsPerUnit / unityPixelsPerVerticalUnit,
            transform.localScale.z);

        if (FitBounds != null)
        {
            var corners = new Vector3[4];
            // Bounds are measured after the DPI scale is written, so when FitBounds sits under
            // this transform its size already includes that scale.
            if (PetUiScreenUtility.TryGetScreenBoundsAsRect(FitBounds, camera, corners, out var rect))
            {
                // The 16 px margin grows with DPI, and fitScale is capped at 1 so it only shrinks.
                // Example: a 1920 px wide screen at factor 1 leaves 1904, and a 3808 px wide rect
                // gives 0.5.
                var margin = 16f * WindowDisplayMetrics.DesktopDpiScale;
                var availableWidth = Mathf.Max(1f, Screen.width - margin);
                var availableHeight = Mathf.Max(1f, Screen.height - margin);
                var fitScale = Mathf.Min(
                    1f,
                    availableWidth / Mathf.Max(1f, rect.width),
                    availableHeight / Mathf.Max(1f, rect.height));
                transform.localScale = new Vector3(
                    targetPixelsPerUnit / unityPixelsPerUnit * fitScale,
                    targetPixelsPerUnit / unityPixelsPerVerticalUnit * fitScale,
                    transform.localScale.z);
            }
        }
    }
}
