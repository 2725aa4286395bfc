/*
 * On a worker thread, searches visible top-level windows of the two accepted browser executables
 * for a tab with one of two fixed titles, acts on it and brings its window to the foreground, all
 * within a 100 ms budget. Callers use a handle protocol: Begin starts at most one search and
 * returns a nonzero id, or 0 when busy or when queueing fails. Poll reports that id's Result, and
 * Cancel asks the search to stop. Result 0 means running, 2 means the window reached the
 * foreground, and 1 covers every other ending; Poll also returns 1 for an id that is not current.
 * Sync guards sCurrent and sBusy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using ObviTro.HotUpdate.Bootstrap;

public static class WindowsBrowserTabLocator
{
    /// <summary>
    /// Measured from Begin; it is converted to seconds for Deadline.
    /// </summary>
    public const int WaitBudgetMilliseconds = 100;
    sealed class Request
    {
        public int Id;
        public bool AllowLogin;
        public double Deadline;
        public volatile bool Cancelled;
        public volatile int Result;
        /// <summary>
        /// Checked between steps, so the worker stops soon after a cancel or once the deadline
        /// passes.
        /// </summary>
        public bool Alive { get { return !Cancelled && Now < Deadline; } }
    }
    static readonly object Sync = new object();
    static Request sCurrent;
    /// <summary>
    /// Set in Begin and cleared only at the end of Run, so a second Begin returns 0 until the
    /// running worker finishes.
    /// </summary>
    static bool sBusy;
    static int sSequence;
    static double Now
    {
        // Stopwatch ticks divided by the frequency give monotonic seconds, unaffected by
        // wall-clock changes.
        get { return (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency; }
    }
    public static int Begin(bool allowLoginPage)
    {
        lock (Sync)
        {
            if (sBusy) return 0;
            var request = new Request { Id = ++sSequence,
                AllowLogin = allowLoginPage, Deadline = Now + WaitBudgetMilliseconds / 1000.0 };
            sCurrent = request; sBusy = true;
            // If queueing throws, busy is cleared and 0 is returned, so no id is handed out for a
            // request that never runs.
            try { ThreadPool.QueueUserWorkItem(_ => Run(request)); }
            catch { sBusy = false; return 0; }
            return request.Id;
        }
    }
    public static int Poll(int id)
    {
        lock (Sync) return sCurrent != null && sCurrent.Id == id ? sCurrent.Result : 1;
    }
    public static void Cancel(int id)
    {
        // Only sets a flag; the worker notices it at its next Alive check.
        lock (Sync) { if (sCurrent != null && sCurrent.Id == id) sCurrent.Cancelled = true; }
    }
    static void Run(Request request)
    {
        IntPtr session = IntPtr.Zero;
        try
        {
            // The request may already have expired while waiting in the pool.
            if (!request.Alive) return;
            session = AotUiAutomationBridge.UA_Create(50, 0);
            if (session != IntPtr.Zero && request.Alive) request.Result = Locate(session, request);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[TarotTabs] UIA lookup failed: " + exception.GetType().Name);
        }
        finally
        {
            try { if (session != IntPtr.Zero) AotUiAutomationBridge.UA_Destroy(session); }
            finally
            {
                // Turns a still-zero Result into 1, so Poll never sees "running" after the worker
                // ends, even after an exception or a failed UA_Create.
                if (request.Result == 0) request.Result = 1;
                lock (Sync) sBusy = false;
            }
        }
    }
    static string Property(IntPtr session, int element, int property)
    {
        var value = new StringBuilder(1024);
        int length;
        // A return of 1 means success; anything else yields an empty string.
        return AotUiAutomationBridge.UA_Property(session, element, property, value,
            value.Capacity, out length) == 1 ? value.ToString() : "";
    }
    static int ControlType(IntPtr session, int element)
    {
        int value;
        return AotUiAutomationBridge.UA_Property(session, element, 30003, null, 0, out value) == 1
            ? value : 0;
    }
    static int Rank(string title, bool allowLogin)
    {
        // The zero-width space, BOM and left-to-right/right-to-left marks are stripped before the
        // exact comparison. The first title ranks 2; the second ranks 1 only when login pages are
        // allowed.
        title = title.Replace("\u200b", "").Replace("\ufeff", "")
            .Replace("\u200e", "").Replace("\u200f", "").Trim();
        if (title == "努尔的占星室") return 2;
        return allowLogin && title == "以朝朝账号进入塔罗" ? 1 : 0;
    }
    static bool IsBrowser(IntPtr window)
    {
        // Invisible windows, and windows for which GetWindow with 4 returns non-zero, are rejected
        // before any string work.
        if (!AotUiAutomationBridge.IsWindowVisible(window) ||
            AotUiAutomationBridge.GetWindow(window, 4) != IntPtr.Zero)
            return false;
        // The same buffer is reused below for the process image path.
        var className = new StringBuilder(32768);
        AotUiAutomationBridge.GetClassNameW(window, className, className.Capacity);
        if (!className.ToString().StartsWith("Chrome_WidgetWin_",
                StringComparison.OrdinalIgnoreCase)) return false;
        uint processId;
        AotUiAutomationBridge.GetWindowThreadProcessId(window, out processId);
        var process = AotUiAutomationBridge.OpenProcess(0x1000, false, processId);
        if (process == IntPtr.Zero) return false;
        try
        {
            uint size = (uint)className.Capacity;
            if (!AotUiAutomationBridge.QueryFullProcessImageNameW(process, 0, className, ref size))
                return false;
            // Only the file name of the image path is compared, ignoring case.
            var name = Path.GetFileName(className.ToString());
            return name.Equals("msedge.exe", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("chrome.exe", StringComparison.OrdinalIgnoreCase);
        }
        finally { AotUiAutomationBridge.CloseHandle(process); }
    }
    sealed class Match
    {
        public IntPtr Window;
        public int Element;
        public int Rank;
    }
    static void Walk(IntPtr session, int parent, IntPtr window, Request request,
        Match best, int depth, ref int remaining)
    {
        // Depth is capped at 12. remaining is a single budget of 512 elements shared by reference
        // across all windows and recursion levels.
        if (!request.Alive || depth > 12 || remaining <= 0) return;
        int child = AotUiAutomationBridge.UA_Navigate(session, parent, 0);
        // Post-decrement: with remaining 1 the test passes and leaves 0; the next test fails, so
        // exactly the budgeted number of children is visited.
        while (child != 0 && request.Alive && remaining-- > 0)
        {
            int type = ControlType(session, child);
            if (type == 50019) // TabItem
            {
                int rank = Rank(Property(session, child, 30005), request.AllowLogin);
                // Strictly greater keeps the first tab found at each rank.
                if (rank > best.Rank)
                {
                    best.Rank = rank; best.Element = child; best.Window = window;
                }
                // Rank 2 is the highest possible, so the whole search unwinds here; callers check
                // the same condition.
                if (best.Rank == 2) return;
            }
            else if (type == 50018 || type == 50033 ||
                type == 50026 || type == 50025 || type == 50032)
            {
                // Container types are descended into unless their property 30012 contains that
                // text.
                if (!Property(session, child, 30012).Contains("Chrome_RenderWidgetHostHWND"))
                    Walk(session, child, window, request, best, depth + 1, ref remaining);
                if (best.Rank == 2) return;
            }
            if (!request.Alive) return;
            // The walk starts with UA_Navigate(parent, 0) and advances with UA_Navigate(child, 1)
            // through the siblings.
            child = AotUiAutomationBridge.UA_Navigate(session, child, 1);
        }
    }
    static int Locate(IntPtr session, Request request)
    {
        var best = new Match(); int remaining = 512;
        var visited = new HashSet<IntPtr>();
        // Top-level windows are enumerated from GetTopWindow onward, with at most 512 windows.
        for (IntPtr raw = AotUiAutomationBridge.GetTopWindow(IntPtr.Zero);
            raw != IntPtr.Zero && request.Alive && visited.Count < 512;
            raw = AotUiAutomationBridge.GetWindow(raw, 2))
        {
            if (!visited.Add(raw)) break; // cycle from inconsistent user32 state
            if (!IsBrowser(raw)) continue;
            int window = AotUiAutomationBridge.UA_Root(session, raw);
            if (window != 0) Walk(session, window, raw, request, best, 0, ref remaining);
            if (best.Rank == 2) break;
        }
        if (best.Element == 0 || !request.Alive) return 1;
        // The match is checked again before acting, because the window or the tab title may have
        // changed during the walk.
        if (!IsBrowser(best.Window) ||
            Rank(Property(session, best.Element, 30005), request.AllowLogin) != best.Rank ||
            !request.Alive) return 1;
        // Both UA_Action calls must return 1, or the search ends with Result 1.
        if (AotUiAutomationBridge.UA_Action(session, best.Element, 0) != 1 ||
            !request.Alive) return 1;
        if (AotUiAutomationBridge.UA_Action(session, best.Element, 3) != 1 ||
            !request.Alive) return 1;
        // For a window that IsIconic reports, ShowWindowAsync is called with 9 before the focus
        // request.
        if (AotUiAutomationBridge.IsIconic(best.Window))
            AotUiAutomationBridge.ShowWindowAsync(best.Window, 9);
        if (!request.Alive) return 1;
        AotUiAutomationBridge.SetForegroundWindow(best.Window);
        // Polls every millisecond until this window is in the foreground (2) or the budget runs
        // out (1).
        while (request.Alive)
        {
            if (AotUiAutomationBridge.GetForegroundWindow() == best.Window) return 2;
            Thread.Sleep(1);
        }
        return 1;
    }
}
