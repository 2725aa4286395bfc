using System;
using System.Collections;
using System.Runtime.InteropServices;
using QFramework;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// The occasional pointer interaction of companion play mode: every so often the pet clicks a
/// point in the game window in front, then puts the cursor back where the user left it. It runs
/// while the server reports play mode and stops on any other mode, and when CompanionModeSystem
/// asks to leave play mode. Only windows GameDetectSystem takes as a game are ever clicked, so
/// nothing happens where no game is detected (always so outside Windows).
/// </summary>
public class CompanionPointerSystem : AbstractSystem
{
    private const float MinIntervalSeconds = 30f;
    private const float MaxIntervalSeconds = 90f;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extraInfo);

    private GameDetectSystem mDetectSystem;
    private IUnRegister mModeChangedUnregister;
    private Coroutine mRoutine;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mDetectSystem = this.GetSystem<GameDetectSystem>();
        mModeChangedUnregister = this.GetArchitecture()
            .RegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeStateChanged);
    }

    protected override void OnDeinit()
    {
        mModeChangedUnregister?.UnRegister();
        mModeChangedUnregister = null;
        Stop();
    }

    public void Stop()
    {
        if (mRoutine == null)
        {
            return;
        }

        if (AIRuntimeDriver.TryGetInstance(out var runtime))
        {
            runtime.StopCoroutine(mRoutine);
        }

        mRoutine = null;
    }

    private void OnCompanionModeStateChanged(CompanionModeStateChangedEvent e)
    {
        if (CompanionModeValues.Normalize(e.CurrentMode) == CompanionModeValues.Play)
        {
            Start();
        }
        else
        {
            Stop();
        }
    }

    private void Start()
    {
        if (mRoutine != null || !IsWindowsPlatform())
        {
            return;
        }

        if (AIRuntimeDriver.TryGetInstance(out var runtime))
        {
            mRoutine = runtime.StartCoroutine(InteractLoop());
        }
    }

    private IEnumerator InteractLoop()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(Random.Range(MinIntervalSeconds, MaxIntervalSeconds));
            try
            {
                ClickGameWindow();
            }
            catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException)
            {
                Debug.LogWarning("[CompanionPointer] Pointer interaction unavailable: " + error.Message);
                mRoutine = null;
                yield break;
            }
        }
    }

    /// <summary>
    /// Clicks a random point in the middle half of the game window in front.
    /// </summary>
    private void ClickGameWindow()
    {
        ForegroundWindowSnapshot snapshot = mDetectSystem.Capture();
        if (snapshot == null || snapshot.ClientType != GameClientType.GameMain)
        {
            return;
        }

        if (!GetWindowRect(snapshot.WindowHandle, out NativeRect rect) || !GetCursorPos(out NativePoint userPoint))
        {
            return;
        }

        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        int x = rect.Left + width / 4 + Random.Range(0, Mathf.Max(1, width / 2));
        int y = rect.Top + height / 4 + Random.Range(0, Mathf.Max(1, height / 2));

        SetCursorPos(x, y);
        mouse_event(MouseEventLeftDown, 0, 0, 0, UIntPtr.Zero);
        mouse_event(MouseEventLeftUp, 0, 0, 0, UIntPtr.Zero);
        SetCursorPos(userPoint.X, userPoint.Y);
    }

    private static bool IsWindowsPlatform()
    {
        return Application.platform == RuntimePlatform.WindowsPlayer
               || Application.platform == RuntimePlatform.WindowsEditor;
    }
}
