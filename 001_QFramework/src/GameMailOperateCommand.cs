/*
 * Forwards an operation name, its target mail ids and the only-if-read flag to the mail system's
 * Begin call.
 */
using QFramework;

public sealed class GameMailOperateCommand : AbstractCommand
{
    public string Operation;
    public string[] MailIds;
    public bool OnlyIfRead;

    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().Begin(Operation, MailIds, OnlyIfRead);
    }
}
