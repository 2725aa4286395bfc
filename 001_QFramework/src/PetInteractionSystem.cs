/*
 * Turns click and drag input into policy-driven pet reactions. While the presentation system is
 * active, every handler forwards to it and stops. Otherwise a handler resolves a policy for the
 * event, current behavior state and edge. It applies that policy's runtime flags, then plays the
 * policy animation or restores state. The behavior-animation block lives in PetRuntimeModel and is
 * lifted only through ClearInteractionBlock. The two drag fields carry context from
 * HandleDragStart to HandleDragEnd and are reset at every end path.
 */
using QFramework;

/// <summary>
/// 宠物交互系统。
/// Clear：唯一解除交互动作屏蔽的真实入口；动画播放终点和环境刷新只能调用它。
/// </summary>
public class PetInteractionSystem : AbstractSystem
{
    private PetRuntimeModel mPetRuntime;
    private PetBehaviorRuntimeModel mBehaviorRuntime;
    private PetInteractionPolicySystem mPolicySystem;
    private PetStateSystem mStateSystem;
    private PetAnimationSystem mAnimationSystem;
    private PetAnimationLogicSystem mAnimationLogicSystem;
    private PetBubbleSocketSystem mPetBubbleSocketSystem;
    private PetTravelAnimationCarouselSystem mTravelCarousel;
    /// <summary>
    /// Recorded at drag start, before the policy can change the state, and read at drag end to
    /// choose edge_exit.
    /// </summary>
    private bool mDragStartedFromEdgeCling;
    /// <summary>
    /// Set from the drag_start policy and read by HandleDragMove. It stays false when no policy
    /// matched.
    /// </summary>
    private bool mDragUsesLocalAnimation;

    protected override void OnInit()
    {
        mPetRuntime = this.GetModel<PetRuntimeModel>();
        mBehaviorRuntime = this.GetModel<PetBehaviorRuntimeModel>();
        mPolicySystem = this.GetSystem<PetInteractionPolicySystem>();
        mStateSystem = this.GetSystem<PetStateSystem>();
        mAnimationSystem = this.GetSystem<PetAnimationSystem>();
        mAnimationLogicSystem = this.GetSystem<PetAnimationLogicSystem>();
        mPetBubbleSocketSystem = this.GetSystem<PetBubbleSocketSystem>();
        mTravelCarousel = this.GetSystem<PetTravelAnimationCarouselSystem>();
    }

    public void HandleClick()
    {
        var presentation = this.GetSystem<PetPresentationSystem>();
        if (presentation.IsActive) { presentation.Click(); return; }

        // AI 正在说话或宠物贴边时跳过整次点击。
        var aiContextModel = this.GetModel<AIContextModel>();
        if (aiContextModel.IsPetSpeaking ||
            mPetRuntime.CurrentEdge != ScreenEdge.None) return;

        var behaviorState = GetCurrentBehaviorState();
        var policy = mPolicySystem.Resolve("click", behaviorState, mPetRuntime.CurrentEdge);
        if (policy == null) return;

        // The runtime flags are applied before the bubble message and the animation, so both see
        // the block and state for this click.
        ApplyPolicyRuntime(policy, false);

        mPetBubbleSocketSystem?.TrySendPetClick();

        // A click policy without animation goes straight to its restore mode.
        if (!policy.playAnimation)
        {
            ApplyRestore(policy);
            return;
        }

        PlayPolicyAnimation(policy);
    }

    public void HandleDragStart()
    {
        var presentation = this.GetSystem<PetPresentationSystem>();
        if (presentation.IsActive) { presentation.BeginDrag(); return; }

        // Read before ApplyPolicyRuntime, because the policy's local state may already replace
        // EdgeCling.
        mDragStartedFromEdgeCling = mPetRuntime.State == PetState.EdgeCling;
        // Cleared first, so a drag with no matching policy does not reuse the previous drag's
        // setting.
        mDragUsesLocalAnimation = false;

        var behaviorState = GetCurrentBehaviorState();
        var policy = mPolicySystem.Resolve("drag_start", behaviorState, mPetRuntime.CurrentEdge);
        if (policy == null) return;

        ApplyPolicyRuntime(policy, false);
        mDragUsesLocalAnimation = policy.playAnimation;

        // runDragLogic and playAnimation are independent flags, so drag logic may run without any
        // local animation.
        if (policy.runDragLogic)
            mAnimationLogicSystem?.OnDragStarted();

        // Policy 已经决定本次拖拽开始是否可以接管动画。
        // 不能再只看 PetRuntimeModel.State，否则贴边苏醒链刚结束、拖拽已被 Policy 接管时会失效。
        if (policy.playAnimation)
        {
            if (mDragStartedFromEdgeCling)
            {
                mAnimationSystem.ResetContextAndRefresh();
            }
            else
            {
                mAnimationSystem.Refresh();
            }
        }
    }

