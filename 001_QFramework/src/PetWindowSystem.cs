/*
 * Wraps IPlatformWindowService for the rest of the app. OnInit fetches the service, initializes it
 * against the main camera, subscribes to its shell events and keeps its topmost flag bound to
 * PetRuntimeModel.IsTopmost. Close, activate, taskbar and desktop-shown events reach the handlers
 * stored by EnterMainPanelWindowMode, but only while panel mode is on and no
 * NativeUIKitWindow.Current exists. When that window exists, panel mode, activation and
 * backgrounding go to it instead. Steam overlay and payment handoff use flag-guarded begin/end
 * pairs that record input modules and cursor state and later put back exactly what was recorded.
 */
using System;
using System.Collections.Generic;
using QFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using ObviTro.NativeWindows;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps window styling and input behavior centralized while the view layer stays focused on pet actions.
/// </summary>
public class PetWindowSystem : AbstractSystem
{
    /// <summary>
    /// Assigned in OnInit; every public method dereferences it, so none may be called before the
    /// system is initialized.
    /// </summary>
    private IPlatformWindowService mWindowService;
    /// <summary>
    /// Holds only the modules this system switched off when the overlay opened. Modules that were
    /// already disabled are never added, so they stay disabled afterwards.
    /// </summary>
    private readonly List<BaseInputModule> mOverlayInputModules = new List<BaseInputModule>();
    /// <summary>
    /// Last value applied by SetSteamOverlayActive. Repeated calls with the same value return
    /// early, so the module list is never filled twice.
    /// </summary>
    private bool mSteamOverlayActive;
    /// <summary>
    /// Guards the begin/end pair so each handoff saves and restores the cursor exactly once.
    /// </summary>
    private bool mPaymentHandoff;
    /// <summary>
    /// Cursor lock mode and visibility captured when a handoff begins and written back when it
    /// ends.
    /// </summary>
    private CursorLockMode mPaymentCursorLock = CursorLockMode.None;
    private bool mPaymentCursorVisible;
    /// <summary>
    /// True between EnterMainPanelWindowMode and ExitMainPanelWindowMode; the window event handlers
    /// drop events while it is false.
    /// </summary>
    private bool mMainPanelWindowMode;
    /// <summary>
    /// Callbacks stored by EnterMainPanelWindowMode, invoked by the matching service events and
    /// cleared on exit.
    /// </summary>
    private Action mMainPanelCloseRequestHandler;
    private Action mMainPanelActivateHandler;
    private Action mMainPanelTaskbarToggleHandler;
    private Action mMainPanelDesktopShownHandler;

    /// <summary>
    /// Re-raised for every tray icon right click, independent of main panel mode.
    /// </summary>
    public event Action TrayIconRightClicked;

    public void BeginSteamPaymentHandoff()
    {
        // A second Begin during a running handoff returns here, so the saved cursor is not
        // overwritten by the unlocked, visible state set below.
        if (mPaymentHandoff)
        {
            return;
        }
        mPaymentHandoff = true;
        // Snapshot before Steam owns input so the panel's shared EventSystem/cursor can
        // come back exactly as gameplay expected.
        mPaymentCursorLock = Cursor.lockState;
        mPaymentCursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        SetSteamOverlayActive(true);
        NativeCameraWindow.BeginSteamPayment();
    }

    /// <summary>
    /// Clearing the flag before the native call keeps this to one run per handoff. The finally
    /// block still turns the overlay off and restores the cursor if
    /// NativeCameraWindow.EndSteamPayment throws.
    /// </summary>
    public void EndSteamPaymentHandoff()
    {
        if (!mPaymentHandoff)
        {
            return;
        }
        mPaymentHandoff = false;
        try
        {
            NativeCameraWindow.EndSteamPayment();
        }
        finally
        {
            SetSteamOverlayActive(false);
            Cursor.lockState = mPaymentCursorLock;
            Cursor.visible = mPaymentCursorVisible;
        }
    }

