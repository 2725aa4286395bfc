/*
 * Passes an update event id and its refresh window in milliseconds to the mail system.
 */
using QFramework;

public sealed class GameMailUpdatedCommand : AbstractCommand
{
    public string EventId;
    public int RefreshWindowMs;

    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().ReceiveUpdated(EventId, RefreshWindowMs);
    }
}
