/*
 * Briefly probes before a new login starts. Start begins a request through the begin delegate,
 * where 0 means unavailable and the fallback runs at once. Tick polls each frame until a nonzero
 * result or until 0.1 seconds pass. It then reports the result and elapsed time, and runs the
 * fallback unless the result is 2. Cancel releases a pending request without running the fallback.
 */
#nullable enable
using System;
using UnityEngine;

public sealed class DesktopTarotOpenGate
{
    private readonly Func<int> mBegin;
    private readonly Func<int, int> mPoll;
    private readonly Action<int> mCancel;
    private readonly Func<double> mNow;
    private readonly Action<int, double>? mReport;
    private int mRequest;
    private double mDeadline;
    private Action? mFallback;

    public bool Pending => mRequest != 0;

    public DesktopTarotOpenGate(Func<int> begin, Func<int, int> poll, Action<int> cancel, Func<double> now, Action<int, double>? report = null)
    {
        mBegin = begin; mPoll = poll; mCancel = cancel; mNow = now; mReport = report;
    }

    public static DesktopTarotOpenGate Create(Func<bool> allowLoginPage) =>
        new DesktopTarotOpenGate(
            () => WindowsBrowserTabLocator.Begin(allowLoginPage()),
            WindowsBrowserTabLocator.Poll,
            WindowsBrowserTabLocator.Cancel,
            () => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency,
            Report);

    private static void Report(int result, double milliseconds) =>
        Debug.Log($"[TarotTabs] result={result} elapsedMs={milliseconds:F1} (0=timeout, 1=fallback, 2=reused, -1=unavailable/busy)");

    public void Start(Action fallback)
    {
        if (Pending) return;
        mDeadline = mNow() + .1;
        mRequest = mBegin();
        if (mRequest == 0)
        { mReport?.Invoke(-1, ElapsedMilliseconds); fallback(); return; }
        mFallback = fallback;
    }

    public void Tick()
    {
        if (!Pending) return;
        int result = mPoll(mRequest);
        if (result == 0 && mNow() < mDeadline) return;
        mReport?.Invoke(result, ElapsedMilliseconds);
        // The fallback is copied before Cancel clears it.
        var fallback = mFallback;
        Cancel();
        if (result != 2) fallback?.Invoke();
    }

    /// <summary>
    /// The deadline is the start plus 0.1 seconds, so this gives milliseconds since Start. For
    /// example, now equal to start plus 0.05 gives 50.
    /// </summary>
    private double ElapsedMilliseconds => (mNow() - mDeadline) * 1000 + 100;

    public void Cancel()
    {
        if (mRequest != 0) mCancel(mRequest);
        mRequest = 0; mFallback = null;
    }
}
