/*
 * Feeds benefit snapshots into BenefitModel from two sources, startup bootstrap data and socket
 * change notifications, and raises a different event for each. It also exposes read access to the
 * model. A socket update is dropped when its sequence is not newer than the last one applied.
 */
using System;
using QFramework;

/// <summary>
/// 权益系统。维护客户端全局生效权益快照，处理 bootstrap 快照与 Socket 变更通知。
/// </summary>
public class BenefitSystem : AbstractSystem
{
    private BenefitModel mModel;

    protected override void OnInit()
    {
        mModel = this.GetModel<BenefitModel>();
    }

    public void ApplyBootstrapSnapshot(ActiveBenefitDto[] activeBenefits, long serverTime)
    {
        // Passing seq 0 leaves LastSeq unchanged, so a bootstrap never resets the ordering that
        // later socket updates are checked against.
        mModel.ApplySnapshot(activeBenefits, 0L, serverTime, "client_bootstrap");
        SendSnapshotUpdated("client_bootstrap");
    }

    public bool ApplySocketChanged(BenefitChangedNotification notification)
    {
        if (notification == null)
        {
            return false;
        }

        if (IsStaleSeq(notification.Seq))
        {
            return false;
        }

        // The event carries a fresh copy of the model's entries, so listeners see the set after
        // blank types are dropped and duplicates merged, not the raw notification array.
        mModel.ApplySnapshot(notification.ActiveBenefits, notification.Seq, notification.ChangedAt, notification.Reason);
        ActiveBenefitDto[] snapshot = mModel.GetActiveBenefitsSnapshot();
        this.SendEvent(new BenefitChangedEvent
        {
            MessageId = notification.MessageId,
            Seq = notification.Seq,
            Reason = notification.Reason,
            ChangedAt = notification.ChangedAt,
            ActiveBenefits = snapshot,
            RawDataJson = notification.RawDataJson
        });
        return true;
    }

    public bool HasActiveBenefit(string benefitType)
    {
        // Returns false while the model is still null, that is, before OnInit has run.
        return mModel != null && mModel.HasActiveBenefit(benefitType);
    }

    public ActiveBenefitDto[] GetActiveBenefitsSnapshot()
    {
        return mModel == null ? Array.Empty<ActiveBenefitDto>() : mModel.GetActiveBenefitsSnapshot();
    }

    private void SendSnapshotUpdated(string source)
    {
        this.SendEvent(new BenefitSnapshotUpdatedEvent
        {
            Seq = mModel.LastSeq,
            ChangedAt = mModel.ChangedAt,
            ActiveBenefits = mModel.GetActiveBenefitsSnapshot(),
            Source = source
        });
    }

    /// <summary>
    /// Only positive sequences are compared. With LastSeq 5, an incoming 5 or 3 is stale, 6 is
    /// accepted, and 0 is always accepted.
    /// </summary>
    private bool IsStaleSeq(long incomingSeq)
    {
        return incomingSeq > 0 && mModel.LastSeq > 0 && incomingSeq <= mModel.LastSeq;
    }
}
