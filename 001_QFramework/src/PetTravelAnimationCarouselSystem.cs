/*
 * Cycles through weighted travel loop animations while the pet's behavior state is "traveling",
 * switching to a different loop whenever a randomly drawn duration runs out. Tick counts the
 * duration down and pauses while a click animation plays, a state transition runs, or the
 * coordinator blocks behavior animation. mVersion is bumped on each fresh start and each stop, so
 * click callbacks from an earlier run are ignored. The current loop's id and clip names live in
 * PetBehaviorRuntimeModel and are recorded only after the player has accepted the loop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QFramework;

public class PetTravelAnimationCarouselSystem : AbstractSystem
{
    public const string TravelStateId = "traveling";
    public const string TravelClickSlotKey = "TravelClick";

    private PetBehaviorRuntimeModel mRuntime;
    private PetTravelAnimationCfgSystem mCfgSystem;
    private PetBehaviorAnimationPlayer mPlayer;
    private PetAnimationCoordinator mCoordinator;

    private bool mIsRunning;
    private bool mIsClickPlaying;
    /// <summary>
    /// Seconds left before Tick switches to the next loop.
    /// </summary>
    private float mRemainingSeconds;
    /// <summary>
    /// Run counter that stale click callbacks are compared against.
    /// </summary>
    private int mVersion;

    public bool IsRunning => mIsRunning;
    public bool IsClickPlaying => mIsClickPlaying;

    protected override void OnInit()
    {
        mRuntime = this.GetModel<PetBehaviorRuntimeModel>();
        mCfgSystem = this.GetSystem<PetTravelAnimationCfgSystem>();
        mPlayer = this.GetSystem<PetBehaviorAnimationPlayer>();
        mCoordinator = this.GetSystem<PetAnimationCoordinator>();
    }

    public bool StartOrResumeCarousel(string reason)
    {
        if (!IsTraveling())
        {
            return false;
        }

        // An already running carousel keeps its version, so a resume does not invalidate a pending
        // click callback.
        if (!mIsRunning)
        {
            mIsRunning = true;
            mIsClickPlaying = false;
            mVersion++;
        }

        // An existing current loop resumes with its remaining time. Otherwise a new loop is chosen
        // with a fresh duration.
        bool started = HasCurrentTravelAnimation()
            ? ResumeCurrentLoop("start_or_resume:" + reason)
            : PlayNextLoop("start:" + reason);
        if (!started)
        {
            StopCarousel("start_failed:" + reason);
        }

        return started;
    }

    public void StopCarousel(string reason)
    {
        // Stopping when idle with no current animation does nothing and leaves the version
        // unchanged.
        if (!mIsRunning && !HasCurrentTravelAnimation())
        {
            return;
        }

        mVersion++;
        mIsRunning = false;
        mIsClickPlaying = false;
        mRemainingSeconds = 0f;
        mRuntime.ClearCurrentTravelAnimation();
    }

    public void Tick(float deltaTime)
    {
        if (!mIsRunning)
        {
            return;
        }

        if (!IsTraveling())
        {
            StopCarousel("state_not_traveling");
            return;
        }

        // The countdown is frozen during clicks and transitions rather than consumed.
        if (mIsClickPlaying || mRuntime.IsStateTransitioning)
        {
            return;
        }

        if (mCoordinator != null && !mCoordinator.CanPlayBehaviorAnimation())
        {
            return;
        }

        if (!HasCurrentTravelAnimation())
        {
            if (!PlayNextLoop("missing_current"))
            {
                StopCarousel("missing_current_play_failed");
            }
            return;
        }

        // A negative delta is clamped to 0. Example: with 3.0 s remaining and ticks of 1.2, the
        // remaining time goes 1.8, then 0.6, then -0.6, and the third tick switches loops.
        mRemainingSeconds -= Mathf.Max(0f, deltaTime);
        if (mRemainingSeconds > 0f)
        {
            return;
        }

        if (!PlayNextLoop("duration_elapsed"))
        {
            StopCarousel("duration_elapsed_play_failed");
        }
    }

    public bool PlayCurrentClick(Action onComplete)
    {
        if (!mIsRunning || !IsTraveling() || !HasCurrentTravelAnimation())
        {
            return false;
        }

        string clickAnim = mRuntime.CurrentTravelClickAnim;
        if (string.IsNullOrWhiteSpace(clickAnim))
        {
            return false;
        }

        // The version is captured so the callback can detect a stop or restart that happened while
        // the click played.
        int version = mVersion;
        string travelId = mRuntime.CurrentTravelAnimationId;
        mIsClickPlaying = true;

        if (mPlayer.PlayOnce(clickAnim, () =>
            {
                // A stale callback leaves the click flag untouched and skips onComplete.
                if (version != mVersion || !mIsRunning || !IsTraveling())
                {
                    return;
                }

                // 点击 clip 播完立刻解锁下一次点击
                mIsClickPlaying = false;

                onComplete?.Invoke();
            }))
        {
            return true;
        }

        // If the player refuses the click clip, the lock is released right away so Tick continues.
        mIsClickPlaying = false;
        return false;
    }

    public void CancelClickPause(string reason)
    {
        if (!mIsClickPlaying)
        {
            return;
        }

        mIsClickPlaying = false;
    }

    public bool ResumeCurrentLoopAfterClick()
    {
        if (!mIsRunning || !IsTraveling())
        {
            return false;
        }

        mIsClickPlaying = false;
        // Replays the current loop without drawing a new duration, unless the remaining time has
        // already run out.
        return ResumeCurrentLoop("travel_click_finished");
    }

    private bool PlayNextLoop(string reason)
    {
        string previousId = mRuntime.CurrentTravelAnimationId;
        List<PetTravelAnimationCfgRow> candidates = BuildNextCandidates();
        // Rows are drawn by weight, and each one that fails to play is removed before the next
        // draw. If none plays, the previous loop is tried again, even though it was excluded from
        // the candidates.
        while (candidates.Count > 0)
        {
            PetTravelAnimationCfgRow target = mCfgSystem.SelectWeighted(candidates);
            if (target == null)
            {
                return false;
            }

            if (TryPlayTravelLoop(target, true, reason))
            {
                return true;
            }

            candidates.Remove(target);
        }

        PetTravelAnimationCfgRow fallbackPrevious = FindRow(previousId);
        return fallbackPrevious != null && TryPlayTravelLoop(fallbackPrevious, true, reason + ":fallback_previous");
    }

    private bool ResumeCurrentLoop(string reason)
    {
        if (!HasCurrentTravelAnimation())
        {
            return PlayNextLoop(reason + ":no_current");
        }

        PetTravelAnimationCfgRow row = FindRow(mRuntime.CurrentTravelAnimationId);
        if (row != null)
        {
            return TryPlayTravelLoop(row, false, reason);
        }

        // The current row is no longer in the config, so the stored clip name is replayed. If that
        // also fails, a new loop is chosen.
        return mPlayer.PlayLoop(mRuntime.CurrentTravelLoopAnim) || PlayNextLoop(reason + ":current_missing_clip");
    }

    private bool TryPlayTravelLoop(PetTravelAnimationCfgRow row, bool resetDuration, string reason)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.loopAnim))
        {
            return false;
        }

        if (!mPlayer.PlayLoop(row.loopAnim))
        {
            return false;
        }

        mRuntime.SetCurrentTravelAnimation(row.id, row.loopAnim, row.clickAnim);
        // When resetDuration is false, the remaining time is kept unless it has already reached
        // zero.
        if (resetDuration || mRemainingSeconds <= 0f)
        {
            // Example: min 0 and max 0 give exactly 0.1 s. Min 5 and max 3 give exactly 5 s.
            float minSeconds = Mathf.Max(0.1f, row.minDurationSec);
            float maxSeconds = Mathf.Max(minSeconds, row.maxDurationSec);
            mRemainingSeconds = UnityEngine.Random.Range(minSeconds, maxSeconds);
        }

        return true;
    }

    private List<PetTravelAnimationCfgRow> BuildNextCandidates()
    {
        List<PetTravelAnimationCfgRow> rows = mCfgSystem.GetAvailableRows();
        // With one row or fewer, or no current loop, the list is returned unchanged so a single
        // loop can repeat. Otherwise the current id is removed so consecutive loops differ.
        if (rows.Count <= 1 || string.IsNullOrWhiteSpace(mRuntime.CurrentTravelAnimationId))
        {
            return rows;
        }

        rows.RemoveAll(row => row == null || string.Equals(row.id, mRuntime.CurrentTravelAnimationId, StringComparison.Ordinal));
        return rows;
    }

    private PetTravelAnimationCfgRow FindRow(string travelAnimationId)
    {
        if (string.IsNullOrWhiteSpace(travelAnimationId))
        {
            return null;
        }

        // Only enabled, valid rows are searched, so a disabled current row yields null.
        foreach (PetTravelAnimationCfgRow row in mCfgSystem.GetAvailableRows())
        {
            if (row != null && string.Equals(row.id, travelAnimationId, StringComparison.Ordinal))
            {
                return row;
            }
        }

        return null;
    }

    private bool HasCurrentTravelAnimation()
    {
        return !string.IsNullOrWhiteSpace(mRuntime.CurrentTravelAnimationId) &&
               !string.IsNullOrWhiteSpace(mRuntime.CurrentTravelLoopAnim);
    }

    private bool IsTraveling()
    {
        return string.Equals(mRuntime.CurrentStateId, TravelStateId, StringComparison.Ordinal);
    }
}
