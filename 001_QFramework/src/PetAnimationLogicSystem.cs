/*
 * Drives the pet's timed animation behaviour on top of PetAnimationSystem. While the pet is Idle,
 * an AFK timer of 15 × 60 = 900 seconds leads to a sequence: play a hide clip, move the pet node
 * to the bottom, play a show clip, then move the node back to Init and refresh. While dragging, an
 * 8-second timer sets the runtime angry flag and plays an angry transition. The click and drag-end
 * completion callbacks move state on and refresh the animation. mIsAfkSequencePlaying blocks new
 * AFK timers during the sequence and lets stale callbacks bail out.
 */
using QFramework;
using QFramework.Example;
using UnityEngine;

public class PetAnimationLogicSystem : AbstractSystem
{
    private const string kAfkTimerKey = "AfkSequence";
    private const float kDefaultAfkDelaySeconds = 15f * 60f;
    private const string kDragAngerTimerKey = "DragAnger";
    private const float kDefaultDragAngerDelaySeconds = 8f;

    private PetRuntimeModel mRuntime;
    private PetAssetModel mAssetModel;
    private AIContextModel mAIContext;
    private PetAnimationSystem mAnimationSystem;
    private PetStateSystem mStateSystem;
    private PetMovementSystemFullScreen mMovementSystem;
    private PetTimerSystem mTimerSystem;

    private bool mIsAfkSequencePlaying;

    protected override void OnInit()
    {
        mRuntime = this.GetModel<PetRuntimeModel>();
        mAssetModel = this.GetModel<PetAssetModel>();
        mAIContext = this.GetModel<AIContextModel>();
        mAnimationSystem = this.GetSystem<PetAnimationSystem>();
        mStateSystem = this.GetSystem<PetStateSystem>();
        mMovementSystem = this.GetSystem<PetMovementSystemFullScreen>();
        mTimerSystem = this.GetSystem<PetTimerSystem>();
    }

    private void RequestTimer(string timerKey, float delaySeconds, System.Action onElapsed)
    {
        mTimerSystem?.RequestOnce(this, timerKey, delaySeconds, onElapsed);
    }

    private void InterruptTimer(string timerKey)
    {
        mTimerSystem?.InterruptTimer(this, timerKey);
    }

    public void OnAnimationRefreshed()
    {
        if (!ShouldPlaySpeakingOverlay())
        {
            return;
        }

        mAnimationSystem?.TryPlaySpeaking();
    }

    /// <summary>
    /// The speaking overlay applies only while the AI context reports speaking and the pet is Idle
    /// or clinging to an edge.
    /// </summary>
    private bool ShouldPlaySpeakingOverlay()
    {
        if (mAIContext == null || !mAIContext.IsPetSpeaking)
        {
            return false;
        }

        var state = mRuntime.State;
        return state == PetState.Idle || state == PetState.EdgeCling;
    }

    /// <summary>
    /// The timer is requested only if none with that key exists, so repeated syncs while idle do
    /// not restart the countdown. Otherwise the timer is cancelled, and a sequence still running
    /// after the state left Idle is unwound.
    /// </summary>
    private void SyncIdleTimerByState()
    {
        if (ShouldStartIdleTimer())
        {
            if (!mTimerSystem.HasTimer(this, kAfkTimerKey))
            {
                RequestTimer(kAfkTimerKey, kDefaultAfkDelaySeconds, OnAfkTimerElapsed);
            }

            return;
        }

        InterruptTimer(kAfkTimerKey);

        if (mIsAfkSequencePlaying && mRuntime.State != PetState.Idle)
        {
            CompleteIdleSequence(resetAnimation: true);
        }
    }

    private bool ShouldStartIdleTimer()
    {
        return mAssetModel != null &&
               mAssetModel.IsLoaded &&
               mAssetModel.CurrentPetView != null &&
               mRuntime.State == PetState.Idle &&
               !mIsAfkSequencePlaying;
    }

