/*
 * Turns an inventory realtime message into an AIRealtimeInventoryDirtyEvent on the architecture
 * and, when a refresh is required, asks InventorySystem to reload its list. The payload is read
 * into AIRealtimeInventoryChangedData, whose refresh_required starts true.
 */
using System.Collections.Generic;

public class AIRealtimeInventoryHandler : IRealtimeMessageHandler
{
    static readonly string[] sMessageTypes = new string[]
    {
        "inventory.changed",
        "inventory.item_added"
    };

    readonly QFramework.IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes
    {
        get { return sMessageTypes; }
    }

    public AIRealtimeInventoryHandler(QFramework.IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        // A missing data object yields a fresh instance, so refresh_required stays true and a
        // reload is still requested.
        AIRealtimeInventoryChangedData data = message.ToDataObject<AIRealtimeInventoryChangedData>()
            ?? new AIRealtimeInventoryChangedData();
        // Example: with no reason and type "inventory.item_added", Reason becomes
        // "inventory.item_added".
        string reason = string.IsNullOrEmpty(data.reason) ? message.type : data.reason;

        bool refreshRequired = data.refresh_required;
        mArchitecture.SendEvent(new AIRealtimeInventoryDirtyEvent
        {
            MsgId = message.msgid,
            Reason = reason,
            ItemId = data.item_id ?? string.Empty,
            Count = data.count,
            RefreshRequired = refreshRequired,
            Message = message
        });

        if (!refreshRequired)
            return;

        InventorySystem inventorySystem = mArchitecture.GetSystem<InventorySystem>();
        if (inventorySystem == null)
            return;

        // Both callbacks ignore their argument, so the handler neither waits for nor uses the
        // reloaded list.
        inventorySystem.GetInventoryList(_ => { }, _ => { });
    }
}
