using System;
using System.Linq;
using QFramework;
using Xunit;

namespace Tests.Credits
{
    public class CreditsTests
    {
        static CreditsSystem Credits => ProgramRun.App.GetSystem<CreditsSystem>();
        static CreditsModel Model => ProgramRun.App.GetModel<CreditsModel>();

        // Signs in and loads the catalog, balance and membership as the recharge page does when it opens.
        static ProgramRun SignIn(string phone)
        {
            var run = ProgramRun.Start();
            run.SignInByPhone(phone);
            // Observing after the chat socket is up, so the reads that its connection starts are not still on the way.
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected, 15), run.Log);
            Credits.Observe(true);
            Credits.RefreshAll();
            Assert.True(run.RunUntil(() => Model.Catalog != null && Model.Wallet != null && Model.Subscription != null), run.Log);
            return run;
        }

        // Quote and order through CreditsSystem as the payment popup does; the order comes back unpaid.
        static CreditsOrder Order(ProgramRun run, string productId, string method)
        {
            var product = Model.Catalog.products.Single(p => p.productId == productId);
            CreditsOrder order = null;
            CreditsError error = null;
            Credits.Quote(product, product.paymentOptions.Single(o => o.method == method),
                quote => ProgramRun.App.SendCommand(new CreateCreditsOrderCommand(quote, o => order = o, e => error = e)), e => error = e);
            Assert.True(run.RunUntil(() => order != null || error != null), run.Log);
            Assert.True(order != null, error?.code + " " + error?.errorCode + " " + error);
            Assert.Equal("pending_payment", order.status);
            return order;
        }

        static void Pay(ProgramRun run, CreditsOrder order) =>
            Assert.Equal(200, (int)run.Server("POST", "/__test/orders/" + order.orderId + "/paid")["code"]);

        static CreditsError QuoteError(ProgramRun run, string productId)
        {
            var product = Model.Catalog.products.Single(p => p.productId == productId);
            CreditsError error = null;
            Credits.Quote(product, product.paymentOptions[0], _ => { }, e => error = e);
            Assert.True(run.RunUntil(() => error != null), run.Log);
            return error;
        }

        // A socket message from the server stand-in to the signed-in account.
        static void Push(ProgramRun run, string phone, string type, object data) =>
            Assert.Equal(1, (int)run.Server("POST", "/__test/push?account=" + phone, new { type, data })["data"]["sockets"]);

        [Fact]
        public void CatalogBalanceAndMembershipLoad()
        {
            using var run = SignIn("13800138101");
            Assert.Equal(5, Model.Catalog.products.Length);
            Assert.All(Model.Catalog.products, p => Assert.True(CreditsPaymentPolicy.HasAvailableMethod(p)));
            Assert.Equal("100", CreditsDisplay.TotalPoints(Model.Wallet));
            Assert.Null(Model.Subscription.currentPeriod);
        }

        [Fact]
        public void BoughtPointsArriveOnlyOnceTheOrderIsPaid()
        {
            using var run = SignIn("13800138102");
            var order = Order(run, "points_500", "wechat_pay");
            Assert.Equal("qr_code", order.action.type);
            Assert.NotNull(PaymentQrCodeGenerator.CreateSprite(QFramework.Example.UIPopUpOfficialPayment.ResolveCreditsQrPayload(order.action)));

            // The order is polled while unpaid and stays unpaid.
            int updates = 0;
            using (var polled = new Registration(ProgramRun.App.RegisterEvent<CreditsOrderUpdatedEvent>(e => { if (e.Order.orderId == order.orderId) updates++; })))
                Assert.True(run.RunUntil(() => updates > 0, 10), run.Log);
            Assert.Equal("pending_payment", Model.Orders[order.orderId].status);
            Assert.Equal("100", CreditsDisplay.TotalPoints(Model.Wallet));

            Pay(run, order);
            Assert.True(run.RunUntil(() => Model.Orders[order.orderId].status == "completed" && CreditsDisplay.TotalPoints(Model.Wallet) == "600"), run.Log);
        }

        [Fact]
        public void CancelledOrderEndsAndMayBeBoughtAgain()
        {
            using var run = SignIn("13800138103");
            var order = Order(run, "points_500", "alipay");
            CreditsOrder cancelled = null;
            ProgramRun.App.SendCommand(new CancelCreditsOrderCommand(order.orderId, o => cancelled = o, null));
            Assert.True(run.RunUntil(() => cancelled != null), run.Log);
            Assert.Equal("cancelled", cancelled.status);
            Assert.True(CreditsOrderState.CanRepurchase(cancelled));
        }

        [Fact]
        public void HistoryLoadsMoreAfterTheFirstPage()
        {
            using var run = SignIn("13800138104");
            for (int i = 0; i < 21; i++) Order(run, "points_500", i % 2 == 0 ? "alipay" : "wechat_pay");
            CreditsOrderPage first = null, second = null;
            Credits.History(null, page => first = page, null);
            Assert.True(run.RunUntil(() => first != null), run.Log);
            Credits.History(first.nextCursor, page => second = page, null);
            Assert.True(run.RunUntil(() => second != null), run.Log);
            Assert.Equal(20, first.items.Length);
            Assert.Single(second.items);
            Assert.Null(second.nextCursor);
            Assert.Empty(first.items.Select(o => o.orderId).Intersect(second.items.Select(o => o.orderId)));
        }

        [Fact]
        public void MembershipOrdersOneAtATimeAndNeverDowngrade()
        {
            using var run = SignIn("13800138105");
            var pro = Order(run, "member_pro_month", "alipay");
            var inProgress = QuoteError(run, "member_basic_month");
            Assert.Equal("MEMBER_ORDER_IN_PROGRESS", inProgress.errorCode);
            Assert.Equal(pro.orderId, inProgress.activeOrderId);

            Pay(run, pro);
            Assert.True(run.RunUntil(() => Model.Subscription.currentPeriod?.tierId == "pro"
                && Model.Catalog.products.Single(p => p.productId == "member_basic_month").disabledReasonCode != null), run.Log);
            Assert.Equal("MEMBERSHIP_DOWNGRADE_NOT_ALLOWED", QuoteError(run, "member_basic_month").errorCode);
        }

        [Fact]
        public void BillingErrorAndBudgetNoticeReachTheirListeners()
        {
            const string phone = "13800138106";
            using var run = SignIn(phone);
            CreditsBudgetNoticeEvent? notice = null;
            CreditsBillingErrorEvent? billing = null;
            int walletReads = 0;
            using var a = new Registration(ProgramRun.App.RegisterEvent<CreditsBudgetNoticeEvent>(e => notice = e));
            using var b = new Registration(ProgramRun.App.RegisterEvent<CreditsBillingErrorEvent>(e => billing = e));
            using var c = new Registration(ProgramRun.App.RegisterEvent<CreditsUpdatedEvent>(e => { if (e.Resource == "credits") walletReads++; }));
            Push(run, phone, "billing.budget_notice", new { requestId = "req_1", noticeCode = "OUTPUT_BUDGET_REDUCED", message = "积分偏低", maxOutputTokens = 256 });
            Push(run, phone, "billing.error", new { errorCode = "POINTS_INSUFFICIENT" });
            // An insufficient-points error also makes CreditsSystem read the balance again.
            Assert.True(run.RunUntil(() => notice != null && billing != null && walletReads > 0), run.Log);
            Assert.Equal(("OUTPUT_BUDGET_REDUCED", "积分偏低", 256), (notice.Value.NoticeCode, notice.Value.Message, notice.Value.MaxOutputTokens));
            Assert.Equal("POINTS_INSUFFICIENT", billing.Value.ErrorCode);
        }

        [Fact]
        public void WalletStaminaMonthlyCardAndBenefitsFollowBootstrapAndPushes()
        {
            const string phone = "13800138107";
            using var run = SignIn(phone);
            var wallet = ProgramRun.App.GetSystem<WalletSystem>();
            var energy = ProgramRun.App.GetSystem<EnergySystem>();
            var monthly = ProgramRun.App.GetModel<MonthlyCardModel>();
            var benefits = ProgramRun.App.GetSystem<BenefitSystem>();
            Assert.True(run.RunUntil(() => wallet.GetAmount("gold") == 500 && energy.GetEnergyValue() == 60f), run.Log);
            Assert.False(monthly.Active);
            Assert.Empty(benefits.GetActiveBenefitsSnapshot());

            Push(run, phone, "asset.wallet_changed", new { seq = 2, balances = new[] { new { currencyType = "gold", amount = 800 } } });
            Push(run, phone, "asset.stamina_changed", new
            {
                seq = 2, reason = "chat",
                stamina = new { naturalBalance = 45, monthlyBalance = 0, paidBalance = 0, totalBalance = 45, totalBalanceCap = 999, version = 2, paidSpendEnabled = false, lowStamina = false }
            });
            Push(run, phone, "asset.monthly_card_changed", new
            {
                seq = 1, reason = "purchase",
                monthlyCard = new { active = true, claimableToday = true, claimedToday = false, remainingDays = 30, planId = "card", displayName = "Card", dailyStamina = 20, dailyGold = 10 }
            });
            Pay(run, Order(run, "member_basic_month", "wechat_pay"));
            Assert.True(run.RunUntil(() => wallet.GetAmount("gold") == 800 && energy.GetEnergyValue() == 45f && monthly.Active
                && benefits.HasActiveBenefit("membership_basic")), run.Log);
        }

        sealed class Registration : IDisposable
        {
            readonly IUnRegister mRegistration;
            public Registration(IUnRegister registration) { mRegistration = registration; }
            public void Dispose() => mRegistration.UnRegister();
        }
    }
}
