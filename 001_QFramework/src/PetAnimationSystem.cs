/*
 * Chooses which Spine clip the pet plays and records what is playing in the runtime model. Refresh
 * maps the runtime state to a primary slot and fallback slots. Slot playback runs through
 * TryPlayConfigured or TryPlaySpeaking. Each collects the enabled config rows for the slot, drops
 * the last played one-shot, picks a row by weight, and asks PetAnimationArbiter whether that row
 * may interrupt the recorded current clip. A played row's layer, priority, group and interruptible
 * flag become the new current context. While the presentation system is active, Refresh and
 * speaking hand off to it, and other slot requests fail.
 */
using System;
using System.Collections.Generic;
using QFramework;
using UnityEngine;

public class PetAnimationSystem : AbstractSystem
{
    private PetRuntimeModel mRuntime;
    private PetAssetModel mAssetModel;
    private PetAnimationLogicSystem mAnimationLogicSystem;
    private PetAnimationCfgSystem mAnimationCfgSystem;

    protected override void OnInit()
    {
        mRuntime = this.GetModel<PetRuntimeModel>();
        mAssetModel = this.GetModel<PetAssetModel>();
        mAnimationLogicSystem = this.GetSystem<PetAnimationLogicSystem>();
        mAnimationCfgSystem = this.GetSystem<PetAnimationCfgSystem>();
    }

    public void Refresh()
    {
        var presentationSystem = this.GetSystem<PetPresentationSystem>();
        if (presentationSystem.IsActive)
        {
            presentationSystem.Refresh();
            return;
        }
        if (!mAssetModel.IsLoaded || mAssetModel.CurrentPetView == null) { return; }
        // Each state chooses a primary slot plus optional fallbacks. DragEnd and Click pass
        // logic-system callbacks so that the state advances when their one-shot clip completes.
        switch (mRuntime.State)
        {
            case PetState.Idle:
                PlayStateAnimation(
                    PetAnimationSlot.Idle);
                break;
            case PetState.Dragging:
                PlayStateAnimation(GetDraggingSlot(), PetAnimationSlot.Dragging);
                break;
            case PetState.DragEnd:
                PlayStateAnimation(GetDragEndSlot(), mAnimationLogicSystem != null ? mAnimationLogicSystem.OnDragEndAnimationFinished : (Action)null, PetAnimationSlot.DragEnd);
                break;
            case PetState.EdgeCling:
                PlayStateAnimation(
                    GetEdgeAnimationSlot(mRuntime.CurrentEdge),
                    PetAnimationSlot.Idle);
                break;
            case PetState.Click:
                PlayStateAnimation(
                    PetAnimationSlot.Click,
                    mAnimationLogicSystem != null ? mAnimationLogicSystem.OnClickAnimationFinished : (Action)null);
                break;
        }

        // Runs after the state clip has been chosen, so a speaking overlay can then try to replace
        // it through the arbiter.
        mAnimationLogicSystem?.OnAnimationRefreshed();
    }

    /// <summary>
    /// The public overloads default to force = true. This clears the current context first, so the
    /// arbiter sees nothing playing and accepts any row with a non-blank id.
    /// </summary>
    public bool TryPlaySlot(PetAnimationSlot slot, bool force = true)
    {
        return TryPlayConfigured(slot, force: force);
    }

    public bool TryPlaySlot(string slotKey, bool force = true)
    {
        if (!TryParseSlot(slotKey, out var slot))
        {
            return false;
        }

        return TryPlaySlot(slot, force);
    }

    /// <summary>
    /// Clearing first stops the next state clip from being arbitrated against whatever was last
    /// recorded.
    /// </summary>
    public void ResetContextAndRefresh()
    {
        ClearCurrentAnimationContext();
        Refresh();
    }

    /// <summary>
    /// 播放一次性模块动画，动画播完后交由调用方决定下一步逻辑。
    /// </summary>
    public bool PlayTemporary(PetAnimationSlot slot, Action onComplete)
    {
        return TryPlayConfigured(slot, onComplete, force: true);
    }

