/*
 * Passes a received-mail event id and mail id to the mail system's Receive handler.
 */
using QFramework;

public sealed class GameMailReceivedCommand : AbstractCommand
{
    public string EventId;
    public string MailId;

    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().Receive(EventId, MailId);
    }
}
