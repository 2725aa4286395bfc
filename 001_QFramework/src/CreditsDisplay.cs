/*
 * Turns raw credits data into display text: localized names, whole point counts, percentages,
 * money, dates, and labels for payment methods and order statuses. Point strings are parsed with
 * the invariant culture and rounded by one rule, RoundedPoints, so each point figure on screen
 * agrees with the others. BreakdownPoints spreads rounding across wallet groups so each source
 * bucket adds up to its rounded total, and TotalPoints builds on it. IsNewer is the version check
 * CreditsModel uses to accept or drop updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public static class CreditsDisplay
{
    /// <summary>
    /// These name helpers return null for a null input; otherwise LanKit picks text by the id, with
    /// the plain name passed along.
    /// </summary>
    public static string PeriodName(CreditsPeriod period)
    {
        return period == null ? null : LanKit.GetBusinessText(period.displayNameId, period.displayName);
    }

    public static string StageName(CreditsStage stage)
    {
        return stage == null ? null : LanKit.GetBusinessText(stage.displayNameId, stage.displayName);
    }

    public static string OrderName(CreditsOrderSummary order)
    {
        return order == null ? null : LanKit.GetBusinessText(order.productNameId, order.productName);
    }

    public static string ProductName(CreditsProduct product)
    {
        // Products and discount labels use GetCurrentBusinessText, while periods, stages and
        // orders use GetBusinessText.
        return product == null ? null : LanKit.GetCurrentBusinessText(product.displayNameId, product.displayName);
    }

    public static string DiscountLabel(CreditsProduct product)
    {
        // A missing discount label gives null, even when a label id is set.
        return product == null || product.discountLabel == null ? null :
            LanKit.GetCurrentBusinessText(product.discountLabelId, product.discountLabel);
    }

    public static decimal RoundedPoints(decimal value)
    {
        // Values below 1 show as 0 and any larger fraction rounds up: 0.4 gives 0, 2.1 gives 3.
        return value < 1m ? 0m : decimal.Ceiling(value);
    }

    public static string Points(string value)
    {
        decimal parsed;
        // Unparseable or null input shows "—", and valid input shows as a whole rounded number.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? RoundedPoints(parsed).ToString("0", CultureInfo.InvariantCulture) : "—";
    }

    public static string DetailedPoints(string value)
    {
        decimal parsed;
        // Formats the same way as Points.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? RoundedPoints(parsed).ToString("0", CultureInfo.InvariantCulture) : "—";
    }

    public static decimal Number(string value)
    {
        decimal parsed;
        // Unparseable input counts as 0, which BreakdownPoints relies on for missing group values.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
    }

    public static decimal? MemberPercent(CreditsMembershipProgress progress)
    {
        // The percent shown is the remaining share of the quota, not the used share.
        return progress == null ? null : PointsPercent(progress.remainingPoints, progress.quotaPoints);
    }

    public static string MemberUsed(CreditsMembershipProgress progress)
    {
        decimal quota, remaining;
        if (progress == null || !decimal.TryParse(progress.quotaPoints, NumberStyles.Number, CultureInfo.InvariantCulture, out quota) ||
            !decimal.TryParse(progress.remainingPoints, NumberStyles.Number, CultureInfo.InvariantCulture, out remaining)) { return "—"; }
        // Used is rounded quota minus rounded remaining, never below 0: quota 100 and remaining
        // 40.2 give 100 - 41 = 59.
        return Math.Max(0m, RoundedPoints(quota) - RoundedPoints(remaining)).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps source types to the four buckets 0 to 3 that BreakdownPoints loops over; any unknown or
    /// null source falls in bucket 3.
    /// </summary>
    public static int SourceIndex(string source)
    {
        if (source == "membership") { return 0; }
        if (source == "recharge") { return 1; }
        if (source == "signup" || source == "compensation") { return 2; }
        return 3;
    }

    /// <summary>
    /// Works bucket by bucket. Each group gets its floored value, and the bucket's shortfall
    /// RoundedPoints(total) minus the sum of floors is handed out one point at a time. Groups with
    /// the largest fractional parts get the points first, with ties broken by ordinal groupId and
    /// then by index. Example: 1.6 and 1.5 give total 3.1, which rounds to 4; the floors add to 2,
    /// so both get one point, giving 2 and 2. Two groups of 0.3 give total 0.6, which rounds to 0,
    /// so both show 0.
    /// </summary>
    public static decimal[] BreakdownPoints(CreditsWallet wallet)
    {
        var groups = wallet != null ? wallet.breakdown ?? Array.Empty<CreditsGroup>() : Array.Empty<CreditsGroup>();
        var display = new decimal[groups.Length];
        for (var source = 0; source < 4; source += 1)
        {
            var indexes = new List<int>();
            decimal total = 0m, integerTotal = 0m, shown;
            for (var index = 0; index < groups.Length; index += 1)
            {
                if (SourceIndex(groups[index].sourceType) != source) { continue; }
                // Negative remainders count as 0, both in the sum and in the sort.
                var value = Math.Max(0m, Number(groups[index].remainingPoints));
                total += value; display[index] = decimal.Floor(value); integerTotal += display[index]; indexes.Add(index);
            }
            indexes.Sort((left, right) =>
            {
                var leftValue = Math.Max(0m, Number(groups[left].remainingPoints));
                var rightValue = Math.Max(0m, Number(groups[right].remainingPoints));
                var comparison = (rightValue - decimal.Floor(rightValue)).CompareTo(leftValue - decimal.Floor(leftValue));
                if (comparison != 0) { return comparison; }
                comparison = string.CompareOrdinal(groups[left].groupId, groups[right].groupId);
                return comparison == 0 ? left.CompareTo(right) : comparison;
            });
            // The shortfall is never more than the number of groups in the bucket, since each
            // fraction is below 1.
            shown = RoundedPoints(total) - integerTotal;
            for (var position = 0; position < indexes.Count && position < shown; position += 1) { display[indexes[position]] += 1m; }
        }
        return display;
    }

    public static string TotalPoints(CreditsWallet wallet)
    {
        if (wallet == null) { return "—"; }
        decimal total = 0m;
        // The total is the sum of the per-bucket rounded values, not the wallet's own totalPoints
        // field.
        foreach (var point in BreakdownPoints(wallet)) { total += point; }
        return total.ToString("0", CultureInfo.InvariantCulture);
    }

    public static decimal? PointsPercent(string points, string quota)
    {
        decimal amount, maximum;
        if (!decimal.TryParse(points, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) ||
            !decimal.TryParse(quota, NumberStyles.Number, CultureInfo.InvariantCulture, out maximum)) { return null; }
        amount = RoundedPoints(amount);
        maximum = RoundedPoints(maximum);
        // Both sides are rounded first, and the result is clamped to 0–100. A quota that rounds to
        // 0 gives null: 45.2 of 100 becomes 46 of 100, which is 46.
        return maximum <= 0m ? (decimal?)null : Math.Max(0m, Math.Min(100m, amount / maximum * 100m));
    }

    public static string RemainingTime(DateTimeOffset expiry, DateTimeOffset now)
    {
        var span = expiry - now;
        if (span.TotalSeconds <= 0) { return LanKit.GetLan("membership.expired", "已到期"); }
        if (span.TotalHours < 1) { return LanKit.GetLan("membership.lessThanHour", "不足1小时"); }
        // Whole days and hours are rounded up: 25 hours shows as 2 days and 5.5 hours as "6h".
        var value = span.TotalDays >= 1 ? span.TotalDays : span.TotalHours;
        return span.TotalDays >= 1 ?
            LanKit.Format("membership.daysRemaining", Math.Ceiling(value)) :
            Math.Ceiling(value).ToString("0", LanKit.Culture) + "h";
    }

    public static string Money(long cents)
    {
        // Cents become yuan with up to two decimals: 1990 gives "¥ 19.9".
        return "¥ " + ((decimal)cents / 100m).ToString("0.##", CultureInfo.InvariantCulture);
    }

    public static DateTimeOffset? Time(string value)
    {
        DateTimeOffset parsed;
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTimeOffset?)null;
    }

    public static string Date(string value)
    {
        var parsed = Time(value);
        // A parsed time is shown in local time using the short "g" pattern of LanKit.Culture.
        return parsed.HasValue ? parsed.Value.ToLocalTime().ToString("g", LanKit.Culture) : "—";
    }

    public static string Method(string value)
    {
        switch (value)
        {
            case "wechat_pay": return LanKit.GetLan("payment.wechat", "微信");
            case "alipay": return LanKit.GetLan("payment.alipay", "支付宝");
            case "steam_wallet": return LanKit.GetLan("payment.steamWallet", "Steam 钱包");
            // An unknown method is shown as its raw value, and null as "—".
            default: return value ?? "—";
        }
    }

    public static string Status(string value)
    {
        switch (value)
        {
            case "pending_payment": return LanKit.GetLan("payment.pending", "待支付");
            case "cancelled": return LanKit.GetLan("payment.cancelledShort", "已取消");
            case "closed": return LanKit.GetLan("payment.closed", "订单已关闭");
            case "paid_pending_fulfillment": return LanKit.GetLan("payment.delivering", "已支付，到账处理中");
            case "completed": return LanKit.GetLan("payment.delivered", "已到账");
            case "processing_exception": return LanKit.GetLan("payment.verifyingNoPay", "支付结果核验中，请勿重复支付");
            case "refund_pending": return LanKit.GetLan("payment.refundPending", "退款处理中");
            case "partially_refunded": return LanKit.GetLan("payment.partRefunded", "部分退款");
            case "refunded": return LanKit.GetLan("payment.refunded", "已退款");
            // Any unlisted status, null included, shows the generic processing text.
            default: return LanKit.GetLan("payment.processing", "订单处理中");
        }
    }

    public static bool IsNewer(long version, string time, long previousVersion, string previousTime)
    {
        // A higher version always wins and a lower one never does. With equal versions, the update
        // counts only when both times parse and the new one is not earlier, so an equal time is
        // still accepted.
        if (version > previousVersion) { return true; }
        if (version != previousVersion) { return false; }
        var newTime = Time(time);
        var oldTime = Time(previousTime);
        return newTime.HasValue && oldTime.HasValue && newTime.Value >= oldTime.Value;
    }
}
