/*
 * Applies wallet updates to WalletModel and broadcasts the result. The bootstrap path always
 * replaces the balances and sends WalletSnapshotUpdatedEvent. The socket path drops notifications
 * that are empty or stale, merges the rest, and sends WalletChangedEvent with both the changed
 * entries and the full balance list.
 */
using QFramework;

/// <summary>
/// 钱包应用系统负责处理钱包推送并广播 UI 更新。
/// 这样 Gateway 只负责解析协议，表现层可以监听统一事件刷新图标数量。
/// </summary>
public class WalletSystem : AbstractSystem
{
    private WalletModel mWallet;

    protected override void OnInit()
    {
        mWallet = this.GetModel<WalletModel>();
    }

    public void ApplyBootstrapSnapshot(ClientBootstrapWalletData walletData, long serverTime)
    {
        if (walletData == null)
        {
            return;
        }

        mWallet.ApplySnapshot(walletData.seq, serverTime, walletData.balances);

        var balances = mWallet.GetBalancesSnapshot();
        // Seq is read back from the model, which keeps its previous LastSeq when the bootstrap seq
        // is 0.
        this.SendEvent(new WalletSnapshotUpdatedEvent
        {
            Seq = mWallet.LastSeq,
            ServerTime = mWallet.ServerTime,
            Balances = balances,
            Source = "client_bootstrap"
        });
    }

    public bool ApplySocketWalletChanged(WalletChangedNotification notification)
    {
        if (notification == null)
        {
            return false;
        }
        if (notification.Balances == null || notification.Balances.Length == 0)
        {
            return false;
        }
        // A stale notification is dropped before it reaches the model, so no event is sent for it.
        if (IsStaleSeq(notification.Seq))
        {
            return false;
        }

        mWallet.ApplyBalancesChanged(notification.Seq, notification.Balances, notification.ServerTime);

        var balances = mWallet.GetBalancesSnapshot();
        this.SendEvent(new WalletChangedEvent
        {
            MessageId = notification.MessageId,
            Seq = notification.Seq,
            ServerTime = notification.ServerTime,
            ChangedBalances = notification.Balances,
            Balances = balances,
            RawDataJson = notification.RawDataJson
        });

        return true;
    }

    public long GetAmount(string currencyType)
    {
        return mWallet.GetAmount(currencyType);
    }

    /// <summary>
    /// A seq is stale only when it and the stored seq are both positive and it is not newer. With
    /// LastSeq 5, seq 5 or 4 is dropped and seq 6 is applied; a seq of 0 always passes.
    /// </summary>
    private bool IsStaleSeq(long incomingSeq)
    {
        return incomingSeq > 0 && mWallet.LastSeq > 0 && incomingSeq <= mWallet.LastSeq;
    }
}
