/*
 * QFramework commands that route travel event socket notifications and panel actions to
 * TravelEventSocketSystem. Three apply an incoming phase, triggered event or notice. Two carry no
 * data: one asks the system to show the front pending event, and one reports that the panel
 * closed. One submits the option chosen for an event. Fields must be set before execution, because
 * OnExecute passes them on unchecked.
 */
using QFramework;

public class TravelEventCommand_ApplyPhase : AbstractCommand
{
    public TravelPhaseNotification Notification;
    protected override void OnExecute() => this.GetSystem<TravelEventSocketSystem>().ApplyPhase(Notification);
}

public class TravelEventCommand_ApplyTriggered : AbstractCommand
{
    public TravelEventTriggeredNotification Notification;
    protected override void OnExecute() => this.GetSystem<TravelEventSocketSystem>().ApplyTriggered(Notification);
}

public class TravelEventCommand_ApplyNotice : AbstractCommand
{
    public TravelNoticeNotification Notification;
    protected override void OnExecute() => this.GetSystem<TravelEventSocketSystem>().ApplyNotice(Notification);
}

public class TravelEventCommand_ShowFrontPendingEvent : AbstractCommand
{
    protected override void OnExecute() => this.GetSystem<TravelEventSocketSystem>().ShowFrontPendingEvent();
}

public class TravelEventCommand_OnPanelClosed : AbstractCommand
{
    protected override void OnExecute() => this.GetSystem<TravelEventSocketSystem>().OnPanelClosed();
}

public class TravelEventCommand_SubmitChooseOption : AbstractCommand
{
    public string EventId;
    public string OptionId;
    protected override void OnExecute() => this.GetSystem<TravelEventSocketSystem>().SubmitChooseOption(EventId, OptionId);
}
