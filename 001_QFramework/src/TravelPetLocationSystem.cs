/*
 * Keeps the travel pet's travelling flag, phase and displayed spot in TravelPetLocationModel and
 * announces changes with TravelPetLocationChangedEvent. UpdateTravelState sends an event only when
 * the travelling flag actually flips and notification is requested. ApplyPhase copies a valid
 * phase notification into the model, resolves the spot to display, marks the pet as travelling
 * without its own event, and then sends exactly one event.
 */
using QFramework;

/// <summary>
/// 旅行小精灵显示位置系统
/// - 首页 HTTP 响应 / 旅行未激活：UpdateTravelState
/// - WS travel.phase：ApplyPhase
///
/// 状态变更后发送 TravelPetLocationChangedEvent，
/// 供 TravelPage 直接消费事件更新状态。
/// </summary>
public class TravelPetLocationSystem : AbstractSystem
{
    public bool IsTraveling => this.GetModel<TravelPetLocationModel>().IsTraveling;
    public string DisplaySpotId => this.GetModel<TravelPetLocationModel>().DisplaySpotId ?? string.Empty;

    protected override void OnInit()
    {
    }

    public void UpdateTravelState(bool isTraveling, string source, bool notifyLocationChanged = true)
    {
        var model = this.GetModel<TravelPetLocationModel>();
        var wasTraveling = model.IsTraveling;
        if (isTraveling)
        {
            model.IsTraveling = true;
        }
        else
        {
            // Leaving travel resets the whole model through ClearToHome rather than just clearing
            // the flag.
            model.ClearToHome();
        }
        // For example, a second "traveling" report while already travelling sends no event.
        if (notifyLocationChanged && wasTraveling != isTraveling)
        {
            SendLocationChangedEvent(model);
        }
    }

    public void ApplyPhase(TravelPhaseNotification notification)
    {
        if (notification == null) return;
        var phase = notification.Phase ?? string.Empty;
        // A missing or invalid phase leaves the model untouched and sends no event.
        if (!TravelPhaseValues.IsValid(phase)) return;

        var model = this.GetModel<TravelPetLocationModel>();
        model.RunId = notification.RunId ?? string.Empty;
        model.Phase = TravelPhaseValues.Normalize(phase);
        model.PreviousSpotId = notification.PreviousSpotId ?? string.Empty;
        model.CurrentSpotId = notification.CurrentSpotId ?? string.Empty;
        model.NextSpotId = notification.NextSpotId ?? string.Empty;
        model.Timestamp = notification.Timestamp ?? string.Empty;
        model.DisplaySpotId = TravelPetLocationResolver.ResolveDisplaySpotId(
            model.Phase, model.PreviousSpotId, model.CurrentSpotId, model.NextSpotId);
        // Notification is turned off here so that only the event below fires, even when travelling
        // just started.
        UpdateTravelState(true, $"WS travel.phase | msgid={notification.MessageId}", notifyLocationChanged: false);

        SendLocationChangedEvent(model);
    }

    public void ClearToHome()
    {
        UpdateTravelState(false, "ClearToHome", notifyLocationChanged: true);
    }

    private void SendLocationChangedEvent(TravelPetLocationModel model)
    {
        this.SendEvent(new TravelPetLocationChangedEvent
        {
            IsTraveling = model.IsTraveling,
            DisplaySpotId = model.DisplaySpotId ?? string.Empty,
            Phase = model.Phase ?? string.Empty,
            RunId = model.RunId ?? string.Empty,
            PreviousSpotId = model.PreviousSpotId ?? string.Empty,
            CurrentSpotId = model.CurrentSpotId ?? string.Empty,
            NextSpotId = model.NextSpotId ?? string.Empty
        });
    }
}
