using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using QFramework.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Credits
{
    /// <summary>
    /// Credits flows for freshly signed-in accounts. Each test uses its own phone number, so
    /// orders, balance and membership never carry over between tests.
    /// </summary>
    public class CreditsTests
    {
        /// <summary>
        /// Both are resolved through ProgramRun.App on every use, so they always follow the run
        /// that is current.
        /// </summary>
        static CreditsSystem Credits => ProgramRun.App.GetSystem<CreditsSystem>();
        static CreditsModel Model => ProgramRun.App.GetModel<CreditsModel>();

        // Signs in and opens the Top Up tab, whose recharge page loads the catalog, balance and membership.
        static ProgramRun SignIn(string phone)
        {
            var run = ProgramRun.Start();
            run.SignInByPhone(phone);
            // Opening after the chat socket is up, so the reads that its connection starts are not still on the way.
            Assert.True(run.RunUntil(() => ProgramRun.App.GetSystem<AIChatSystem>().IsTextChatConnected, 15), run.Log);
            run.Tab(UIMainNewPanelType.Recharge);
            // Buy, Order and QuoteError look products up in Catalog, so all three reads must have
            // landed before any test goes on.
            Assert.True(run.RunUntil(() => Model.Catalog != null && Model.Wallet != null && Model.Subscription != null), run.Log);
            return run;
        }

        /// <summary>
        /// The page is looked up by the name string "mRechargePage", so a rename of that member
        /// breaks every test here.
        /// </summary>
        static UIMainNew_RechargePanel Page => UIKit.GetPanel<UIMainNew>().Field<UIMainNew_RechargePanel>("mRechargePage");

        // Buys on the recharge page: the product's tab, its card's buy button, then the method and Next on the payment
        // popup; the order comes back unpaid.
        static CreditsOrder Buy(ProgramRun run, string productId, string method)
        {
            var product = Model.Catalog.products.Single(p => p.productId == productId);
            // Points products sit on the points tab. Any other product goes to the annual tab when
            // isAnnual is set, and to the monthly tab otherwise.
            ProgramRun.Click(Page.Field<Button>(product.kind == "permanent_points" ? "mPointsTab" : product.isAnnual ? "mAnnualTab" : "mMonthlyTab"));
            var cards = Page.Field<List<UIRechargeCard>>("mCards");
            // Cards may fill in after the tab switch, so this waits for an active card showing the
            // product. The click below uses the same predicate.
            Assert.True(run.RunUntil(() => cards.Any(c => c.gameObject.activeSelf && c.ShowsProduct(productId))), run.Log);
            ProgramRun.Click(cards.First(c => c.gameObject.activeSelf && c.ShowsProduct(productId)).Field<Button>("mBuyButton"));
            var popup = UIKit.GetPanel<UIPopUpOfficialPayment>();
            ProgramRun.Click(method == "alipay" ? popup.BtnAlipay : popup.BtnWechat);
            ProgramRun.Click(popup.Field<Button>("mNextButton"));
            CreditsOrder order = null;
            // The assignment inside the predicate keeps the order once the popup holds it.
            Assert.True(run.RunUntil(() => (order = popup.Field<CreditsOrder>("mCreditsOrder")) != null), run.Log);
            Assert.Equal("pending_payment", order.status);
            return order;
        }

        // Quote and order through CreditsSystem as the payment popup does (for many orders, which the popup takes one
        // at a time); the order comes back unpaid.
        static CreditsOrder Order(ProgramRun run, string productId, string method)
        {
            var product = Model.Catalog.products.Single(p => p.productId == productId);
            CreditsOrder order = null;
            CreditsError error = null;
            // Single throws if the product has no option, or more than one, for the method. A
            // failed quote and a failed order both end in error.
            Credits.Quote(product, product.paymentOptions.Single(o => o.method == method),
                quote => ProgramRun.App.SendCommand(new CreateCreditsOrderCommand(quote, o => order = o, e => error = e)), e => error = e);
            Assert.True(run.RunUntil(() => order != null || error != null), run.Log);
            // On failure the message carries both codes, so a refused order shows why.
            Assert.True(order != null, error?.code + " " + error?.errorCode + " " + error);
            Assert.Equal("pending_payment", order.status);
            return order;
        }

        /// <summary>
        /// The test endpoint marks the order paid on the server, as a completed payment would.
        /// </summary>
        static void Pay(ProgramRun run, CreditsOrder order) =>
            Assert.Equal(200, (int)run.Server("POST", "/__test/orders/" + order.orderId + "/paid")["code"]);

        static CreditsError QuoteError(ProgramRun run, string productId)
        {
            var product = Model.Catalog.products.Single(p => p.productId == productId);
            CreditsError error = null;
            // Only the error path is awaited. A quote that succeeds calls the empty callback, and
            // RunUntil then times out.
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
            // A new account has five products, each with a usable payment method, a balance of 100
            // and no membership period.
            Assert.Equal(5, Model.Catalog.products.Length);
            Assert.All(Model.Catalog.products, p => Assert.True(CreditsPaymentPolicy.HasAvailableMethod(p)));
            Assert.Equal("100", CreditsDisplay.TotalPoints(Model.Wallet));
            Assert.Null(Model.Subscription.currentPeriod);
            // The page shows the balance and the first tab's cards; the VIP button opens the membership view with its sources.
            Assert.Contains("100", Page.Field<TMP_Text>("mNaturalEnergy").text);
            // The first tab shows the two monthly memberships, in this order, because sequence
            // equality checks order.
            Assert.Equal(new[] { "member_basic_month", "member_pro_month" }, Page.Field<List<UIRechargeCard>>("mCards")
                .Where(c => c.gameObject.activeSelf).Select(c => Model.Catalog.products.Single(p => c.ShowsProduct(p.productId)).productId));
            ProgramRun.Click(UIKit.GetPanel<UIMainNew>().BtnVip);
            var membership = Page.Field<CreditsMembershipView>("mMembershipView");
            Assert.True(run.RunUntil(() => membership.gameObject.activeInHierarchy), run.Log);
            Assert.Contains("100", membership.Field<TMP_Text[]>("mSourceAmounts").Select(t => t.text));
        }

        [Fact]
        public void BoughtPointsArriveOnlyOnceTheOrderIsPaid()
        {
            using var run = SignIn("13800138102");
            var order = Buy(run, "points_500", "wechat_pay");
            // WeChat Pay comes back as a QR code, and the popup shows the sprite it builds from
            // it.
            Assert.Equal("qr_code", order.action.type);
            var popup = UIKit.GetPanel<UIPopUpOfficialPayment>();
            Assert.True(popup.Field<Sprite>("mQrSprite") != null && popup.ImgQRCode.sprite == popup.Field<Sprite>("mQrSprite"));

            // The order is polled while unpaid and stays unpaid.
            int updates = 0;
            // The listener is removed when the using statement ends, so it only counts updates
            // during this wait. Updates for other orders are ignored.
            using (var polled = new Registration(ProgramRun.App.RegisterEvent<CreditsOrderUpdatedEvent>(e => { if (e.Order.orderId == order.orderId) updates++; })))
                Assert.True(run.RunUntil(() => updates > 0, 10), run.Log);
            Assert.Equal("pending_payment", Model.Orders[order.orderId].status);
            Assert.Equal("100", CreditsDisplay.TotalPoints(Model.Wallet));

            Pay(run, order);
            // 100 + 500 bought = 600, and it only arrives after the server marks the order paid.
            Assert.True(run.RunUntil(() => Model.Orders[order.orderId].status == "completed" && CreditsDisplay.TotalPoints(Model.Wallet) == "600"), run.Log);
            Assert.Contains("600", Page.Field<TMP_Text>("mNaturalEnergy").text);
        }

        [Fact]
        public void CancelledOrderEndsAndMayBeBoughtAgain()
        {
            using var run = SignIn("13800138103");
            var order = Buy(run, "points_500", "alipay");
            // The popup (showing the browser link) is closed and the cancel confirmed.
            var popup = UIKit.GetPanel<UIPopUpOfficialPayment>();
            // Alipay comes back as a browser link, not a QR code.
            Assert.True(popup.Field<GameObject>("mBrowserPaymentView").activeSelf);
            ProgramRun.Click(popup.BtnClose);
            ProgramRun.Click(UIKit.GetPanel<UIPopUpConfirmCancel>().BtnConfirm);
            Assert.True(run.RunUntil(() => Model.Orders[order.orderId].status == "cancelled" && UIKit.GetPanel<UIPopUpOfficialPayment>() == null), run.Log);
            Assert.True(CreditsOrderState.CanRepurchase(Model.Orders[order.orderId]));
        }

        [Fact]
        public void HistoryLoadsMoreAfterTheFirstPage()
        {
            using var run = SignIn("13800138104");
            // 21 orders with a page size of 20 give one full page and a second page of one. The
            // methods alternate so both kinds appear in the history.
            for (int i = 0; i < 21; i++) Order(run, "points_500", i % 2 == 0 ? "alipay" : "wechat_pay");
            CreditsOrderPage first = null, second = null;
            Credits.History(null, page => first = page, null);
            Assert.True(run.RunUntil(() => first != null), run.Log);
            Credits.History(first.nextCursor, page => second = page, null);
            Assert.True(run.RunUntil(() => second != null), run.Log);
            Assert.Equal(20, first.items.Length);
            Assert.Single(second.items);
            Assert.Null(second.nextCursor);
            // The cursor must not repeat any order from the first page.
            Assert.Empty(first.items.Select(o => o.orderId).Intersect(second.items.Select(o => o.orderId)));
        }

        [Fact]
        public void MembershipOrdersOneAtATimeAndNeverDowngrade()
        {
            using var run = SignIn("13800138105");
            var pro = Buy(run, "member_pro_month", "alipay");
            // While the pro order is unpaid, any further membership quote is refused and names the
            // open order.
            var inProgress = QuoteError(run, "member_basic_month");
            Assert.Equal("MEMBER_ORDER_IN_PROGRESS", inProgress.errorCode);
            Assert.Equal(pro.orderId, inProgress.activeOrderId);

            Pay(run, pro);
            // Once pro is active, the catalog marks basic as disabled, and a quote for it is
            // refused as a downgrade.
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
            using var a = new Registration(ProgramRun.App.RegisterEvent<CreditsBudgetNoticeEvent>(e => notice = e));
            using var b = new Registration(ProgramRun.App.RegisterEvent<CreditsBillingErrorEvent>(e => billing = e));
            // The test moves to the chat tab, where the insufficient-points hint is shown.
            run.Tab(QFramework.Example.UIMainNewPanelType.Chat);
            // The Top Up page's own reads settle; then the balance changes on the server with nothing pushed, and is not seen.
            decimal Balance() => decimal.Parse(Model.Wallet.totalPoints, System.Globalization.CultureInfo.InvariantCulture);
            // The condition never holds, so this just runs the loop for the full timeout of 1.
            run.RunUntil(() => false, 1);
            decimal before = Balance();
            var account = run.Store.FindAccount(phone);
            // The server state is changed under the store's gate. The version bump marks the
            // balance as changed for the next read.
            lock (run.Store.Gate)
            {
                account.State.Credits.Add(new Backend.CreditsGroup { GroupId = "grp_test", SourceType = "recharge", Label = "test", Remaining = 40 });
                account.State.CreditsVersion++;
            }
            run.RunUntil(() => false, 1);
            // Nothing was pushed, so the client still shows the old balance.
            Assert.Equal(before, Balance());
            Push(run, phone, "billing.budget_notice", new { requestId = "req_1", noticeCode = "OUTPUT_BUDGET_REDUCED", message = "积分偏低", maxOutputTokens = 256 });
            Push(run, phone, "billing.error", new { errorCode = "POINTS_INSUFFICIENT" });
            // An insufficient-points error also makes CreditsSystem read the balance again.
            Assert.True(run.RunUntil(() => notice != null && billing != null && Balance() == before + 40), run.Log);
            Assert.Equal(("OUTPUT_BUDGET_REDUCED", "积分偏低", 256), (notice.Value.NoticeCode, notice.Value.Message, notice.Value.MaxOutputTokens));
            Assert.Equal("POINTS_INSUFFICIENT", billing.Value.ErrorCode);
            // The chat page warns of it.
            var hint = Tests.Chat.ChatRun.Page.GetComponentInChildren<QFramework.Example.ChatHintContent>();
            Assert.Contains(hint.GetComponentsInChildren<TMPro.TMP_Text>(true), t => t.text == LanKit.GetLan("chat.insufficientPoints"));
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
            Pay(run, Buy(run, "member_basic_month", "wechat_pay"));
            // Pushed values replace the bootstrap ones (gold 500 to 800, stamina 60 to 45). Paying
            // for basic membership grants the membership_basic benefit.
            Assert.True(run.RunUntil(() => wallet.GetAmount("gold") == 800 && energy.GetEnergyValue() == 45f && monthly.Active
                && benefits.HasActiveBenefit("membership_basic")), run.Log);
        }

        /// <summary>
        /// This wraps an event registration so that a using statement unregisters it at the end of
        /// the scope.
        /// </summary>
        sealed class Registration : IDisposable
        {
            readonly IUnRegister mRegistration;
            public Registration(IUnRegister registration) { mRegistration = registration; }
            public void Dispose() => mRegistration.UnRegister();
        }
    }
}
