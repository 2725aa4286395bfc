// Stand-in for Kirurobo's UniWindowController: the window state is kept as set; no real window is changed.
using UnityEngine;

namespace Kirurobo
{
    public class UniWindowController : MonoBehaviour
    {
        public enum TransparentType
        {
            None = 0,
            Alpha = 1,
            ColorKey = 2,
        }

        public enum HitTestType
        {
            None = 0,
            Opacity = 1,
            Raycast = 2,
        }

        Camera mCamera;
        TransparentType mTransparentType = TransparentType.Alpha;

        public bool isTransparent { get; set; }
        public bool isTopmost { get; set; }
        public bool isBottommost { get; set; }
        public bool isZoomed { get; set; }
        public bool isClickThrough { get; set; }
        public bool isHitTestEnabled { get; set; } = true;
        public float alphaValue { get; set; } = 1f;
        public bool shouldFitMonitor { get; set; }
        public bool forceWindowed;
        public bool autoSwitchCameraBackground = true;
        public HitTestType hitTestType = HitTestType.Opacity;
        public Vector2 windowPosition { get; set; }
        public Vector2 windowSize { get; set; }

        public void SetCamera(Camera camera) { mCamera = camera; }

        public void SetTransparentType(TransparentType type) { mTransparentType = type; }

        // No desktop cursor here: the pointer position the input stand-in reports.
        public static Vector2 GetCursorPosition() => Input.mousePosition;
    }
}