    public void HandleDragMove()
    {
        var presentation = this.GetSystem<PetPresentationSystem>();
        if (presentation.IsActive) { presentation.Refresh(); return; }

        // Moves only refresh state and animation when the drag_start policy took over the
        // animation.
        if (!mDragUsesLocalAnimation)
            return;

        mStateSystem.RefreshStateByEnvironment();
        mAnimationSystem.Refresh();
    }

    public void HandleDragEnd()
    {
        var presentation = this.GetSystem<PetPresentationSystem>();
        if (presentation.IsActive)
        {
            presentation.EndDrag();
            return;
        }

        // The end paths are checked in order: landing on the left or right edge, then leaving an
        // edge cling, then a plain drag_end. Top and bottom edges fall through to the later
        // checks.
        var behaviorState = GetCurrentBehaviorState();

        // Edge event policies only describe the edge transition itself.
        // They do not enumerate possible drag-start sources.
        if (mPetRuntime.CurrentEdge == ScreenEdge.Left ||
            mPetRuntime.CurrentEdge == ScreenEdge.Right)
        {
            ExecutePolicyEvent("edge_enter", behaviorState, mPetRuntime.CurrentEdge);
            ResetDragContext();
            return;
        }

        // A drag that began in edge cling and ended away from the side edges resolves edge_exit
        // with no edge.
        if (mDragStartedFromEdgeCling)
        {
            ExecutePolicyEvent("edge_exit", behaviorState, ScreenEdge.None);
            ResetDragContext();
            return;
        }

        var policy = mPolicySystem.Resolve("drag_end", behaviorState, ScreenEdge.None);
        if (policy == null)
        {
            // With no drag_end policy, the block set at drag start is lifted here, so behavior
            // animation is not left blocked.
            ClearInteractionBlock();
            ResetDragContext();
            return;
        }

        ApplyPolicyRuntime(policy, false);

        if (policy.runDragLogic)
            mAnimationLogicSystem?.OnDragEnded();

        if (policy.playAnimation)
            PlayPolicyAnimation(policy);
        else
            ApplyRestore(policy);

        ResetDragContext();
    }

    /// <summary>
    /// Returns early when nothing is blocked, so the event key and policy id are cleared only
    /// together with the flag.
    /// </summary>
    public void ClearInteractionBlock(string reason = "")
    {
        if (!mPetRuntime.IsInteractionBlockingBehaviorAnimation)
        {
            return;
        }

        mPetRuntime.IsInteractionBlockingBehaviorAnimation = false;
        mPetRuntime.CurrentInteractionEventKey = string.Empty;
        mPetRuntime.CurrentInteractionPolicyId = string.Empty;
    }

    public bool IsBehaviorAnimationBlocked()
    {
        return mPetRuntime.IsInteractionBlockingBehaviorAnimation;
    }

    /// <summary>
    /// With no matching policy nothing is applied, and any existing block remains in place.
    /// </summary>
    private void ExecutePolicyEvent(string eventKey, string behaviorState, ScreenEdge edge)
    {
        var policy = mPolicySystem.Resolve(eventKey, behaviorState, edge);
        if (policy == null)
        {
            return;
        }

        ApplyPolicyRuntime(policy, false);

        if (policy.playAnimation)
        {
            PlayPolicyAnimation(policy);
            return;
        }

        ApplyRestore(policy);
    }

    /// <summary>
    /// When preserveExistingBlock is false, the block flag is replaced by the policy's value, which
    /// can lift a block as well as set one. The event key and policy id are always overwritten,
    /// with null stored as empty.
    /// </summary>
    private void ApplyPolicyRuntime(PetInteractionPolicyCfgRow policy, bool preserveExistingBlock)
    {
        if (policy == null)
        {
            return;
        }

        if (policy.updateDragging)
        {
            mStateSystem.ApplyDraggingFlag(policy.isDragging);
        }

        if (!string.IsNullOrWhiteSpace(policy.localState))
        {
            mStateSystem.ApplyPolicyState(policy.localState);
        }

        if (!preserveExistingBlock)
        {
            mPetRuntime.IsInteractionBlockingBehaviorAnimation = policy.blockBehaviorAnimation;
        }

        mPetRuntime.CurrentInteractionEventKey = policy.eventKey ?? string.Empty;
        mPetRuntime.CurrentInteractionPolicyId = policy.id ?? string.Empty;
    }

