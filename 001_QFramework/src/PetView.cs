/*
 * Wraps a Spine SkeletonAnimation so that a caller of TryPlay learns how its track-0 clip ended
 * through a PlaybackResult callback. TryPlay keeps the current TrackEntry together with its
 * finished and per-loop callbacks. The Spine Interrupt and End events, one-shot completion, a new
 * play and cancellation all end a clip through CancelManaged, which detaches the handlers and then
 * calls finished. An optional playback owner locks the view: while it is set, only that owner may
 * play or cancel, and it may switch the skeleton to unscaled time until it releases.
 */
using System;
using Spine;
using Spine.Unity;
using UnityEngine;

public class PetView : MonoBehaviour
{
    public enum PlaybackResult
    {
        Completed,
        Interrupted,
        Cancelled,
        Failed
    }

    // Events
    public event Action Disabled;

    // Managed annotations
    private TrackEntry mManagedEntry;
    private Action<PlaybackResult> mManagedFinished;
    private Action mManagedCycle;
    /// <summary>
    /// Incremented by every acquire, play and cancel. TryPlay compares its own value after
    /// cancelling to detect a new play started from within a finished callback.
    /// </summary>
    private long mPlayRequest;
    private object mPlaybackOwner;
    /// <summary>
    /// True while this view has overridden UnscaledTime for an owner. mPreviousUnscaledTime holds
    /// the value to restore on release.
    /// </summary>
    private bool mRestorePlaybackClock;
    private bool mPreviousUnscaledTime;

    // Inspector serialized fields
    [SerializeField]
    private SkeletonAnimation skeletonAnimation;

    [SerializeField]
    private Transform mPetEmotionBubbleAnchor;

    [SerializeField]
    private Transform mPetFloatingBubbleAnchor;

    private bool mHasLoggedMissingFloatingBubbleAnchor;

    public bool IsPlaybackOwner(object owner)
    {
        return owner != null && mPlaybackOwner == owner;
    }

    /// <summary>
    /// Fails if another owner holds the view, while re-acquiring by the same owner succeeds and
    /// restarts it. The prepared-skeleton check for unscaled time happens before ownership changes.
    /// </summary>
    public bool TryAcquirePlayback(object owner, bool useUnscaledTime = false)
    {
        if (owner == null || mPlaybackOwner != null && mPlaybackOwner != owner)
        {
            return false;
        }
        if (useUnscaledTime && !Prepare())
        {
            return false;
        }

        mPlaybackOwner = owner;
        ++mPlayRequest;
        // Cancelling runs the previous finished callback, which may change ownership, so the owner
        // is checked again below.
        CancelManaged(PlaybackResult.Interrupted);

        // The original clock is saved only once, so a repeated acquire does not overwrite it with
        // the already-forced true.
        if (mPlaybackOwner == owner && useUnscaledTime && !mRestorePlaybackClock)
        {
            mPreviousUnscaledTime = skeletonAnimation.UnscaledTime;
            mRestorePlaybackClock = true;
            skeletonAnimation.UnscaledTime = true;
        }
        return mPlaybackOwner == owner;
    }

    public void ReleasePlayback(object owner)
    {
        if (owner == null || mPlaybackOwner != owner)
        {
            return;
        }
        if (mRestorePlaybackClock)
        {
            if (skeletonAnimation != null)
            {
                skeletonAnimation.UnscaledTime = mPreviousUnscaledTime;
            }
            mRestorePlaybackClock = false;
        }
        // Ownership is cleared first so that CancelPlayback, called with no owner argument, passes
        // its owner check.
        mPlaybackOwner = null;
        CancelPlayback();
    }

    public string CurrentAnimationName => skeletonAnimation?.AnimationState?.GetCurrent(0)?.Animation?.Name;

    public bool Prepare()
    {
        if (skeletonAnimation == null)
        {
            skeletonAnimation = GetComponentInChildren<SkeletonAnimation>(true);
        }

        if (skeletonAnimation == null)
        {
            return false;
        }

        skeletonAnimation.Initialize(false);
        return skeletonAnimation.valid;
    }

