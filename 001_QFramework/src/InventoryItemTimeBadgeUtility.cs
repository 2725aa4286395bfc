/*
 * Turns expiry data into a short time-left badge, a number with a day, hour or minute unit or a
 * localized expired text, and into colored rich text for detail views. Inventory DTOs go through
 * FromInventoryItem, which parses the expiry timestamp as UTC and compares it with the current UTC
 * clock. Skill cards pass seconds to FromRemainingSeconds. BuildRichTextFromTimeText works
 * backwards from already formatted text, accepting a date or a duration written with unit markers.
 * All of these routes end in FromRemaining, so badges and rich text round the same way.
 */
using System;
using System.Globalization;

public static class InventoryItemTimeBadgeUtility
{
    private const string DetailUnitColor = "#534E5A";
    private const string DetailValueColor = "#FFFFFF";
    /// <summary>
    /// Looked up on each use, so the current language applies both when displaying and when
    /// matching text during parsing.
    /// </summary>
    private static string ExpiredText => LanKit.GetLan("common.expired");

    /// <summary>
    /// Each read of Hidden or Expired builds a new badge, so a caller that changes one does not
    /// affect later reads.
    /// </summary>
    public static InventoryItemTimeBadge Hidden => new()
    {
        Visible = false,
        ValueText = string.Empty,
        UnitText = string.Empty
    };

    public static InventoryItemTimeBadge Expired => new()
    {
        Visible = true,
        ValueText = ExpiredText,
        UnitText = string.Empty
    };

    public static InventoryItemTimeBadge FromInventoryItem(InventoryItemDto itemData)
    {
        if (itemData == null)
        {
            return Hidden;
        }

        // With no expiry the badge stays hidden even if the item is flagged unavailable; the
        // reason is checked before parsing, so an expired flag wins over a timestamp still in the
        // future.
        var effectiveExpireAt = itemData.GetEffectiveExpireAt();
        if (string.IsNullOrWhiteSpace(effectiveExpireAt))
        {
            return Hidden;
        }

        if (IsExpiredReason(itemData.unavailableReason))
        {
            return Expired;
        }

        return FromExpiresAt(effectiveExpireAt);
    }

    public static InventoryItemTimeBadge FromRemainingSeconds(long remainingSeconds, bool isExpired)
    {
        if (isExpired)
        {
            return Expired;
        }

        // Zero or negative seconds without the expired flag hide the badge rather than showing it
        // as expired.
        if (remainingSeconds <= 0)
        {
            return Hidden;
        }

        return FromRemaining(TimeSpan.FromSeconds(remainingSeconds));
    }

    public static string BuildRichTextFromTimeText(string timeText)
    {
        if (!TryResolveRemainingFromTimeText(timeText, out var remaining, out var expired))
        {
            return string.Empty;
        }

        // Text that cannot be parsed yields an empty string instead of a badge.
        return expired || remaining.TotalSeconds <= 0 ? FormatExpiredRichText() : FormatDetailRichText(remaining);
    }

    private static InventoryItemTimeBadge FromExpiresAt(string expiresAt)
    {
        if (!TryParseExpiresAt(expiresAt, out var expiresAtUtc))
        {
            return Hidden;
        }

        var remaining = expiresAtUtc - DateTime.UtcNow;
        if (remaining.TotalSeconds <= 0)
        {
            return Expired;
        }

        return FromRemaining(remaining);
    }

    private static bool IsExpiredReason(string unavailableReason)
    {
        return !string.IsNullOrWhiteSpace(unavailableReason)
               && string.Equals(unavailableReason.Trim(), "expired", StringComparison.OrdinalIgnoreCase);
    }

    private static InventoryItemTimeBadge FromRemaining(TimeSpan remaining)
    {
        if (remaining.TotalSeconds <= 0)
        {
            return Expired;
        }

        // Days and hours round down; minutes round up with a minimum of 1. Example: 2 days 5 hours
        // gives 2 D, 90 minutes gives 1 H, 30 seconds gives 1 m.
        if (remaining.TotalDays >= 1)
        {
            return BuildNumberUnit((long)Math.Floor(remaining.TotalDays), "D");
        }

        if (remaining.TotalHours >= 1)
        {
            return BuildNumberUnit((long)Math.Floor(remaining.TotalHours), "H");
        }

        return BuildNumberUnit(Math.Max(1, (long)Math.Ceiling(remaining.TotalMinutes)), "m");
    }

    private static bool TryResolveRemainingFromTimeText(string timeText, out TimeSpan remaining, out bool expired)
    {
        remaining = default;
        expired = false;
        if (string.IsNullOrWhiteSpace(timeText))
        {
            return false;
        }

        var text = timeText.Trim();
        // The localized expired label is matched before any number parsing; after that a date is
        // tried before a duration, and a result at or below zero counts as expired.
        if (text.Contains(ExpiredText))
        {
            expired = true;
            return true;
        }

        if (TryResolveRemainingFromDateText(text, out remaining)
            || TryResolveRemainingFromDurationText(text, out remaining))
        {
            expired = remaining.TotalSeconds <= 0;
            return true;
        }

        return false;
    }

