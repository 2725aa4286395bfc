/*
 * Holds monthly-card state taken from bootstrap snapshots and realtime changes, along with the
 * pending claim popup. Each update runs ApplyState and then derives CurrentNotice and
 * HasPendingClaimPopup. LastSeq feeds the ordering checks in MonthlyCardSystem.
 */
using QFramework;

public class MonthlyCardModel : AbstractModel
{
    public string PlanId { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public MonthlyCardClaimNotice CurrentNotice { get; private set; }
    public bool HasPendingClaimPopup { get; private set; }
    public bool Active { get; private set; }
    public bool ClaimableToday { get; private set; }
    public bool ClaimedToday { get; private set; }
    public int RemainingDays { get; private set; }
    public long DailyStaminaRaw { get; private set; }
    public long DailyGold { get; private set; }
    public RemoteImageAsset Icon { get; private set; }
    public long LastSeq { get; private set; }
    public string LastReason { get; private set; } = string.Empty;
    public long ChangedAt { get; private set; }

    protected override void OnInit()
    {
    }

    /// <summary>
    /// The popup is pending only if the notice parsed and the DTO asked for a popup.
    /// </summary>
    public void ApplyClaimNotice(MonthlyCardClaimNoticeDto dto)
    {
        CurrentNotice = MonthlyCardClaimNotice.FromDto(dto);
        HasPendingClaimPopup = CurrentNotice != null && dto != null && dto.shouldShowPopup;
    }

    /// <summary>
    /// LastSeq is left unchanged, so a snapshot does not reset realtime ordering.
    /// </summary>
    public void ApplySnapshot(ClientBootstrapMonthlyCardData dto)
    {
        ApplyState(dto);
        LastReason = "client_bootstrap";
        ChangedAt = 0L;
        CurrentNotice = Active ? MonthlyCardClaimNotice.FromSnapshot(this) : null;
        // The popup is pending only for an active card that is claimable and not yet claimed
        // today.
        HasPendingClaimPopup = Active && ClaimableToday && !ClaimedToday && CurrentNotice != null;
    }

    public void ApplyChanged(ClientBootstrapMonthlyCardData dto, long seq, string reason, long changedAt)
    {
        ApplyState(dto);
        MarkSeq(seq, reason, changedAt);
        CurrentNotice = Active ? MonthlyCardClaimNotice.FromSnapshot(this) : null;
        HasPendingClaimPopup = Active && ClaimableToday && !ClaimedToday && CurrentNotice != null;
    }

    /// <summary>
    /// A seq of 0 or less keeps the previous LastSeq, but reason and time are always overwritten.
    /// </summary>
    public void MarkSeq(long seq, string reason, long changedAt)
    {
        if (seq > 0L)
        {
            LastSeq = seq;
        }

        LastReason = reason ?? string.Empty;
        ChangedAt = changedAt;
    }

    public void MarkClaimPopupShown()
    {
        HasPendingClaimPopup = false;
    }

    /// <summary>
    /// A null DTO resets every field to inactive, zero or empty. Negative days and gold become 0.
    /// </summary>
    private void ApplyState(ClientBootstrapMonthlyCardData dto)
    {
        Active = dto != null && dto.active;
        ClaimableToday = dto != null && dto.claimableToday;
        ClaimedToday = dto != null && dto.claimedToday;
        RemainingDays = dto != null && dto.remainingDays > 0 ? dto.remainingDays : 0;
        PlanId = dto != null ? (dto.planId ?? string.Empty).Trim() : string.Empty;
        DisplayName = dto != null ? dto.displayName ?? string.Empty : string.Empty;
        DailyStaminaRaw = dto != null ? ToRaw(dto.dailyStamina) : 0L;
        DailyGold = dto != null && dto.dailyGold > 0L ? dto.dailyGold : 0L;
        Icon = dto != null ? dto.icon : null;
    }

    /// <summary>
    /// Scales display energy by 10, so 5 becomes 50. Values of 0 or less give 0, and anything above
    /// long.MaxValue/10 saturates at long.MaxValue instead of overflowing.
    /// </summary>
    private static long ToRaw(long displayEnergy)
    {
        if (displayEnergy <= 0L)
        {
            return 0L;
        }

        const long maxDisplayEnergy = long.MaxValue / 10L;
        return displayEnergy <= maxDisplayEnergy ? displayEnergy * 10L : long.MaxValue;
    }
}