    public bool PlayTemporary(string slotKey, Action onComplete)
    {
        if (!TryParseSlot(slotKey, out var slot))
        {
            return false;
        }

        return PlayTemporary(slot, onComplete);
    }

    /// <summary>
    /// Parsing ignores case. Blank or unrecognised keys make this return false.
    /// </summary>
    private bool TryParseSlot(string slotKey, out PetAnimationSlot slot)
    {
        slot = PetAnimationSlot.Idle;
        if (string.IsNullOrWhiteSpace(slotKey))
        {
            return false;
        }

        if (Enum.TryParse(slotKey, true, out slot))
        {
            return true;
        }

        return false;
    }

    private bool PlayStateAnimation(PetAnimationSlot primarySlot, params PetAnimationSlot[] fallbackSlots)
    {
        return PlayStateAnimation(primarySlot, null, fallbackSlots);
    }

    /// <summary>
    /// Tries the primary slot and then each fallback in order, all with the same callback, and
    /// stops at the first that plays. For example, Dragging with anger set tries DraggingAngry and
    /// then Dragging.
    /// </summary>
    private bool PlayStateAnimation(PetAnimationSlot primarySlot, Action onComplete, params PetAnimationSlot[] fallbackSlots)
    {
        if (TryPlaySlotWithCallback(primarySlot, onComplete))
        {
            return true;
        }

        if (fallbackSlots == null)
        {
            return false;
        }

        foreach (var slot in fallbackSlots)
        {
            if (TryPlaySlotWithCallback(slot, onComplete))
            {
                return true;
            }
        }

        return false;
    }

    private bool TryPlaySlotWithCallback(PetAnimationSlot slot, Action onComplete)
    {
        return TryPlayConfigured(slot, onComplete);
    }

    private PetAnimationConfigRow GetAnimationConfig(PetAnimationSlot slot, out bool forceSingleShotPlayback)
    {
        return SelectAnimationConfig(slot, out forceSingleShotPlayback);
    }

    private bool TryPlaySelectedConfig(
        PetAnimationConfigRow configRow,
        string logicKey,
        bool forceSingleShotPlayback,
        Action onComplete = null)
    {
        if (configRow == null)
        {
            return false;
        }

        if (!CanInterruptCurrent(configRow))
        {
            return false;
        }

        // A slot with several candidates is forced to play once even if its row loops. Its
        // completion callback then fires, and with RefreshState resume a new pick is made.
        var loop = !forceSingleShotPlayback && configRow.loop;
        return PlayResolvedClip(
            logicKey,
            configRow.clipName,
            loop,
            configRow,
            onComplete);
    }

    private bool TryPlayConfigured(PetAnimationSlot slot, Action onComplete = null, bool force = false)
    {
        // Presentation mode owns the view, so configured playback reports failure here.
        var presentationSystem = this.GetSystem<PetPresentationSystem>();
        if (presentationSystem.IsActive)
        {
            return false;
        }

        if (!mAssetModel.IsLoaded || mAssetModel.CurrentPetView == null)
        {
            return false;
        }

        if (force)
        {
            ClearCurrentAnimationContext();
        }

        // The slot name, not the row id, becomes the logic key recorded as current.
        var configRow = GetAnimationConfig(slot, out var forceSingleShotPlayback);
        return TryPlaySelectedConfig(
            configRow,
            slot.ToString(),
            forceSingleShotPlayback,
            onComplete);
    }

