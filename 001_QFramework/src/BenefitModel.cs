/*
 * Keeps the currently active benefits in one dictionary keyed by benefit type, together with the
 * sequence, change time and reason of the last snapshot. Each snapshot replaces the whole set, and
 * lookups and copies read from that dictionary.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 权益模型。保存全局生效用户权益快照；HasActiveBenefit 供权益相关门控判断。
/// </summary>
public class BenefitModel : AbstractModel
{
    /// <summary>
    /// Keys are trimmed and compared case-insensitively, so " Monthly_Card_Small" and
    /// "monthly_card_small" share one slot.
    /// </summary>
    private readonly Dictionary<string, ActiveBenefitDto> mActiveBenefits =
        new Dictionary<string, ActiveBenefitDto>(StringComparer.OrdinalIgnoreCase);

    public long LastSeq { get; private set; }

    public long ChangedAt { get; private set; }

    public string LastReason { get; private set; } = string.Empty;

    protected override void OnInit()
    {
    }

    /// <summary>
    /// The clear comes first, so a snapshot replaces the set instead of merging into it. Null or
    /// blank-typed entries are skipped, and for a duplicate type the later entry wins.
    /// </summary>
    public void ApplySnapshot(ActiveBenefitDto[] activeBenefits, long seq, long changedAt, string reason)
    {
        mActiveBenefits.Clear();
        if (activeBenefits != null)
        {
            for (int index = 0; index < activeBenefits.Length; index++)
            {
                ActiveBenefitDto item = activeBenefits[index];
                if (item == null || string.IsNullOrWhiteSpace(item.benefitType))
                {
                    continue;
                }

                mActiveBenefits[item.benefitType.Trim()] = item;
            }
        }

        // A seq of 0 or less, such as the bootstrap's 0, leaves LastSeq at the last real sequence.
        if (seq > 0)
        {
            LastSeq = seq;
        }

        ChangedAt = changedAt;
        LastReason = reason ?? string.Empty;
    }

    public bool HasActiveBenefit(string benefitType)
    {
        return !string.IsNullOrWhiteSpace(benefitType) && mActiveBenefits.ContainsKey(benefitType.Trim());
    }

    public ActiveBenefitDto[] GetActiveBenefitsSnapshot()
    {
        ActiveBenefitDto[] result = new ActiveBenefitDto[mActiveBenefits.Count];
        int index = 0;
        foreach (KeyValuePair<string, ActiveBenefitDto> pair in mActiveBenefits)
        {
            result[index++] = pair.Value;
        }

        return result;
    }
}
