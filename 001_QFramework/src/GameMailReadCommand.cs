/*
 * Tells the mail system that one mail, given by id, has been displayed.
 */
using QFramework;

public sealed class GameMailReadCommand : AbstractCommand
{
    public string MailId;

    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().MarkDisplayed(MailId);
    }
}