    public bool TryPlay(string clip, bool loop, Action<PlaybackResult> finished, Action cycle = null,
        float? mixDuration = null, float? animationEnd = null, object playbackOwner = null,
        float playbackSpeed = 1f, float animationStart = 0f)
    {
        // While an owner is set, callers must pass that same owner. Without one, any caller may
        // play.
        if (mPlaybackOwner != null && mPlaybackOwner != playbackOwner)
        {
            return false;
        }
        var request = ++mPlayRequest;
        CancelManaged(PlaybackResult.Interrupted);
        // If the interrupted clip's finished callback started another play, mPlayRequest has moved
        // on, and this request returns false rather than override it.
        if (request != mPlayRequest)
        {
            return false;
        }
        if (!Prepare() || !HasAnimation(clip))
        {
            finished?.Invoke(PlaybackResult.Failed);
            return false;
        }
        try
        {
            mManagedEntry = skeletonAnimation.AnimationState.SetAnimation(0, clip, loop);
            if (mManagedEntry == null)
            {
                finished?.Invoke(PlaybackResult.Failed);
                return false;
            }
            // Speed is floored at 0.01, so zero or negative values still advance the clip slowly.
            mManagedEntry.TimeScale = Mathf.Max(.01f, playbackSpeed);
            if (animationEnd.HasValue)
            {
                // End is clamped into [0, duration] and start into [0, end]. For example, with a 2
                // s clip, animationEnd 5 and animationStart 3 give end 2 and start 2.
                mManagedEntry.AnimationEnd = Mathf.Clamp(animationEnd.Value, 0f, mManagedEntry.Animation.Duration);
            }
            mManagedEntry.AnimationStart = Mathf.Clamp(animationStart, 0f, mManagedEntry.AnimationEnd);
            if (mixDuration.HasValue)
            {
                mManagedEntry.SetMixDuration(mixDuration.Value, 0f);
            }
            mManagedFinished = finished;
            mManagedCycle = cycle;
            mManagedEntry.Complete += OnManagedComplete;
            mManagedEntry.Interrupt += OnManagedInterrupt;
            mManagedEntry.End += OnManagedEnd;
            return true;
        }
        catch (Exception exception)
        {
            CancelManaged(PlaybackResult.Failed);
            Debug.LogException(exception);
            return false;
        }
    }

    public void CancelPlayback(object playbackOwner = null)
    {
        if (mPlaybackOwner != null && mPlaybackOwner != playbackOwner)
        {
            return;
        }
        ++mPlayRequest;
        CancelManaged(PlaybackResult.Cancelled);
    }

    /// <summary>
    /// Events from entries no longer managed are ignored. A looping entry fires the cycle callback
    /// on each completion and stays managed, while a one-shot finishes as Completed.
    /// </summary>
    private void OnManagedComplete(TrackEntry entry)
    {
        if (entry != mManagedEntry)
        {
            return;
        }
        if (entry.Loop)
        {
            mManagedCycle?.Invoke();
            return;
        }
        CancelManaged(PlaybackResult.Completed);
    }

    private void OnManagedInterrupt(TrackEntry entry)
    {
        if (entry == mManagedEntry)
        {
            CancelManaged(PlaybackResult.Interrupted);
        }
    }

    private void OnManagedEnd(TrackEntry entry)
    {
        if (entry == mManagedEntry)
        {
            CancelManaged(PlaybackResult.Cancelled);
        }
    }

    /// <summary>
    /// Fields are cleared before the callback runs, so a finished callback that starts new playback
    /// finds an empty slot and its new entry is not cancelled here.
    /// </summary>
    private void CancelManaged(PlaybackResult result)
    {
        var entry = mManagedEntry;
        var finished = mManagedFinished;
        mManagedEntry = null;
        mManagedFinished = null;
        mManagedCycle = null;
        if (entry != null)
        {
            entry.Complete -= OnManagedComplete;
            entry.Interrupt -= OnManagedInterrupt;
            entry.End -= OnManagedEnd;
        }
        finished?.Invoke(result);
    }

