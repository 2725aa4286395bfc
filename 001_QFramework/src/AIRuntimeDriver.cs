/*
 * Keeps one persistent MonoBehaviour alive across scene loads so other code can run coroutines on
 * it, use its shared voice AudioSource, and queue callbacks from any thread to run on the main
 * thread. Post adds to a locked queue that Update drains, at most 256 actions per frame, each
 * inside a RuntimeStallDiagnostics timing scope. While Enabled is set, the diagnostics class
 * collects frame gaps and slow actions into a bounded buffer, and LateUpdate writes it out as one
 * warning at most once a second. A static flag set on quit stops the driver from being recreated
 * until a new play session clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class AIRuntimeDriver : MonoBehaviour
{
    /// <summary>
    /// Caps how many queued actions one Update runs; any beyond this wait for the next frame, so a
    /// flood of posts is spread over several frames.
    /// </summary>
    private const int MaxActionsPerFrame = 256;
    /// <summary>
    /// Shared with other threads through Post; every access, including the dequeue in Update, locks
    /// on the queue itself.
    /// </summary>
    private readonly Queue<Action> mMainThreadActions = new Queue<Action>();
    private static AIRuntimeDriver mInstance;
    /// <summary>
    /// Set on quit and cleared by a new play session or by Awake; while set, CreateIfNeeded and
    /// TryGetInstance create no driver.
    /// </summary>
    private static bool mIsShuttingDown;
    private AudioSource mVoiceAudioSource;

    public static AIRuntimeDriver Instance
    {
        get
        {
            // Creates the driver lazily; during shutdown CreateIfNeeded does nothing, so this
            // getter can return null.
            if (mInstance == null)
            {
                CreateIfNeeded();
            }

            return mInstance;
        }
    }

    public static bool IsShuttingDown => mIsShuttingDown;

    /// <summary>A new play session clears the flag an earlier quit set, so the driver can be created again.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetForEnterPlayMode() => mIsShuttingDown = false;

    public AudioSource VoiceAudioSource => mVoiceAudioSource;

    /// <summary>
    /// Null actions are dropped. This can be called from any thread; the action runs later on the
    /// main thread in Update, in the order posted.
    /// </summary>
    public void Post(Action action)
    {
        if (action == null)
        {
            return;
        }

        lock (mMainThreadActions)
        {
            mMainThreadActions.Enqueue(action);
        }
    }

    public static void CreateIfNeeded()
    {
        if (mIsShuttingDown || mInstance != null)
        {
            return;
        }

        // AddComponent runs Awake immediately, and Awake already registers the instance and marks
        // the object DontDestroyOnLoad; the assignment below repeats that.
        var driverObject = new GameObject("AIRuntimeDriver");
        DontDestroyOnLoad(driverObject);
        mInstance = driverObject.AddComponent<AIRuntimeDriver>();
    }

    /// <summary>
    /// Unlike Instance, this reports failure during shutdown through a false result and a null
    /// driver, instead of leaving the caller to test for null.
    /// </summary>
    public static bool TryGetInstance(out AIRuntimeDriver driver)
    {
        driver = null;
        if (mIsShuttingDown)
        {
            return false;
        }

        if (mInstance == null)
        {
            CreateIfNeeded();
        }

        driver = mInstance;
        return driver != null;
    }

    private void Awake()
    {
        mIsShuttingDown = false;
        // A second driver, such as one placed in a scene, destroys its own object so that only the
        // first stays registered.
        if (mInstance != null && mInstance != this)
        {
            Destroy(gameObject);
            return;
        }

        mInstance = this;
        DontDestroyOnLoad(gameObject);
        // The voice AudioSource sits on the same persistent object, so it survives scene loads; it
        // only plays when asked, plays once, and uses normal pitch.
        mVoiceAudioSource = gameObject.AddComponent<AudioSource>();
        mVoiceAudioSource.playOnAwake = false;
        mVoiceAudioSource.loop = false;
        mVoiceAudioSource.pitch = 1f;
    }

    private void Update()
    {
        // Measures the gap since the previous Update before any queued work runs.
        RuntimeStallDiagnostics.CheckFrame();
        for (var processed = 0; processed < MaxActionsPerFrame; processed++)
        {
            Action action = null;
            // The lock is held only for the dequeue, so an action that calls Post does not block;
            // its new action can still run this frame if the cap has not been reached.
            lock (mMainThreadActions)
            {
                if (mMainThreadActions.Count > 0)
                {
                    action = mMainThreadActions.Dequeue();
                }
            }

            if (action == null)
            {
                break;
            }

            try
            {
                // Times each action; when diagnostics are enabled, only runs of 20 ms or more are
                // recorded.
                using (RuntimeStallDiagnostics.Measure("Runtime.MainThreadAction", action))
                {
                    action();
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed, so one failing action does not stop the
                // rest of the batch.
                Miss.LogUtilits.LogError(exception);
            }
        }
    }

    private void LateUpdate()
    {
        RuntimeStallDiagnostics.Flush();
    }

    private void OnApplicationFocus(bool focused)
    {
        // Resets the frame clock so time spent unfocused is not reported as a stall on the next
        // frame.
        RuntimeStallDiagnostics.ResetFrameClock();
    }

    public void Run(IEnumerator routine)
    {
        StartCoroutine(routine);
    }

    private void OnApplicationQuit()
    {
        // Set at quit so that code running during teardown cannot spawn a new driver.
        mIsShuttingDown = true;
    }

    private void OnDestroy()
    {
        // Only the registered driver clears the static field; destroyed duplicates leave it alone.
        if (mInstance == this)
        {
            mInstance = null;
        }
    }
}

/// <summary>
/// Collects timing warnings for the driver: CheckFrame and Scope add records, and Flush writes them
/// out. CheckFrame, Scope.Dispose and Flush do nothing while Enabled is false.
/// </summary>
internal static class RuntimeStallDiagnostics
{
    private static readonly bool Enabled;
    private static readonly Queue<string> Pending = new Queue<string>();
    private static long previousTick;
    private static int previousFrame;
    private static long lastFlush;
    private static int dropped;

    /// <summary>
    /// Clears buffered records and counters at the start of each play session, so nothing carries
    /// over from an earlier one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        Pending.Clear();
        previousTick = 0;
        previousFrame = 0;
        lastFlush = 0;
        dropped = 0;
    }

    public static void ResetFrameClock()
    {
        previousTick = 0;
    }

    public static void CheckFrame()
    {
        if (!Enabled)
        {
            return;
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (previousTick != 0)
        {
            var interval = Milliseconds(now - previousTick);
            // Records intervals of 100 ms or more; the first call after a reset only stores the
            // timestamp.
            if (interval >= 100)
            {
                Add($"[RuntimeStall] frame interval {interval:F1} ms, frames {previousFrame}->{Time.frameCount}. Includes Editor pause, scheduling and frame waits; not proof of CPU work.");
            }
        }

        previousTick = now;
        previousFrame = Time.frameCount;
    }

    public static Scope Measure(string sample, Delegate callback = null, string route = null)
    {
        return new Scope(sample, callback, route);
    }

    public readonly struct Scope : IDisposable
    {
        private readonly long start;
        private readonly string sample;
        private readonly Delegate callback;
        private readonly string route;
        private readonly int frame;

        public Scope(string sample, Delegate callback, string route)
        {
            this.sample = sample;
            this.callback = callback;
            this.route = route;
            // When diagnostics are disabled, frame and start stay at zero and Dispose skips all
            // work.
            frame = Enabled ? Time.frameCount : 0;
            start = Enabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        }

        public void Dispose()
        {
            if (!Enabled)
            {
                return;
            }

            var elapsed = Milliseconds(System.Diagnostics.Stopwatch.GetTimestamp() - start);
            if (elapsed < 20)
            {
                return;
            }

            // Names the callback by its declaring type's full name plus its method name; the name
            // is empty when there is no callback.
            var target = callback == null ? string.Empty : callback.Method.DeclaringType?.FullName + "." + callback.Method.Name;
            // Drops any query or fragment, so "chat/send?id=5" becomes "chat/send"; a null route
            // gives a null path.
            var path = route?.Split('?', '#')[0];
            Add($"[RuntimeStall] frame={frame} {sample}: {elapsed:F1} ms; callback={target}; path={path}");
        }
    }

    private static double Milliseconds(long ticks)
    {
        // Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000, 2,000,000
        // ticks give 200.0 ms.
        return ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }

    private static void Add(string message)
    {
        // Keeps at most 32 pending records; further records only raise the dropped count, which is
        // reported at the next flush.
        if (Pending.Count < 32)
        {
            Pending.Enqueue(message);
        }
        else
        {
            dropped++;
        }
    }

    public static void Flush()
    {
        if (!Enabled || Pending.Count == 0)
        {
            return;
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Flushes at most once per second; until then, records keep accumulating up to the cap.
        if (lastFlush != 0 && Milliseconds(now - lastFlush) < 1000)
        {
            return;
        }

        lastFlush = now;
        var text = new System.Text.StringBuilder();
        while (Pending.Count > 0)
        {
            text.AppendLine(Pending.Dequeue());
        }

        if (dropped > 0)
        {
            text.AppendLine($"[RuntimeStall] Suppressed {dropped} additional records.");
            dropped = 0;
        }

        Debug.LogWarning(text.ToString());
        // Clears the frame clock so the time spent writing the log is not counted in the next
        // frame's interval.
        previousTick = 0;
    }
}