    protected override void OnInit()
    {
        mWindowService = this.GetUtility<IPlatformWindowService>();
        // Initialize runs before ApplyStartupOptions and the event subscriptions, so those act on
        // a service already tied to a camera.
        mWindowService.Initialize(Camera.main);
        mWindowService.ApplyStartupOptions();
        mWindowService.CloseRequested += OnWindowCloseRequested;
        mWindowService.Activated += OnWindowActivated;
        mWindowService.TaskbarButtonClicked += OnTaskbarButtonClicked;
        mWindowService.DesktopShown += OnDesktopShown;
        mWindowService.TrayIconRightClicked += OnTrayIconRightClicked;
        // Calls SetTopmost once now with the current value and again on every later change, so the
        // window follows the model.
        this.GetModel<PetRuntimeModel>().IsTopmost.RegisterWithInitValue(value => mWindowService.SetTopmost(value));
    }

    public void SetClickThrough(bool value)
    {
        mWindowService.SetClickThrough(value);
    }

    public void SetAutoHitTestEnabled(bool value)
    {
        mWindowService.SetAutoHitTestEnabled(value);
    }

    /// <summary>
    /// Example: if the EventSystem has two input modules and only one is enabled, only that one is
    /// recorded and disabled. On deactivation it alone is re-enabled and the list is cleared.
    /// Modules destroyed in between fail the null check and are skipped.
    /// </summary>
    public void SetSteamOverlayActive(bool active)
    {
        if (mSteamOverlayActive == active)
        {
            return;
        }

        mSteamOverlayActive = active;
        mWindowService.SetSteamOverlayActive(active);
        NativeCameraWindow.InputSuspended = active;

        if (active)
        {
            var eventSystem = EventSystem.current;
            // With no current EventSystem nothing is recorded, so turning the overlay off restores
            // nothing.
            if (eventSystem != null)
            {
                foreach (var module in eventSystem.GetComponents<BaseInputModule>())
                {
                    if (!module.enabled)
                    {
                        continue;
                    }
                    mOverlayInputModules.Add(module);
                    module.enabled = false;
                }
            }
            return;
        }

        foreach (var module in mOverlayInputModules)
        {
            if (module != null)
            {
                module.enabled = true;
            }
        }
        mOverlayInputModules.Clear();
    }

    /// <summary>
    /// Ending the handoff first also turns the overlay off and restores the cursor. The following
    /// SetSteamOverlayActive(false) covers an overlay opened without a handoff and does nothing
    /// otherwise.
    /// </summary>
    protected override void OnDeinit()
    {
        EndSteamPaymentHandoff();
        SetSteamOverlayActive(false);
        mWindowService.CloseRequested -= OnWindowCloseRequested;
        mWindowService.Activated -= OnWindowActivated;
        mWindowService.TaskbarButtonClicked -= OnTaskbarButtonClicked;
        mWindowService.DesktopShown -= OnDesktopShown;
        mWindowService.TrayIconRightClicked -= OnTrayIconRightClicked;
    }

    /// <summary>
    /// Writes straight to the service without touching PetRuntimeModel, so the next change to
    /// IsTopmost replaces this value.
    /// </summary>
    public void SetTopmost(bool value)
    {
        mWindowService.SetTopmost(value);
    }

    /// <summary>
    /// Not guarded against re-entry: a second call replaces the stored handlers. With a
    /// NativeUIKitWindow the close handler goes to it. Otherwise the taskbar button is shown,
    /// topmost is reapplied from the model and close requests are intercepted.
    /// </summary>
    public void EnterMainPanelWindowMode(Action closeRequestHandler, Action activateHandler, Action taskbarToggleHandler, Action desktopShownHandler)
    {
        mMainPanelWindowMode = true;
        mMainPanelCloseRequestHandler = closeRequestHandler;
        mMainPanelActivateHandler = activateHandler;
        mMainPanelTaskbarToggleHandler = taskbarToggleHandler;
        mMainPanelDesktopShownHandler = desktopShownHandler;
        if (NativeUIKitWindow.Current != null)
        {
            NativeUIKitWindow.Current.EnterPanelMode(closeRequestHandler);
        }
        else
        {
            mWindowService.SetTaskbarVisible(true);
            mWindowService.SetTopmost(this.GetModel<PetRuntimeModel>().IsTopmost.Value);
            mWindowService.SetCloseRequestInterceptionEnabled(true);
        }
    }