    private bool PlayResolvedClip(
        string logicKey,
        string clipName,
        bool loop,
        PetAnimationConfigRow configRow,
        Action onComplete)
    {
        var view = mAssetModel.CurrentPetView;
        if (view == null || string.IsNullOrWhiteSpace(clipName))
        {
            return false;
        }

        if (!view.HasAnimation(clipName))
        {
            return false;
        }

        // Looping clips get no completion handler, so onComplete and the RefreshState resume apply
        // only to one-shots.
        Action animationComplete = null;
        if (!loop)
        {
            animationComplete = () =>
            {
                // Context is cleared only if no clip with a different logic key has been recorded
                // since. A late completion therefore does not wipe a newer clip's arbitration
                // data.
                if (mRuntime.CurrentAnimationLogicKey == logicKey)
                {
                    ClearCurrentAnimationContext();
                }

                onComplete?.Invoke();

                if (configRow != null && configRow.resumePolicy == PetAnimationResumePolicy.RefreshState)
                {
                    Refresh();
                }
            };
        }

        view.PlayAnimation(clipName, loop, animationComplete);
        // LastPlayedAnimationId feeds the next ApplyLastPlayedExclusion. Without a row, the other
        // fields take the same defaults as ClearCurrentAnimationContext.
        mRuntime.LastPlayedAnimationId = configRow != null ? configRow.id : string.Empty;
        mRuntime.CurrentAnimationKey = clipName;
        mRuntime.CurrentAnimationLogicKey = logicKey;
        mRuntime.CurrentAnimationLayer = configRow != null ? (PetAnimationLayer)configRow.layer : PetAnimationLayer.Base;
        mRuntime.CurrentAnimationPriority = configRow != null ? configRow.priority : 0;
        mRuntime.CurrentAnimationGroup = configRow != null ? configRow.group : string.Empty;
        mRuntime.CurrentAnimationInterruptible = configRow == null || configRow.interruptible;
        return true;
    }

    private bool CanInterruptCurrent(PetAnimationConfigRow nextConfig)
    {
        if (nextConfig == null)
        {
            return false;
        }

        return PetAnimationArbiter.CanInterrupt(
            mRuntime.CurrentAnimationLogicKey,
            mRuntime.CurrentAnimationLayer,
            mRuntime.CurrentAnimationPriority,
            mRuntime.CurrentAnimationGroup,
            mRuntime.CurrentAnimationInterruptible,
            nextConfig.id,
            nextConfig.layer,
            nextConfig.priority,
            nextConfig.group,
            nextConfig.samePriorityPolicy);
    }

    /// <summary>
    /// Resets to the empty state that makes CanInterrupt accept the next request.
    /// </summary>
    private void ClearCurrentAnimationContext()
    {
        mRuntime.CurrentAnimationKey = string.Empty;
        mRuntime.CurrentAnimationLogicKey = string.Empty;
        mRuntime.CurrentAnimationLayer = PetAnimationLayer.Base;
        mRuntime.CurrentAnimationPriority = 0;
        mRuntime.CurrentAnimationGroup = string.Empty;
        mRuntime.CurrentAnimationInterruptible = true;
    }

    private PetAnimationSlot GetEdgeAnimationSlot(ScreenEdge edge)
    {
        switch (edge)
        {
            case ScreenEdge.Left:
                return PetAnimationSlot.EdgeLeft;
            case ScreenEdge.Right:
                return PetAnimationSlot.EdgeRight;
            default:
                return PetAnimationSlot.Idle;
        }
    }

    /// <summary>
    /// Ids come from the pet model config for this slot. Blank ids, missing rows and disabled rows
    /// are skipped, and a missing model config yields an empty list.
    /// </summary>
    private List<PetAnimationConfigRow> GetAnimationConfigs(PetAnimationSlot slot)
    {
        var modelConfig = mAssetModel.CurrentPetModelConfig;
        if (modelConfig == null)
        {
            return new List<PetAnimationConfigRow>();
        }

        var animationIds = modelConfig.GetAnimationIds(slot, mAnimationCfgSystem);
        var configs = new List<PetAnimationConfigRow>();
        foreach (var animationId in animationIds)
        {
            if (string.IsNullOrWhiteSpace(animationId))
            {
                continue;
            }

            var configRow = mAnimationCfgSystem.GetRow(animationId);
            if (configRow == null || !configRow.enabled)
            {
                continue;
            }

            configs.Add(configRow);
        }

        return configs;
    }