    private static bool TryResolveRemainingFromDateText(string text, out TimeSpan remaining)
    {
        remaining = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var candidate = text;
        // Skips any leading label, so text that ends in a timestamp can still be parsed after a
        // prefix word.
        var firstDigitIndex = FindFirstDigitIndex(candidate);
        if (firstDigitIndex >= 0)
        {
            candidate = candidate.Substring(firstDigitIndex).Trim();
        }

        if (!TryParseExpiresAt(candidate, out var expiresAtUtc))
        {
            return false;
        }

        remaining = expiresAtUtc - DateTime.UtcNow;
        return true;
    }

    private static bool TryResolveRemainingFromDurationText(string text, out TimeSpan remaining)
    {
        var parsedAny = false;
        remaining = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Each unit marker adds its number times its seconds multiplier. Example: 3 before the
        // 86400 marker and 5 before the 3600 marker total 277200 seconds.
        long totalSeconds = 0;
        parsedAny |= TryReadUnitValue(text, "天", 86400, ref totalSeconds);
        parsedAny |= TryReadUnitValue(text, "小时", 3600, ref totalSeconds);
        parsedAny |= TryReadUnitValue(text, "分钟", 60, ref totalSeconds);
        parsedAny |= TryReadUnitValue(text, "秒", 1, ref totalSeconds);
        if (!parsedAny)
        {
            return false;
        }

        remaining = TimeSpan.FromSeconds(totalSeconds);
        return true;
    }

    private static bool TryReadUnitValue(string text, string unit, long secondsPerUnit, ref long totalSeconds)
    {
        // Only the first occurrence of the unit is read; a unit that is absent or at index 0 has
        // no digits before it and is rejected.
        var unitStart = text.IndexOf(unit, StringComparison.Ordinal);
        if (unitStart <= 0)
        {
            return false;
        }

        var start = unitStart;
        var end = start - 1;
        // Walks back over the digits right before the unit; after the increment, end is the first
        // digit, so the number is text[end..start).
        while (end >= 0 && char.IsDigit(text[end]))
        {
            end--;
        }

        end += 1;
        // No digit touches the unit, for example when a space separates number and unit, so this
        // unit adds nothing.
        if (end >= start)
        {
            return false;
        }

        if (!long.TryParse(text.Substring(end, start - end), out var value))
        {
            return false;
        }

        totalSeconds += Math.Max(0, value) * secondsPerUnit;
        return true;
    }

    private static int FindFirstDigitIndex(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return -1;
        }

        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsDigit(text[index]))
            {
                return index;
            }
        }

        return -1;
    }

    private static string FormatDetailRichText(TimeSpan remaining)
    {
        if (remaining.TotalSeconds <= 0)
        {
            return FormatExpiredRichText();
        }

        // Reuses FromRemaining so rich text and badge show the same rounded number and unit.
        var badge = FromRemaining(remaining);
        if (!badge.Visible)
        {
            return string.Empty;
        }

        return FormatRichNumberUnitText(badge.ValueText, badge.UnitText);
    }

    private static string FormatRichNumberUnit(int value, string unit)
    {
        return FormatRichNumberUnitText(Math.Max(0, value).ToString(CultureInfo.InvariantCulture), unit);
    }

    private static string FormatRichNumberUnitText(string valueText, string unit)
    {
        // Number and unit get separate colors through TextMeshPro color tags.
        return $"<color={DetailValueColor}>{valueText}</color><color={DetailUnitColor}>{unit}</color>";
    }

    private static string FormatExpiredRichText()
    {
        return $"<color={DetailValueColor}>{ExpiredText}</color>";
    }

    private static InventoryItemTimeBadge BuildNumberUnit(long value, string unit)
    {
        return new InventoryItemTimeBadge
        {
            Visible = true,
            ValueText = value.ToString(CultureInfo.InvariantCulture),
            UnitText = unit
        };
    }

    /// <summary>
    /// Strings without an offset are read as UTC and every result is converted to UTC, so the
    /// subtraction from DateTime.UtcNow is consistent; DateTimeOffset parsing is tried only when
    /// DateTime parsing fails.
    /// </summary>
    private static bool TryParseExpiresAt(string value, out DateTime expiresAtUtc)
    {
        expiresAtUtc = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        if (DateTime.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsedUtc))
        {
            expiresAtUtc = parsedUtc;
            return true;
        }

        if (DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var offsetParsed))
        {
            expiresAtUtc = offsetParsed.UtcDateTime;
            return true;
        }

        return false;
    }
}
