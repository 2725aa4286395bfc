/*
 * Retries after an error: refreshes the mail list, then resumes any pending request.
 */
using QFramework;

public sealed class GameMailRetryCommand : AbstractCommand
{
    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().Refresh(false);
        this.GetSystem<GameMailSystem>().ResumePending();
    }
}