    public bool TryGetEmotionBubbleAnchorWorldPosition(out Vector3 worldPosition)
    {
        if (mPetEmotionBubbleAnchor != null)
        {
            worldPosition = mPetEmotionBubbleAnchor.position;
            return true;
        }
        worldPosition = Vector3.zero;
        return false;
    }

    public bool TryGetFloatingBubbleAnchorWorldPosition(out Vector3 worldPosition)
    {
        if (mPetFloatingBubbleAnchor != null)
        {
            worldPosition = mPetFloatingBubbleAnchor.position;
            return true;
        }

        if (!mHasLoggedMissingFloatingBubbleAnchor)
        {
            mHasLoggedMissingFloatingBubbleAnchor = true;
        }

        worldPosition = Vector3.zero;
        return false;
    }

    public void PlayAnimation(string animationName, bool loop)
    {
        PlayAnimation(animationName, loop, null);
    }

    /// <summary>
    /// Calls onComplete only for Completed; interruption, cancellation and failure are silent. No
    /// owner is passed, so this fails while an owner holds the view.
    /// </summary>
    public void PlayAnimation(string animationName, bool loop, Action onComplete)
    {
        TryPlay(animationName, loop, result =>
        {
            if (result == PlaybackResult.Completed)
            {
                onComplete?.Invoke();
            }
        });
    }

    /// <summary>
    /// 播放动画轨道项。
    /// </summary>
    public void PlayAnimationWithTrackEntry(string animationName, bool bLoop, Action actionOnComplete, float? mixDuration = null)
    {
        // For looping clips the same action also runs on every cycle. The mix duration is applied
        // to the new entry only after TryPlay succeeds.
        if (TryPlay(animationName,
            bLoop,
            result =>
            {
                if (result == PlaybackResult.Completed)
                {
                    actionOnComplete?.Invoke();
                }
            },
            bLoop ? actionOnComplete : null) && mixDuration != null && mManagedEntry != null)
        {
            mManagedEntry.SetMixDuration((float)mixDuration, 0);
        }
    }

    /// <summary>
    /// Releases any owner and cancels the current clip before swapping skeletons, so pending
    /// callbacks and clock overrides end on the old skeleton.
    /// </summary>
    public void BindSkeleton(SkeletonAnimation skeleton)
    {
        if (mPlaybackOwner != null)
        {
            ReleasePlayback(mPlaybackOwner);
        }
        CancelPlayback();
        skeletonAnimation = skeleton;
    }

    public bool HasAnimation(string animationName)
    {
        if (skeletonAnimation == null || string.IsNullOrWhiteSpace(animationName))
        {
            return false;
        }

        var data = skeletonAnimation.SkeletonDataAsset?.GetSkeletonData(false);
        return data?.FindAnimation(animationName) != null;
    }

    public bool TryGetAnimationDuration(string animationName, out float durationSeconds)
    {
        durationSeconds = 0f;

        if (skeletonAnimation == null || string.IsNullOrWhiteSpace(animationName))
        {
            return false;
        }

        var data = skeletonAnimation.SkeletonDataAsset?.GetSkeletonData(false);
        var animation = data?.FindAnimation(animationName);
        if (animation == null)
        {
            return false;
        }

        durationSeconds = animation.Duration;
        return true;
    }

    /// <summary>
    /// Disable raises Disabled and then releases ownership, which also cancels, or just cancels, so
    /// a pending finished callback receives Cancelled.
    /// </summary>
    private void OnDisable()
    {
        Disabled?.Invoke();
        if (mPlaybackOwner != null)
        {
            ReleasePlayback(mPlaybackOwner);
            return;
        }
        CancelPlayback();
    }
}
