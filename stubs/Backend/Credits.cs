// Plain stand-in of the program's server: credits (catalog, balance, subscription), quotes and orders. Orders are created
// unpaid with an action URL pointing at the stand-in and stay unpaid unless a test marks them paid; they can be cancelled
// and expire. Paid orders credit the balance or start the membership and push asset.credits_changed and
// payment.order_changed (a membership also asset.subscription_changed and asset.benefit_changed) on the chat socket.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Credits
    {
        const string CatalogVersion = "standin-catalog-1";

        public static bool MembershipActive(Account user) =>
            user.State.MembershipEndsAt.HasValue && user.State.MembershipEndsAt.Value > Time.Now;

        // The benefits a running membership gives (bootstrap activeBenefits, asset.benefit_changed).
        public static JArray ActiveBenefits(Account user) => !MembershipActive(user) ? new JArray() : new JArray(new JObject
        {
            ["benefitType"] = "membership_" + user.State.MembershipTierId,
            ["expiresAt"] = Time.Iso(user.State.MembershipEndsAt.Value),
            ["sourceId"] = user.State.MembershipProductId
        });

        static IResult Error(int status, string errorCode, string message, JObject extra = null)
        {
            var data = extra ?? new JObject();
            data["errorCode"] = errorCode;
            return Reply.Fail(status, status, message, data);
        }

        static string Points(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/payment/v2/catalog", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var currentRank = MembershipActive(user) ? Catalog.Products.First(p => p.Id == user.State.MembershipProductId).TierRank : null;
                return Reply.Ok(new JObject
                {
                    ["catalogVersion"] = CatalogVersion,
                    ["serverTime"] = Time.Iso(Time.Now),
                    ["billingPolicy"] = new JObject { ["status"] = "active", ["version"] = "1", ["disclosureUrl"] = Req.BaseUrl(ctx) + "/pay/policy" },
                    ["signupGrant"] = new JObject { ["enabled"] = true },
                    ["products"] = new JArray(Catalog.Products.Select(p =>
                    {
                        bool downgrade = p.Kind == "membership" && currentRank.HasValue && p.TierRank < currentRank;
                        return new JObject
                        {
                            ["productId"] = p.Id, ["kind"] = p.Kind, ["displayName"] = Game.L(user, p.NameId), ["displayNameId"] = p.NameId,
                            ["tierId"] = p.TierId, ["tierRank"] = p.TierRank, ["currency"] = "CNY",
                            ["amountCents"] = p.AmountCents, ["originalAmountCents"] = p.OriginalAmountCents,
                            ["periodCount"] = p.PeriodCount, ["periodDays"] = p.PeriodDays, ["isAnnual"] = p.IsAnnual,
                            ["purchasable"] = !downgrade,
                            ["pointsPerPeriod"] = p.Kind == "membership" ? p.Points.ToString(CultureInfo.InvariantCulture) : null,
                            ["permanentPoints"] = p.Kind == "permanent_points" ? p.Points.ToString(CultureInfo.InvariantCulture) : null,
                            ["disabledReasonCode"] = downgrade ? "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED" : null,
                            ["paymentOptions"] = new JArray(
                                new JObject { ["channel"] = "official", ["method"] = "wechat_pay" },
                                new JObject { ["channel"] = "official", ["method"] = "alipay" })
                        };
                    }))
                });
            }));

            app.MapGet("/game/credits", (HttpContext ctx) => Auth.WithUser(store, ctx, user => Reply.Ok(Wallet(user))));
            app.MapGet("/game/subscription", (HttpContext ctx) => Auth.WithUser(store, ctx, user => Reply.Ok(Subscription(store, user))));

            app.MapPost("/payment/v2/quotes", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var product = Catalog.FindProduct(Req.Str(body, "productId"));
                    if (product == null) return Error(404, "PRODUCT_NOT_FOUND", "商品不存在");
                    string channel = Req.Str(body, "channel"), method = Req.Str(body, "method");
                    if (channel != "official" || (method != "wechat_pay" && method != "alipay"))
                        return Error(400, "PAYMENT_METHOD_UNAVAILABLE", "支付方式不可用");
                    if (product.Kind == "membership")
                    {
                        var pending = PendingMembershipOrder(store, user);
                        if (pending != null) return Error(409, "MEMBER_ORDER_IN_PROGRESS", "已有会员订单正在处理", new JObject { ["activeOrderId"] = pending.Id });
                        if (MembershipActive(user) && product.TierRank < Catalog.FindProduct(user.State.MembershipProductId).TierRank)
                            return Error(409, "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED", "不能购买低于当前等级的会员");
                    }
                    var now = Time.Now;
                    var quote = new Quote { Id = Ids.New("quote_"), Account = user, ProductId = product.Id, Channel = channel, Method = method, ExpiresAt = now.AddMinutes(10) };
                    store.Quotes[quote.Id] = quote;
                    bool member = product.Kind == "membership";
                    var periodEnd = member ? PeriodEnd(user, product, now) : (DateTimeOffset?)null;
                    return Reply.Ok(new JObject
                    {
                        ["quoteId"] = quote.Id, ["expiresAt"] = Time.Iso(quote.ExpiresAt), ["serverTime"] = Time.Iso(now),
                        ["catalogVersion"] = CatalogVersion, ["productId"] = product.Id, ["channel"] = channel, ["method"] = method,
                        ["currency"] = "CNY",
                        ["immediateGrantPoints"] = Points(product.Points), ["carriedPointsEstimate"] = "0",
                        ["resultingPointsEstimate"] = Points(Available(user) + product.Points),
                        ["effectiveAtBasis"] = "payment_time",
                        ["estimatedCurrentPeriodEndsAt"] = periodEnd.HasValue ? Time.Iso(periodEnd.Value) : null,
                        ["subscriptionVersion"] = user.State.SubscriptionVersion,
                        ["targetAmountCents"] = product.AmountCents, ["creditAmountCents"] = 0, ["payableAmountCents"] = product.AmountCents,
                        ["changes"] = new JArray(member ? new[] { new JObject
                        {
                            ["operation"] = MembershipActive(user) ? "extend" : "start", ["periodId"] = "period_" + product.Id,
                            ["fromTierId"] = MembershipActive(user) ? user.State.MembershipTierId : null, ["toTierId"] = product.TierId,
                            ["pointsPerPeriod"] = Points(product.Points), ["immediateGrantPoints"] = Points(product.Points),
                            ["periodCount"] = product.PeriodCount ?? 1, ["targetAmountCents"] = product.AmountCents,
                            ["creditAmountCents"] = 0, ["payableAmountCents"] = product.AmountCents
                        } } : Array.Empty<JObject>()),
                        ["warnings"] = new JArray()
                    });
                });
            });

            app.MapPost("/payment/v2/orders", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string requestId = Req.Str(body, "clientRequestId");
                    if (string.IsNullOrEmpty(requestId)) return Error(400, "INVALID_ARGUMENT", "缺少 clientRequestId");
                    var existing = store.Orders.Values.FirstOrDefault(o => o.Account == user && o.ClientRequestId == requestId);
                    if (existing != null) return Reply.Ok(OrderJson(store, existing, Req.BaseUrl(ctx)));
                    if (!store.Quotes.TryGetValue(Req.Str(body, "quoteId") ?? "", out var quote) || quote.Account != user)
                        return Error(409, "QUOTE_STALE", "报价已失效");
                    if (quote.ExpiresAt <= Time.Now) return Error(409, "QUOTE_EXPIRED", "报价已过期");
                    var product = Catalog.FindProduct(quote.ProductId);
                    if (product.Kind == "membership" && PendingMembershipOrder(store, user) is Order pending)
                        return Error(409, "MEMBER_ORDER_IN_PROGRESS", "已有会员订单正在处理", new JObject { ["activeOrderId"] = pending.Id });
                    var now = Time.Now;
                    var order = new Order
                    {
                        Id = Ids.New("ord_"), Account = user, ProductId = product.Id, Channel = quote.Channel, Method = quote.Method,
                        Status = "pending_payment", ClientRequestId = requestId, CreatedAt = now,
                        ExpiresAt = now.AddSeconds(store.Options.OrderLifetimeSeconds)
                    };
                    store.Orders[order.Id] = order;
                    store.Quotes.Remove(quote.Id);
                    Store.Log("order " + order.Id + " created for " + user.Id + " (" + product.Id + ", " + order.Method + "), unpaid");
                    if (product.Kind == "membership") Changed(store, user, "asset.subscription_changed", user.Id, ++user.State.SubscriptionVersion);
                    return Reply.Ok(OrderJson(store, order, Req.BaseUrl(ctx)));
                });
            });

            app.MapGet("/payment/v2/orders", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                int limit = int.TryParse(ctx.Request.Query["limit"], out int l) ? Math.Clamp(l, 1, 100) : 20;
                int offset = 0;
                string cursor = ctx.Request.Query["cursor"].ToString();
                if (!string.IsNullOrEmpty(cursor) && (!int.TryParse(cursor, out offset) || offset < 0)) return Error(400, "INVALID_CURSOR", "cursor 无效");
                var all = store.Orders.Values.Where(o => o.Account == user).OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id).ToList();
                foreach (var o in all) Expire(store, o);
                var page = all.Skip(offset).Take(limit).ToList();
                return Reply.Ok(new JObject
                {
                    ["items"] = new JArray(page.Select(o => Summary(user, o))),
                    ["nextCursor"] = offset + page.Count < all.Count ? (offset + page.Count).ToString(CultureInfo.InvariantCulture) : null,
                    ["serverTime"] = Time.Iso(Time.Now)
                });
            }));

            app.MapGet("/payment/v2/orders/{id}", (HttpContext ctx, string id) => Auth.WithUser(store, ctx, user =>
            {
                if (!store.Orders.TryGetValue(id, out var order) || order.Account != user) return Error(404, "ORDER_NOT_FOUND", "订单不存在");
                Expire(store, order);
                return Reply.Ok(OrderJson(store, order, Req.BaseUrl(ctx)));
            }));

            app.MapPost("/payment/v2/orders/{id}/cancel", async (HttpContext ctx, string id) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (!store.Orders.TryGetValue(id, out var order) || order.Account != user) return Error(404, "ORDER_NOT_FOUND", "订单不存在");
                    Expire(store, order);
                    string requestId = Req.Str(body, "clientRequestId");
                    if (order.Status == "cancelled" && order.CancelRequestId == requestId) return Reply.Ok(OrderJson(store, order, Req.BaseUrl(ctx)));
                    if (order.Status != "pending_payment") return Error(409, "ORDER_NOT_CANCELLABLE", "订单状态已变化");
                    order.Status = "cancelled";
                    order.CancelRequestId = requestId;
                    order.Version++;
                    Store.Log("order " + order.Id + " cancelled");
                    Changed(store, user, "payment.order_changed", order.Id, order.Version);
                    if (Catalog.FindProduct(order.ProductId).Kind == "membership") Changed(store, user, "asset.subscription_changed", user.Id, ++user.State.SubscriptionVersion);
                    return Reply.Ok(OrderJson(store, order, Req.BaseUrl(ctx)));
                });
            });
        }

        // Called by the test-only endpoint: the order is paid, the purchase is fulfilled.
        public static string MarkPaid(Store store, Order order)
        {
            Expire(store, order);
            if (order.Status != "pending_payment") return "order is " + order.Status;
            var user = order.Account;
            var product = Catalog.FindProduct(order.ProductId);
            var now = Time.Now;
            order.PaidAt = now;
            order.FulfilledAt = now;
            order.Status = "completed";
            order.Version++;
            if (product.Kind == "membership")
            {
                var end = PeriodEnd(user, product, now);
                if (!MembershipActive(user)) user.State.MembershipStartsAt = now;
                user.State.MembershipEndsAt = end;
                user.State.MembershipTierId = product.TierId;
                user.State.MembershipProductId = product.Id;
                user.State.Credits.RemoveAll(g => g.SourceType == "membership");
                user.State.Credits.Add(new CreditsGroup
                {
                    GroupId = "grp_" + order.Id, SourceType = "membership", Label = Game.L(user, product.NameId),
                    PeriodId = "period_" + order.Id, Remaining = product.Points, ExpiresAt = now.AddDays(product.PeriodDays ?? 30)
                });
                order.SubscriptionVersion = ++user.State.SubscriptionVersion;
            }
            else
                user.State.Credits.Add(new CreditsGroup { GroupId = "grp_" + order.Id, SourceType = "recharge", Label = Game.L(user, product.NameId), Remaining = product.Points });
            order.CreditsVersion = ++user.State.CreditsVersion;
            Store.Log("order " + order.Id + " paid; " + product.Points + " points credited to " + user.Id);
            Changed(store, user, "asset.credits_changed", user.Id, user.State.CreditsVersion);
            if (order.SubscriptionVersion.HasValue)
            {
                Changed(store, user, "asset.subscription_changed", user.Id, order.SubscriptionVersion.Value);
                store.Hub.Push(user, "asset.benefit_changed", new JObject
                {
                    ["seq"] = order.SubscriptionVersion.Value, ["reason"] = "membership_purchased",
                    ["activeBenefits"] = ActiveBenefits(user), ["changedAt"] = Time.Iso(now)
                });
            }
            Changed(store, user, "payment.order_changed", order.Id, order.Version);
            return null;
        }

        // Unpaid orders past their time close.
        public static void Expire(Store store, Order order)
        {
            if (order.Status != "pending_payment" || order.ExpiresAt > Time.Now) return;
            order.Status = "closed";
            order.Version++;
            Store.Log("order " + order.Id + " closed (expired)");
            Changed(store, order.Account, "payment.order_changed", order.Id, order.Version);
        }

        public static void Tick(Store store)
        {
            foreach (var order in store.Orders.Values.ToList()) Expire(store, order);
        }

        static void Changed(Store store, Account user, string type, string resourceId, long version) =>
            store.Hub.Push(user, type, new JObject { ["resourceId"] = resourceId, ["version"] = version });

        static Order PendingMembershipOrder(Store store, Account user)
        {
            foreach (var o in store.Orders.Values.Where(o => o.Account == user).ToList()) Expire(store, o);
            return store.Orders.Values.FirstOrDefault(o => o.Account == user && o.Status == "pending_payment"
                && Catalog.FindProduct(o.ProductId).Kind == "membership");
        }

        static DateTimeOffset PeriodEnd(Account user, ProductDef product, DateTimeOffset now)
        {
            var from = MembershipActive(user) && user.State.MembershipTierId == product.TierId ? user.State.MembershipEndsAt.Value : now;
            return from.AddDays((product.PeriodDays ?? 30) * (product.PeriodCount ?? 1));
        }

        static decimal Available(Account user) =>
            user.State.Credits.Where(g => !g.ExpiresAt.HasValue || g.ExpiresAt > Time.Now).Sum(g => g.Remaining);

        static JObject Wallet(Account user)
        {
            var now = Time.Now;
            var live = user.State.Credits.Where(g => !g.ExpiresAt.HasValue || g.ExpiresAt > now).ToList();
            var member = live.FirstOrDefault(g => g.SourceType == "membership");
            decimal total = live.Sum(g => g.Remaining);
            JToken progress = JValue.CreateNull();
            if (member != null)
            {
                decimal quota = Catalog.FindProduct(user.State.MembershipProductId)?.Points ?? member.Remaining;
                progress = new JObject
                {
                    ["periodId"] = member.PeriodId, ["quotaPoints"] = Points(quota), ["remainingPoints"] = Points(member.Remaining),
                    ["availablePoints"] = Points(member.Remaining), ["reservedPoints"] = "0",
                    ["expiresAt"] = Time.Iso(member.ExpiresAt.Value), ["percent"] = quota == 0 ? 0 : Math.Round(member.Remaining * 100 / quota, 2)
                };
            }
            return new JObject
            {
                ["version"] = user.State.CreditsVersion,
                ["serverTime"] = Time.Iso(now),
                ["nextRefreshAt"] = Time.Iso(new DateTimeOffset(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero)),
                ["totalPoints"] = Points(total),
                ["availablePoints"] = Points(total),
                ["reservedPoints"] = "0",
                ["membershipProgress"] = progress,
                ["breakdown"] = new JArray(live.Select(g => new JObject
                {
                    ["groupId"] = g.GroupId, ["sourceType"] = g.SourceType, ["label"] = g.Label, ["periodId"] = g.PeriodId,
                    ["remainingPoints"] = Points(g.Remaining), ["availablePoints"] = Points(g.Remaining), ["reservedPoints"] = "0",
                    ["expiresAt"] = g.ExpiresAt.HasValue ? Time.Iso(g.ExpiresAt.Value) : null
                }))
            };
        }

        static JObject Subscription(Store store, Account user)
        {
            var now = Time.Now;
            bool active = MembershipActive(user);
            var product = active ? Catalog.FindProduct(user.State.MembershipProductId) : null;
            return new JObject
            {
                ["version"] = user.State.SubscriptionVersion,
                ["serverTime"] = Time.Iso(now),
                ["nextRefreshAt"] = Time.Iso(active ? user.State.MembershipEndsAt.Value : new DateTimeOffset(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero)),
                ["endsAt"] = active ? Time.Iso(user.State.MembershipEndsAt.Value) : null,
                ["activeOrderId"] = PendingMembershipOrder(store, user)?.Id,
                ["currentPeriod"] = !active ? JValue.CreateNull() : new JObject
                {
                    ["periodId"] = user.State.Credits.FirstOrDefault(g => g.SourceType == "membership")?.PeriodId,
                    ["tierId"] = product.TierId, ["displayName"] = Game.L(user, product.NameId), ["displayNameId"] = product.NameId,
                    ["startsAt"] = Time.Iso(user.State.MembershipStartsAt.Value), ["endsAt"] = Time.Iso(user.State.MembershipEndsAt.Value),
                    ["pointsPerPeriod"] = Points(product.Points),
                    ["pointsExpiresAt"] = Time.Iso(user.State.MembershipStartsAt.Value.AddDays(product.PeriodDays ?? 30)),
                    ["grantStatus"] = "granted"
                },
                ["stages"] = !active ? new JArray() : new JArray(new JObject
                {
                    ["stageId"] = "stage_" + product.Id, ["tierId"] = product.TierId, ["displayName"] = Game.L(user, product.NameId),
                    ["displayNameId"] = product.NameId, ["status"] = "active", ["startsAt"] = Time.Iso(user.State.MembershipStartsAt.Value),
                    ["endsAt"] = Time.Iso(user.State.MembershipEndsAt.Value), ["periodCount"] = product.PeriodCount ?? 1
                })
            };
        }

        static JObject Summary(Account user, Order o)
        {
            var product = Catalog.FindProduct(o.ProductId);
            return new JObject
            {
                ["orderId"] = o.Id, ["productName"] = Game.L(user, product.NameId), ["productNameId"] = product.NameId,
                ["currency"] = "CNY", ["method"] = o.Method, ["status"] = o.Status, ["createdAt"] = Time.Iso(o.CreatedAt),
                ["amountCents"] = product.AmountCents
            };
        }

        static JObject OrderJson(Store store, Order o, string baseUrl)
        {
            var json = Summary(o.Account, o);
            bool pending = o.Status == "pending_payment";
            json["version"] = o.Version;
            json["productId"] = o.ProductId;
            json["channel"] = o.Channel;
            json["paidAt"] = o.PaidAt.HasValue ? Time.Iso(o.PaidAt.Value) : null;
            json["fulfilledAt"] = o.FulfilledAt.HasValue ? Time.Iso(o.FulfilledAt.Value) : null;
            json["expiresAt"] = Time.Iso(o.ExpiresAt);
            json["serverTime"] = Time.Iso(Time.Now);
            json["action"] = pending
                ? new JObject { ["type"] = o.Method == "alipay" ? "browser_url" : "qr_code", ["payload"] = baseUrl + "/pay/" + o.Id }
                : new JObject { ["type"] = "none", ["payload"] = null };
            json["canCancel"] = pending;
            json["cancelPending"] = false;
            json["verificationPending"] = false;
            json["releasePending"] = false;
            json["paymentExitAllowed"] = false;
            json["pollAfterSeconds"] = pending ? 3 : (int?)null;
            json["creditsVersion"] = o.CreditsVersion;
            json["subscriptionVersion"] = o.SubscriptionVersion;
            return json;
        }
    }
}