    /// <summary>
    /// A TravelClick slot is played by the travel carousel. Other policies use PlayTemporary with a
    /// completion callback for the click and drag_end completion keys, and TryPlaySlot otherwise.
    /// Whenever playback is refused, the restore mode is applied at once.
    /// </summary>
    private void PlayPolicyAnimation(PetInteractionPolicyCfgRow policy)
    {
        if (IsTravelClickPolicy(policy))
        {
            if (!mTravelCarousel.PlayCurrentClick(OnTravelClickAnimationFinished))
            {
                // Do not mask the current travel loop when asset resolution or
                // playback rejects the click.  Cancel the optimistic pause and
                // leave the interaction unblocked so the carousel can continue.
                mTravelCarousel.CancelClickPause("travel_click_play_failed");
                ClearInteractionBlock("travel_click_play_failed");
                ApplyRestore(policy);
            }
            return;
        }

        // Only the click and drag_end keys produce a callback, so TryPlaySlot is reached only when
        // completion is null.
        var completion = ResolveCompletion(policy.completionKey);
        bool played;
        if (string.Equals(policy.completionKey, "click", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(policy.completionKey, "drag_end", System.StringComparison.OrdinalIgnoreCase))
            played = mAnimationSystem.PlayTemporary(policy.animationSlotKey, completion);
        else
            played = mAnimationSystem.TryPlaySlot(policy.animationSlotKey, true);
        if (!played)
        {
            // The completion callback runs even when nothing played, so the logic system still
            // receives its finished notification before the restore.
            completion?.Invoke();
            ApplyRestore(policy);
        }
    }

    private bool IsTravelClickPolicy(PetInteractionPolicyCfgRow policy)
    {
        return policy != null &&
               string.Equals(policy.animationSlotKey, "TravelClick",
                   System.StringComparison.OrdinalIgnoreCase);
    }

    private void OnTravelClickAnimationFinished()
    {
        ClearInteractionBlock("travel_click_animation_finished");
        mTravelCarousel.ResumeCurrentLoopAfterClick();
    }

    /// <summary>
    /// Returns null for a blank key, for any other key, or when the logic system is missing.
    /// </summary>
    private System.Action ResolveCompletion(string completionKey)
    {
        if (string.IsNullOrWhiteSpace(completionKey))
        {
            return null;
        }

        if (string.Equals(completionKey, "click", System.StringComparison.OrdinalIgnoreCase))
        {
            return mAnimationLogicSystem == null
                ? null
                : (System.Action)mAnimationLogicSystem.OnClickAnimationFinished;
        }

        if (string.Equals(completionKey, "drag_end", System.StringComparison.OrdinalIgnoreCase))
        {
            return mAnimationLogicSystem == null
                ? null
                : (System.Action)mAnimationLogicSystem.OnDragEndAnimationFinished;
        }

        return null;
    }

    /// <summary>
    /// A blank or unrecognized restore mode does nothing, leaving the block and the current
    /// animation as they are.
    /// </summary>
    private void ApplyRestore(PetInteractionPolicyCfgRow policy)
    {
        if (policy == null || string.IsNullOrWhiteSpace(policy.restoreMode))
        {
            return;
        }

        if (string.Equals(policy.restoreMode, "environment", System.StringComparison.OrdinalIgnoreCase))
        {
            ClearInteractionBlock("restore_environment");
            mStateSystem.RefreshStateByEnvironment();
            mAnimationSystem.ResetContextAndRefresh();
            return;
        }

        if (string.Equals(policy.restoreMode, "behavior_loop", System.StringComparison.OrdinalIgnoreCase))
        {
            ClearInteractionBlock("restore_behavior_loop");

            // With an active behavior state, its loop is resumed. Otherwise it falls back to the
            // same environment refresh used by the environment mode.
            if (!string.IsNullOrWhiteSpace(mBehaviorRuntime.CurrentStateId))
            {
                this.GetSystem<PetBehaviorAnimationStateMachine>()
                    .ResumeCurrentStateLoop("interaction_policy_restore");
                return;
            }

            mStateSystem.RefreshStateByEnvironment();
            mAnimationSystem.ResetContextAndRefresh();
        }
    }

    /// <summary>
    /// A blank state id becomes "idle" through the policy system's normalization.
    /// </summary>
    private string GetCurrentBehaviorState()
    {
        return mPolicySystem.NormalizeBehaviorState(mBehaviorRuntime.CurrentStateId);
    }

    private void ResetDragContext()
    {
        mDragStartedFromEdgeCling = false;
        mDragUsesLocalAnimation = false;
    }
}
