/*
 * Asks the mail system to load the full detail of one mail by its id.
 */
using QFramework;

public sealed class GameMailDetailCommand : AbstractCommand
{
    public string MailId;

    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().LoadDetail(MailId);
    }
}
