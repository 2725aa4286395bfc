/*
 * Runs named one-shot and repeating timers that advance only when the attached PetTimer driver
 * calls Tick with its frame delta. Timers live in one dictionary keyed by owner identity plus
 * timer key, so registering the same pair again replaces the earlier timer and restarts its
 * countdown. Attaching a different driver, or detaching the current one, cancels every timer.
 * Owners can cancel one timer or all of their own, and can check whether one is pending.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using QFramework;
using UnityEngine;

public class PetTimerSystem : AbstractSystem
{
    private readonly Dictionary<string, TimerRequest> mRequests = new Dictionary<string, TimerRequest>();
    private readonly List<TimerRequest> mExpiredRequests = new List<TimerRequest>();
    private PetTimer mActiveDriver;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Attaching the same driver again keeps existing timers; switching to another driver clears
    /// them first.
    /// </summary>
    public void AttachDriver(PetTimer driver)
    {
        if (driver == null)
        {
            return;
        }

        if (mActiveDriver != null && mActiveDriver != driver)
        {
            InterruptAllTimers();
        }

        mActiveDriver = driver;
    }

    public void DetachDriver(PetTimer driver)
    {
        // Only the currently attached driver can detach; any other call is ignored.
        if (driver == null || mActiveDriver != driver)
        {
            return;
        }

        mActiveDriver = null;
        InterruptAllTimers();
    }

    public void Tick(PetTimer driver, float deltaTime)
    {
        if (driver == null || mActiveDriver != driver || mRequests.Count == 0)
        {
            return;
        }

        // Negative or zero deltas leave every timer unchanged.
        var delta = Mathf.Max(deltaTime, 0f);
        if (delta <= 0f)
        {
            return;
        }

        // Expired timers are gathered first and fired afterwards, because callbacks may add or
        // remove timers, which would break the enumeration of mRequests.
        mExpiredRequests.Clear();
        foreach (var pair in mRequests)
        {
            var request = pair.Value;
            request.RemainingSeconds -= delta;
            if (request.RemainingSeconds <= 0f)
            {
                mExpiredRequests.Add(request);
            }
        }

        for (var i = 0; i < mExpiredRequests.Count; i++)
        {
            var request = mExpiredRequests[i];
            // Skips a timer that an earlier callback in this tick removed or replaced under the
            // same key.
            if (!mRequests.TryGetValue(request.FullKey, out var currentRequest) || currentRequest != request)
            {
                continue;
            }

            var callback = currentRequest.Callback;
            if (currentRequest.Loop)
            {
                // The countdown restarts at the full interval without carrying the overshoot, so a
                // loop fires at most once per tick; e.g. an interval of 1 with a 2.5 second delta
                // fires once and then waits 1 more second.
                currentRequest.RemainingSeconds = currentRequest.IntervalSeconds;
            }
            else
            {
                // Removal happens before the callback, so the callback can register a new timer
                // under the same key without it being deleted here.
                mRequests.Remove(currentRequest.FullKey);
            }

            callback?.Invoke();
        }

        mExpiredRequests.Clear();
    }

    public void RequestOnce(object owner, string timerKey, float delaySeconds, Action callback)
    {
        RegisterTimer(owner, timerKey, delaySeconds, callback, false);
    }

    public void RequestLoop(object owner, string timerKey, float intervalSeconds, Action callback)
    {
        RegisterTimer(owner, timerKey, intervalSeconds, callback, true);
    }

    public bool InterruptTimer(object owner, string timerKey)
    {
        var fullKey = ComposeTimerKey(owner, timerKey);
        return !string.IsNullOrEmpty(fullKey) && mRequests.Remove(fullKey);
    }

    public bool HasTimer(object owner, string timerKey)
    {
        var fullKey = ComposeTimerKey(owner, timerKey);
        return !string.IsNullOrEmpty(fullKey) && mRequests.ContainsKey(fullKey);
    }

    public void InterruptAllOwnedTimers(object owner)
    {
        if (owner == null || mRequests.Count == 0)
        {
            return;
        }

        // Keys are collected before removal because the dictionary cannot change during
        // enumeration, and the list is allocated only when a match exists. Owners are compared by
        // reference.
        List<string> removeKeys = null;
        foreach (var pair in mRequests)
        {
            if (pair.Value.Owner != owner)
            {
                continue;
            }

            if (removeKeys == null)
            {
                removeKeys = new List<string>();
            }

            removeKeys.Add(pair.Key);
        }

        if (removeKeys == null)
        {
            return;
        }

        foreach (var key in removeKeys)
        {
            mRequests.Remove(key);
        }
    }

    public void InterruptAllTimers()
    {
        mRequests.Clear();
        mExpiredRequests.Clear();
    }

    private void RegisterTimer(object owner, string timerKey, float intervalSeconds, Action callback, bool loop)
    {
        // Null callbacks and non-positive intervals are dropped silently, leaving any timer
        // already under that key in place.
        if (callback == null || intervalSeconds <= 0f)
        {
            return;
        }

        var fullKey = ComposeTimerKey(owner, timerKey);
        if (string.IsNullOrEmpty(fullKey))
        {
            return;
        }

        mRequests[fullKey] = new TimerRequest
        {
            FullKey = fullKey,
            Owner = owner,
            Callback = callback,
            IntervalSeconds = intervalSeconds,
            RemainingSeconds = intervalSeconds,
            Loop = loop
        };
    }

    private static string ComposeTimerKey(object owner, string timerKey)
    {
        if (string.IsNullOrWhiteSpace(timerKey))
        {
            return string.Empty;
        }

        if (owner == null)
        {
            return timerKey;
        }

        // Owned keys use the owner's identity hash code, ignoring any overridden GetHashCode, to
        // separate the same key name under different owners. A null owner uses the bare key, so
        // all unowned timers share one namespace.
        return $"{RuntimeHelpers.GetHashCode(owner)}:{timerKey}";
    }

    private sealed class TimerRequest
    {
        public string FullKey;
        public object Owner;
        public Action Callback;
        public float IntervalSeconds;
        public float RemainingSeconds;
        public bool Loop;
    }
}