    public void ExitMainPanelWindowMode()
    {
        if (!mMainPanelWindowMode)
        {
            return;
        }
        mMainPanelWindowMode = false;
        mMainPanelCloseRequestHandler = null;
        mMainPanelActivateHandler = null;
        mMainPanelTaskbarToggleHandler = null;
        mMainPanelDesktopShownHandler = null;
        if (NativeUIKitWindow.Current != null)
        {
            NativeUIKitWindow.Current.ExitPanelMode();
        }
        // Interception and the taskbar button are turned off in both branches, including when a
        // NativeUIKitWindow handled panel mode.
        mWindowService.SetCloseRequestInterceptionEnabled(false);
        mWindowService.SetTaskbarVisible(false);
    }

    public void RequestQuitApplication()
    {
        // Close interception is switched off before ProcessLifetimeSystem is asked to exit.
        mWindowService.SetCloseRequestInterceptionEnabled(false);
        this.GetSystem<ProcessLifetimeSystem>().RequestExit();
    }

    public void ActivateWindow()
    {
        // A current NativeUIKitWindow takes activation itself. Otherwise the service activates the
        // window and topmost is reapplied from the model.
        if (NativeUIKitWindow.Current != null)
        {
            NativeUIKitWindow.Current.Show();
            return;
        }
        mWindowService.ActivateWindow();
        mWindowService.SetTopmost(this.GetModel<PetRuntimeModel>().IsTopmost.Value);
    }

    public void SendWindowToBackground()
    {
        if (NativeUIKitWindow.Current != null)
        {
            NativeUIKitWindow.Current.Minimize();
            return;
        }
        mWindowService.SendWindowToBackground();
    }

    public void BeginTrayMenuPopup() => mWindowService.BeginTrayMenuPopup();
    public void EndTrayMenuPopup() => mWindowService.EndTrayMenuPopup();

    /// <summary>
    /// These geometry and cursor accessors pass straight to the service, so units and fallbacks are
    /// the service's.
    /// </summary>
    public void SetWindowPosition(Vector2 position)
    {
        mWindowService.SetWindowPosition(position);
    }

    public Vector2 GetWindowPosition()
    {
        return mWindowService.GetWindowPosition();
    }

    public void SetWindowSize(Vector2 size)
    {
        mWindowService.SetWindowSize(size);
    }

    public Vector2 GetWindowSize()
    {
        return mWindowService.GetWindowSize();
    }

    public Vector2 GetCursorPosition()
    {
        return mWindowService.GetCursorPosition();
    }

    public bool TryGetTrayOverflowRect(out Rect rect)
    {
        return mWindowService.TryGetTrayOverflowRect(out rect);
    }

    public Rect GetWorkArea()
    {
        return mWindowService.GetWorkArea();
    }

    private void OnWindowCloseRequested()
    {
        // Ignored while a NativeUIKitWindow is current, since it received its own close handler in
        // EnterMainPanelWindowMode, and also ignored outside main panel mode.
        if (NativeUIKitWindow.Current != null)
        {
            return;
        }
        if (!mMainPanelWindowMode)
        {
            return;
        }
        mMainPanelCloseRequestHandler?.Invoke();
    }

    private void OnWindowActivated()
    {
        // Same two gates as the close handler: no native UIKit window, and main panel mode active.
        if (NativeUIKitWindow.Current != null)
        {
            return;
        }
        if (!mMainPanelWindowMode)
        {
            return;
        }
        mMainPanelActivateHandler?.Invoke();
    }

    private void OnTaskbarButtonClicked()
    {
        if (NativeUIKitWindow.Current != null)
        {
            return;
        }
        if (!mMainPanelWindowMode)
        {
            return;
        }
        mMainPanelTaskbarToggleHandler?.Invoke();
    }

    private void OnDesktopShown()
    {
        if (NativeUIKitWindow.Current != null)
        {
            return;
        }
        if (!mMainPanelWindowMode)
        {
            return;
        }
        mMainPanelDesktopShownHandler?.Invoke();
    }

    private void OnTrayIconRightClicked()
    {
        TrayIconRightClicked?.Invoke();
    }
}
