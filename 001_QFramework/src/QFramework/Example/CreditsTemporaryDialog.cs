using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Single popup that switches between wallet, membership, history, payment-method, quote,
    /// order, information and recovery modes, using the string in mode. Each public Open* entry
    /// calls Open to reset the shared widgets, then renders content and usually starts a request.
    /// Asynchronous callbacks capture revision when they start and check Alive, so results that
    /// arrive after a reopen, mode switch or close are dropped.
    /// </summary>
    public sealed class CreditsTemporaryDialog : MonoBehaviour, IController
    {
        [SerializeField]
        private TMP_Text mTitle;

        [SerializeField]
        private TMP_Text mBody;

        [SerializeField]
        private TMP_Text mStatus;

        [SerializeField]
        private TMP_Text mPrimaryLabel;

        [SerializeField]
        private TMP_Text mSecondaryLabel;

        [SerializeField]
        private Button mClose;

        [SerializeField]
        private Button mRefresh;

        [SerializeField]
        private Button mPrimary;

        [SerializeField]
        private Button mSecondary;

        [SerializeField]
        private RectTransform mRows;

        [SerializeField]
        private CreditsTemporaryRow mRowTemplate;

        [SerializeField]
        private RawImage mQr;

        [SerializeField]
        private GameObject mQrContainer;

        [SerializeField]
        private ScrollRect mScroll;

        [SerializeField]
        private CreditsNoticeView mNotice;

        [SerializeField]
        private CreditsMembershipView mMembershipView;

        [SerializeField]
        private UIMainNew_RechargePanel mRechargePage;

        [SerializeField]
        private ObviTroVisibilityMotion mContentMotion;

        [SerializeField]
        private ObviTroVisibilityMotion mDetailsMotion;

        [SerializeField]
        private CreditsPopupPresentation mPresentation;

        /// <summary>
        /// Rows cloned from mRowTemplate for the current mode. Open destroys them through
        /// ClearRows, and SetBusy toggles their buttons together with the dialog buttons.
        /// </summary>
        private readonly List<CreditsTemporaryRow> rows = new List<CreditsTemporaryRow>();

        /// <summary>
        /// Event subscriptions made in OnEnable. StopObserving releases them whenever the dialog is
        /// disabled or starts closing.
        /// </summary>
        private readonly List<IUnRegister> registrations = new List<IUnRegister>();

        /// <summary>
        /// Order ids already listed in history, compared ordinally. Duplicates across pages are
        /// skipped, and the count decides between the empty-list and range messages.
        /// </summary>
        private readonly HashSet<string> historyIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// True while the fade-out runs. While it is set, button handlers, Update, event handlers
        /// and Alive all refuse to act.
        /// </summary>
        private bool closing;

        /// <summary>
        /// Order id whose completion notice is still owed. It is cleared once the notice shows, on
        /// a session update, or when OpenOrder runs without showCompletion.
        /// </summary>
        private string pendingSuccessOrder;

        private string mode;

        private string orderId;

        /// <summary>
        /// History paging cursor. Null asks for the first page on request; after a response, null
        /// means there are no more pages.
        /// </summary>
        private string cursor;

        /// <summary>
        /// Payload last encoded into qrTexture. RenderOrderView compares against it so the texture
        /// is rebuilt only when the payload changes.
        /// </summary>
        private string qrPayload;

        private CreditsProduct product;

        private CreditsPaymentOption option;

        private CreditsQuote quote;

        /// <summary>
        /// Actions bound by Buttons. Primary and Secondary invoke them only when the dialog is
        /// neither busy nor closing.
        /// </summary>
        private Action primary;

        private Action secondary;

        private Texture2D qrTexture;

        /// <summary>
        /// Generation counter bumped by Open and StopObserving. For example, LoadQuote captures 3,
        /// the user closes (revision becomes 4), and when the quote arrives Alive(3) is false, so
        /// it is ignored.
        /// </summary>
        private int revision;

        /// <summary>
        /// Set through SetBusy while a request is in flight. It gates Refresh, LoadHistory, the
        /// quote expiry check and both action buttons.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Frame of the last CloseImmediate, or -1 before any close.
        /// </summary>
        private int closedFrame = -1;

        /// <summary>
        /// Stays true for the whole frame in which the dialog closed. Callers that check later in
        /// that frame still treat the input as taken by the dialog.
        /// </summary>
        public bool BlocksUnderlyingInput => gameObject.activeSelf || closedFrame == Time.frameCount;

        private CreditsSystem System => this.GetSystem<CreditsSystem>();

        private CreditsModel Model => this.GetModel<CreditsModel>();

        /// <summary>
        /// Binds this controller to GameApp.Interface. GetSystem, GetModel, RegisterEvent and
        /// SendCommand resolve through it.
        /// </summary>
        public IArchitecture GetArchitecture() => GameApp.Interface;

        private void Awake()
        {
            // The template stays hidden; AddRow activates each clone.
            mRowTemplate.gameObject.SetActive(false);
            mClose.onClick.AddListener(Close);
            mRefresh.onClick.AddListener(Refresh);
            mPrimary.onClick.AddListener(Primary);
            mSecondary.onClick.AddListener(Secondary);
        }

        private void OnEnable()
        {
            // A "session" update drops any owed completion notice and hides the dialog without
            // animation. Other resources re-render only the mode that displays them: subscription
            // or credits for membership, credits for wallet.
            registrations.Add(this.RegisterEvent<CreditsUpdatedEvent>(e =>
            {
                if (closing)
                {
                    return;
                }
                if (e.Resource == "session")
                {
                    pendingSuccessOrder = null;
                    CloseImmediate();
                }
                else
                {
                    if (mode == "membership"
                        && (e.Resource == "subscription" || e.Resource == "credits"))
                    {
                        RenderMembership();
                    }
                    if (mode == "wallet" && e.Resource == "credits")
                    {
                        RenderWallet();
                    }
                }
            }));
            // The view re-renders only for the order it shows. The completion check runs in every
            // mode, so a tracked order that completes still closes the dialog and shows the
            // notice.
            registrations.Add(this.RegisterEvent<CreditsOrderUpdatedEvent>(e =>
            {
                if (closing)
                {
                    return;
                }
                if (mode == "order" && e.Order.orderId == orderId)
                {
                    RenderOrder(e.Order);
                }
                ShowCompletedIfNeeded(e.Order);
            }));
        }

        private void OnDisable()
        {
            // StopObserving releases events and bumps revision, so late callbacks are ignored.
            // closing is reset here as well, which covers deactivation that did not come through
            // CloseImmediate. The QR texture is destroyed.
            StopObserving();
            closing = false;
            mContentMotion.CancelAndRestore();
            mDetailsMotion.CancelAndRestore();
            ClearQr();
        }

        private void StopObserving()
        {
            // Invalidates every callback captured before this point.
            revision++;
            busy = false;
            primary = secondary = null;
            foreach (var registration in registrations)
            {
                registration.UnRegister();
            }
            registrations.Clear();
        }

        private void Update()
        {
            if (closing)
            {
                return;
            }
            // Escape closes the dialog unless the notice overlay is up, since the overlay handles
            // the key itself.
            if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && !mNotice.BlocksUnderlyingInput)
            {
                Close();
            }
            // While a quote is shown, the pay button is re-enabled or disabled each frame against
            // server time, so it goes dead once the quote expires. This is skipped while busy so
            // SetBusy keeps control.
            if (mode == "quote" && quote != null && !busy)
            {
                mPrimary.interactable = CreditsDisplay.Time(quote.expiresAt) > System.ServerNow;
            }
        }

        private void Primary()
        {
            if (!busy && !closing)
            {
                primary?.Invoke();
            }
        }

        private void Secondary()
        {
            if (!busy && !closing)
            {
                secondary?.Invoke();
            }
        }

        public void Close()
        {
            // Repeated calls, or calls while already hidden, do nothing.
            if (closing || !gameObject.activeSelf)
            {
                return;
            }
            closing = true;
            // Observation stops first, so no event re-renders content during the fade.
            // Deactivation happens only when the fade finishes, through CloseImmediate.
            StopObserving();
            mPresentation.CancelPreparation();
            mDetailsMotion.StopAtCurrent();
            mContentMotion.FadeOut(CloseImmediate);
        }

        public void CloseImmediate()
        {
            // Recorded for BlocksUnderlyingInput before the object goes inactive.
            closedFrame = Time.frameCount;
            mContentMotion.CancelAndRestore();
            gameObject.SetActive(false);
            closing = false;
        }

        private void Open(string nextMode, string title)
        {
            // A dialog that is inactive or mid-fade counts as hidden and replays the full
            // entrance. changedMode only applies to a visible dialog switching mode.
            var wasHidden = !gameObject.activeSelf || closing;
            var changedMode = !wasHidden && mode != nextMode;
            // Interrupting a fade deactivates and then reactivates the dialog. OnDisable and
            // OnEnable run in between, so event registrations are renewed.
            if (closing)
            {
                CloseImmediate();
            }
            closing = false;
            // Requests started in the previous mode are invalidated.
            revision++;
            busy = false;
            mode = nextMode;
            gameObject.SetActive(true);
            // Moves the dialog last among its siblings so it draws above them.
            transform.SetAsLastSibling();
            mTitle.text = title;
            mBody.text = "";
            mStatus.text = "";
            ClearRows();
            ClearQr();
            Buttons(null, null);
            SetBusy(false);
            // Scrolls back to the top; 1 is the top for verticalNormalizedPosition.
            mScroll.verticalNormalizedPosition = 1;
            // A hidden dialog gets the full presentation. A visible one that changes mode only
            // replays the details motion from 0.85, and not while the content motion is still
            // transitioning.
            if (wasHidden)
            {
                mPresentation.ShowContent();
            }
            else if (changedMode && !mContentMotion.IsTransitioning)
            {
                mDetailsMotion.ShowFrom(0.85f);
            }
        }

        private bool Alive(int expected)
        {
            // The this != null test uses Unity's overloaded equality, which catches a destroyed
            // component that a callback still references.
            return this != null && isActiveAndEnabled && !closing && revision == expected;
        }

        /// <summary>
        /// A null label hides that button; its action is still stored. Interactability follows the
        /// current busy flag.
        /// </summary>
        private void Buttons(
            string first,
            Action firstAction,
            string second = null,
            Action secondAction = null
        )
        {
            primary = firstAction;
            secondary = secondAction;
            mPrimary.gameObject.SetActive(first != null);
            mPrimaryLabel.text = first ?? "";
            mSecondary.gameObject.SetActive(second != null);
            mSecondaryLabel.text = second ?? "";
            mPrimary.interactable = mSecondary.interactable = !busy;
        }

        /// <summary>
        /// Every row must carry a Button component, or GetComponent returns null here.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            mRefresh.interactable = !value;
            mPrimary.interactable = mSecondary.interactable = !value;
            foreach (var row in rows)
            {
                row.GetComponent<Button>().interactable = !value;
            }
        }

        /// <summary>
        /// A downgrade refusal closes the dialog and shows a toast instead of the status text.
        /// Insufficient points opens a notice whose action closes the dialog and selects the
        /// monthly recharge. An activeOrderId switches to that order, passing product so a steam
        /// order can be reopened.
        /// </summary>
        private void Error(CreditsError error)
        {
            if (error.errorCode == "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED")
            {
                Close();
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.higherTier"), 2f);
                return;
            }
            SetBusy(false);
            mStatus.text = error.ToString();
            if (error.errorCode == "POINTS_INSUFFICIENT")
            {
                mNotice.ShowInsufficient(() =>
                {
                    Close();
                    mRechargePage.SelectMonthly();
                });
            }
            if (!string.IsNullOrEmpty(error.activeOrderId))
            {
                OpenOrder(error.activeOrderId, product, false);
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, while the list is emptied
        /// immediately.
        /// </summary>
        private void ClearRows()
        {
            foreach (var row in rows)
            {
                Destroy(row.gameObject);
            }
            rows.Clear();
        }

        private void AddRow(string text, Action click)
        {
            // Passing false for worldPositionStays keeps the template's local layout under mRows.
            var row = Instantiate(mRowTemplate, mRows, false);
            row.Bind(text, click);
            row.gameObject.SetActive(true);
            rows.Add(row);
        }

        /// <summary>
        /// Cached data is shown at once, then refreshed. The credits update event re-renders the
        /// wallet when new data lands.
        /// </summary>
        public void OpenWallet()
        {
            Open("wallet", LanKit.GetLan("membership.pointsDetails"));
            RenderWallet();
            Refresh();
        }

        public void OpenInformation(string title, string text)
        {
            Open("information", title);
            mBody.text = text;
        }

        /// <summary>
        /// The breakdown values are read by the same index as wallet.breakdown, so both arrays must
        /// be aligned and of equal length.
        /// </summary>
        private void RenderWallet()
        {
            var wallet = Model.Wallet;
            if (wallet == null)
            {
                mBody.text = LanKit.GetLan("membership.loadingPoints");
                return;
            }
            var text = new StringBuilder()
                .AppendLine(LanKit.GetLan("membership.totalPrefix") + CreditsDisplay.TotalPoints(wallet))
                .AppendLine();
            // A null breakdown is treated as empty, which produces only the total plus the
            // no-points line.
            var groups = wallet.breakdown ?? Array.Empty<CreditsGroup>();
            var values = CreditsDisplay.BreakdownPoints(wallet);
            for (var i = 0; i < groups.Length; i++)
            {
                var group = groups[i];
                text.AppendLine(group.label ?? LanKit.GetLan("membership.otherSource"))
                    .AppendLine(
                        LanKit.Format(
                            "membership.remaining",
                            values[i].ToString("0", LanKit.Culture)
                        )
                    )
                    .AppendLine(
                        group.expiresAt == null
                            ? LanKit.GetLan("membership.permanent")
                            : LanKit.Format("membership.expires", CreditsDisplay.Date(group.expiresAt))
                    )
                    .AppendLine();
            }
            if ((wallet.breakdown?.Length ?? 0) == 0)
            {
                text.AppendLine(LanKit.GetLan("membership.noPoints"));
            }
            mBody.text = text.ToString();
        }

        public void OpenMembership()
        {
            Open("membership", LanKit.GetLan("membership.details"));
            RenderMembership();
            Refresh();
        }

        /// <summary>
        /// The current-period block appears only when a period exists. Its progress lines also need
        /// wallet progress from the model. The balance line needs the wallet, and the schedule
        /// lists every stage.
        /// </summary>
        private void RenderMembership()
        {
            var membership = Model.Subscription;
            if (membership == null)
            {
                mBody.text = LanKit.GetLan("membership.loading");
                return;
            }
            var text = new StringBuilder();
            if (membership.currentPeriod == null)
            {
                text.AppendLine(LanKit.GetLan("membership.noCurrent"));
            }
            else
            {
                text.AppendLine(
                        LanKit.GetLan("membership.currentPrefix")
                            + CreditsDisplay.PeriodName(membership.currentPeriod)
                    )
                    .AppendLine(
                        LanKit.GetLan("membership.periodExpiryPrefix")
                            + CreditsDisplay.Date(membership.currentPeriod.pointsExpiresAt)
                    );
                if (membership.currentPeriod.grantStatus == "pending")
                {
                    text.AppendLine(LanKit.GetLan("membership.grantPending"));
                }
                var progress = Model.Wallet?.membershipProgress;
                // A null percent prints a dash. Otherwise the invariant "0.#" format is used, so
                // 12.345 shows as "12.3%" and 50 as "50%".
                var percent = CreditsDisplay.MemberPercent(progress);
                if (progress != null)
                {
                    text.AppendLine(
                            LanKit.GetLan("membership.periodRemainingPrefix")
                                + CreditsDisplay.Points(progress.remainingPoints)
                                + " / "
                                + CreditsDisplay.Points(progress.quotaPoints)
                        )
                        .AppendLine(
                            LanKit.GetLan("membership.periodUsedPrefix")
                                + CreditsDisplay.MemberUsed(progress)
                        )
                        .AppendLine(
                            LanKit.GetLan("membership.ratioPrefix")
                                + (
                                    percent.HasValue
                                        ? percent.Value.ToString(
                                            "0.#",
                                            global::System.Globalization.CultureInfo.InvariantCulture
                                        ) + "%"
                                        : "—"
                                )
                        );
                }
            }
            var wallet = Model.Wallet;
            if (wallet != null)
            {
                text.AppendLine().AppendLine(
                    LanKit.GetLan("membership.balancePrefix")
                        + CreditsDisplay.TotalPoints(wallet)
                );
            }
            text.AppendLine().AppendLine(LanKit.GetLan("membership.schedule"));
            foreach (var stage in membership.stages ?? Array.Empty<CreditsStage>())
            {
                text.AppendLine(
                        CreditsDisplay.StageName(stage)
                            + " · "
                            + (stage.status == "active" ? LanKit.GetLan("membership.active") : LanKit.GetLan("membership.scheduled"))
                    )
                    .AppendLine(
                        CreditsDisplay.Date(stage.startsAt)
                            + LanKit.GetLan("membership.to")
                            + CreditsDisplay.Date(stage.endsAt)
                    )
                    .AppendLine();
            }
            text.AppendLine(
                LanKit.GetLan("membership.periodHint")
            );
            mBody.text = text.ToString();
            // The primary button opens the subscription's active order if there is one. Otherwise
            // it resumes a pending create if there is one, and otherwise it is hidden.
            var pending = membership.activeOrderId;
            if (!string.IsNullOrEmpty(pending))
            {
                Buttons(
                    LanKit.GetLan("membership.pendingOrder"),
                    () => OpenOrder(pending)
                );
            }
            else if (System.HasPendingCreate)
            {
                Buttons(LanKit.GetLan("payment.recoverTitle"), ResumeCreate);
            }
            else
            {
                Buttons(null, null);
            }
        }

        /// <summary>
        /// Paging restarts from the first page, and the duplicate set is cleared.
        /// </summary>
        public void OpenHistory()
        {
            Open("history", LanKit.GetLan("payment.history"));
            cursor = null;
            historyIds.Clear();
            LoadHistory();
        }

        /// <summary>
        /// The busy guard prevents two page loads from overlapping. requestedCursor is kept to
        /// detect a server that echoes back the same cursor.
        /// </summary>
        private void LoadHistory()
        {
            if (busy)
            {
                return;
            }
            SetBusy(true);
            mStatus.text = LanKit.GetLan("common.loading");
            var expected = revision;
            var requestedCursor = cursor;
            System.History(
                cursor,
                page =>
                {
                    if (!Alive(expected))
                    {
                        return;
                    }
                    SetBusy(false);
                    foreach (var item in page.items ?? Array.Empty<CreditsOrderSummary>())
                    {
                        // HashSet.Add returns false for an id seen on an earlier page, so that row
                        // is skipped.
                        if (!historyIds.Add(item.orderId))
                        {
                            continue;
                        }
                        // A per-item copy is captured so each row's click opens its own order.
                        var captured = item;
                        AddRow(
                            CreditsDisplay.OrderName(item)
                                + "　"
                                + CreditsDisplay.Money(item.amountCents)
                                + "\n"
                                + (
                                    item.amountCents == 0
                                        ? LanKit.GetLan("payment.free")
                                        : CreditsDisplay.Method(item.method)
                                )
                                + " · "
                                + CreditsDisplay.Status(item.status)
                                + "\n"
                                + CreditsDisplay.Date(item.createdAt)
                                + LanKit.GetLan("payment.orderNumberPrefix")
                                + item.orderId,
                            () => OpenOrder(captured.orderId)
                        );
                    }
                    cursor = page.nextCursor;
                    // A repeated non-null cursor would reload the same page forever, so paging
                    // stops with an error. For example, a request with "c2" that answers next "c2"
                    // sets cursor to null.
                    if (cursor == requestedCursor && cursor != null)
                    {
                        cursor = null;
                        mStatus.text = LanKit.GetLan("payment.paginationError");
                    }
                    else
                    {
                        mStatus.text = historyIds.Count == 0
                            ? LanKit.GetLan("payment.noHistory")
                            : LanKit.GetLan("payment.historyRange");
                    }
                    // "Load more" is hidden once cursor is null. The recovery button appears only
                    // while a create is pending.
                    Buttons(
                        cursor == null ? null : LanKit.GetLan("common.loadMore"),
                        LoadHistory,
                        System.HasPendingCreate ? LanKit.GetLan("payment.recoverTitle") : null,
                        ResumeCreate
                    );
                },
                error =>
                {
                    if (!Alive(expected))
                    {
                        return;
                    }
                    Error(error);
                    // The retry button reloads the page from the cursor that just failed.
                    Buttons(LanKit.GetLan("common.retry"), LoadHistory);
                }
            );
        }

        public void OpenPurchase(CreditsProduct value)
        {
            // On the steam channel, purchase is handed to the official payment popup instead of
            // this dialog.
            if (PaymentChannelRuntime.IsSteam)
            {
                Close();
                UIPopUpOfficialPayment.OpenSteamOrder(null, value);
                return;
            }
            product = value;
            // An unfinished create blocks new purchases; only retrying the original is offered.
            if (System.HasPendingCreate)
            {
                Open("recovery", LanKit.GetLan("payment.recoverTitle"));
                mBody.text = LanKit.GetLan("payment.recoverHint");
                Buttons(
                    LanKit.GetLan("payment.retryOriginal"),
                    ResumeCreate
                );
                return;
            }
            product = value;
            Open("methods", value.displayName);
            mBody.text = LanKit.GetLan("payment.chooseMethodHint");
            // Only payment options that CreditsPaymentPolicy allows get a row. Clicking a row
            // requests a quote for that option.
            foreach (var payment in (value.paymentOptions ?? Array.Empty<CreditsPaymentOption>())
                .Where(CreditsPaymentPolicy.Allows))
            {
                var captured = payment;
                AddRow(
                    CreditsDisplay.Method(payment.method),
                    () => LoadQuote(captured)
                );
            }
            if (rows.Count == 0)
            {
                mStatus.text = LanKit.GetLan("payment.noMethods");
            }
        }

        /// <summary>
        /// option is stored so the requote button and Refresh can ask again with the same method.
        /// </summary>
        private void LoadQuote(CreditsPaymentOption payment)
        {
            option = payment;
            SetBusy(true);
            mStatus.text = LanKit.GetLan("payment.quoting");
            var expected = revision;
            System.Quote(
                product,
                payment,
                value =>
                {
                    if (!Alive(expected))
                    {
                        return;
                    }
                    quote = value;
                    // Open is called after the Alive check and bumps revision, so any older
                    // request still pending for the methods view is ignored.
                    Open("quote", LanKit.GetLan("payment.confirmPurchase"));
                    var text = new StringBuilder(product.displayName)
                        .AppendLine()
                        .AppendLine(
                            LanKit.GetLan("payment.methodPrefix")
                                + CreditsDisplay.Method(value.method)
                        )
                        .AppendLine(
                            LanKit.GetLan("payment.productAmountPrefix")
                                + CreditsDisplay.Money(value.targetAmountCents)
                        );
                    if (value.creditAmountCents > 0)
                    {
                        text.AppendLine(
                            LanKit.GetLan("payment.creditPrefix")
                                + CreditsDisplay.Money(value.creditAmountCents)
                        );
                    }
                    text.AppendLine(
                            LanKit.GetLan("payment.payablePrefix")
                                + CreditsDisplay.Money(value.payableAmountCents)
                        )
                        .AppendLine()
                        .AppendLine(
                            LanKit.GetLan("payment.grantPrefix")
                                + CreditsDisplay.Points(value.immediateGrantPoints)
                        );
                    if (value.resultingPointsEstimate != null)
                    {
                        text.AppendLine(
                            LanKit.GetLan("payment.remainingEstimatePrefix")
                                + CreditsDisplay.Points(value.resultingPointsEstimate)
                        );
                    }
                    if (value.estimatedCurrentPeriodEndsAt != null)
                    {
                        text.AppendLine(
                            LanKit.GetLan("payment.periodEndEstimatePrefix")
                                + CreditsDisplay.Date(value.estimatedCurrentPeriodEndsAt)
                        );
                    }
                    foreach (var change in value.changes ?? Array.Empty<CreditsQuoteChange>())
                    {
                        // Any operation other than the four known values falls back to the
                        // permanent-purchase label.
                        var operation = change.operation == "upgrade_scheduled"
                            ? LanKit.GetLan("payment.upgradeScheduled")
                            : change.operation == "upgrade_current"
                                ? LanKit.GetLan("payment.upgradeCurrent")
                                : change.operation == "append"
                                    ? LanKit.GetLan("membership.renew")
                                    : change.operation == "start"
                                        ? LanKit.GetLan("membership.start")
                                        : LanKit.GetLan("payment.buyPermanent");
                        // The month count is appended only when periodCount is positive.
                        text.AppendLine(
                            operation
                                + (
                                    change.periodCount > 0
                                        ? " "
                                            + LanKit.Format("payment.months", change.periodCount)
                                        : ""
                                )
                        );
                    }
                    // Only the two known warning codes add text; other warnings are ignored.
                    foreach (var warning in value.warnings ?? Array.Empty<string>())
                    {
                        if (warning == "CURRENT_PERIOD_RESTARTS")
                        {
                            text.AppendLine(LanKit.GetLan("payment.periodRestart"));
                        }
                        if (warning == "CURRENT_MEMBERSHIP_POINTS_EXTENDED")
                        {
                            text.AppendLine(LanKit.GetLan("payment.pointsExtended"));
                        }
                    }
                    text.AppendLine()
                        .AppendLine(
                            LanKit.GetLan("payment.quoteExpiryPrefix")
                                + CreditsDisplay.Date(value.expiresAt)
                        );
                    if (product.kind == "membership")
                    {
                        text.AppendLine(
                            LanKit.GetLan("payment.estimateHint")
                        );
                    }
                    mBody.text = text.ToString();
                    // A zero payable amount shows the free-claim label; otherwise the amount is
                    // shown on the button. The secondary button requotes with the stored option.
                    Buttons(
                        value.payableAmountCents == 0
                            ? LanKit.GetLan("payment.claimFree")
                            : LanKit.GetLan("payment.payPrefix")
                                + CreditsDisplay.Money(value.payableAmountCents),
                        ConfirmPurchase,
                        LanKit.GetLan("payment.requote"),
                        () => LoadQuote(option)
                    );
                    SetBusy(false);
                },
                error =>
                {
                    if (Alive(expected))
                    {
                        Error(error);
                    }
                }
            );
        }

        private void ConfirmPurchase()
        {
            // The comparison with true covers a null quote or null changes. Only upgrade
            // operations go through the confirmation notice first.
            if (quote?.changes?.Any(change =>
                change.operation == "upgrade_current"
                || change.operation == "upgrade_scheduled") == true)
            {
                mNotice.ShowUpgrade(
                    product.displayName
                        + LanKit.GetLan("payment.payableNewline")
                        + CreditsDisplay.Money(quote.payableAmountCents)
                        + LanKit.GetLan("payment.quoteResultHint"),
                    Confirm
                );
            }
            else
            {
                Confirm();
            }
        }

        private void ShowCompletedIfNeeded(CreditsOrder order)
        {
            // The notice fires only for the tracked order once its status is "completed". The id
            // is cleared before Close so it fires once.
            if (order.orderId != pendingSuccessOrder || order.status != "completed")
            {
                return;
            }
            pendingSuccessOrder = null;
            Close();
            // The notice's action opens the membership view after this dialog has closed.
            mNotice.ShowCompleted(
                CreditsDisplay.OrderName(order),
                mMembershipView.Open
            );
        }

        private void Confirm()
        {
            SubmitConfirmedPurchase();
        }

        private void SubmitConfirmedPurchase()
        {
            SetBusy(true);
            mStatus.text = LanKit.GetLan("payment.creating");
            var expected = revision;
            // The command creates the order from the current quote. On success, the order id is
            // tracked and the order view opens. The completion check then runs at once in case the
            // returned order is already completed.
            this.SendCommand(new CreateCreditsOrderCommand(
                quote,
                order =>
                {
                    if (Alive(expected))
                    {
                        pendingSuccessOrder = order.orderId;
                        OpenOrder(order.orderId, product, true);
                        ShowCompletedIfNeeded(order);
                    }
                },
                error => HandleCreateError(expected, error)
            ));
        }

        private void ResumeCreate()
        {
            // With nothing left to recover, history is shown instead. While the original create is
            // still running, only a message is shown and no second request is sent.
            if (!System.HasPendingCreate)
            {
                OpenHistory();
                return;
            }
            if (System.IsCreating)
            {
                mStatus.text = LanKit.GetLan("payment.originalStillProcessing");
                return;
            }
            SetBusy(true);
            mStatus.text = LanKit.GetLan("payment.confirmingPrevious");
            var expected = revision;
            this.SendCommand(new RetryCreditsOrderCommand(
                order =>
                {
                    if (Alive(expected))
                    {
                        pendingSuccessOrder = order.orderId;
                        OpenOrder(order.orderId, product, true);
                        ShowCompletedIfNeeded(order);
                    }
                },
                error => HandleCreateError(expected, error)
            ));
        }

        private void HandleCreateError(int expected, CreditsError error)
        {
            // When Error has already switched to an active order, returning keeps that view's
            // buttons. Otherwise the primary button offers retrying the pending create, or a new
            // quote when the error needs one and a product is known.
            if (!Alive(expected))
            {
                return;
            }
            Error(error);
            if (!string.IsNullOrEmpty(error.activeOrderId))
            {
                return;
            }
            if (System.HasPendingCreate)
            {
                Buttons(
                    LanKit.GetLan("payment.retryOriginal"),
                    ResumeCreate
                );
            }
            else if (error.NeedsNewQuote && product != null)
            {
                Buttons(LanKit.GetLan("payment.requote"), () => LoadQuote(option));
            }
        }

        public void OpenOrder(
            string id,
            CreditsProduct retryProduct = null,
            bool showCompletion = false
        )
        {
            // The dialog hands off to the official payment popup when the runtime is steam or the
            // cached order belongs to the steam channel.
            if (
                PaymentChannelRuntime.IsSteam
                || (
                    Model.Orders.TryGetValue(id, out var knownOrder)
                    && knownOrder.channel == "steam"
                )
            )
            {
                Close();
                UIPopUpOfficialPayment.OpenSteamOrder(id, retryProduct);
                return;
            }
            // The completion notice is tracked only when the caller asks for it, and any quote is
            // cleared.
            pendingSuccessOrder = showCompletion ? id : null;
            quote = null;
            orderId = id;
            Open("order", LanKit.GetLan("payment.details"));
            // A cached order renders at once; otherwise a placeholder shows until Refresh's query
            // returns.
            if (Model.Orders.TryGetValue(id, out var value))
            {
                RenderOrder(value);
            }
            else
            {
                mBody.text = LanKit.GetLan("payment.queryingOrder");
            }
            Refresh();
        }

        private void RenderOrder(CreditsOrder order)
        {
            // Passes whether a cancel was sent but not yet confirmed, which changes the status
            // message and the pay and cancel availability.
            RenderOrderView(order, System.IsCancellationUnconfirmed(order.orderId));
        }

        private void RenderOrderView(CreditsOrder order, bool cancelling)
        {
            // Clears the busy state set by Refresh or Cancel, because this is their success path.
            SetBusy(false);
            mBody.text = CreditsDisplay.OrderName(order)
                + LanKit.GetLan("payment.orderNumberPrefix")
                + order.orderId
                + LanKit.GetLan("payment.amountNewline")
                + CreditsDisplay.Money(order.amountCents)
                + LanKit.GetLan("payment.methodNewline")
                + (
                    order.amountCents == 0
                        ? LanKit.GetLan("payment.free")
                        : CreditsDisplay.Method(order.method)
                )
                + LanKit.GetLan("payment.statusNewline")
                + (
                    CreditsOrderState.CanExitPayment(order)
                        ? CreditsOrderState.Message(order, false)
                        : CreditsDisplay.Status(order.status)
                )
                + LanKit.GetLan("payment.createdNewline")
                + CreditsDisplay.Date(order.createdAt)
                + (
                    order.status == "pending_payment"
                        ? LanKit.GetLan("payment.deadlineNewline") + CreditsDisplay.Date(order.expiresAt)
                        : ""
                );
            // Later branches may overwrite this status with a channel, QR or steam hint.
            mStatus.text = CreditsOrderState.Message(order, cancelling);
            if (order.channel == "steam")
            {
                Close();
                UIPopUpOfficialPayment.OpenSteamOrder(order.orderId, product);
                return;
            }
            Action browserAction = null;
            string browserTitle = null;
            // An order counts as payable only if its state allows payment and its expiry is still
            // ahead of server time.
            var pending = CreditsOrderState.CanPay(order, cancelling)
                && CreditsDisplay.Time(order.expiresAt) > System.ServerNow;
            var actionType = order.action?.type;
            if (pending)
            {
                // When a payable order's channel or method isn't allowed, or its action type
                // doesn't match the runtime, the QR and every button, cancel included, are hidden.
                if (!CreditsPaymentPolicy.Allows(order.channel, order.method)
                    || (
                        PaymentChannelRuntime.IsSteam
                        && actionType != "steam_overlay"
                    )
                    || (
                        PaymentChannelRuntime.IsOfficialWeb
                        && actionType == "steam_overlay"
                    ))
                {
                    ClearQr();
                    mStatus.text = LanKit.GetLan("payment.wrongChannel");
                    Buttons(null, null);
                    return;
                }
            }
            if (pending && actionType == "qr_code")
            {
                // Regenerating only on a changed payload avoids rebuilding the texture on every
                // order update.
                if (qrPayload != order.action.payload)
                {
                    ClearQr();
                    try
                    {
                        qrTexture = PaymentQrCodeGenerator.CreateTexture(
                            order.action.payload,
                            320,
                            4
                        );
                        qrPayload = order.action.payload;
                        mQr.texture = qrTexture;
                        // The container is shown only when the generator returned a texture.
                        mQrContainer.SetActive(qrTexture != null);
                    }
                    catch (Exception)
                    {
                        // qrPayload stays null after a failure, so the next render tries again.
                        mStatus.text = LanKit.GetLan("payment.qrDisplayFailed");
                    }
                }
            }
            else
            {
                ClearQr();
                if (pending && (order.action?.IsBrowserAction ?? false))
                {
                    browserTitle = LanKit.GetLan("payment.openPage");
                    // At click time the order is re-checked against the current cache, because it
                    // may have expired, been cancelled or changed its action since rendering.
                    browserAction = () =>
                    {
                        if (
                            Model.Orders.TryGetValue(order.orderId, out var current)
                            && CreditsOrderState.CanPay(current, System.IsCancellationUnconfirmed(order.orderId))
                            && CreditsDisplay.Time(current.expiresAt) > System.ServerNow
                            && (current.action?.HasValidBrowserUrl ?? false)
                        )
                        {
                            OpenBrowser(current.action.payload);
                        }
                    };
                }
                else if (pending && actionType == "steam_overlay")
                {
                    mStatus.text = LanKit.GetLan("payment.steamConfirmHint");
                }
            }
            // The cancel button appears only when CreditsOrderState allows it. The primary button
            // is the browser link or hidden.
            Buttons(
                browserTitle,
                browserAction,
                CreditsOrderState.CanCancel(order, cancelling) ? LanKit.GetLan("payment.cancelOrder") : null,
                Cancel
            );
        }

        private void Cancel()
        {
            // Busy is cleared when RenderOrder runs on success, or inside the error handler.
            SetBusy(true);
            var expected = revision;
            this.SendCommand(new CancelCreditsOrderCommand(
                orderId,
                order =>
                {
                    if (Alive(expected))
                    {
                        RenderOrder(order);
                    }
                },
                error =>
                {
                    if (!Alive(expected))
                    {
                        return;
                    }
                    // After a failure the cached order is re-rendered. If it is no longer awaiting
                    // payment or still has pending work, its own status text stands; otherwise a
                    // refresh hint replaces it.
                    if (Model.Orders.TryGetValue(orderId, out var current))
                    {
                        RenderOrder(current);
                        if (
                            current.status != "pending_payment"
                            || CreditsOrderState.HasPendingWork(current)
                        )
                        {
                            return;
                        }
                    }
                    mStatus.text = LanKit.GetLan("payment.cancelRefreshHint");
                }
            ));
        }

        private void OpenBrowser(string url)
        {
            // Only absolute http or https URLs are opened; anything else shows an invalid-link
            // message.
            if (
                Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == "https" || uri.Scheme == "http")
            )
            {
                Application.OpenURL(url);
            }
            else
            {
                mStatus.text = LanKit.GetLan("payment.invalidLink");
            }
        }

        private void ClearQr()
        {
            mQr.texture = null;
            mQrContainer.SetActive(false);
            qrPayload = null;
            // Textures created at runtime are not freed by garbage collection, so the old QR
            // texture is destroyed explicitly.
            if (qrTexture != null)
            {
                Destroy(qrTexture);
            }
            qrTexture = null;
        }

        private void Refresh()
        {
            // A running request blocks refresh; errors are reported only while the same dialog
            // generation is alive.
            if (busy)
            {
                return;
            }
            var expected = revision;
            Action<CreditsError> handleError = error =>
            {
                if (Alive(expected))
                {
                    Error(error);
                }
            };
            mStatus.text = "";
            if (mode == "wallet")
            {
                // Wallet and membership results arrive through the model update events handled in
                // OnEnable, not through a callback here.
                System.RefreshWallet(handleError);
            }
            else if (mode == "membership")
            {
                // Both requests run and each may report its own error.
                System.RefreshSubscription(handleError);
                System.RefreshWallet(handleError);
            }
            else if (mode == "history")
            {
                // History refresh restarts paging from the first page.
                OpenHistory();
            }
            else if (mode == "order")
            {
                // Busy is set so the buttons lock until RenderOrder or Error clears it.
                SetBusy(true);
                System.QueryOrder(
                    orderId,
                    value =>
                    {
                        if (Alive(expected))
                        {
                            RenderOrder(value);
                        }
                    },
                    handleError
                );
            }
            else if (mode == "quote")
            {
                // Quote and methods modes rebuild their view from the stored option or product.
                // Information and recovery modes have nothing to refresh.
                LoadQuote(option);
            }
            else if (mode == "methods")
            {
                OpenPurchase(product);
            }
        }
    }
}
