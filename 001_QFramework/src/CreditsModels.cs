/*
 * Defines the JSON shapes of the credits and recharge API, plus small rules built on them: payment
 * channel checks, the membership downgrade check, and error classification. Most numeric point
 * values are strings, which CreditsDisplay parses with the invariant culture. Versioned objects
 * carry a version and serverTime that CreditsModel compares through CreditsDisplay.IsNewer.
 */
using System;
using Newtonsoft.Json;

/// <summary>
/// CreditsApi treats a response as successful only when code is 200 and data is non-null.
/// </summary>
[Serializable] public class CreditsEnvelope<T> { public int code; public string message; public T data; }
[Serializable] public class CreditsVersioned { public long version; public string serverTime; }
[Serializable] public class CreditsPaymentOption { public string channel; public string method; }

public static class CreditsPaymentPolicy
{
    /// <summary>
    /// Returns true when the server marks the product with the downgrade reason, or when the
    /// catalog has a membership product of the current period's tier ranked above this one. The
    /// current period must be active: it ends after now and starts no later than now, or has no
    /// readable start. Example: current tier "gold" at rank 3 and a product of rank 2 gives true.
    /// </summary>
    public static bool IsMembershipDowngrade(CreditsProduct product, CreditsCatalog catalog,
        CreditsSubscription subscription, DateTimeOffset now)
    {
        if (product == null) { return false; }
        // The catalog copy of the product is preferred, so its reason code and rank are used; the
        // given product is the fallback when the id is not listed.
        var latest = Array.Find(catalog != null ? catalog.products ?? Array.Empty<CreditsProduct>() : Array.Empty<CreditsProduct>(),
            value => value.productId == product.productId) ?? product;
        if (latest.disabledReasonCode == "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED") { return true; }
        var period = subscription != null ? subscription.currentPeriod : null;
        if (latest.kind != "membership" || !latest.tierRank.HasValue || period == null ||
            string.IsNullOrEmpty(period.tierId)) { return false; }
        var from = CreditsDisplay.Time(period.startsAt);
        var to = CreditsDisplay.Time(period.endsAt);
        // A missing or past end, or a future start, means no active period, so nothing is blocked.
        if (!to.HasValue || to.Value <= now || (from.HasValue && from.Value > now)) { return false; }
        return Array.Exists(catalog != null ? catalog.products ?? Array.Empty<CreditsProduct>() : Array.Empty<CreditsProduct>(),
            value => value.kind == "membership" && value.tierId == period.tierId &&
            value.tierRank.HasValue && value.tierRank.Value > latest.tierRank.Value);
    }

    public static bool Allows(string channel, string method)
    {
        return Allows(PaymentChannelRuntime.Channel, channel, method);
    }

    public static bool Allows(string appChannel, string channel, string method)
    {
        // The steam app channel only allows steam with steam_wallet. The official channel only
        // allows official with wechat_pay or alipay, and any other app channel allows nothing.
        if (appChannel == "steam")
        {
            return channel == "steam" && method == "steam_wallet";
        }
        return appChannel == "official" && channel == "official" &&
            (method == "wechat_pay" || method == "alipay");
    }

    public static bool Allows(CreditsPaymentOption option)
    {
        return option != null && Allows(option.channel, option.method);
    }

    public static bool HasAvailableMethod(CreditsProduct product)
    {
        // A product with no options, or only null or disallowed options, has no available method.
        return product != null && Array.Exists(product.paymentOptions ?? Array.Empty<CreditsPaymentOption>(), Allows);
    }
}

