/*
 * Decides from a list of active benefits whether a monthly card purchase should be blocked or
 * should first ask for confirmation. Only the small and large monthly card types trigger either
 * rule. Each check returns its user-facing text through an out parameter, which stays empty
 * whenever the check returns false.
 */
using System;

/// <summary>
/// 权益重复购买限制。避免玩家已有更高权益时仍可重复购买较低权益。
/// </summary>
public static class BenefitPurchaseRestriction
{
    public const string HigherBenefitBlocksMessage = "您已拥有更高权益";
    public const string MonthlyCardUpgradeConfirmMessage =
        "购买将提升权益，您已有的月卡权益将折算并延长新权益的期限。";

    /// <summary>
    /// Returns true only when the target is monthly_card_small and monthly_card_large is already
    /// active. For example, buying the small card while holding the large one is blocked.
    /// </summary>
    public static bool ShouldBlockPurchase(
        string targetBenefitType,
        ActiveBenefitDto[] activeBenefits,
        out string message)
    {
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(targetBenefitType))
        {
            return false;
        }

        string normalizedTarget = targetBenefitType.Trim();
        // The target is trimmed and compared case-insensitively, so " Monthly_Card_Small" still
        // matches.
        if (!string.Equals(normalizedTarget, "monthly_card_small", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!HasActiveBenefit(activeBenefits, "monthly_card_large"))
        {
            return false;
        }

        message = HigherBenefitBlocksMessage;
        return true;
    }

    /// <summary>
    /// 月卡升级（小卡 → 大卡）时需要二次确认，提示折算说明。其他场景不弹弹窗。
    /// </summary>
    public static bool ShouldConfirmPurchase(
        string targetBenefitType,
        ActiveBenefitDto[] activeBenefits,
        out string message)
    {
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(targetBenefitType))
        {
            return false;
        }

        string normalizedTarget = targetBenefitType.Trim();
        if (!string.Equals(normalizedTarget, "monthly_card_large", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!HasActiveBenefit(activeBenefits, "monthly_card_small"))
        {
            return false;
        }

        message = MonthlyCardUpgradeConfirmMessage;
        return true;
    }

    /// <summary>
    /// A linear scan that compares case-insensitively but does not trim entries, so an entry stored
    /// as "monthly_card_large " does not match here, unlike in BenefitModel lookups.
    /// </summary>
    private static bool HasActiveBenefit(ActiveBenefitDto[] activeBenefits, string benefitType)
    {
        if (activeBenefits == null || string.IsNullOrWhiteSpace(benefitType))
        {
            return false;
        }

        for (int index = 0; index < activeBenefits.Length; index++)
        {
            ActiveBenefitDto item = activeBenefits[index];
            if (item != null &&
                string.Equals(item.benefitType, benefitType, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
