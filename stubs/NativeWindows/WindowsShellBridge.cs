// Plain stand-in for the program's own Windows native window layer (ObviTro.NativeWindows,
// WindowsShellBridge): tray icon, taskbar button, close interception and show-desktop detection on
// the main window through its WndProc. There is no Win32 window here: every Try* call answers
// "not available" (false), so UniWindowWindowService takes its own fall-backs, and no shell event
// is raised.
using System;
using UnityEngine;

namespace ObviTro.NativeWindows
{
    public sealed class WindowsShellBridge
    {
        public WindowsShellBridge(string appTitle)
        {
        }

#pragma warning disable CS0067 // no shell here raises these
        public event Action CloseRequested;
        public event Action Activated;
        public event Action TaskbarButtonClicked;
        public event Action DesktopShown;
        public event Action NativeWindowMinimizeStarted;
        public event Action NativeWindowRestored;
        public event Action TrayIconRightClicked;
        public event Action<bool> DesktopVisibilityOverrideChanged;
#pragma warning restore CS0067

        public bool IsDesktopVisibilityOverrideActive => false;

        public bool TrySetTaskbarVisible(bool visible) => false;

        public bool TrySetTopmost(bool topmost) => false;

        public bool TryActivateWindow() => false;

        public bool TrySendWindowToBackground(bool keepTopmost) => false;

        public bool TrySetCloseRequestInterceptionEnabled(bool enabled) => false;

        public bool TryGetTrayOverflowRect(ref Rect rect) => false;
    }
}