    private void OnAfkTimerElapsed()
    {
        InterruptTimer(kAfkTimerKey);

        if (!ShouldStartIdleTimer())
        {
            SyncIdleTimerByState();
            return;
        }

        // The flag is set before playing so that ShouldStartIdleTimer refuses new timers while the
        // sequence runs. If the hide clip cannot play, the sequence continues straight to the move
        // step.
        mIsAfkSequencePlaying = true;
        var playedHide = mAnimationSystem != null && mAnimationSystem.PlayTemporary(PetAnimationSlot.AfkHide, OnAfkHideAnimationFinished);
        if (!playedHide)
        {
            OnAfkHideAnimationFinished();
        }
    }

    private void OnAfkHideAnimationFinished()
    {
        // Ignores a hide completion that arrives after CompleteIdleSequence has already cleared
        // the flag.
        if (!mIsAfkSequencePlaying)
        {
            return;
        }

        var movedToBottom = mMovementSystem != null &&
                            mMovementSystem.MovePetNodeToFixedPosition(SceneController.EPetNodePosition.Bottom);
        // Any failed step (no movement system, move refused, show clip not played) ends the
        // sequence the same way a finished show clip does, so each path returns the node to Init
        // and clears the flag.
        if (!movedToBottom)
        {
            CompleteIdleSequence(resetAnimation: true);
            return;
        }

        var playedShow = mAnimationSystem != null && mAnimationSystem.PlayTemporary(PetAnimationSlot.AfkShow, () =>
        {
            CompleteIdleSequence(resetAnimation: true);
        });
        if (!playedShow)
        {
            CompleteIdleSequence(resetAnimation: true);
        }
    }

    private void CompleteIdleSequence(bool resetAnimation)
    {
        InterruptTimer(kAfkTimerKey);
        mMovementSystem?.MovePetNodeToFixedPosition(SceneController.EPetNodePosition.Init);
        mIsAfkSequencePlaying = false;
        if (resetAnimation)
        {
            mAnimationSystem?.ResetContextAndRefresh();
        }
    }

    public void OnClickAnimationFinished()
    {
        // Late completions are ignored once the state is no longer Click, so they cannot exit an
        // interaction or refresh over a newer state.
        if (mRuntime.State != PetState.Click)
        {
            return;
        }

        mStateSystem?.ExitInteraction();
        this.GetSystem<PetInteractionSystem>()?.ClearInteractionBlock("click_animation_finished");
        mAnimationSystem?.ResetContextAndRefresh();
    }

    public void OnDragEndAnimationFinished()
    {
        if (mRuntime.State != PetState.DragEnd)
        {
            return;
        }

        // A finished drag-end clears anger and sets Idle directly, then lifts the interaction
        // block and refreshes so the idle clip plays.
        mRuntime.IsDragAngry = false;
        mRuntime.State = PetState.Idle;
        this.GetSystem<PetInteractionSystem>()?.ClearInteractionBlock("drag_end_animation_finished");
        mAnimationSystem?.ResetContextAndRefresh();
    }

    public void OnDragStarted()
    {
        // Each drag start resets anger and restarts the 8-second countdown. Interrupting first
        // means a new drag does not keep the previous timer.
        mRuntime.IsDragAngry = false;
        InterruptTimer(kDragAngerTimerKey);
        RequestTimer(kDragAngerTimerKey, kDefaultDragAngerDelaySeconds, OnDragAngerElapsed);
    }

    public void OnDragEnded()
    {
        InterruptTimer(kDragAngerTimerKey);
        // Anger is kept while in DragEnd so that GetDragEndSlot can still pick the angry drag-end
        // clip. OnDragEndAnimationFinished clears it afterwards.
        if (mRuntime.State != PetState.DragEnd)
        {
            mRuntime.IsDragAngry = false;
        }
    }

    private void OnDragAngerElapsed()
    {
        // The timer may fire after dragging stopped, after the state changed, or once anger is
        // already set. Any of these makes it a no-op.
        if (!mRuntime.IsDragging ||
            mRuntime.State != PetState.Dragging ||
            mRuntime.IsDragAngry)
        {
            return;
        }

        mRuntime.IsDragAngry = true;
        // If the transition slot cannot play, Refresh uses the now-set flag to choose
        // DraggingAngry, falling back to Dragging.
        if (!mAnimationSystem.TryPlaySlot(PetAnimationSlot.DraggingAngryTransition))
        {
            mAnimationSystem.Refresh();
        }
    }
}