    private PetAnimationConfigRow SelectAnimationConfig(PetAnimationSlot slot, out bool forceSingleShotPlayback)
    {
        var candidates = GetAnimationConfigs(slot);
        // The count is taken before the last-played filter, so a slot with two candidates stays
        // single-shot even if filtering leaves only one.
        forceSingleShotPlayback = candidates.Count > 1;
        candidates = ApplyLastPlayedExclusion(candidates);

        return SelectWeightedConfig(candidates);
    }

    private List<PetAnimationConfigRow> ApplyLastPlayedExclusion(List<PetAnimationConfigRow> candidates)
    {
        if (candidates == null || candidates.Count == 0)
        {
            return candidates;
        }

        if (string.IsNullOrEmpty(mRuntime.LastPlayedAnimationId))
        {
            return candidates;
        }

        // Looping rows are never dropped. One-shot rows matching the last played id are removed
        // unless that would leave nothing, in which case the full list is returned. For example,
        // with A looping, B one-shot and B last played, the result is [A].
        var filtered = candidates.FindAll(candidate =>
            candidate.loop || !string.Equals(candidate.id, mRuntime.LastPlayedAnimationId, StringComparison.Ordinal));
        return filtered.Count > 0 ? filtered : candidates;
    }

    private PetAnimationConfigRow SelectWeightedConfig(List<PetAnimationConfigRow> candidates)
    {
        if (candidates == null || candidates.Count == 0)
        {
            return null;
        }

        if (candidates.Count == 1)
        {
            return candidates[0];
        }

        // Weights below 1 count as 1. Example: weights 3, 0 and 1 give a total of 5, and
        // Random.Range(0, 5) returns 0–4. Values 0–2 pick the first row, 3 the second and 4 the
        // third.
        var totalWeight = 0;
        foreach (var candidate in candidates)
        {
            totalWeight += Math.Max(candidate.weight, 1);
        }

        var cursor = UnityEngine.Random.Range(0, totalWeight);
        var weightCursor = 0;
        foreach (var candidate in candidates)
        {
            weightCursor += Math.Max(candidate.weight, 1);
            if (cursor < weightCursor)
            {
                return candidate;
            }
        }

        return candidates[candidates.Count - 1];
    }

    /// <summary>
    /// Unlike the slot overloads, this defaults to force = false. Speaking therefore replaces the
    /// current clip only when the arbiter allows it, and presentation mode counts as success.
    /// </summary>
    public bool TryPlaySpeaking(bool force = false)
    {
        var presentationSystem = this.GetSystem<PetPresentationSystem>();
        if (presentationSystem.IsActive)
        {
            presentationSystem.Refresh();
            return true;
        }

        if (!mAssetModel.IsLoaded || mAssetModel.CurrentPetView == null)
        {
            return false;
        }

        if (force)
        {
            ClearCurrentAnimationContext();
        }

        var slot = GetSpeakingSlot();
        var config = SelectAnimationConfig(slot, out var forceSingleShotPlayback);
        // The logic key here is the chosen row's own slot name, or empty when no row was found.
        return TryPlaySelectedConfig(config, config?.slot.ToString() ?? string.Empty, forceSingleShotPlayback);
    }

    private PetAnimationSlot GetSpeakingSlot()
    {
        if (mRuntime.State != PetState.EdgeCling)
        {
            return PetAnimationSlot.Speaking;
        }

        // Edge cling without a left or right edge falls back to plain Speaking.
        switch (mRuntime.CurrentEdge)
        {
            case ScreenEdge.Left:
                return PetAnimationSlot.EdgeLeftSpeaking;
            case ScreenEdge.Right:
                return PetAnimationSlot.EdgeRightSpeaking;
            default:
                return PetAnimationSlot.Speaking;
        }
    }

    private PetAnimationSlot GetDraggingSlot()
    {
        return mRuntime.IsDragAngry ? PetAnimationSlot.DraggingAngry : PetAnimationSlot.Dragging;
    }

    private PetAnimationSlot GetDragEndSlot()
    {
        return mRuntime.IsDragAngry ? PetAnimationSlot.DragEndAngry : PetAnimationSlot.DragEnd;
    }
}
