/*
 * QFramework commands that pass equipment socket traffic to TravelEquipmentSocketSystem. Three
 * carry an incoming notification to apply, and one carries an outgoing item change. The sender
 * sets the public fields before executing. OnExecute then resolves the system from the
 * architecture and hands the fields over in a single call, with no checks of its own.
 */
using QFramework;

public class TravelEquipmentCommand_ApplyStatus : AbstractCommand
{
    public TravelEquipmentStatusNotification Notification;
    protected override void OnExecute() => this.GetSystem<TravelEquipmentSocketSystem>().ApplyEquipmentStatus(Notification);
}

public class TravelEquipmentCommand_ApplyItemChangeResponse : AbstractCommand
{ public TravelItemChangeResponseNotification Notification; protected override void OnExecute() => this.GetSystem<TravelEquipmentSocketSystem>().ApplyItemChangeResponse(Notification); }
public class TravelEquipmentCommand_ApplyItemChangeEntitlementRefresh : AbstractCommand
{ public TravelItemChangeEntitlementNotification Notification; protected override void OnExecute() => this.GetSystem<TravelEquipmentSocketSystem>().ApplyItemChangeEntitlementRefresh(Notification); }

public class TravelEquipmentCommand_NotifyItemChange : AbstractCommand
{
    public string ItemId;
    public string Action;
    public string Slot;
    protected override void OnExecute() => this.GetSystem<TravelEquipmentSocketSystem>().NotifyItemChange(ItemId, Action, Slot);
}
