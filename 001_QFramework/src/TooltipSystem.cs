/*
 * Runs a delayed-show tooltip as a small state machine on TooltipModel. RequestHover records one
 * active trigger and a show time, then sets Pending. The active trigger's per-frame Tick shows the
 * tooltip once that time passes and afterwards keeps its text current. Leaving, disabling or
 * losing content hides it. Each notification bumps Model.Version and sends
 * TooltipStateChangedEvent.
 */
using QFramework;
using UnityEngine;

public struct TooltipPlacementConfig
{
    public Vector2 CursorOffset;
    public float ScreenPadding;
    public TooltipVerticalPlacement VerticalPlacement;

    /// <summary>
    /// Builds a fresh value on each access; ShowForActiveTrigger writes it into the model on every
    /// show.
    /// </summary>
    public static TooltipPlacementConfig Default => new TooltipPlacementConfig
    {
        CursorOffset = new Vector2(16f, 16f),
        ScreenPadding = 8f,
        VerticalPlacement = TooltipVerticalPlacement.Above
    };
}

public class TooltipSystem : AbstractSystem
{
    private TooltipModel mModel;
    private TooltipTrigger mActiveTrigger;
    /// <summary>
    /// Unscaled time keeps the delay running while Time.timeScale is zero.
    /// </summary>
    private float mShowAtUnscaledTime;

    protected override void OnInit()
    {
        mModel = this.GetModel<TooltipModel>();
    }

    public void RequestHover(TooltipTrigger trigger)
    {
        if (trigger == null || !trigger.HasContent)
        {
            return;
        }
        if (!trigger.IsHoverAllowed())
        {
            return;
        }
        // Switching triggers hides the previous one first, so the delay restarts. Example: with
        // the default 0.5 s delay, entering at unscaled time 10.0 schedules the show for 10.5.
        if (mActiveTrigger != null && mActiveTrigger != trigger)
        {
            CancelHover(mActiveTrigger);
        }
        mActiveTrigger = trigger;
        mModel.SourceId = trigger.GetInstanceID();
        mShowAtUnscaledTime = Time.unscaledTime + trigger.GetShowDelaySeconds();
        SetState(TooltipState.Pending);
    }

    public void CancelHover(TooltipTrigger trigger)
    {
        // Only the active trigger can cancel; a late exit from a replaced trigger is ignored.
        if (trigger == null || mActiveTrigger != trigger)
        {
            return;
        }
        HideImmediate();
    }

    public void Tick(TooltipTrigger caller)
    {
        // Every trigger calls Tick each frame, but only the active one drives the state.
        if (caller != mActiveTrigger)
        {
            return;
        }
        if (mActiveTrigger == null)
        {
            if (mModel.State != TooltipState.Idle)
            {
                HideImmediate();
            }
            return;
        }
        if (!mActiveTrigger.isActiveAndEnabled || !mActiveTrigger.HasContent)
        {
            HideImmediate();
            return;
        }

        // Polling the pointer hides the tooltip even if no pointer exit event arrives.
        if (!mActiveTrigger.IsPointerInside())
        {
            HideImmediate();
            return;
        }

        if (!mActiveTrigger.IsHoverAllowed())
        {
            HideImmediate();
            return;
        }

        if (mModel.State == TooltipState.Pending)
        {
            if (Time.unscaledTime < mShowAtUnscaledTime)
            {
                return;
            }
            ShowForActiveTrigger();
            return;
        }

        if (mModel.State == TooltipState.Showing)
        {
            RefreshActiveTextIfNeeded();
        }
    }

    private void ShowForActiveTrigger()
    {
        if (mActiveTrigger == null)
        {
            HideImmediate();
            return;
        }
        mModel.BodyText = mActiveTrigger.GetBodyText();
        mModel.Placement = TooltipPlacementConfig.Default;
        mModel.IsVisible = true;
        SetState(TooltipState.Showing);
        NotifyStateChanged();
    }

    private void RefreshActiveTextIfNeeded()
    {
        if (mActiveTrigger == null)
        {
            return;
        }
        string text = mActiveTrigger.GetBodyText();
        // An event goes out only when the text really changes, for example after SetBodyText.
        if (mModel.BodyText == text)
        {
            return;
        }
        mModel.BodyText = text;
        NotifyStateChanged();
    }

    private void HideImmediate()
    {
        mActiveTrigger = null;
        mModel.SourceId = 0;
        mShowAtUnscaledTime = 0f;
        // Trigger and timer are cleared either way, but the event is sent only if something was
        // pending or shown. Pending leaves IsVisible false yet is not Idle, so cancelling a
        // pending hover still notifies.
        if (!mModel.IsVisible && mModel.State == TooltipState.Idle)
        {
            return;
        }
        mModel.BodyText = string.Empty;
        mModel.IsVisible = false;
        SetState(TooltipState.Idle);
        NotifyStateChanged();
    }

    private void SetState(TooltipState state)
    {
        mModel.State = state;
    }

    private void NotifyStateChanged()
    {
        // Incrementing before sending lets listeners tell newer notifications from older ones by
        // Version.
        mModel.Version++;
        this.SendEvent(new TooltipStateChangedEvent
        {
            IsVisible = mModel.IsVisible,
            Version = mModel.Version
        });
    }
}
