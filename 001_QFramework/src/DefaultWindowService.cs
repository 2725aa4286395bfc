/*
 * Fallback window service that reports IsSupported as false and does nothing for the
 * platform-specific requests. Event subscriptions are discarded. Window position and size live
 * only in two fields, so each getter returns what its setter last stored; the size is seeded from
 * the Unity screen size by Initialize or on first read. The cursor position and work area come
 * straight from Unity's Input and Screen.
 */
using QFramework;
using System;
using UnityEngine;

/// <summary>
/// 默认的平台窗口服务实现
/// 作为回退实现，用于不支持特定平台API的情况
/// </summary>
public class DefaultWindowService : IPlatformWindowService, IUtility
{
    /// <summary>
    /// The empty accessors drop every handler, so subscribing does no harm but nothing is ever
    /// raised. The other four events follow the same pattern.
    /// </summary>
    public event Action CloseRequested
    {
        add { }
        remove { }
    }

    public event Action Activated
    {
        add { }
        remove { }
    }

    public event Action TaskbarButtonClicked
    {
        add { }
        remove { }
    }

    public event Action DesktopShown
    {
        add { }
        remove { }
    }

    public event Action TrayIconRightClicked
    {
        add { }
        remove { }
    }

    public bool IsSupported => false;

    private Vector2 mWindowPosition = Vector2.zero;
    private Vector2 mWindowSize = Vector2.zero;

    /// <summary>
    /// The camera argument is ignored. Only the size is seeded from the current screen, and the
    /// stored position is reset to the origin.
    /// </summary>
    public void Initialize(Camera targetCamera)
    {
        mWindowSize = new Vector2(Screen.width, Screen.height);
        mWindowPosition = Vector2.zero;
    }

    public void ApplyStartupOptions() { }
    public void SetTopmost(bool value) { }
    public void SetTaskbarVisible(bool value) { }
    public void ActivateWindow() { }
    public void SendWindowToBackground() { }
    public void BeginTrayMenuPopup() { }
    public void EndTrayMenuPopup() { }
    public void SetCloseRequestInterceptionEnabled(bool value) { }

    public void SetClickThrough(bool value)
    {
        // 默认实现不支持点击穿透
    }

    public void SetAutoHitTestEnabled(bool value)
    {
        // 默认实现不支持自动命中检测
    }

    public void SetSteamOverlayActive(bool active) { }

    public Vector2 GetWindowPosition()
    {
        return mWindowPosition;
    }

    /// <summary>
    /// Only records the value for GetWindowPosition; nothing on screen moves.
    /// </summary>
    public void SetWindowPosition(Vector2 position)
    {
        mWindowPosition = position;
    }

    public Vector2 GetWindowSize()
    {
        // Fills the size lazily when it is read before Initialize or after being set to zero, so
        // callers get the screen size instead of zero.
        if (mWindowSize == Vector2.zero)
        {
            mWindowSize = new Vector2(Screen.width, Screen.height);
        }
        return mWindowSize;
    }

    public void SetWindowSize(Vector2 size)
    {
        mWindowSize = size;
    }

    public Vector2 GetCursorPosition()
    {
        return Input.mousePosition;
    }

    public bool TryGetTrayOverflowRect(out Rect rect)
    {
        rect = default;
        return false;
    }

    /// <summary>
    /// Uses the full monitor resolution at origin (0, 0), with no area taken off for taskbars.
    /// </summary>
    public Rect GetWorkArea()
    {
        return new Rect(0, 0, Screen.currentResolution.width, Screen.currentResolution.height);
    }
}
