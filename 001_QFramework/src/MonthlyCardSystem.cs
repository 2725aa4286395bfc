/*
 * Coordinates monthly-card state: it applies bootstrap snapshots, claim notices and realtime
 * changes to MonthlyCardModel, then raises state and claim-notice events. Realtime changes are
 * ordered by seq. Stale ones are dropped, and a gap triggers a fresh bootstrap instead of applying
 * the payload. Claims go through MonthlyCardApi with at most one request in flight. A successful
 * claim also requests a bootstrap to refresh state.
 */
using System;
using QFramework;

public class MonthlyCardSystem : AbstractSystem
{
    private MonthlyCardModel mModel;
    private MonthlyCardApi mApi;
    /// <summary>
    /// True from sending a claim until either callback runs; a second claim is rejected meanwhile.
    /// </summary>
    private bool mIsClaimRequesting;

    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mModel = this.GetModel<MonthlyCardModel>();
        mApi = CreateApiWithCurrentConfig();
    }

    /// <summary>
    /// A null DTO is passed through; the model then clears the notice and the event carries no
    /// popup.
    /// </summary>
    public void ApplyClaimNotice(MonthlyCardClaimNoticeDto dto, string source = "backend_notice")
    {
        mModel?.ApplyClaimNotice(dto);
        SendClaimNoticeChanged(source);
    }

    /// <summary>
    /// A null snapshot is ignored; otherwise both events are raised.
    /// </summary>
    public void ApplyBootstrapSnapshot(ClientBootstrapMonthlyCardData dto, string source = "client_bootstrap")
    {
        if (dto == null)
        {
            return;
        }

        mModel?.ApplySnapshot(dto);
        SendStateChanged(source);
        SendClaimNoticeChanged(source);
    }

    public void ApplySocketChanged(MonthlyCardChangedNotification notification, string source = "monthly_card_changed")
    {
        if (notification == null || notification.MonthlyCard == null)
        {
            return;
        }

        // Example with LastSeq 7: seq 5 or 7 is dropped, seq 8 is applied, and seq 9 is a gap.
        if (IsStaleSeq(notification.Seq))
        {
            return;
        }

        if (HasSeqGap(notification.Seq))
        {
            // The gap's seq is recorded so the next message, for example 10 after 9, applies
            // normally. The payload itself is replaced by a full re-fetch.
            mModel?.MarkSeq(notification.Seq, notification.Reason, notification.ChangedAt);
            this.GetSystem<ClientBootstrapSystem>()?.RequestBootstrap(allowRepeat: true);
            return;
        }

        // An incoming seq of 0, or no stored LastSeq, skips both checks and is applied directly.
        mModel?.ApplyChanged(
            notification.MonthlyCard,
            notification.Seq,
            notification.Reason,
            notification.ChangedAt);
        SendStateChanged(source);
        SendClaimNoticeChanged(source);
    }

    public void MarkClaimPopupShown()
    {
        mModel?.MarkClaimPopupShown();
    }

    public void RequestClaimToday(Action onSuccess = null, Action<string> onError = null)
    {
        if (mIsClaimRequesting)
        {
            onError?.Invoke("月卡领取请求处理中");
            return;
        }

        if (mModel == null || !mModel.Active)
        {
            onError?.Invoke("没有可领取的月卡权益");
            return;
        }

        if (!mModel.ClaimableToday || mModel.ClaimedToday)
        {
            onError?.Invoke("今日月卡权益不可领取");
            return;
        }

        // A new request id is made per attempt, and the API is rebuilt to pick up the current
        // config.
        var requestId = CreateClaimRequestId();
        mIsClaimRequesting = true;
        mApi = CreateApiWithCurrentConfig();
        mApi.ClaimMonthlyStamina(
            AIRuntimeDriver.Instance,
            requestId,
            response =>
            {
                mIsClaimRequesting = false;
                if (!IsClaimSuccess(response, out var businessError))
                {
                    onError?.Invoke(businessError);
                    return;
                }

                // On success the pending popup is cleared locally and a repeat bootstrap is
                // requested to refresh the card state.
                mModel.MarkClaimPopupShown();
                this.GetSystem<ClientBootstrapSystem>()?.RequestBootstrap(allowRepeat: true);
                onSuccess?.Invoke();
            },
            error =>
            {
                mIsClaimRequesting = false;
                onError?.Invoke(error);
            });
    }

    private bool IsStaleSeq(long incomingSeq)
    {
        return incomingSeq > 0L &&
               mModel != null &&
               mModel.LastSeq > 0L &&
               incomingSeq <= mModel.LastSeq;
    }

    private bool HasSeqGap(long incomingSeq)
    {
        return incomingSeq > 0L &&
               mModel != null &&
               mModel.LastSeq > 0L &&
               incomingSeq != mModel.LastSeq + 1L;
    }

    /// <summary>
    /// Sends a snapshot of the model as an event; nothing is sent when there is no model.
    /// </summary>
    private void SendStateChanged(string source)
    {
        if (mModel == null)
        {
            return;
        }

        this.SendEvent(new MonthlyCardStateChangedEvent
        {
            Active = mModel.Active,
            ClaimableToday = mModel.ClaimableToday,
            ClaimedToday = mModel.ClaimedToday,
            RemainingDays = mModel.RemainingDays,
            PlanId = mModel.PlanId,
            DisplayName = mModel.DisplayName,
            DailyStaminaRaw = mModel.DailyStaminaRaw,
            DailyGold = mModel.DailyGold,
            Icon = mModel.Icon,
            Seq = mModel.LastSeq,
            ChangedAt = mModel.ChangedAt,
            Reason = mModel.LastReason,
            Source = source ?? string.Empty
        });
    }

    /// <summary>
    /// Sent even without a model, in which case it carries no notice and no popup.
    /// </summary>
    private void SendClaimNoticeChanged(string source)
    {
        var shouldShowPopup = mModel != null && mModel.HasPendingClaimPopup;
        var notice = mModel != null ? mModel.CurrentNotice : null;
        this.SendEvent(new MonthlyCardClaimNoticeChangedEvent
        {
            Notice = notice,
            ShouldShowPopup = shouldShowPopup,
            Source = source ?? string.Empty
        });
    }

    private MonthlyCardApi CreateApiWithCurrentConfig()
    {
        var backendModel = this.GetModel<AIBackendConfigModel>();
        var channel = AIChannelFactory.CreateBackendHttpChannel();
        return new MonthlyCardApi(channel, backendModel.Http);
    }

    /// <summary>
    /// Format is req_monthly_claim_ followed by Unix milliseconds, an underscore and the first 8
    /// hex chars of a new GUID.
    /// </summary>
    private static string CreateClaimRequestId()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        return "req_monthly_claim_" + now + "_" + suffix;
    }

    /// <summary>
    /// Fails on a null envelope, a rejected business code, or Data explicitly marked unsuccessful.
    /// A null Data with a good code counts as success.
    /// </summary>
    private static bool IsClaimSuccess(ApiResponse<MonthlyCardClaimResponseData> response, out string error)
    {
        if (response == null)
        {
            error = "月卡领取响应为空";
            return false;
        }

        if (!ChannelResponse.IsSuccessfulBusinessCode(response.Code))
        {
            error = !string.IsNullOrWhiteSpace(response.Message) ? response.Message : "月卡领取失败";
            return false;
        }

        if (response.Data != null && !response.Data.success)
        {
            error = !string.IsNullOrWhiteSpace(response.Message) ? response.Message : "月卡领取失败";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