[Serializable] public class CreditsBillingPolicy { public string status; public string version; public string disclosureUrl; }
[Serializable] public class CreditsSignupGrant { public bool enabled; }
/// <summary>
/// Array fields start empty when the JSON leaves them out, but an explicit JSON null still replaces
/// them, so readers such as CreditsPaymentPolicy and BreakdownPoints guard with ??.
/// </summary>
[Serializable] public class CreditsCatalog { public string catalogVersion; public string serverTime; public CreditsBillingPolicy billingPolicy; public CreditsSignupGrant signupGrant; public CreditsProduct[] products = Array.Empty<CreditsProduct>(); }
[Serializable] public class CreditsProduct
{
    public string productId, kind, displayName, tierId, currency, discountLabel, displayNameId, discountLabelId;
    public int? tierRank, periodCount, periodDays;
    public bool isAnnual, purchasable;
    public long amountCents; public long? originalAmountCents;
    public string pointsPerPeriod, permanentPoints, disabledReasonCode;
    public CreditsPaymentOption[] paymentOptions = Array.Empty<CreditsPaymentOption>();
}
/// <summary>
/// The breakdown groups are what BreakdownPoints spreads rounding over, grouped by sourceType.
/// </summary>
[Serializable] public class CreditsWallet : CreditsVersioned { public string nextRefreshAt, totalPoints, availablePoints, reservedPoints; public CreditsMembershipProgress membershipProgress; public CreditsGroup[] breakdown = Array.Empty<CreditsGroup>(); }
[Serializable] public class CreditsMembershipProgress { public string periodId, quotaPoints, remainingPoints, availablePoints, reservedPoints, expiresAt; public decimal? percent; }
[Serializable] public class CreditsGroup { public string groupId, sourceType, label, periodId, remainingPoints, availablePoints, reservedPoints, expiresAt; }
/// <summary>
/// IsMembershipDowngrade reads currentPeriod's tierId and time range to decide whether a membership
/// is active.
/// </summary>
[Serializable] public class CreditsSubscription : CreditsVersioned { public string nextRefreshAt, endsAt, activeOrderId; public CreditsPeriod currentPeriod; public CreditsStage[] stages = Array.Empty<CreditsStage>(); }
[Serializable] public class CreditsPeriod { public string periodId, tierId, displayName, displayNameId, startsAt, endsAt, pointsPerPeriod, pointsExpiresAt, grantStatus; }
[Serializable] public class CreditsStage { public string stageId, tierId, displayName, displayNameId, status, startsAt, endsAt; public int periodCount; }
[Serializable] public class CreditsQuote
{
    public string quoteId, expiresAt, serverTime, catalogVersion, productId, channel, method, currency;
    public string immediateGrantPoints, carriedPointsEstimate, resultingPointsEstimate, effectiveAtBasis, estimatedCurrentPeriodEndsAt;
    public long subscriptionVersion, targetAmountCents, creditAmountCents, payableAmountCents;
    public CreditsQuoteChange[] changes = Array.Empty<CreditsQuoteChange>();
    public string[] warnings = Array.Empty<string>();
}
[Serializable] public class CreditsQuoteChange
{
    public string operation, periodId, fromTierId, toTierId, pointsPerPeriod, immediateGrantPoints;
    public int periodCount;
    public long targetAmountCents, creditAmountCents, payableAmountCents;
}
[Serializable] public class CreditsOrderSummary
{
    public string orderId, productName, productNameId, currency, method, status, createdAt;
    public long amountCents;
}
/// <summary>
/// Has version and serverTime fields of its own instead of extending CreditsVersioned, and
/// CreditsModel.Apply compares them the same way.
/// </summary>
[Serializable] public class CreditsOrder : CreditsOrderSummary
{
    public long version; public string productId, channel, paidAt, fulfilledAt, expiresAt, serverTime;
    public CreditsPaymentAction action; public bool canCancel;
    public bool? cancelPending, verificationPending, releasePending, paymentExitAllowed;
    public int? pollAfterSeconds; public long? creditsVersion; public long? subscriptionVersion;
}
[Serializable] public class CreditsPaymentAction
{
    public string type, payload;
    /// <summary>
    /// JsonIgnore keeps these computed properties out of serialized JSON.
    /// </summary>
    [JsonIgnore] public bool IsBrowserAction { get { return type == "browser_url" || type == "iframe_url" || type == "redirect_url"; } }
    [JsonIgnore] public bool HasValidBrowserUrl
    {
        get
        {
            Uri uri;
            // Only absolute http or https URLs in a browser-type action pass.
            return IsBrowserAction && Uri.TryCreate(payload, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }
    }
}
[Serializable] public class CreditsSteamAction { public uint appId; public string providerOrderId; }
[Serializable] public class CreditsOrderPage { public CreditsOrderSummary[] items = Array.Empty<CreditsOrderSummary>(); public string nextCursor, serverTime; }

/// <summary>
/// A quote request is for one unit unless quantity is set.
/// </summary>
[Serializable] public class CreditsQuoteRequest { public string productId, channel, method; public int quantity = 1; }
[Serializable] public class CreditsCreateOrderRequest
{
    public string quoteId, clientRequestId;
    /// <summary>
    /// With extra null, the field is left out of the JSON rather than sent as null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public CreditsCreateOrderExtra extra;
}
[Serializable] public class CreditsCreateOrderExtra { public string steamId; }
[Serializable] public class CreditsCancelRequest { public string clientRequestId; }
[Serializable] public class CreditsAuthorizeRequest { public string clientRequestId, providerOrderId; public bool authorized; }

public sealed class CreditsError
{
    public int code;
    public string errorCode, message, requestId, activeOrderId;
    public int? retryAfterSeconds;
    /// <summary>
    /// Code 0 means no HTTP response, and this also covers 5xx and unusable success bodies: cases
    /// where the server outcome is unknown.
    /// </summary>
    public bool IsUncertain { get { return code == 0 || code >= 500 || errorCode == "INVALID_RESPONSE"; } }
    /// <summary>
    /// True for uncertain outcomes, 429 and STEAM_CLIENT_NOT_READY.
    /// </summary>
    public bool KeepCreateRequest { get { return IsUncertain || code == 429 || errorCode == "STEAM_CLIENT_NOT_READY"; } }
    public bool NeedsNewQuote { get { return errorCode == "QUOTE_EXPIRED" || errorCode == "QUOTE_STALE"; } }

    public override string ToString()
    {
        switch (errorCode)
        {
            case "PURCHASE_RELEASE_PENDING": return LanKit.GetLan("payment.releasePending", "订单处理中，请稍后重试");
            case "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED": return LanKit.GetLan("payment.downgradeBlocked", "不能购买低于当前等级的会员");
            case "MEMBER_ORDER_IN_PROGRESS": return LanKit.GetLan("payment.memberOrderPending", "已有会员订单正在处理，请查看待处理订单");
            case "QUOTE_EXPIRED": case "QUOTE_STALE": return LanKit.GetLan("payment.quoteStale", "报价已失效，请重新查看报价后确认");
            case "UPGRADE_COMBINATION_UNSUPPORTED": return LanKit.GetLan("payment.upgradeUnsupported", "此升级组合暂不支持");
            case "PAYMENT_METHOD_UNAVAILABLE": return LanKit.GetLan("payment.methodRefresh", "支付方式不可用，请刷新商品");
            case "POINTS_INSUFFICIENT": return LanKit.GetLan("payment.pointsInsufficient", "积分不足，请充值后重试");
            case "UNAUTHENTICATED": return LanKit.GetLan("auth.expiredShort", "登录已失效，请重新登录");
            case "RATE_LIMITED": return LanKit.GetLan("payment.rateLimited", "请求较频繁，请稍后重试");
            case "ORDER_NOT_CANCELLABLE": return LanKit.GetLan("payment.orderChanged", "订单状态已变化，请刷新查看");
            case "BILLING_UNAVAILABLE":
            case "PAYMENT_UNAVAILABLE": return LanKit.GetLan("payment.serviceUnavailable", "服务暂不可用，请稍后重试");
            // Unlisted codes show the server's message, or a generic retry text when that message
            // is blank.
            default: return string.IsNullOrWhiteSpace(message) ? LanKit.GetLan("common.requestRetry", "请求失败，请重试") : message;
        }
    }
}
