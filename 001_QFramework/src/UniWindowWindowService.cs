/*
 * Drives the pet window through a scene UniWindowController plus a WindowsShellBridge for taskbar,
 * tray, topmost and close-interception calls, and re-raises the bridge's shell events as its own.
 * Initialize must run first: it finds the controller and creates the bridge once, and most other
 * methods return early or fall back when the controller is absent. ApplyStartupOptions forces a
 * windowed layout over the selected display or the current resolution. A coroutine then repeats
 * that layout, makes the window alpha-transparent with raycast hit testing, and hides the taskbar
 * button unless it was requested. Topmost is derived from the request, an open tray menu and the
 * bridge's desktop override.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using ObviTro.NativeWindows;

/// <summary>
/// Isolates window-controller integration so platform-specific code does not leak
/// into the rest of the app.
/// </summary>
public class UniWindowWindowService : IPlatformWindowService, QFramework.IUtility, IPetDisplayWindowService
{
    /// <summary>
    /// Subtracted from heights, so this value makes the overlay one pixel taller than the display;
    /// a 1080 high screen gives 1081.
    /// </summary>
    private const float OverlayTopGapPixels = -1f;

    /// <summary>
    /// Null when no controller is in the scene at Initialize; IsSupported reports exactly this.
    /// </summary>
    private Kirurobo.UniWindowController mUwc;
    /// <summary>
    /// Last value passed to SetTaskbarVisible; once true, ApplyTrayOnlyMode no longer hides the
    /// taskbar button.
    /// </summary>
    private bool mTaskbarVisibleRequested;
    /// <summary>
    /// True between BeginTrayMenuPopup and EndTrayMenuPopup, forcing the effective topmost state on
    /// meanwhile.
    /// </summary>
    private bool mTrayMenuPopupActive;
    /// <summary>
    /// Set only by ApplyDisplayBounds; while null, layout uses the current resolution at the
    /// origin.
    /// </summary>
    private Rect? mSelectedDisplayBounds;
    private bool mSteamOverlayActive;
    /// <summary>
    /// Hold the controller values captured when the overlay started, or values requested during it;
    /// both are written back when it ends.
    /// </summary>
    private bool mSavedHitTestEnabled;
    private bool mSavedClickThrough;
    /// <summary>
    /// Starts true, so the window is topmost until SetTopmost(false) arrives.
    /// </summary>
    private bool mRequestedTopmost = true;
    /// <summary>
    /// Created once in Initialize; later Initialize calls reuse it and do not subscribe again.
    /// </summary>
    private WindowsShellBridge mShellBridge;
    private readonly Vector2 mFallbackPetWindowSize = new Vector2(420f, 420f);
    /// <summary>
    /// Used when the reported resolution is zero or negative.
    /// </summary>
    private readonly Vector2 mFallbackFullScreenSize = new Vector2(1920f, 1080f);

    public event Action CloseRequested;
    public event Action Activated;
    public event Action TaskbarButtonClicked;
    public event Action DesktopShown;
    public event Action TrayIconRightClicked;
    public bool IsSupported => mUwc != null;

    /// <summary>
    /// The bridge is created even without a controller, so shell calls keep working in that case.
    /// The camera falls back to Camera.main when none is passed.
    /// </summary>
    public void Initialize(Camera targetCamera)
    {
        mUwc = UnityEngine.Object.FindFirstObjectByType<Kirurobo.UniWindowController>();
        if (mShellBridge == null)
        {
            mShellBridge = new WindowsShellBridge(UnityEngine.Application.productName);
            mShellBridge.CloseRequested += OnTrayControllerCloseRequested;
            mShellBridge.Activated += OnTrayControllerActivated;
            mShellBridge.TaskbarButtonClicked += OnTaskbarButtonClicked;
            mShellBridge.DesktopShown += OnDesktopShown;
            mShellBridge.NativeWindowMinimizeStarted += OnNativeWindowMinimizeStarted;
            mShellBridge.NativeWindowRestored += OnNativeWindowRestored;
            mShellBridge.DesktopVisibilityOverrideChanged += OnDesktopVisibilityOverrideChanged;
            mShellBridge.TrayIconRightClicked += OnTrayIconRightClicked;
        }

        if (mUwc == null)
        {
            return;
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        if (targetCamera != null)
        {
            mUwc.SetCamera(targetCamera);
        }
    }

    /// <summary>
    /// Applies the layout right away, then hands the staged startup coroutine to AIRuntimeDriver,
    /// created on demand.
    /// </summary>
    public void ApplyStartupOptions()
    {
        if (mUwc == null)
        {
            return;
        }

        Screen.fullScreenMode = FullScreenMode.Windowed;
        Screen.fullScreen = false;
        mUwc.forceWindowed = true;
        mUwc.isZoomed = false;
        ApplyPetScreenLayout();
        AIRuntimeDriver.CreateIfNeeded();
        AIRuntimeDriver.Instance.Run(ApplyWindowStyleDelayed());
    }

    /// <summary>
    /// Timeline: three frames then layout; 0.1 s realtime then the transparent style; one frame
    /// then layout; 0.05 s then layout, tray-only mode and native UIKit activation. Realtime waits
    /// ignore Time.timeScale.
    /// </summary>
    private IEnumerator ApplyWindowStyleDelayed()
    {
        // Give Unity a few frames to finish creating the Win32 window on first launch.
        yield return null;
        yield return null;
        yield return null;
        ApplyPetScreenLayout();

        yield return new WaitForSecondsRealtime(0.1f);
        ApplyTransparentWindowStyle();

        yield return null;
        ApplyPetScreenLayout();

        yield return new WaitForSecondsRealtime(0.05f);
        ApplyPetScreenLayout();
        ApplyTrayOnlyMode();
        NativeUIKitWindow.Current?.ActivateAfterDesktopStartup();
    }

    private void ApplyTransparentWindowStyle()
    {
        if (mUwc == null)
        {
            return;
        }

        if (Camera.main != null)
        {
            mUwc.SetCamera(Camera.main);
        }

        mUwc.SetTransparentType(Kirurobo.UniWindowController.TransparentType.Alpha);
        mUwc.autoSwitchCameraBackground = true;
        EnsureEventSystem();
        mUwc.isTransparent = true;
        mUwc.alphaValue = 1f;
        mUwc.isBottommost = false;
        mUwc.isTopmost = mRequestedTopmost;
        mUwc.isZoomed = false;
        // Hit testing and click-through go through the wrappers, so during an active Steam overlay
        // they are only saved for later.
        SetAutoHitTestEnabled(true);
        mUwc.hitTestType = Kirurobo.UniWindowController.HitTestType.Raycast;
        SetClickThrough(false);
    }

    private void EnsureEventSystem()
    {
        if (EventSystem.current != null)
        {
            return;
        }

        // Created only when none exists, with a StandaloneInputModule; DontDestroyOnLoad keeps it
        // across scene loads.
        var eventSystemObject = new GameObject("EventSystem");
        UnityEngine.Object.DontDestroyOnLoad(eventSystemObject);
        eventSystemObject.AddComponent<EventSystem>();
        eventSystemObject.AddComponent<StandaloneInputModule>();
    }

    private void ApplyTrayOnlyMode()
    {
        if (mTaskbarVisibleRequested)
        {
            return;
        }

        SetTaskbarVisible(false);
    }

    public void SetTaskbarVisible(bool value)
    {
        // Recorded even without a bridge, so ApplyTrayOnlyMode still respects it. After a
        // successful change, topmost is re-sent using the requested value rather than the
        // effective one.
        mTaskbarVisibleRequested = value;
        if (mShellBridge == null)
        {
            return;
        }

        if (!mShellBridge.TrySetTaskbarVisible(value))
        {
            return;
        }

        mShellBridge.TrySetTopmost(mRequestedTopmost);
    }

    public void ActivateWindow()
    {
        if (mShellBridge != null)
        {
            mShellBridge.TryActivateWindow();
            mShellBridge.TrySetTopmost(mRequestedTopmost);
        }
        if (mUwc == null)
        {
            return;
        }
        // Uses the effective value, so an open tray menu or desktop override keeps the window
        // topmost.
        ReinforceRestoredWindowState(IsEffectiveTopmost);
    }

    public void SendWindowToBackground()
    {
        if (mShellBridge != null)
        {
            mShellBridge.TrySendWindowToBackground(mRequestedTopmost);
        }
        if (mUwc == null)
        {
            return;
        }
        // The controller stays topmost whenever the effective value says so, even after the bridge
        // sends the window back.
        mUwc.isBottommost = false;
        mUwc.isTopmost = IsEffectiveTopmost;
    }

    public void BeginTrayMenuPopup()
    {
        // Forces topmost on both bridge and controller regardless of the user's request while the
        // tray menu is open.
        mTrayMenuPopupActive = true;
        if (mShellBridge != null)
        {
            mShellBridge.TryActivateWindow();
            mShellBridge.TrySetTopmost(true);
        }
        ReinforceRestoredWindowState(true);
    }

    public void EndTrayMenuPopup()
    {
        // Cleared first so IsEffectiveTopmost only reflects the request and the desktop override
        // when restoring.
        mTrayMenuPopupActive = false;
        mShellBridge?.TrySetTopmost(mRequestedTopmost);
        RestoreInteractiveWindowState(IsEffectiveTopmost);
    }

    private void RestoreInteractiveWindowState(bool topmost)
    {
        if (mUwc == null)
        {
            return;
        }
        mUwc.isBottommost = false;
        mUwc.isTopmost = topmost;
        SetAutoHitTestEnabled(true);
        mUwc.hitTestType = Kirurobo.UniWindowController.HitTestType.Raycast;
        SetClickThrough(false);
    }

    /// <summary>
    /// Applies the interactive state and layout now, then the coroutine repeats both after one
    /// frame and again after 0.1 s.
    /// </summary>
    private void ReinforceRestoredWindowState(bool topmost)
    {
        RestoreInteractiveWindowState(topmost);
        ApplyPetScreenLayout();
        AIRuntimeDriver.CreateIfNeeded();
        if (AIRuntimeDriver.Instance != null)
        {
            AIRuntimeDriver.Instance.Run(CoReinforceRestoredWindowState(topmost));
        }
    }

    private IEnumerator CoReinforceRestoredWindowState(bool topmost)
    {
        yield return null;
        RestoreInteractiveWindowState(topmost);
        ApplyPetScreenLayout();
        yield return new WaitForSecondsRealtime(0.1f);
        RestoreInteractiveWindowState(topmost);
        ApplyPetScreenLayout();
    }

    public void SetCloseRequestInterceptionEnabled(bool value)
    {
        if (mShellBridge == null)
        {
            return;
        }

        mShellBridge.TrySetCloseRequestInterceptionEnabled(value);
    }

    private void OnTrayControllerCloseRequested()
    {
        CloseRequested?.Invoke();
    }

    private void OnTrayControllerActivated()
    {
        Activated?.Invoke();
    }

    private void OnTaskbarButtonClicked()
    {
        TaskbarButtonClicked?.Invoke();
    }

    private void OnDesktopShown()
    {
        DesktopShown?.Invoke();
    }

    private void OnNativeWindowMinimizeStarted()
    {
        // Hit testing is turned off while minimizing; OnNativeWindowRestored turns it back on
        // through ReinforceRestoredWindowState.
        if (mUwc != null)
        {
            SetAutoHitTestEnabled(false);
        }
    }

    private void OnNativeWindowRestored()
    {
        ReinforceRestoredWindowState(IsEffectiveTopmost);
    }

    private void OnDesktopVisibilityOverrideChanged(bool active)
    {
        if (mUwc == null)
        {
            return;
        }
        mUwc.isBottommost = false;
        // Uses the passed flag rather than reading the bridge property, so the new override state
        // applies immediately.
        mUwc.isTopmost = mTrayMenuPopupActive || active || mRequestedTopmost;
    }

    private void OnTrayIconRightClicked()
    {
        TrayIconRightClicked?.Invoke();
    }

    public void SetTopmost(bool value)
    {
        // Example: SetTopmost(false) while a tray popup is open still yields topmost true until
        // EndTrayMenuPopup.
        mRequestedTopmost = value;
        bool topmost = IsEffectiveTopmost;
        mShellBridge?.TrySetTopmost(topmost);
        if (mUwc == null)
        {
            return;
        }
        mUwc.isBottommost = false;
        mUwc.isTopmost = topmost;
    }

    private bool IsEffectiveTopmost => mTrayMenuPopupActive
                                       || mRequestedTopmost
                                       || (mShellBridge != null && mShellBridge.IsDesktopVisibilityOverrideActive);

    public void SetClickThrough(bool value)
    {
        if (mUwc == null)
        {
            return;
        }

        // During the overlay the request is saved and applied when the overlay ends.
        if (mSteamOverlayActive)
        {
            mSavedClickThrough = value;
            return;
        }

        mUwc.isClickThrough = value;
    }

    public void SetAutoHitTestEnabled(bool value)
    {
        if (mUwc == null)
        {
            return;
        }

        if (mSteamOverlayActive)
        {
            mSavedHitTestEnabled = value;
            return;
        }

        mUwc.isHitTestEnabled = value;
    }

    public void SetSteamOverlayActive(bool active)
    {
        // Without a controller the flag is not changed, so the setters keep applying values
        // directly. Example: overlay on with hit test true, then SetAutoHitTestEnabled(false); at
        // the end hit test becomes false.
        if (mUwc == null || mSteamOverlayActive == active)
        {
            return;
        }

        mSteamOverlayActive = active;
        if (active)
        {
            mSavedHitTestEnabled = mUwc.isHitTestEnabled;
            mSavedClickThrough = mUwc.isClickThrough;
            mUwc.isHitTestEnabled = false;
            mUwc.isClickThrough = false;
            return;
        }
        mUwc.isClickThrough = mSavedClickThrough;
        mUwc.isHitTestEnabled = mSavedHitTestEnabled;
    }

    public Vector2 GetWindowPosition()
    {
        if (mUwc == null)
        {
            return Vector2.zero;
        }

        return mUwc.windowPosition;
    }

    public void SetWindowPosition(Vector2 position)
    {
        if (mUwc == null)
        {
            return;
        }

        mUwc.windowPosition = position;
    }

    /// <summary>
    /// Returns 420 by 420 when there is no controller or either dimension is at most 1, such as a 0
    /// by 0 size.
    /// </summary>
    public Vector2 GetWindowSize()
    {
        if (mUwc == null)
        {
            return new Vector2(420f, 420f);
        }
        var size = mUwc.windowSize;
        if (size.x <= 1f || size.y <= 1f)
        {
            return new Vector2(420f, 420f);
        }

        return size;
    }

    public void SetWindowSize(Vector2 size)
    {
        if (mUwc == null)
        {
            return;
        }

        mUwc.windowSize = size;
    }

    public Vector2 GetCursorPosition()
    {
        if (mUwc == null)
        {
            // Without a controller, Unity's mouse position is returned instead of the native
            // cursor position.
            return Input.mousePosition;
        }

        return Kirurobo.UniWindowController.GetCursorPosition();
    }

    public bool TryGetTrayOverflowRect(out Rect rect)
    {
        // Left as default whenever the method returns false.
        rect = default;
        return mShellBridge != null && mShellBridge.TryGetTrayOverflowRect(ref rect);
    }

    /// <summary>
    /// Covers the whole current resolution from the origin, with no adjustment.
    /// </summary>
    public Rect GetWorkArea()
    {
        return new Rect(0, 0, Screen.currentResolution.width, Screen.currentResolution.height);
    }

    private void ApplyPetWindowLayout()
    {
        if (mUwc == null)
        {
            return;
        }

        var size = mFallbackPetWindowSize;
        Screen.fullScreenMode = FullScreenMode.Windowed;
        Screen.fullScreen = false;
        mUwc.windowSize = size;

        float marginX = 40f;
        float desktopRight = Screen.currentResolution.width;
        float desktopBottom = Screen.currentResolution.height;
        var position = new Vector2(desktopRight - size.x - marginX, marginX);
        mUwc.windowPosition = position;
    }

    /// <summary>
    /// Example: bounds at (1920, 0) sized 2560 by 1440 give a 2560 by 1441 window there; without
    /// bounds a 1920 by 1080 screen gives 1920 by 1081 at the origin.
    /// </summary>
    private void ApplyPetScreenLayout()
    {
        if (mUwc == null)
        {
            return;
        }

        var displayBounds = mSelectedDisplayBounds;
        var size = displayBounds.HasValue
            ? new Vector2(displayBounds.Value.width, displayBounds.Value.height - OverlayTopGapPixels)
            : GetStartupOverlayWindowSize();

        Screen.fullScreenMode = FullScreenMode.Windowed;
        Screen.fullScreen = false;
        mUwc.isZoomed = false;
        mUwc.windowSize = size;
        mUwc.windowPosition = displayBounds.HasValue
            ? displayBounds.Value.position
            : Vector2.zero;
    }

    public bool ApplyDisplayBounds(Rect bounds)
    {
        // Rejects a missing controller or degenerate bounds by returning false. Monitor fitting is
        // turned off so the explicit bounds set the layout.
        if (mUwc == null || bounds.width <= 1f || bounds.height <= 1f)
        {
            return false;
        }
        mSelectedDisplayBounds = bounds;
        mUwc.shouldFitMonitor = false;
        ApplyPetScreenLayout();
        return true;
    }

    private Vector2 GetStartupOverlayWindowSize()
    {
        int width = Screen.currentResolution.width;
        int height = Screen.currentResolution.height;
        if (width <= 0 || height <= 0)
        {
            return mFallbackFullScreenSize;
        }

        // Clamped to at least 1 pixel.
        float targetHeight = Mathf.Max(1f, height - OverlayTopGapPixels);
        return new Vector2(width, targetHeight);
    }

    private void ApplyFullScreenLayout()
    {
        if (mUwc == null)
        {
            return;
        }

        ApplyPetScreenLayout();
    }

    private IEnumerator ApplyPetWindowLayoutDelayed()
    {
        yield return null;
        yield return null;
        yield return null;
        ApplyPetScreenLayout();

        yield return new WaitForSecondsRealtime(0.2f);
        ApplyPetScreenLayout();
    }

}
