namespace QFramework.Example
{
    using UnityEngine;

    /// <summary>
    ///     Owns the login window mode of the pet window: minimize/restore
    ///     through Native, close releases ownership.
    /// </summary>
    public sealed class LaunchLoginWindow
    {
        /// <summary>
        ///     The owning panel; used as the parent for the Quit confirm.
        /// </summary>
        private readonly UIPanel mPanel;

        /// <summary>
        ///     Callback hiding the launch menu while minimized.
        /// </summary>
        private readonly System.Action mHide;

        /// <summary>
        ///     Callback restoring the launch menu on a non-Native restore.
        /// </summary>
        private readonly System.Action mShow;

        /// <summary>
        ///     True between Minimize and the matching Restore (or Close).
        /// </summary>
        private bool mMinimized;

        /// <summary>
        ///     True while the main-panel window mode is entered.
        /// </summary>
        private bool mEntered;

        /// <summary>
        ///     Binds to the owning panel and its show/hide lifecycle.
        /// </summary>
        /// <param name="panel">The launch menu that owns this window.</param>
        /// <param name="hide">Hides the launch menu.</param>
        /// <param name="show">Restores the launch menu.</param>
        public LaunchLoginWindow(UIPanel panel, System.Action hide, System.Action show)
        {
            mPanel = panel;
            mHide = hide;
            mShow = show;
        }

        /// <summary>
        ///     Enters the main-panel window mode and activates the window;
        ///     no-op outside play mode.
        /// </summary>
        public void Open()
        {
            // In edit mode there is no pet window system to enter, so nothing is recorded.
            if (!Application.isPlaying)
            {
                return;
            }
            mEntered = true;
            // Each Open starts unminimized, discarding any stale minimized flag.
            mMinimized = false;
            // The four callbacks let the pet window drive quit, restore, pet-click toggle and
            // minimize on this launcher.
            GameApp.Interface.GetSystem<PetWindowSystem>().EnterMainPanelWindowMode(Quit,
                Restore, Toggle, Minimize);
            GameApp.Interface.GetSystem<PetWindowSystem>().ActivateWindow();
        }

        /// <summary>
        ///     Closes the window mode unless the launcher is minimized.
        /// </summary>
        public void Hide()
        {
            // A minimized launcher keeps its window mode so the user can
            // still restore it.
            if (!mMinimized)
            {
                Close();
            }
        }

        /// <summary>
        ///     Exits the main-panel window mode if it was entered.
        /// </summary>
        public void Close()
        {
            // Guards double exit: Hide and Close may both run, but the window mode is exited once.
            if (!mEntered)
            {
                return;
            }

            mEntered = false;
            mMinimized = false;
            GameApp.Interface.GetSystem<PetWindowSystem>().ExitMainPanelWindowMode();
        }

        /// <summary>
        ///     Minimizes the Native window when available; otherwise defers
        ///     to the launch menu's hide callback.
        /// </summary>
        public void Minimize()
        {
            // With a native window the OS minimizes it; the minimized flag and hide callback are
            // left untouched.
            if (NativeUIKitWindow.Current != null)
            {
                NativeUIKitWindow.Current.Minimize();
                return;
            }

            // A second minimize would call the hide callback again; the flag makes it idempotent.
            if (mMinimized)
            {
                return;
            }

            mMinimized = true;
            mHide();
        }

        /// <summary>
        ///     Click-on-pet toggle: restore when minimized or hidden,
        ///     otherwise minimize.
        /// </summary>
        private void Toggle()
        {
            // A panel deactivated by other code also counts as hidden, so a pet click restores it.
            if (mMinimized || !mPanel.gameObject.activeSelf)
            {
                Restore();
            }
            else
            {
                Minimize();
            }
        }

        /// <summary>
        ///     Shows the launch menu and reactivates the window.
        /// </summary>
        private void Restore()
        {
            // Already visible and not minimized means there is nothing to restore.
            if (!mMinimized && mPanel.gameObject.activeSelf)
            {
                return;
            }

            mMinimized = false;
            this.mShow();
            // Reactivated after showing so the window comes forward with the menu visible.
            GameApp.Interface.GetSystem<PetWindowSystem>().ActivateWindow();
        }

        /// <summary>
        ///     Asks the quit confirmation before exiting.
        /// </summary>
        public void Quit()
        {
            // The panel is the popup parent so the confirm appears over the launcher.
            UIPopUpConfirmCancel.Open(LanKit.GetLan("settings.quitConfirm"), () =>
            {
                GameApp.Interface.GetSystem<PetWindowSystem>().RequestQuitApplication();
            }, null, "", "", "", this.mPanel);
        }
    }
}
