/*
 * Runs a recharge panel that sorts membership and points products into three tabs, shows wallet
 * and subscription state, and starts purchases through either an official payment popup or a Steam
 * flow. On enable it registers for credits, language and Steam events, starts the credits system
 * observing, renders from the cached model and then requests fresh catalog, wallet and
 * subscription data. A request version counter makes failure callbacks from older refreshes do
 * nothing. A Steam purchase goes from quote to an optional confirmation, then to order creation or
 * retry, and then to an order-details popup. That popup opens when an order update, an overlay
 * close or a 15-second timer calls for it, and a separate version counter makes every stale async
 * callback return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using TMPro;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.UI;
namespace QFramework.Example
{
    /// <summary>
    /// Implements IController so GetModel, GetSystem, RegisterEvent and SendCommand resolve through
    /// GameApp.Interface.
    /// </summary>
    public sealed class UIMainNew_RechargePanel : MonoBehaviour, IController
    {
        [SerializeField] private UIRechargeCard mCardTemplate;
        [SerializeField] private RectTransform mContent;
        [SerializeField] private TMP_Text mStatus;
        [SerializeField] private Button mRetryButton;
        [SerializeField] private Button mEnergyDetails;
        [SerializeField] private TMP_Text mEnergy;
        [SerializeField] private TMP_Text mNaturalEnergy;
        [SerializeField] private TMP_Text mMonthlyState;
        [SerializeField] private GameObject mOfficialPaymentHint;
        [SerializeField] private GameObject mSteamPaymentHint;
        [SerializeField] private ObviTroVisibilityMotion mStatusMotion;
        [SerializeField] private Button mMembershipDetails;
        [SerializeField] private Button mPurchaseHistory;
        [SerializeField] private CreditsTemporaryDialog mDialogs;
        [SerializeField] private CreditsMembershipView mMembershipView;
        [SerializeField] private CreditsNoticeView mNotice;
        [SerializeField] private CreditsHistoryView mHistoryView;
        [SerializeField] private Button mMonthlyTab;
        [SerializeField] private Button mAnnualTab;
        [SerializeField] private Button mPointsTab;
        [SerializeField] private Image[] mTabBackgrounds;
        [SerializeField] private TMP_Text[] mTabLabels;
        [SerializeField] private Sprite mTabSelected;
        [SerializeField] private Sprite mTabNormal;
        [SerializeField] private Color mSelectedText;
        [SerializeField] private Color mNormalText;
        [SerializeField] private ObviTroVisibilityMotion mCatalogMotion;
        /// <summary>
        /// Card pool reused by position across renders; surplus cards are deactivated, not
        /// destroyed, and new ones are cloned only when more products are visible than cards exist.
        /// </summary>
        private readonly List<UIRechargeCard> mCards = new List<UIRechargeCard>();
        /// <summary>
        /// Handles registered in OnEnable and released and cleared in OnDisable, so re-enabling the
        /// panel does not register each handler twice.
        /// </summary>
        private readonly List<IUnRegister> mRegistrations = new List<IUnRegister>();
        /// <summary>
        /// Tab index: 0 is monthly membership, 1 is annual membership, 2 is permanent points; it
        /// also indexes mTabBackgrounds and mTabLabels.
        /// </summary>
        private int mSelectedTab;
        /// <summary>
        /// Tab waiting for the catalog fade-out to finish; -1 means none.
        /// </summary>
        private int mPendingTab = -1;
        /// <summary>
        /// Raised by each Refresh and by OnDisable; a refresh failure callback acts only if its
        /// captured value still matches.
        /// </summary>
        private int mRequestVersion;
        /// <summary>
        /// Keeps a refresh error message on screen when RenderCatalog would otherwise clear the
        /// status.
        /// </summary>
        private bool mRefreshError;
        /// <summary>
        /// True for the first render after enabling, so every card plays its entrance animation
        /// then.
        /// </summary>
        private bool mCatalogEntering = true;
        private bool mSteamPurchaseBusy;
        /// <summary>
        /// Token for Steam purchase callbacks; resetting, aborting or showing order details
        /// increments it so older callbacks become no-ops.
        /// </summary>
        private int mSteamPurchaseVersion;
        private string mSteamOrderId;
        private CreditsProduct mSteamProduct;
        /// <summary>
        /// Realtime deadline, set 15 seconds after an order is created, after which Update opens
        /// the order details.
        /// </summary>
        private double mSteamDetailsAt;
        /// <summary>
        /// Set when the Steam overlay closes or is unavailable during a purchase; if the order is
        /// created afterwards, its details open at once.
        /// </summary>
        private bool mSteamOverlayClosed;
        private UIPopUpConfirmCancel mSteamConfirmation;
        private UIPopUpLoading mSteamLoading;
        private CreditsModel Model => this.GetModel<CreditsModel>();
        private CreditsSystem System => this.GetSystem<CreditsSystem>();

        private void Awake()
        {
            // The template is only cloned, so it stays hidden itself.
            mCardTemplate.gameObject.SetActive(false);
            mRetryButton.onClick.AddListener(Refresh);
            mEnergyDetails.onClick.AddListener(OpenEnergyDetails);
            mMembershipDetails.onClick.AddListener(OpenMembership);
            mPurchaseHistory.onClick.AddListener(OpenHistory);
            mMonthlyTab.onClick.AddListener(SelectMonthly);
            mAnnualTab.onClick.AddListener(SelectAnnual);
            mPointsTab.onClick.AddListener(SelectPoints);
        }

        private void OnEnable()
        {
            // Localized card and balance texts are rebuilt when the display language changes.
            mRegistrations.Add(this.RegisterEvent<LanguageDisplayChangedEvent>(_ =>
            {
                RenderCatalog();
                RefreshBalances();
            }));
            mRegistrations.Add(this.RegisterEvent<CreditsUpdatedEvent>(OnUpdated));
            // Card purchasing state is refreshed for any order, while ObserveSteamOrder acts only
            // if this is the order being tracked.
            mRegistrations.Add(this.RegisterEvent<CreditsOrderUpdatedEvent>(e =>
            {
                RefreshPurchaseState();
                ObserveSteamOrder(e.Order);
            }));
            mRegistrations.Add(this.RegisterEvent<CreditsSteamCancellationFailedEvent>(e =>
            {
                // Ignores failures for other orders or when no Steam purchase is running.
                if (e.OrderId != mSteamOrderId || !mSteamPurchaseBusy)
                {
                    return;
                }
                SteamPurchaseError(mSteamPurchaseVersion, new CreditsError
                {
                    message = LanKit.GetLan("payment.cancelHistoryHint") + (e.Error == null ? "" : "\n" + e.Error)
                });
            }));
            // The overlay going inactive during a purchase means the player returned; details open
            // if the order id is known, otherwise the flag lets the order success handler open
            // them.
            mRegistrations.Add(this.RegisterEvent<SteamOverlayChangedEvent>(e =>
            {
                if (!mSteamPurchaseBusy || e.Active)
                {
                    return;
                }
                mSteamOverlayClosed = true;
                if (!string.IsNullOrEmpty(mSteamOrderId))
                {
                    ShowSteamOrderDetails(mSteamOrderId);
                }
            }));
            // Handled the same way as the overlay closing, so the flow does not wait for an
            // overlay that will never appear.
            mRegistrations.Add(this.RegisterEvent<SteamPaymentOverlayUnavailableEvent>(_ =>
            {
                if (!mSteamPurchaseBusy)
                {
                    return;
                }
                mSteamOverlayClosed = true;
                if (!string.IsNullOrEmpty(mSteamOrderId))
                {
                    ShowSteamOrderDetails(mSteamOrderId);
                }
            }));
            // Paired with Observe(false) in OnDisable.
            System.Observe(true);
            RenderCatalog();
            RefreshBalances();
            // The catalog is drawn first from the cached model; Refresh then requests fresh data
            // whose update events trigger re-rendering.
            Refresh();
        }

        private void OnDisable()
        {
            // Drops any running Steam purchase and its popups so callbacks arriving while disabled
            // do nothing.
            ResetSteamPurchase();
            mPendingTab = -1;
            mCatalogMotion.CancelAndRestore();
            mCatalogEntering = true;
            // Invalidates failure callbacks from refreshes still in flight.
            mRequestVersion++;
            System.Observe(false);
            mHistoryView.CloseImmediate();
            mDialogs.CloseImmediate();
            mMembershipView.CloseImmediate();
            mNotice.CloseImmediate();
            foreach (var registration in mRegistrations)
            {
                registration.UnRegister();
            }
            mRegistrations.Clear();
        }

        private void Update()
        {
            // Fallback timer: if no order event or overlay close has shown the details by the
            // deadline, they are shown here.
            if (mSteamPurchaseBusy && !string.IsNullOrEmpty(mSteamOrderId) &&
                Time.realtimeSinceStartupAsDouble >= mSteamDetailsAt)
            {
                ShowSteamOrderDetails(mSteamOrderId);
            }
        }

        private void OnDestroy()
        {
            mRetryButton.onClick.RemoveListener(Refresh);
            mEnergyDetails.onClick.RemoveListener(OpenEnergyDetails);
            mMembershipDetails.onClick.RemoveListener(OpenMembership);
            mPurchaseHistory.onClick.RemoveListener(OpenHistory);
            mMonthlyTab.onClick.RemoveListener(SelectMonthly);
            mAnnualTab.onClick.RemoveListener(SelectAnnual);
            mPointsTab.onClick.RemoveListener(SelectPoints);
        }
        private void OpenEnergyDetails()
        {
            mMembershipView.Open();
        }
        public void OpenMembership()
        {
            mMembershipView.Open();
        }
        private void OpenHistory()
        {
            mHistoryView.Open(false);
        }

        public void SelectMonthly()
        {
            SelectTab(0);
        }
        private void SelectAnnual()
        {
            SelectTab(1);
        }
        private void SelectPoints()
        {
            SelectTab(2);
        }
        /// <summary>
        /// Ignores tabs with no products. Reselecting the current tab cancels any pending switch
        /// and restores the catalog. If a fade is already running, only mPendingTab is replaced.
        /// For example, clicking annual and then points during one fade-out ends on points.
        /// </summary>
        private void SelectTab(int tab)
        {
            if (!(Model.Catalog?.products?.Any(p => MatchesTab(p, tab)) ?? false))
            {
                return;
            }
            if (mSelectedTab == tab)
            {
                mPendingTab = -1;
                mCatalogMotion.CancelAndRestore();
                return;
            }
            if (mPendingTab == tab)
            {
                return;
            }
            mPendingTab = tab;
            if (mCatalogMotion.IsExiting)
            {
                return;
            }
            // The completion reads mPendingTab when the fade ends, not the argument, so the latest
            // click wins.
            mCatalogMotion.FadeOut(() =>
            {
                mSelectedTab = mPendingTab;
                mPendingTab = -1;
                RenderCatalog();
                mCatalogMotion.ShowImmediate();
            });
        }

        /// <summary>
        /// A session change drops the Steam purchase and closes the membership and notice views.
        /// Catalog or session changes re-render the cards, and every update refreshes balances and
        /// purchase state.
        /// </summary>
        private void OnUpdated(CreditsUpdatedEvent change)
        {
            if (change.Resource == "session")
            {
                ResetSteamPurchase();
                mSteamOrderId = null;
                mMembershipView.CloseImmediate();
                mNotice.CloseImmediate();
            }
            if (change.Resource == "catalog" || change.Resource == "session")
            {
                RenderCatalog();
            }
            RefreshBalances();
            RefreshPurchaseState();
        }
        /// <summary>
        /// The three requests share one failure handler, so the last failure to arrive sets the
        /// status text. On success the status is cleared when RenderCatalog runs with a loaded
        /// catalog.
        /// </summary>
        private void Refresh()
        {
            var version = ++mRequestVersion;
            mRefreshError = false;
            SetStatus(LanKit.GetLan("payment.refreshingTopup"), false);
            Action<CreditsError> fail = value =>
            {
                // this != null uses Unity's destroyed-object check, so callbacks after destruction
                // are ignored.
                if (this != null && isActiveAndEnabled && version == mRequestVersion)
                {
                    mRefreshError = true;
                    SetStatus(value.ToString(), true);
                }
            };
            System.RefreshCatalog(fail, null);
            System.RefreshWallet(fail);
            System.RefreshSubscription(fail);
        }
        private void RenderCatalog()
        {
            // With no catalog, products is empty and every tab button is hidden.
            var products = Model.Catalog?.products ?? Array.Empty<CreditsProduct>();
            var availability = new[]
            {
                products.Any(p => MatchesTab(p, 0)),
                products.Any(p => MatchesTab(p, 1)),
                products.Any(p => MatchesTab(p, 2))
            };
            mMonthlyTab.gameObject.SetActive(availability[0]);
            mAnnualTab.gameObject.SetActive(availability[1]);
            mPointsTab.gameObject.SetActive(availability[2]);
            // A pending tab whose products disappeared is cancelled and the catalog restored.
            if (mPendingTab >= 0 && !availability[mPendingTab])
            {
                mPendingTab = -1;
                mCatalogMotion.CancelAndRestore();
            }
            // Falls back to the first available tab. For example, availability [false, false,
            // true] selects 2. With none available, FindIndex gives -1, so no tab is highlighted
            // and no product matches.
            if (mSelectedTab < 0 || !availability[mSelectedTab])
            {
                mSelectedTab = Array.FindIndex(availability, available => available);
            }
            var visible = products.Where(p => MatchesTab(p, mSelectedTab)).ToArray();
            // mTabLabels must be at least as long as mTabBackgrounds, and each background needs an
            // ObviTroInteractionMotion component.
            for (var index = 0; index < mTabBackgrounds.Length; index++)
            {
                mTabBackgrounds[index].sprite = index == mSelectedTab ? mTabSelected : mTabNormal;
                mTabLabels[index].color = index == mSelectedTab ? mSelectedText : mNormalText;
                mTabBackgrounds[index].GetComponent<ObviTroInteractionMotion>()
                    .SetSelected(index == mSelectedTab, false);
            }
            for (var index = 0; index < visible.Length; index++)
            {
                if (index == mCards.Count)
                {
                    mCards.Add(Instantiate(mCardTemplate, mContent, false));
                }
                // The entrance animation plays only on the first render, on a reactivated card, or
                // on a card now showing a different product. Rebinding the same product, such as
                // after a subscription change, does not replay it.
                var playEntrance = mCatalogEntering ||
                    !mCards[index].gameObject.activeSelf ||
                    !mCards[index].ShowsProduct(visible[index].productId);
                mCards[index].Bind(visible[index], Buy, Model.Subscription?.currentPeriod?.tierId);
                mCards[index].gameObject.SetActive(true);
                if (playEntrance)
                {
                    mCards[index].PlayEntrance();
                }
            }
            // Cards beyond the visible count are hidden but kept for later renders.
            for (var index = visible.Length; index < mCards.Count; index++)
            {
                mCards[index].gameObject.SetActive(false);
            }
            mCatalogEntering = false;
            mOfficialPaymentHint.SetActive(false);
            mSteamPaymentHint.SetActive(PaymentChannelRuntime.IsSteam);
            // Clears the "refreshing" status only once a catalog exists and no refresh has failed.
            if (Model.Catalog != null && !mRefreshError)
            {
                SetStatus("", false);
            }
            RefreshPurchaseState();
        }
        /// <summary>
        /// Tab 0 matches non-annual memberships, tab 1 annual memberships, and tab 2 the
        /// permanent_points kind; a null product or any other tab index matches nothing.
        /// </summary>
        private static bool MatchesTab(CreditsProduct product, int tab)
        {
            if (product == null)
            {
                return false;
            }
            if (tab == 2)
            {
                return product.kind == "permanent_points";
            }
            return (tab == 0 || tab == 1)
                && product.kind == "membership"
                && product.isAnnual == (tab == 1);
        }
        /// <summary>
        /// Shows "—" while the wallet is not loaded and "0" when it has no membership progress. The
        /// rich-text closing tags close markup that begins in the localized prefix.
        /// </summary>
        private void RefreshBalances()
        {
            var wallet = Model.Wallet;
            mEnergy.text = LanKit.Format("membership.walletRemaining",
                wallet == null ? "—" : wallet.membershipProgress == null ? "0" : CreditsDisplay.Points(wallet.membershipProgress.remainingPoints));
            mNaturalEnergy.text = LanKit.GetLan("membership.totalRichPrefix") +
                CreditsDisplay.TotalPoints(wallet) + "</b></size>";
            mMonthlyState.text = Model.Subscription == null
                ? LanKit.GetLan("membership.unknown")
                : CreditsDisplay.PeriodName(Model.Subscription.currentPeriod) ?? LanKit.GetLan("membership.none");
            RefreshPurchaseState();
        }
        /// <summary>
        /// The downgrade check runs before either payment channel, so a lower tier is refused with
        /// a toast instead of being quoted.
        /// </summary>
        private void Buy(CreditsProduct product)
        {
            if (CreditsPaymentPolicy.IsMembershipDowngrade(product, Model.Catalog, Model.Subscription, System.ServerNow))
            {
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.higherTier"), 2);
                return;
            }
            if (PaymentChannelRuntime.IsSteam)
            {
                BuyWithSteam(product);
                return;
            }
            UIPopUpOfficialPayment.OpenCredits(product);
        }
        /// <summary>
        /// Bumping the version invalidates all outstanding quote, order and confirmation callbacks
        /// before the state and popups are cleared.
        /// </summary>
        private void ResetSteamPurchase()
        {
            mSteamPurchaseVersion++;
            mSteamOrderId = null;
            mSteamProduct = null;
            mSteamOverlayClosed = false;
            mSteamPurchaseBusy = false;
            if (mSteamConfirmation != null)
            {
                UIKit.ClosePanel(mSteamConfirmation);
            }
            mSteamConfirmation = null;
            CloseSteamLoading();
        }
        /// <summary>
        /// Closes the loading panel only if the open one is the one this panel opened, so a loading
        /// panel from elsewhere stays open.
        /// </summary>
        private void CloseSteamLoading()
        {
            if (mSteamLoading != null && UIKit.GetPanel<UIPopUpLoading>() == mSteamLoading)
            {
                UIKit.ClosePanel(mSteamLoading);
            }
            mSteamLoading = null;
        }
        /// <summary>
        /// Asks for confirmation when credit is applied, when nothing is payable, or when any
        /// change upgrades a membership. For example, credit 0, payable 999 and no upgrade changes
        /// gives false, and the order is submitted directly. The quote must be non-null.
        /// </summary>
        public static bool NeedsSteamPurchaseConfirmation(CreditsQuote quote)
        {
            return quote.creditAmountCents > 0 ||
                quote.payableAmountCents == 0 ||
                quote.changes?.Any(c => c.operation == "upgrade_current" ||
                    c.operation == "upgrade_scheduled") == true;
        }
        private bool IsSteamPurchaseAlive(int version)
        {
            return this != null && isActiveAndEnabled && version == mSteamPurchaseVersion;
        }
        /// <summary>
        /// Refuses to start while a purchase is busy, an order is being created, or any loading
        /// panel is open.
        /// </summary>
        private void BuyWithSteam(CreditsProduct product)
        {
            if (mSteamPurchaseBusy || System.IsCreating ||
                UIKit.GetPanel<UIPopUpLoading>() != null)
            {
                return;
            }
            // The product is stored before the pending-order check because the details popup and
            // the error fallback both use it.
            mSteamProduct = product;
            mSteamOrderId = null;
            mSteamOverlayClosed = false;
            var pending = product.kind == "membership"
                ? System.FindPendingMembershipOrder()
                : null;
            // An existing pending membership order is shown instead of starting a second one.
            if (!string.IsNullOrEmpty(pending))
            {
                ShowSteamOrderDetails(pending);
                return;
            }
            var version = ++mSteamPurchaseVersion;
            mSteamPurchaseBusy = true;
            mSteamLoading = UIPopUpLoading.Open(true);
            RefreshPurchaseState();
            // A create left pending by an earlier attempt is retried instead of quoting again.
            if (System.HasPendingCreate)
            {
                SubmitSteamOrder(version, null);
                return;
            }
            // Uses the first payment option the policy allows; with none, the purchase ends with
            // an error.
            var option = (product.paymentOptions ?? Array.Empty<CreditsPaymentOption>())
                .FirstOrDefault(CreditsPaymentPolicy.Allows);
            if (option == null)
            {
                SteamPurchaseError(version, new CreditsError
                {
                    message = LanKit.GetLan("payment.noSteamMethods")
                });
                return;
            }
            System.Quote(product, option, quote =>
            {
                if (!IsSteamPurchaseAlive(version))
                {
                    return;
                }
                if (!NeedsSteamPurchaseConfirmation(quote))
                {
                    SubmitSteamOrder(version, quote);
                    return;
                }
                // The loading panel is closed so the confirmation popup can be answered.
                CloseSteamLoading();
                var upgrade = quote.changes?.Any(c => c.operation == "upgrade_current" ||
                    c.operation == "upgrade_scheduled") == true;
                // The owned-tier prefix is added only for upgrades and only when the current
                // period has a name.
                var owned = upgrade ? CreditsDisplay.PeriodName(Model.Subscription?.currentPeriod) : "";
                var message = (string.IsNullOrEmpty(owned)
                    ? ""
                    : LanKit.Format("membership.ownedPrefix", owned)) +
                    LanKit.Format(upgrade ? "membership.upgradeConfirm" : "membership.purchaseConfirm",
                        CreditsDisplay.Money(quote.creditAmountCents),
                        CreditsDisplay.Money(quote.payableAmountCents));
                ShowSteamConfirmation(version, message, () => SubmitSteamOrder(version, quote));
            }, error => SteamPurchaseError(version, error));
        }
        /// <summary>
        /// One abort handler serves both Cancel and dismissal. Because it increments the version, a
        /// second call, such as a dismissal after Cancel, fails the alive check and does nothing.
        /// </summary>
        private void ShowSteamConfirmation(int version, string message, Action confirm)
        {
            Action abort = () =>
            {
                if (!IsSteamPurchaseAlive(version))
                {
                    return;
                }
                mSteamConfirmation = null;
                mSteamPurchaseBusy = false;
                mSteamPurchaseVersion++;
                RefreshPurchaseState();
            };
            mSteamConfirmation = UIPopUpConfirmCancel.Open(new UIPopUpConfirmCancelData(
                message,
                () =>
                {
                    if (!IsSteamPurchaseAlive(version))
                    {
                        return;
                    }
                    mSteamConfirmation = null;
                    confirm();
                },
                abort,
                "",
                LanKit.GetLan("common.confirm"),
                LanKit.GetLan("common.cancel"))
            {
                OnDismissed = abort
            });
        }
        private void SubmitSteamOrder(int version, CreditsQuote quote)
        {
            // Reopens the loading panel that was closed for the confirmation.
            if (mSteamLoading == null)
            {
                mSteamLoading = UIPopUpLoading.Open(true);
            }
            // Records the order and arms the 15-second fallback. If the overlay already closed,
            // details open now; otherwise order updates decide when.
            Action<CreditsOrder> success = order =>
            {
                if (!IsSteamPurchaseAlive(version))
                {
                    return;
                }
                mSteamOrderId = order.orderId;
                mSteamDetailsAt = Time.realtimeSinceStartupAsDouble + 15;
                if (mSteamOverlayClosed)
                {
                    ShowSteamOrderDetails(order.orderId);
                    return;
                }
                RefreshPurchaseState();
                ObserveSteamOrder(order);
            };
            // A null quote means a pending create is retried instead of a new order being created.
            if (quote == null)
            {
                this.SendCommand(new RetryCreditsOrderCommand(success, error => SteamPurchaseError(version, error)));
                return;
            }
            this.SendCommand(new CreateCreditsOrderCommand(quote, success, error => SteamPurchaseError(version, error)));
        }
        /// <summary>
        /// Fallbacks run in order: a downgrade toast, the server's active order, this flow's own
        /// order, a pending create shown without an id, and finally a plain error dialog.
        /// </summary>
        private void SteamPurchaseError(int version, CreditsError error)
        {
            if (!IsSteamPurchaseAlive(version))
            {
                return;
            }
            CloseSteamLoading();
            mSteamPurchaseBusy = false;
            RefreshPurchaseState();
            if (error.errorCode == "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED")
            {
                this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.higherTier"), 2);
                return;
            }
            if (!string.IsNullOrEmpty(error.activeOrderId))
            {
                ShowSteamOrderDetails(error.activeOrderId);
                return;
            }
            if (!string.IsNullOrEmpty(mSteamOrderId))
            {
                ShowSteamOrderDetails(mSteamOrderId);
                return;
            }
            if (System.HasPendingCreate)
            {
                UIPopUpOfficialPayment.OpenSteamOrder(null, mSteamProduct);
                return;
            }
            UIPopUpSingleBtn.Open(error.ToString(),
                null, LanKit.GetLan("common.gotIt"), null);
        }
        /// <summary>
        /// Acts only on the tracked order. A completed order opens details. Other orders open
        /// details if work is pending, a cancellation is unconfirmed, or the status is anything but
        /// pending_payment, so plain pending_payment keeps waiting.
        /// </summary>
        private void ObserveSteamOrder(CreditsOrder order)
        {
            if (order == null || string.IsNullOrEmpty(mSteamOrderId) || order.orderId != mSteamOrderId)
            {
                return;
            }
            if (order.status == "completed")
            {
                ShowSteamOrderDetails(order.orderId);
                return;
            }
            if (CreditsOrderState.HasPendingWork(order) || System.IsCancellationUnconfirmed(order.orderId) ||
                order.status != "pending_payment")
            {
                ShowSteamOrderDetails(order.orderId);
            }
        }
        /// <summary>
        /// Ends tracking before opening the popup: the version bump drops callbacks, and clearing
        /// the id stops the Update timer and overlay handlers. The product is kept for the popup.
        /// </summary>
        private void ShowSteamOrderDetails(string id)
        {
            mSteamPurchaseVersion++;
            mSteamOrderId = null;
            CloseSteamLoading();
            mSteamPurchaseBusy = false;
            RefreshPurchaseState();
            UIPopUpOfficialPayment.OpenSteamOrder(id, mSteamProduct);
        }
        /// <summary>
        /// Cards are disabled while any order creation is in flight or a Steam purchase is busy.
        /// </summary>
        private void RefreshPurchaseState()
        {
            foreach (var card in mCards)
            {
                card.SetCurrentTier(Model.Subscription?.currentPeriod?.tierId);
                card.SetPurchasing(System.IsCreating || mSteamPurchaseBusy);
            }
        }
        /// <summary>
        /// Empty or whitespace text hides the status. The show animation plays only when the status
        /// goes from hidden to visible, not on every text change.
        /// </summary>
        private void SetStatus(string text, bool retry)
        {
            var visible = !string.IsNullOrWhiteSpace(text);
            var show = visible && !mStatus.gameObject.activeSelf;
            mStatus.text = text;
            mStatus.gameObject.SetActive(visible);
            mRetryButton.gameObject.SetActive(retry);
            if (show)
            {
                mStatusMotion.HideImmediate();
                mStatusMotion.Show(null);
            }
        }
        /// <summary>
        /// Returns the shared application architecture that every GetModel, GetSystem and event
        /// call here goes through.
        /// </summary>
        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }
    }
}
