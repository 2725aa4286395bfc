/*
 * Command that forwards a parsed wallet change notification to WalletSystem to be applied.
 */
using QFramework;

public class WalletCommand_ApplySocketWalletChanged : AbstractCommand
{
    public WalletChangedNotification Notification;

    protected override void OnExecute()
    {
        this.GetSystem<WalletSystem>().ApplySocketWalletChanged(Notification);
    }
}
