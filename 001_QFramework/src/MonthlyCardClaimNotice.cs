/*
 * Builds claim-popup data either from a backend notice DTO or from the current MonthlyCardModel
 * state, turning nulls into empty strings.
 */
using System;

public class MonthlyCardClaimNotice
{
    public string CardId;
    public string CardName;
    public string ImageUrl;
    public RemoteImageAsset Icon;
    public long ClaimedEnergyRaw;
    public string ClaimDate;

    /// <summary>
    /// Returns null when the DTO or its card id is missing. The id is trimmed, negative energy
    /// becomes 0, and Icon stays null on this path.
    /// </summary>
    public static MonthlyCardClaimNotice FromDto(MonthlyCardClaimNoticeDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.cardId))
        {
            return null;
        }

        return new MonthlyCardClaimNotice
        {
            CardId = dto.cardId.Trim(),
            CardName = dto.cardName ?? string.Empty,
            ImageUrl = dto.imageUrl ?? string.Empty,
            ClaimedEnergyRaw = dto.claimedEnergy > 0L ? dto.claimedEnergy : 0L,
            ClaimDate = dto.claimDate ?? string.Empty
        };
    }

    /// <summary>
    /// Falls back to a fixed card id when PlanId is blank. Energy is the model's already scaled
    /// DailyStaminaRaw, and the icon object is shared with the model.
    /// </summary>
    public static MonthlyCardClaimNotice FromSnapshot(MonthlyCardModel model)
    {
        if (model == null)
        {
            return null;
        }

        return new MonthlyCardClaimNotice
        {
            CardId = !string.IsNullOrWhiteSpace(model.PlanId) ? model.PlanId : "monthly_card",
            CardName = model.DisplayName,
            ImageUrl = model.Icon != null ? model.Icon.url ?? string.Empty : string.Empty,
            Icon = model.Icon,
            ClaimedEnergyRaw = model.DailyStaminaRaw,
            ClaimDate = string.Empty
        };
    }
}
