// Plain stand-in for the program's own Windows native window layer (ObviTro.NativeWindows,
// NativeCameraWindow): the second top-level Win32 window that shows the UIKit camera and feeds its
// input back to the EventSystem. Nothing is drawn and no input arrives here: the window state the
// program sets (open, shown, minimized, maximized, size) is kept and read back, the input members
// report no pointer, button or key, and RaycastAt asks the registered raycasters with the given
// pointer. The Steam payment hand-off has no native window to hand over, so it completes at once.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ObviTro.NativeWindows
{
    public class NativeCameraWindow : MonoBehaviour
    {
        readonly List<NativeWindowRaycaster> mRaycasters = new List<NativeWindowRaycaster>();

        /// <summary>Set while the Steam overlay owns input.</summary>
        public static bool InputSuspended { get; set; }

        /// <summary>0 none, 1 hand-off pending, 2 handed over to the Steam overlay.</summary>
        public static int SteamPaymentState { get; private set; }

        public static void BeginSteamPayment() { SteamPaymentState = 2; }

        public static void EndSteamPayment() { SteamPaymentState = 0; }

#pragma warning disable CS0067 // no native window raises these here
        public event Action CloseRequested;
        public event Action<GameObject> Clicked;
        public event Action<Exception> Failed;
#pragma warning restore CS0067

        public bool IsCreated { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsMinimized { get; private set; }
        public bool IsMaximized { get; private set; }
        public bool IsForeground => IsOpen && !IsMinimized;

        public Vector2 RenderSize { get; private set; }
        /// <summary>Nothing resizes the window here, so its minimum is the size it opened with.</summary>
        public Vector2 MinimumRenderSize { get; private set; }
        public float RenderPixelsPerDip => WindowDisplayMetrics.DesktopDpiScale;

        public Vector2 PointerPosition => Vector2.zero;
        public Vector2 ScrollDelta => Vector2.zero;
        public bool MouseDown => false;
        public bool MouseHeld => false;
        public bool MouseUp => false;
        public bool RightMouseDown => false;
        public bool RightMouseHeld => false;
        public bool RightMouseUp => false;

        public bool GetKey(KeyCode key) => false;
        public bool GetKeyDown(KeyCode key) => false;
        public bool GetKeyUp(KeyCode key) => false;

        public void Open(Camera uiCamera, EventSystem eventSystem, int width, int height)
        {
            RenderSize = new Vector2(width, height);
            MinimumRenderSize = RenderSize;
            IsCreated = true;
            IsOpen = true;
            IsMinimized = false;
        }

        public void Show()
        {
            IsOpen = true;
            IsMinimized = false;
        }

        public void Hide() { IsOpen = false; }

        public void Minimize() { IsMinimized = true; }

        public void SetMaximized(bool value) { IsMaximized = value; }

        public void BeginMove() { }

        public void SetImePosition(Vector2 position, float lineHeight) { }

        public void AddRaycaster(NativeWindowRaycaster raycaster)
        {
            if (raycaster != null && !mRaycasters.Contains(raycaster))
            {
                mRaycasters.Add(raycaster);
            }
        }

        /// <summary>Hits of the registered, active raycasters, ordered as EventSystem.RaycastAll orders them.</summary>
        public void RaycastAt(PointerEventData pointer, List<RaycastResult> hits)
        {
            hits.Clear();
            mRaycasters.RemoveAll(raycaster => raycaster == null);
            foreach (var raycaster in mRaycasters)
            {
                if (raycaster.IsActive())
                {
                    raycaster.Raycast(pointer, hits);
                }
            }
            hits.Sort((a, b) =>
                a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) :
                a.depth != b.depth ? b.depth.CompareTo(a.depth) :
                a.distance != b.distance ? a.distance.CompareTo(b.distance) :
                a.index.CompareTo(b.index));
        }
    }
}
