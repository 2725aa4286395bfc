/*
 * Runs the official web payment popup in one of three modes chosen in OnOpen: Steam order
 * recovery, credits purchases, or a recharge flow started through the caller's OnConfirm callback
 * and followed through payment events. Each mode renders into the same views: method selection, a
 * QR or browser payment step, and a result view, switched by ShowPayment, ShowResult, ShowPending
 * and PresentView. The mVersion counter is captured by every asynchronous callback and compared in
 * IsAlive, so responses that arrive after a reopen, close or session change are dropped. The mBusy
 * and mRequesting flags block user actions while a command is outstanding. OnInit wires the
 * buttons once, OnOpen resets state and registers events, and OnClose or ClosePaymentPanel
 * unregisters them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using QFramework;
using TMPro;
using Sirenix.OdinInspector;
namespace QFramework.Example
{
	/// <summary>
	/// Implements IController so that GetSystem, GetModel, SendCommand and RegisterEvent resolve
	/// against the architecture returned by GetArchitecture.
	/// </summary>
	public class UIPopUpOfficialPayment : UIPanel,IController
	{
		public const string Name = "UIPopUpOfficialPayment";
		[SerializeField] GameObject mQrLoading;
		/// <summary>
		/// Blocking loading panel opened by SetQrLoading(true); while it is set, RequestClose
		/// refuses to close.
		/// </summary>
		UIPopUpLoading mQrBlockingLoading;
		/// <summary>
		/// Key of the last credits action that was rendered, built as "type:payload" in
		/// RenderCreditsOrder and used to skip redrawing an unchanged action.
		/// </summary>
		string mCreditsAction;
		string mCreditsOpenedBrowserAction;
		/// <summary>
		/// Non-blocking loading overlay shown while a credits order is paid but not yet fulfilled;
		/// opened by BeginCreditsLoading and released only through CloseCreditsLoading.
		/// </summary>
		UIPopUpLoading mCreditsLoading;
		Coroutine mCreditsResultWait;
		/// <summary>
		/// Set when the user confirms cancel while a credits quote or create is still in flight; it
		/// is acted on when that request returns.
		/// </summary>
		bool mCreditsCancelRequested;
		/// <summary>
		/// Order and action key of the payment-entry error dialog last shown, so the same broken
		/// action opens the dialog only once.
		/// </summary>
		string mPaymentActionError;
		/// <summary>
		/// Order id the credits overlay was opened for; BeginCreditsLoading will not reopen it for
		/// the same id.
		/// </summary>
		string mCreditsLoadingOrderId;
		Coroutine mCreditsLoadingTimeout;
		/// <summary>
		/// CanvasGroup of the credits overlay, with its original input flags below, saved so
		/// CloseCreditsLoading can restore them.
		/// </summary>
		CanvasGroup mCreditsLoadingInput;
		bool mLoadingBlocksRaycasts;
		bool mLoadingInteractable;
		[SerializeField] UIBackdropBlurHost Backdrop;
		[SerializeField] ObviTroVisibilityMotion mContentMotion;
		[SerializeField] ObviTroVisibilityMotion mPaymentMotion;
		[SerializeField] ObviTroVisibilityMotion mResultMotion;
		[SerializeField] GameObject mMethodSelection;
		[SerializeField] GameObject mQrStep;
		[SerializeField] Button mNextButton;
		[SerializeField] GameObject mAlipayHintIcon;
		[SerializeField] GameObject mWechatHintIcon;
		[SerializeField] GameObject mBrowserPaymentView;
		[SerializeField] GameObject mQrFrame;
		/// <summary>
		/// True only while the method-selection step is on screen; ChangeMethod and
		/// ConfirmPaymentMethod do nothing otherwise.
		/// </summary>
		bool mChoosingMethod;
		/// <summary>
		/// Designed button positions captured in OnInit, restored before ShowMethodSelection
		/// centres a lone button.
		/// </summary>
		Vector2 mAlipayPosition;
		Vector2 mWechatPosition;
		Coroutine mShowContent;
		/// <summary>
		/// Keeps the backdrop frame aligned; Sync is called every frame in Update.
		/// </summary>
		UIPopupFrameFollow mFrame;
		/// <summary>
		/// Order currently shown. In credits and Steam modes it is built from a CreditsOrder, so
		/// the shared views can read status, amount and currency in one shape.
		/// </summary>
		PaymentOrderDto mOrder;
		string mMethod;
		string mBrowserUrl;
		bool mBeginNextFrame;
		/// <summary>
		/// A create or query request is outstanding; cleared by the render and error paths.
		/// </summary>
		bool mRequesting;
		/// <summary>
		/// A cancel or query command is outstanding; controls stay disabled while it is set.
		/// </summary>
		bool mBusy;
		/// <summary>
		/// The result view shows an order that is not terminal, so the result button re-queries
		/// instead of closing.
		/// </summary>
		bool mPending;
		bool mSuccess;
		/// <summary>
		/// Order that belongs to another channel, or any order in Steam recovery; it is never
		/// cancelled from here, and the method is shown as the Steam wallet.
		/// </summary>
		bool mForeignOrder;
		/// <summary>
		/// Generation counter, raised on open, close, session loss and Steam completion; callbacks
		/// whose captured value no longer matches are ignored.
		/// </summary>
		int mVersion;
		bool mClosing;
		UIPopUpConfirmCancel mCancelConfirmation;
		/// <summary>
		/// QR texture and sprite are generated here and destroyed in ClearQr.
		/// </summary>
		Texture2D mQrTexture;
		Sprite mQrSprite;
		[SerializeField] public RectTransform BackdropFrameRoot;
		[SerializeField] public RectTransform PaymentView;
		[SerializeField] public RectTransform ResultView;
		[SerializeField] public Button BtnAlipay;
		[SerializeField] public Button BtnWechat;
		[SerializeField] public Button BtnClose;
		[SerializeField] public Button BtnBack;
		[SerializeField] public Button BtnRetry;
		[SerializeField] public Button BtnBrowser;
		[SerializeField] public Image ImgQRCode;
		[SerializeField] public Image ImgAlipaySelected;
		[SerializeField] public Image ImgWechatSelected;
		[SerializeField] public Image ImgSuccess;
		[SerializeField] public Image ImgFailure;
		[SerializeField] public TextMeshProUGUI TmpProduct;
		[SerializeField] public TextMeshProUGUI TmpPrice;
		[SerializeField] public TextMeshProUGUI TmpPaymentStatus;
		[SerializeField] public TextMeshProUGUI TmpScanHint;
		[SerializeField] public TextMeshProUGUI TmpResultTitle;
		[SerializeField] public TextMeshProUGUI TmpResultMessage;
		[SerializeField] public TextMeshProUGUI TmpResultProduct;
		[SerializeField] public TextMeshProUGUI TmpResultPrice;
		[SerializeField] public TextMeshProUGUI TmpResultMethod;
		[SerializeField] public TextMeshProUGUI TmpResultAction;
		UIPopUpOfficialPaymentData mData;
		/// <summary>
		/// Label of the back button, switched between the top-up, cancel-order and back wordings
		/// depending on the mode.
		/// </summary>
		[SerializeField] TMP_Text mResultBackLabel;
		/// <summary>
		/// The inline indicator is always hidden; a UIPopUpLoading panel is used instead. When
		/// hiding, that panel is closed only if UIKit still returns this same instance for the
		/// loading type, so a different loading panel is left open. The reference is dropped either
		/// way.
		/// </summary>
		void SetQrLoading(bool visible)
		{
			mQrLoading.SetActive(false);
			if (visible)
			{
				ImgQRCode.gameObject.SetActive(false);
				if (mQrBlockingLoading == null)
				{
					mQrBlockingLoading = UIPopUpLoading.Open(true);
				}
				mQrBlockingLoading.transform.SetAsLastSibling();
				return;
			}
			if (mQrBlockingLoading != null)
			{
				if (UIKit.GetPanel<UIPopUpLoading>() == mQrBlockingLoading)
				{
					UIKit.ClosePanel(mQrBlockingLoading);
				}
				mQrBlockingLoading = null;
			}
		}
		/// <summary>
		/// Latest credits order rendered by this panel; null until a create, query or recovery
		/// returns one.
		/// </summary>
		CreditsOrder mCreditsOrder;
		/// <summary>
		/// Opens the overlay only for a paid-but-unfulfilled order, and at most once per order id,
		/// so repeated status pushes do not restart the timeout. The overlay's CanvasGroup has
		/// raycasts and interaction switched off, which lets input pass through to this panel while
		/// the spinner shows. Its original flags are saved for CloseCreditsLoading.
		/// </summary>
		void BeginCreditsLoading()
		{
			if (mCreditsOrder == null || !ShouldKeepCreditsLoading(mCreditsOrder.status, false) || mCreditsLoadingOrderId == mCreditsOrder.orderId)
				return;
			mCreditsLoadingOrderId = mCreditsOrder.orderId;
			if (mCreditsResultWait != null) StopCoroutine(mCreditsResultWait);
			mCreditsResultWait = null;
			if (mCreditsLoading == null)
				mCreditsLoading = UIPopUpLoading.Open(false);
			else
				mCreditsLoading.transform.SetAsLastSibling();
			var input = mCreditsLoading.GetComponent<CanvasGroup>();
			if (input == null) input = mCreditsLoading.gameObject.AddComponent<CanvasGroup>();
			mCreditsLoadingInput = input;
			mLoadingBlocksRaycasts = input.blocksRaycasts;
			mLoadingInteractable = input.interactable;
			input.blocksRaycasts = false;
			input.interactable = false;
			// Closes the overlay after 15 unscaled seconds even if the order never reaches a final
			// state.
			mCreditsLoadingTimeout = StartCoroutine(EndCreditsLoadingTimeout());
		}
		/// <summary>
		/// Closing is deferred to FinishCreditsLoadingAfterResult, so the overlay stays until the
		/// new view has finished animating in. It is started only when an overlay exists and no
		/// wait is already running.
		/// </summary>
		void FinishCreditsLoadingWhenVisible()
		{
			if (mCreditsLoading != null && mCreditsResultWait == null)
				mCreditsResultWait = StartCoroutine(FinishCreditsLoadingAfterResult());
		}
		/// <summary>
		/// The browserOpened argument is not read; only the status "paid_pending_fulfillment" keeps
		/// the overlay.
		/// </summary>
		public static bool ShouldKeepCreditsLoading(string status, bool browserOpened) => status == "paid_pending_fulfillment";
		/// <summary>
		/// The handle is cleared before CloseCreditsLoading, so that method does not try to stop
		/// this running coroutine.
		/// </summary>
		IEnumerator EndCreditsLoadingTimeout()
		{
			yield return new WaitForSecondsRealtime(15f);
			mCreditsLoadingTimeout = null;
			CloseCreditsLoading();
		}
		/// <summary>
		/// Resets the request flags and the spinner and re-enables controls, then shows a generic
		/// query-failed toast; the message argument is not displayed.
		/// </summary>
		void ShowCreditsQueryError(string message)
		{
			mBusy = mRequesting = false;
			SetQrLoading(false);
			SetControls(true);
			this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.queryFailed"), 2f);
			CloseCreditsLoading();
		}
		/// <summary>
		/// Can be called repeatedly. It stops both overlay coroutines and restores the saved input
		/// flags. It closes the overlay only if UIKit still returns this instance, then forgets the
		/// overlay.
		/// </summary>
		void CloseCreditsLoading()
		{
			if (mCreditsLoadingTimeout != null) StopCoroutine(mCreditsLoadingTimeout);
			mCreditsLoadingTimeout = null;
			if (mCreditsResultWait != null) StopCoroutine(mCreditsResultWait);
			mCreditsResultWait = null;
			if (mCreditsLoadingInput != null)
			{
				mCreditsLoadingInput.blocksRaycasts = mLoadingBlocksRaycasts;
				mCreditsLoadingInput.interactable = mLoadingInteractable;
				mCreditsLoadingInput = null;
			}
			if (mCreditsLoading != null && UIKit.GetPanel<UIPopUpLoading>() == mCreditsLoading)
				UIKit.ClosePanel(mCreditsLoading);
			mCreditsLoading = null;
		}
		/// <summary>
		/// Waits one frame, then until the content coroutine ends, the backdrop is ready and the
		/// content is fully visible. The view currently active, result or payment, must also have
		/// finished its motion at full visibility. Only then is the overlay closed.
		/// </summary>
		IEnumerator FinishCreditsLoadingAfterResult()
		{
			yield return null;
			while (mShowContent != null || Backdrop.IsPreparingBackdrop || mContentMotion.IsTransitioning
				|| (ResultView.gameObject.activeSelf ? mResultMotion.IsTransitioning || mResultMotion.Visibility < 1f : mPaymentMotion.IsTransitioning || mPaymentMotion.Visibility < 1f)
				|| mContentMotion.Visibility < 1f)
				yield return null;
			// Cleared before CloseCreditsLoading so it does not stop this coroutine from inside
			// itself.
			mCreditsResultWait = null;
			CloseCreditsLoading();
		}
		CreditsSystem Credits => this.GetSystem<CreditsSystem>();
		/// <summary>
		/// Null options count as none. A method counts only if the policy allows the option, the
		/// channel is "official" and the method matches; for example, a lone allowed official
		/// alipay option makes "wechat_pay" unsupported.
		/// </summary>
		bool SupportsCreditsMethod(string method) => (mData.CreditsProduct.paymentOptions ?? Array.Empty<CreditsPaymentOption>()).Any(option =>
			CreditsPaymentPolicy.Allows(option) && option.channel == "official" && option.method == method);
		/// <summary>
		/// Entry point for credits purchases. It refuses outside official web. A panel that is
		/// fading out is closed and reopened, while an active panel is left as is. A pending
		/// unconfirmed create leads to a recovery prompt instead of a new purchase.
		/// </summary>
		public static void OpenCredits(CreditsProduct product)
		{
			if (!PaymentChannelRuntime.IsOfficialWeb)
			{
				GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.useSteam"), 2f);
				return;
			}
			var panel = UIKit.GetPanel<UIPopUpOfficialPayment>();
			if (panel != null && panel.mClosing) UIKit.ClosePanel(panel);
			else if (panel != null && panel.gameObject.activeInHierarchy) return;
			if (GameApp.Interface.GetSystem<CreditsSystem>().HasPendingCreate)
			{
				UIPopUpSingleBtn.Open(LanKit.GetLan("payment.previousUnconfirmed"),
					() => RecoverCreditsOrder(product), LanKit.GetLan("payment.queryPrevious"));
				return;
			}
			// The first option the policy allows sets the initial method; OnConfirm and OnCancel
			// stay null because the credits flow drives the order itself.
			var option = (product.paymentOptions ?? Array.Empty<CreditsPaymentOption>()).FirstOrDefault(CreditsPaymentPolicy.Allows);
			if (option == null)
			{
				GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.noMethods"), 2f);
				return;
			}
			UIKit.OpenPanel<UIPopUpOfficialPayment>(new UIPopUpOfficialPaymentData(option.method, null, null,
				product.displayName, product.amountCents, product.currency, null) { CreditsProduct = product });
		}

		/// <summary>
		/// Runs when the user asks to query the previous order, so it re-reads CreditsSystem state,
		/// which may have changed since the prompt opened. If the retry fails but the error names
		/// an active order, that order is queried and shown; a still-pending create gets a dialog,
		/// and other errors get a toast.
		/// </summary>
		static void RecoverCreditsOrder(CreditsProduct product)
		{
			var credits = GameApp.Interface.GetSystem<CreditsSystem>();
			if (credits.IsCreating)
				GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.queryingPrevious"), 2f);
			else if (!credits.HasPendingCreate)
				GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.previousUpdated"), 2f);
			else
				GameApp.Interface.SendCommand(new RetryCreditsOrderCommand(order => ShowRecoveredCreditsOrder(product, order),
					error =>
					{
						if (!string.IsNullOrEmpty(error.activeOrderId))
							credits.QueryOrder(error.activeOrderId, order => ShowRecoveredCreditsOrder(product, order),
								queryError => GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.queryFailed"), 2f));
						else if (credits.HasPendingCreate) UIPopUpSingleBtn.Open(LanKit.GetLan("payment.previousQueryFailed"), null, LanKit.GetLan("common.gotIt"), null);
						else { GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(error.ToString(), 2f); }
					}));
		}
		/// <summary>
		/// Opens the panel with the order's own method, name, amount and currency, then renders the
		/// order at once so its current state replaces the view set up by OnOpen.
		/// </summary>
		static void ShowRecoveredCreditsOrder(CreditsProduct product, CreditsOrder order)
		{
			var data = new UIPopUpOfficialPaymentData(order.method, null, null, order.productName, order.amountCents,
				order.currency, null)
			{ CreditsProduct = product };
			var panel = UIKit.OpenPanel<UIPopUpOfficialPayment>(data);
			panel.RenderCreditsOrder(order);
		}

		/// <summary>
		/// Credits-mode setup. Updates for other orders are ignored, and while a request is
		/// outstanding only a "completed" update gets through. A session update raises mVersion,
		/// dropping in-flight callbacks, before closing. A language change re-resolves the product
		/// name, falling back to the stored name.
		/// </summary>
		void OpenCreditsPayment()
		{
			mCreditsOrder = null; mCreditsAction = null; mCreditsOpenedBrowserAction = null;
			mPaymentActionError = null;
			mCreditsCancelRequested = false; mCreditsLoadingOrderId = null;
			mEvents.Add(this.RegisterEvent<CreditsOrderUpdatedEvent>(e =>
			{
				if (e.Order.orderId != mCreditsOrder?.orderId) return;
				if ((mBusy || mRequesting) && e.Order.status != "completed") return;
				RenderCreditsOrder(e.Order);
			}));
			mEvents.Add(this.RegisterEvent<CreditsUpdatedEvent>(e => {
				if (e.Resource == "session") { mVersion++; CloseSelf(); }
			}));
			mEvents.Add(this.RegisterEvent<LanguageDisplayChangedEvent>(_ => TmpProduct.text = CreditsDisplay.ProductName(mData.CreditsProduct) ?? mData.ProductName));
			ShowMethodSelection();
			mBeginNextFrame = false;
		}
		/// <summary>
		/// If an order already exists and its mapped status is not terminal, it is re-queried
		/// instead of creating a second order. Otherwise it fetches a quote for the chosen official
		/// option, shows the payable amount, creates the order and renders it. If that order can
		/// pay through a valid browser URL, the browser opens right away.
		/// </summary>
		void BeginCreditsPayment()
		{
			if (mBusy || mRequesting) return;
			if (mCreditsOrder != null && mOrder != null && !PaymentOrderStatusDefine.IsTerminal(mOrder.status))
			{
				QueryCreditsOrder(); return;
			}
			mCreditsOrder = null; mOrder = null; mCreditsAction = null; mCreditsOpenedBrowserAction = null;
			mCreditsLoadingOrderId = null;
			mRequesting = true;
			ShowPayment(); SetControls(false); SetQrLoading(true); BeginCreditsLoading();
			TmpPaymentStatus.text = LanKit.GetLan("payment.fetchingAmount");
			int version = mVersion;
			Action<CreditsError> panelFailure = error =>
			{
				if (!IsAlive(version)) return;
				CreditsPaymentError(error);
			};
			Action<CreditsOrder> success = order =>
			{
				if (!IsAlive(version)) return;
				RenderCreditsOrder(order);
			};
			// Checked after the spinner is shown; HandleRechargeStartError hides it again.
			if (Credits.HasPendingCreate)
			{
				HandleRechargeStartError(LanKit.GetLan("payment.previousUnconfirmedReturn"));
				return;
			}
			var option = (mData.CreditsProduct.paymentOptions ?? Array.Empty<CreditsPaymentOption>()).FirstOrDefault(value => value.channel == "official" && value.method == mMethod);
			if (option == null)
			{
				HandleRechargeStartError(LanKit.GetLan("payment.methodUnavailable"));
				return;
			}
			Credits.Quote(mData.CreditsProduct, option, quote =>
			{
				if (!IsAlive(version)) return;
				// A cancel confirmed during the quote closes the panel before any order is
				// created.
				if (mCreditsCancelRequested) { mRequesting = false; ClosePaymentPanel(); return; }
				// The quoted payable amount replaces the catalog price; for example, 600 cents in
				// CNY shows as "¥6".
				mData.PriceAmount = quote.payableAmountCents;
				TmpPrice.text = Price();
				TmpPaymentStatus.text = LanKit.GetLan("payment.creatingPayment");
				this.SendCommand(new CreateCreditsOrderCommand(quote, order => {
					success(order);
					// The browser opens only if this order is still the one rendered and it can
					// still be paid.
					if (IsAlive(version) && mCreditsOrder?.orderId == order.orderId
						&& order.action?.HasValidBrowserUrl == true && CreditsOrderState.CanPay(order, Credits.IsCancellationUnconfirmed(order.orderId))) OpenBrowser();
				}, panelFailure));
			}, panelFailure);
		}
		/// <summary>
		/// Checks run in a fixed order. A requested cancel closes the panel. A pending release
		/// returns to method selection, and a membership downgrade closes the popup. An error
		/// naming an active order queries and renders that order, keeping mRequesting set until it
		/// answers. A definite failure with nothing created returns to method selection. Only
		/// uncertain outcomes fall through to the start-error view.
		/// </summary>
		void CreditsPaymentError(CreditsError error)
		{
			SetQrLoading(false); mBusy = mRequesting = false;
			if (mCreditsCancelRequested) { ClosePaymentPanel(); return; }
			if (error.errorCode == "PURCHASE_RELEASE_PENDING")
			{
				CloseCreditsLoading(); ShowMethodSelection(); this.GetSystem<HintTopToastSystem>()?.Show(error.ToString(), 2f); return;
			}
			if (error.errorCode == "MEMBERSHIP_DOWNGRADE_NOT_ALLOWED")
			{
				this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.higherTier"), 2f);
				RequestClose();
				return;
			}
			if (!string.IsNullOrEmpty(error.activeOrderId))
			{
				mRequesting = true; int version = mVersion;
				Credits.QueryOrder(error.activeOrderId, order => { if (IsAlive(version)) RenderCreditsOrder(order); },
					queryError => { if (!IsAlive(version)) return; mRequesting = false; ShowMethodSelection(); this.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("payment.existingQueryFailed"), 2f); });
				return;
			}
			if (!error.IsUncertain && !Credits.HasPendingCreate && mCreditsOrder == null)
			{
				ShowMethodSelection(); this.GetSystem<HintTopToastSystem>()?.Show(error.ToString(), 2f); return;
			}
			HandleRechargeStartError(error.ToString());
			// The dialog appears only while the create is still unconfirmed, so the user does not
			// pay twice.
			if (Credits.HasPendingCreate) UIPopUpSingleBtn.Open(LanKit.GetLan("payment.currentUnconfirmed"), null, LanKit.GetLan("common.gotIt"), this);
		}
		/// <summary>
		/// Central credits renderer, used by event pushes, queries, creates and cancels. It rejects
		/// orders outside official web or not allowed by the policy. The order's status is mapped
		/// into mOrder, then the first matching case applies: terminal result, pending cancel,
		/// non-payable status, expiry, unchanged action, or a new payment action.
		/// </summary>
		void RenderCreditsOrder(CreditsOrder order)
		{
			if (!PaymentChannelRuntime.IsOfficialWeb || !CreditsPaymentPolicy.Allows(order.channel, order.method))
			{
				HandleRechargeStartError(LanKit.GetLan("payment.wrongChannel"));
				return;
			}
			mCreditsOrder = order;
			mRequesting = mBusy = false;
			mMethod = order.method; mData.ProductName = order.productName;
			// For example, "completed" becomes "Granted", "partially_refunded" becomes "Refunded",
			// and "pending_payment" or any unknown status becomes "Paying".
			string status = order.status == "completed" ? "Granted" : order.status == "cancelled" ? "Cancelled" : order.status == "closed" ? "Closed" : (order.status == "refunded" || order.status == "partially_refunded") ? "Refunded" : "Paying";
			// skuId is filled from productId; mData.SkuId is not set in credits mode, so
			// ResolveProductName returns the stored product name.
			mOrder = new PaymentOrderDto { orderId = order.orderId, skuId = order.productId, totalAmount = order.amountCents, currency = order.currency, method = order.method, channel = "official", status = status };
			if (PaymentOrderStatusDefine.IsTerminal(status))
			{
				if (mCancelConfirmation != null) UIKit.ClosePanel(mCancelConfirmation);
				mCancelConfirmation = null;
				ShowResult(order.status == "completed", CreditsDisplay.Status(order.status));
				FinishCreditsLoadingWhenVisible();
				return;
			}
			if (mCreditsCancelRequested)
			{
				// Cleared before cancelling so that the re-render CancelCreditsThen may trigger
				// does not start another cancel.
				mCreditsCancelRequested = false;
				CancelCreditsThen(ClosePaymentPanel);
				return;
			}
			if (order.status != "pending_payment")
			{
				if (order.status == "paid_pending_fulfillment")
				{
					// ShowPending sets a "confirming" title; a paid order overrides it with the
					// success title.
					ShowPending(CreditsOrderState.Message(order, false)); TmpResultTitle.text = LanKit.GetLan("payment.success");
				}
				else ShowPending(CreditsDisplay.Status(order.status));
				if (ShouldKeepCreditsLoading(order.status, false)) BeginCreditsLoading();
				else CloseCreditsLoading();
				return;
			}
			// Orders that can no longer be paid either exit directly or show a status message with
			// all payment artifacts cleared.
			if (!CreditsOrderState.CanPay(order, Credits.IsCancellationUnconfirmed(order.orderId)))
			{
				if (CreditsOrderState.CanExitPayment(order))
				{
					FinishCreditsCancellation(ClosePaymentPanel, CreditsOrderState.Message(order, false), true);
					return;
				}
				mCreditsAction = mCreditsOpenedBrowserAction = null; mBrowserUrl = null; ClearQr();
				ShowPending(CreditsOrderState.Message(order, Credits.IsCancellationUnconfirmed(order.orderId))); CloseCreditsLoading(); return;
			}
			var expiresAt = CreditsDisplay.Time(order.expiresAt);
			// Expiry is compared with the server clock, not the device clock.
			if (expiresAt.HasValue && expiresAt.Value <= Credits.ServerNow)
			{
				ShowPending(LanKit.GetLan("payment.timedOut")); CloseCreditsLoading(); return;
			}
			// For example, type "qr_code" with payload "abc" gives "qr_code:abc"; a missing action
			// gives ":".
			string action = order.action?.type + ":" + order.action?.payload;
			// The same action already on the payment view only re-enables controls, avoiding a new
			// QR texture on every push.
			if (mCreditsAction == action && PaymentView.gameObject.activeSelf)
			{
				SetControls(true);
				CloseCreditsLoading();
				return;
			}
			mCreditsAction = action; ShowCreditsPaymentAction(order.action); CloseCreditsLoading();
		}
		/// <summary>
		/// ShowPayment first resets the step and clears the old QR and browser URL;
		/// ShowBrowserPayment must follow it because ClearQr nulls mBrowserUrl. A browser URL is
		/// preferred over a QR payload. Any exception, a missing payload or a failed sprite
		/// switches to the error view. Controls are re-enabled in every case.
		/// </summary>
		void ShowCreditsPaymentAction(CreditsPaymentAction action)
		{
			ShowPayment();
			try
			{
				if (action?.HasValidBrowserUrl == true)
				{
					mPaymentActionError = null;
					ShowBrowserPayment(action.payload);
				}
				else
				{
					string payload = ResolveCreditsQrPayload(action);
					if (payload != null)
					{
						mQrTexture = PaymentQrCodeGenerator.CreateTexture(payload, 320, 4);
						mQrSprite = PaymentQrCodeGenerator.CreateSprite(mQrTexture);
						ImgQRCode.sprite = mQrSprite;
						ImgQRCode.gameObject.SetActive(mQrSprite != null);
						if (mQrSprite == null) { ShowPaymentActionError(); return; }
						mPaymentActionError = null;
						TmpPaymentStatus.text = LanKit.GetLan("payment.waiting");
					}
					else { ShowPaymentActionError(); }
				}
			}
			catch (Exception) { ShowPaymentActionError(); }
			SetControls(true);
		}
		/// <summary>
		/// The view is refreshed on every call, but the dialog opens once per order and action key,
		/// such as "o1:qr_code:x".
		/// </summary>
		void ShowPaymentActionError()
		{
			ShowResult(false, LanKit.GetLan("payment.unpaidRefresh")); TmpResultTitle.text = LanKit.GetLan("payment.detailsFailed"); TmpResultAction.text = LanKit.GetLan("payment.fetchAgain");
			string key = mCreditsOrder?.orderId + ":" + mCreditsAction;
			if (mPaymentActionError == key) return;
			mPaymentActionError = key;
			UIPopUpSingleBtn.Open(LanKit.GetLan("payment.entryFailed"), null, LanKit.GetLan("common.gotIt"), this);
		}
		/// <summary>
		/// Returns the payload only for type "qr_code" with non-blank text; whitespace or any other
		/// type gives null.
		/// </summary>
		public static string ResolveCreditsQrPayload(CreditsPaymentAction action)
		{
			if (string.IsNullOrWhiteSpace(action?.payload)) return null;
			return action.type == "qr_code" ? action.payload : null;
		}
		/// <summary>
		/// Clears request flags, overlay and payment artifacts, then runs next, usually closing the
		/// panel. A confirmed outcome is reported with a toast, and an unconfirmed one with a
		/// dialog the user must acknowledge.
		/// </summary>
		void FinishCreditsCancellation(Action next, string message, bool confirmed = false)
		{
			mBusy = mRequesting = false;
			CloseCreditsLoading();
			mCreditsAction = mCreditsOpenedBrowserAction = null; mBrowserUrl = null; ClearQr(); next();
			if (confirmed) this.GetSystem<HintTopToastSystem>()?.Show(message, 2f);
			else UIPopUpSingleBtn.Open(message, null, LanKit.GetLan("common.gotIt"), null);
		}
		/// <summary>
		/// Depends on RenderCreditsOrder having set mOrder together with mCreditsOrder. A payment
		/// result that already exists outranks the cancel and is rendered. An order that can exit
		/// is finished without a request, and one that cannot be cancelled is reported as
		/// unconfirmed. Otherwise it sends a cancel command and reports cancelled, exited or
		/// unconfirmed.
		/// </summary>
		void CancelCreditsThen(Action next)
		{
			if (mCreditsOrder == null || PaymentOrderStatusDefine.IsTerminal(mOrder.status))
			{
				next();
				return;
			}
			string unconfirmed = LanKit.GetLan("payment.cancelUnconfirmed");
			if (CreditsOrderState.HasPaymentResult(mCreditsOrder))
			{
				RenderCreditsOrder(mCreditsOrder);
				return;
			}
			if (CreditsOrderState.CanExitPayment(mCreditsOrder))
			{
				FinishCreditsCancellation(next, CreditsOrderState.Message(mCreditsOrder, false), true);
				return;
			}
			if (!mCreditsOrder.canCancel)
			{
				FinishCreditsCancellation(next, unconfirmed);
				return;
			}
			mBusy = true; SetControls(false);
			int version = mVersion; CloseCreditsLoading(); TmpPaymentStatus.text = LanKit.GetLan("payment.exiting");
			string id = mCreditsOrder.orderId;
			this.SendCommand(new CancelCreditsOrderCommand(id, order =>
			{
				if (!IsAlive(version)) return;
				if (CreditsOrderState.HasPaymentResult(order))
				{
					RenderCreditsOrder(order);
					return;
				}
				bool cancelled = order.status == "cancelled" || order.status == "closed";
				bool exited = CreditsOrderState.CanExitPayment(order);
				FinishCreditsCancellation(next, cancelled ? LanKit.GetLan("payment.cancelled") : exited ? LanKit.GetLan("payment.exitedProcessing") : unconfirmed, cancelled || exited);
			}, error =>
			{
				if (!IsAlive(version)) return;
				// On failure the cached order in CreditsModel is checked, so a payment that landed
				// meanwhile is still shown.
				if (this.GetModel<CreditsModel>().Orders.TryGetValue(id, out var latest) && CreditsOrderState.HasPaymentResult(latest))
					RenderCreditsOrder(latest);
				else
					FinishCreditsCancellation(next, unconfirmed);
			}));
		}
		/// <summary>
		/// Does nothing when there is no order or a request is outstanding; the result goes through
		/// RenderCreditsOrder, and a failure goes to ShowCreditsQueryError.
		/// </summary>
		void QueryCreditsOrder()
		{
			if (mCreditsOrder == null || mBusy || mRequesting) return;
			int version = mVersion; Credits.QueryOrder(mCreditsOrder.orderId, order => { if (IsAlive(version)) RenderCreditsOrder(order); }, error => { if (IsAlive(version)) ShowCreditsQueryError(error.ToString()); });
		}
		/// <summary>
		/// Success closes, a pending order is re-queried, and anything else goes through
		/// RequestClose, which may ask to cancel.
		/// </summary>
		void CreditsResultAction()
		{
			if (mBusy || mRequesting) return;
			if (mSuccess) RequestClose(); else if (mPending) QueryCreditsOrder(); else RequestClose();
		}
		/// <summary>
		/// Hides the QR frame, image, scan hint and status, and shows the browser view; the URL is
		/// kept for OpenBrowser.
		/// </summary>
		void ShowBrowserPayment(string url)
		{
			mBrowserUrl = url;
			mQrFrame.SetActive(false);
			ImgQRCode.gameObject.SetActive(false);
			TmpScanHint.transform.parent.gameObject.SetActive(false);
			TmpPaymentStatus.gameObject.SetActive(false);
			mBrowserPaymentView.SetActive(true);
			BtnBrowser.gameObject.SetActive(true);
		}
		/// <summary>
		/// In credits mode only supported methods are shown. The designed positions are restored
		/// first. When exactly one button is visible, it is centred: x =
		/// parentWidth*(0.5-anchorMin.x) + width*(pivot.x-0.5). For example, a parent 800 wide,
		/// anchorMin.x 0, a button 200 wide and pivot 0.5 give x=400.
		/// </summary>
		void ShowMethodSelection()
		{
			ShowPayment();
			mChoosingMethod = true;
			bool creditsPayment = mData.CreditsProduct != null;
			BtnAlipay.gameObject.SetActive(!creditsPayment || SupportsCreditsMethod("alipay"));
			BtnWechat.gameObject.SetActive(!creditsPayment || SupportsCreditsMethod("wechat_pay"));
			var alipay = (RectTransform)BtnAlipay.transform;
			var wechat = (RectTransform)BtnWechat.transform;
			alipay.anchoredPosition = mAlipayPosition;
			wechat.anchoredPosition = mWechatPosition;
			if (BtnAlipay.gameObject.activeSelf != BtnWechat.gameObject.activeSelf)
			{
				var visible = BtnAlipay.gameObject.activeSelf ? alipay : wechat;
				var parent = (RectTransform)visible.parent;
				var position = visible.anchoredPosition;
				position.x = parent.rect.width * (.5f - visible.anchorMin.x) + visible.rect.width * (visible.pivot.x - .5f);
				visible.anchoredPosition = position;
			}
			mMethodSelection.SetActive(true);
			mQrStep.SetActive(false);
			SetControls(true);
		}
		/// <summary>
		/// Ignored unless the selection step is active and nothing is outstanding or closing.
		/// </summary>
		void ConfirmPaymentMethod()
		{
			if (!mChoosingMethod || mBusy || mRequesting || mClosing)
				return;
			mChoosingMethod = false;
			ShowPayment();
			Begin();
		}
		/// <summary>
		/// Legacy entry point. A panel that is fading out is closed first. An active panel is
		/// returned unchanged, so this caller's callbacks and product data are not applied.
		/// </summary>
		public static UIPopUpOfficialPayment Open(Action<string> onConfirm, Action onCancel = null,
			string initialMethod = "alipay", string productName = null, long priceAmount = 0,
			string currency = null, string successArrivalText = null, string skuId = null)
		{
			var existing = UIKit.GetPanel<UIPopUpOfficialPayment>();
			if (existing != null && existing.mClosing)
			{
				UIKit.ClosePanel(existing);
				existing = null;
			}
			if (existing != null && existing.gameObject.activeInHierarchy) return existing;
			return UIKit.OpenPanel<UIPopUpOfficialPayment>(new UIPopUpOfficialPaymentData(
				initialMethod, onConfirm, onCancel, productName, priceAmount, currency,
				successArrivalText) { SkuId = skuId });
		}
		/// <summary>
		/// Button positions are captured here, before any layout change, as the baseline
		/// ShowMethodSelection restores.
		/// </summary>
		protected override void OnInit(IUIData uiData = null)
		{
			mFrame = new UIPopupFrameFollow(BackdropFrameRoot);
			mAlipayPosition = ((RectTransform)BtnAlipay.transform).anchoredPosition;
			mWechatPosition = ((RectTransform)BtnWechat.transform).anchoredPosition;
			BtnAlipay.onClick.AddListener(() => ChangeMethod("alipay"));
			BtnWechat.onClick.AddListener(() => ChangeMethod("wechat_pay"));
			BtnClose.onClick.AddListener(RequestClose);
			BtnBack.onClick.AddListener(OnBackAction);
			BtnRetry.onClick.AddListener(OnResultAction);
			BtnBrowser.onClick.AddListener(OpenBrowser);
			mNextButton.onClick.AddListener(ConfirmPaymentMethod);
		}
		protected override void OnOpen(IUIData uiData = null)
		{
			// Missing data falls back to an empty alipay request, and any initial method other
			// than "wechat_pay" becomes "alipay".
			mData = uiData as UIPopUpOfficialPaymentData ?? new UIPopUpOfficialPaymentData("alipay", null, null, null, 0, null, null);
			// Raising mVersion invalidates callbacks captured during a previous opening of this
			// pooled panel.
			mVersion++; mClosing = false; mOrder = null; mBeginNextFrame = false; mBusy = mRequesting = mPending = mSuccess = mForeignOrder = false;
			mMethod = mData.InitialMethod == "wechat_pay" ? "wechat_pay" : "alipay";
			mFrame.Bind(null, UIPopupFrameFollow.CaptureNotificationFrame());
			transform.SetAsLastSibling();
			mResultBackLabel.text = LanKit.GetLan("payment.backToTopup");
			if (mData.SteamOrderRecovery)
			{
				OpenSteamRecovery();
				return;
			}
			if (mData.CreditsProduct != null)
			{
				OpenCreditsPayment();
				return;
			}
			mEvents.Add(this.RegisterEvent<PaymentOrderChangedEvent>(e => ObserveOrder(e.Order)));
			mEvents.Add(this.RegisterEvent<PaymentWaitingUserActionEvent>(OnWaiting));
			mEvents.Add(this.RegisterEvent<PaymentCancelledEvent>(e => { if (IsCurrent(e.Order)) ShowResult(false, e.Reason); }));
			mEvents.Add(this.RegisterEvent<PaymentFailedEvent>(e => { if (IsCurrent(e.Order)) ShowResult(false, e.Error); }));
			// A failure with no order counts only while a request is outstanding, since the order
			// is not yet known then.
			mEvents.Add(this.RegisterEvent<RechargeFailedEvent>(e => { if (IsCurrent(e.Order) || (e.Order == null && mRequesting)) HandleRechargeStartError(e.Error); }));
			mEvents.Add(this.RegisterEvent<PaymentOrderPollingTimedOutEvent>(e => { if (IsShowingOrder(e.OrderId)) ShowPending(LanKit.GetLan("payment.confirmingLater")); }));
			ShowPayment();
			var current = this.GetModel<PaymentModel>().CurrentOrder;
			// A non-terminal order already in PaymentModel is adopted rather than starting a
			// second one; if it is not on the official channel, it is treated as foreign.
			if (current != null && !PaymentOrderStatusDefine.IsTerminal(current.status))
			{
				mOrder = current; mForeignOrder = current.channel != "official";
				mMethod = current.method; ShowPending(LanKit.GetLan("payment.otherProcessing"));
			}
			else ShowMethodSelection();
		}
		/// <summary>
		/// Resets any earlier presentation, hides the content and starts the backdrop; the content
		/// is revealed once the backdrop is ready.
		/// </summary>
		protected override void OnShow()
		{
			StopContentPresentation(); transform.SetAsLastSibling(); mContentMotion.HideImmediate();
			Backdrop.BeginBackdrop();
			mShowContent = StartCoroutine(ShowContent());
		}
		/// <summary>
		/// Waits a frame, then until the backdrop is prepared, before revealing the content.
		/// </summary>
		IEnumerator ShowContent() { yield return null; while (Backdrop.IsPreparingBackdrop) yield return null; mShowContent = null; mContentMotion.ShowWhenReady(); }
		void StopContentPresentation()
		{
			if (mShowContent != null) StopCoroutine(mShowContent);
			mShowContent = null; mContentMotion.CancelAndRestore(); mPaymentMotion.CancelAndRestore(); mResultMotion.CancelAndRestore();
		}
		/// <summary>
		/// Closes overlays and any cancel confirmation but keeps events and order state, so showing
		/// the panel again continues the same flow.
		/// </summary>
		protected override void OnHide()
		{
			SetQrLoading(false); CloseCreditsLoading();
			if (mCancelConfirmation != null) UIKit.ClosePanel(mCancelConfirmation);
			mCancelConfirmation = null;
			StopContentPresentation(); Backdrop.StopBackdrop();
		}
		/// <summary>
		/// Raises mVersion, unregisters events, frees the QR assets and drops the caller's
		/// callbacks, so nothing fires after close.
		/// </summary>
		protected override void OnClose()
		{
			mVersion++; SetQrLoading(false); CloseCreditsLoading();
			if (mCancelConfirmation != null) UIKit.ClosePanel(mCancelConfirmation);
			mCancelConfirmation = null; StopContentPresentation();
			mBeginNextFrame = mRequesting = mBusy = false;
			foreach (var item in mEvents) item.UnRegister(); mEvents.Clear(); Backdrop.StopBackdrop(); ClearQr();
			mData.OnConfirm = null; mData.OnCancel = null;
		}
		void Update()
		{
			mFrame?.Sync();
			if (mBeginNextFrame) { mBeginNextFrame = false; Begin(); }
			// Escape closes only when this panel is the last sibling, meaning no other popup sits
			// above it.
			if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && transform.GetSiblingIndex() == transform.parent.childCount - 1) RequestClose();
		}
		/// <summary>
		/// Credits mode goes to BeginCreditsPayment. Otherwise it refuses while an order is active
		/// and hands the method to OnConfirm; the resulting order is matched later in ObserveOrder.
		/// </summary>
		void Begin()
		{
			if (mData.CreditsProduct != null) { BeginCreditsPayment(); return; }
			if (mBusy || mRequesting || (mOrder != null && !PaymentOrderStatusDefine.IsTerminal(mOrder.status))) return;
			mOrder = null; mRequesting = true; ShowPayment();
			TmpPaymentStatus.text = LanKit.GetLan("payment.creatingPayment"); SetControls(false);
			if (mData.OnConfirm == null)
			{
				HandleRechargeStartError(LanKit.GetLan("payment.startFailedReturn"));
				return;
			}
			mData.OnConfirm(mMethod);
		}
		void ObserveOrder(PaymentOrderDto order)
		{
			if (order == null) return;
			// While a request is outstanding and no order is known, the first official order with
			// the chosen method and a matching or unset SKU is adopted.
			if (mOrder == null && mRequesting && order.channel == "official" && order.method == mMethod
				&& (string.IsNullOrEmpty(mData.SkuId) || order.skuId == mData.SkuId))
				mOrder = order;
			if (!IsCurrent(order)) return;
			mOrder = order; mRequesting = false;
			if (PaymentOrderStatusDefine.IsSuccess(order.status)) { ShowResult(true, null); return; }
			if (PaymentOrderStatusDefine.IsTerminal(order.status)) { ShowResult(false, order.message); return; }
			SetControls(!mBusy);
		}
		void OnWaiting(PaymentWaitingUserActionEvent e)
		{
			if (!IsCurrent(e.Order)) return;
			ShowPayment();
			// Non-empty values on the event override the values stored on the order.
			string type = string.IsNullOrEmpty(e.ActionType)
				? e.Order.actionType : e.ActionType;
			string payload = string.IsNullOrEmpty(e.ActionPayload)
				? e.Order.actionPayload : e.ActionPayload;
			if (type == "qr_code")
			{
				// A failed sprite leaves the image hidden and shows the QR-failed status.
				mQrTexture = PaymentQrCodeGenerator.CreateTexture(payload, 320, 1);
				mQrSprite = PaymentQrCodeGenerator.CreateSprite(mQrTexture);
				ImgQRCode.sprite = mQrSprite; ImgQRCode.gameObject.SetActive(mQrSprite != null);
				TmpPaymentStatus.text = mQrSprite != null ? LanKit.GetLan("payment.waiting") : LanKit.GetLan("payment.qrFailed");
			}
			else if (type == "browser_url" || type == "iframe_url")
			{
				ShowBrowserPayment(payload);
				OpenBrowser();
			}
			else ShowPending(LanKit.GetLan("payment.created"));
			SetControls(!mBusy);
		}
		void OpenBrowser()
		{
			// For credits, the browser opens only while the order can still be paid and has not
			// expired by server time.
			if (mData.CreditsProduct != null)
			{
				if (mClosing || mBusy || !CreditsOrderState.CanPay(mCreditsOrder, Credits.IsCancellationUnconfirmed(mCreditsOrder?.orderId)))
					return;
				var expiresAt = CreditsDisplay.Time(mCreditsOrder.expiresAt);
				if (expiresAt.HasValue && expiresAt.Value <= Credits.ServerNow)
					return;
			}
			// Only absolute http or https URLs are opened; anything else, including a cleared URL,
			// shows the invalid-link status.
			if (Uri.TryCreate(mBrowserUrl, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http")) Application.OpenURL(mBrowserUrl);
			else TmpPaymentStatus.text = LanKit.GetLan("payment.linkInvalidClose");
		}
		/// <summary>
		/// Works only during selection; in credits mode, methods the product does not support are
		/// ignored.
		/// </summary>
		void ChangeMethod(string method)
		{
			if (mChoosingMethod)
			{
				if (mData.CreditsProduct != null && !SupportsCreditsMethod(method))
					return;
				mMethod = method;
				ImgAlipaySelected.gameObject.SetActive(method == "alipay");
				ImgWechatSelected.gameObject.SetActive(method == "wechat_pay");
				return;
			}
		}
		/// <summary>
		/// Steam recovery closes at once. A blocking spinner, a close already under way or an open
		/// confirmation block the request. Without a cancellable order or an outstanding request,
		/// the panel just closes. Otherwise the user must confirm.
		/// </summary>
		void RequestClose()
		{
			if (mData.SteamOrderRecovery) { ClosePaymentPanel(); return; }
			if (mQrBlockingLoading != null) return;
			if (mClosing) return;
			if (mCancelConfirmation != null) return;
			bool cancellable = mOrder != null && !PaymentOrderStatusDefine.IsTerminal(mOrder.status) && !mForeignOrder
				&& (mData.CreditsProduct == null || mCreditsOrder?.canCancel == true);
			if (!cancellable && !mRequesting) { ClosePaymentPanel(); return; }
			int version = mVersion;
			mCancelConfirmation = UIPopUpConfirmCancel.Open(new UIPopUpConfirmCancelData(LanKit.GetLan("payment.cancelConfirm"),
				() =>
				{
					mCancelConfirmation = null;
					if (!IsAlive(version)) return;
					// The cancel cannot be sent yet because the credits order is still being
					// created; the flag is acted on when the create returns.
					if (mData.CreditsProduct != null && mRequesting)
					{
						mCreditsCancelRequested = true;
						TmpPaymentStatus.text = LanKit.GetLan("payment.cancellingConfirm");
						return;
					}
					// While a command is busy, the panel closes without another cancel attempt.
					if (mBusy) ClosePaymentPanel(); else CancelThen(ClosePaymentPanel);
				}, () => mCancelConfirmation = null,
				mData.CreditsProduct != null ? LanKit.GetLan("payment.cancelDoNotPay") : LanKit.GetLan("payment.qrInvalidAfterCancel"), LanKit.GetLan("payment.cancelOrder"), LanKit.GetLan("payment.continuePayment"))
				{ OwnerPanel = this, OnDismissed = () => mCancelConfirmation = null });
		}
		/// <summary>
		/// Runs once per opening, guarded by mClosing. It raises mVersion and unregisters events
		/// straight away. OnCancel is taken and cleared before the fade so it fires exactly once;
		/// the panel itself closes when the fade ends.
		/// </summary>
		void ClosePaymentPanel()
		{
			if (mClosing) return;
			SetQrLoading(false); CloseCreditsLoading(); mClosing = true; mVersion++; mBeginNextFrame = false;
			SetControls(false);
			foreach (var item in mEvents) item.UnRegister(); mEvents.Clear();
			if (mShowContent != null) StopCoroutine(mShowContent);
			mShowContent = null; var cancel = mData.OnCancel; mData.OnCancel = null;
			mContentMotion.FadeOut(CloseSelf);
			cancel?.Invoke();
		}
		/// <summary>
		/// Legacy cancel. Foreign, missing or terminal orders go straight to next. If the order
		/// turned successful while cancelling, success is shown instead of running next.
		/// </summary>
		void CancelThen(Action next)
		{
			if (mData.CreditsProduct != null) { CancelCreditsThen(next); return; }
			if (mForeignOrder || mOrder == null || PaymentOrderStatusDefine.IsTerminal(mOrder.status))
			{
				next();
				return;
			}
			mBusy = true; SetControls(false); int version = mVersion; string id = mOrder.orderId;
			this.SendCommand(new CancelRechargeOrderCommand(id, () =>
			{
				if (!IsAlive(version)) return;
				mBusy = false;
				var current = this.GetModel<PaymentModel>().CurrentOrder;
				if (current != null && current.orderId == id && PaymentOrderStatusDefine.IsSuccess(current.status))
				{ mOrder = current; ShowResult(true, null); }
				else next();
			}, _ =>
			{
				if (!IsAlive(version)) return;
				mBusy = false; ShowPending(LanKit.GetLan("payment.closeFailed"));
			}));
		}
		/// <summary>
		/// Dispatches to the mode's own handler. In legacy mode a pending order is re-queried, and
		/// success or failure closes.
		/// </summary>
		void OnResultAction()
		{
			if (mData.SteamOrderRecovery) { SteamResultAction(); return; }
			if (mData.CreditsProduct != null) { CreditsResultAction(); return; }
			if (mBusy || mRequesting) return;
			if (mSuccess) { RequestClose(); return; }
			if (!mPending) { RequestClose(); return; }
			if (mOrder == null) return;
			mBusy = true; SetControls(false); int version = mVersion;
			this.SendCommand(new QueryRechargeOrderCommand(mOrder.orderId, order =>
			{
				if (!IsAlive(version)) return;
				mBusy = false; ObserveOrder(order);
				if (!PaymentOrderStatusDefine.IsTerminal(order.status)) ShowPending(LanKit.GetLan("payment.confirmingLater"));
				else SetControls(true);
			}, _ =>
			{
				if (!IsAlive(version)) return;
				mBusy = false; ShowPending(LanKit.GetLan("payment.queryNotReady"));
			}));
		}
		/// <summary>
		/// A live order turns the error into a pending view; otherwise it shows a failure with the
		/// start-failed title and the raw error text.
		/// </summary>
		public void HandleRechargeStartError(string error)
		{
			SetQrLoading(false); mRequesting = false;
			if (mOrder != null && !PaymentOrderStatusDefine.IsTerminal(mOrder.status)) ShowPending(error);
			else
			{
				ShowResult(false, error);
				TmpResultTitle.text = LanKit.GetLan("payment.startFailed");
				TmpResultMessage.text = error;
			}
			// The credits overlay is closed only after the new view has finished animating.
			if (mData.CreditsProduct != null) FinishCreditsLoadingWhenVisible();
		}
		/// <summary>
		/// Resets the payment step to the QR layout: spinner off, QR assets and browser URL
		/// cleared, selection hidden, and product, price and scan hint filled for the current
		/// method.
		/// </summary>
		void ShowPayment()
		{
			mBrowserPaymentView.SetActive(false);
			mQrFrame.SetActive(true);
			TmpScanHint.transform.parent.gameObject.SetActive(true);
			TmpPaymentStatus.gameObject.SetActive(true);
			mChoosingMethod = false;
			mMethodSelection.SetActive(false);
			mQrStep.SetActive(true);
			SetQrLoading(false);
			ClearQr();
			PresentView(false);
			ImgQRCode.gameObject.SetActive(false);
			BtnBrowser.gameObject.SetActive(false);
			ImgAlipaySelected.gameObject.SetActive(mMethod == "alipay");
			ImgWechatSelected.gameObject.SetActive(mMethod == "wechat_pay");
			TmpProduct.text = mData.CreditsProduct != null ? CreditsDisplay.ProductName(mData.CreditsProduct) : mData.ProductName;
			TmpPrice.text = Price();
			bool wechat = mMethod == "wechat_pay";
			TmpScanHint.text = wechat ? LanKit.GetLan("payment.scanWechat") : LanKit.GetLan("payment.scanAlipay");
			mAlipayHintIcon.SetActive(!wechat);
			mWechatHintIcon.SetActive(wechat);
		}
		/// <summary>
		/// If the order has already ended, its real result is shown instead. The failure icon is
		/// hidden so a pending state looks neutral, and retry is hidden for foreign orders.
		/// </summary>
		void ShowPending(string message)
		{
			if (mOrder != null && PaymentOrderStatusDefine.IsTerminal(mOrder.status)) { ShowResult(PaymentOrderStatusDefine.IsSuccess(mOrder.status), mOrder.message); return; }
			ShowResult(false, message); mPending = true; ImgFailure.gameObject.SetActive(false);
			TmpResultTitle.text = LanKit.GetLan("payment.confirming"); TmpResultMessage.text = message; TmpResultAction.text = LanKit.GetLan("payment.queryResult");
			BtnBack.gameObject.SetActive(true); BtnRetry.gameObject.SetActive(!mForeignOrder);
		}
		void ShowResult(bool success, string message)
		{
			SetQrLoading(false); ClearQr(); mRequesting = false; mSuccess = success;
			// Pending means not successful while the order is still non-terminal; it selects the
			// neutral icon, the confirming title, the passed message and the query action.
			mPending = !success && mOrder != null && !PaymentOrderStatusDefine.IsTerminal(mOrder.status);
			PresentView(true);
			ImgSuccess.gameObject.SetActive(success); ImgFailure.gameObject.SetActive(!success && !mPending);
			TmpResultTitle.text = success ? LanKit.GetLan("payment.success") : mPending ? LanKit.GetLan("payment.confirming") : LanKit.GetLan("payment.failed");
			string productName = ResolveProductName();
			TmpResultMessage.text = success ? (string.IsNullOrWhiteSpace(mData.SuccessArrivalText) ? LanKit.GetLan("payment.fulfilled") : mData.SuccessArrivalText)
				: mPending ? message : (string.IsNullOrWhiteSpace(productName) ? LanKit.GetLan("payment.notFulfilled") : LanKit.Format("payment.productNotFulfilled", productName));
			TmpResultProduct.text = productName;
			TmpResultPrice.text = Price();
			TmpResultMethod.text = mForeignOrder ? LanKit.GetLan("payment.steamWallet") : mMethod == "wechat_pay" ? LanKit.GetLan("payment.wechatPay") : LanKit.GetLan("payment.alipay");
			TmpResultAction.text = success ? LanKit.GetLan("common.done") : mPending ? LanKit.GetLan("payment.queryResult") : LanKit.GetLan("payment.backToStore");
			BtnBack.gameObject.SetActive(mPending);
			// Retry is hidden only for a foreign order that is still pending.
			BtnRetry.gameObject.SetActive(!mForeignOrder || !mPending);
			SetControls(!mBusy);
		}
		/// <summary>
		/// Switches between the payment and result views. The view animates in only if it actually
		/// changed, the content is fully shown and idle, and the backdrop is ready; otherwise it
		/// just toggles.
		/// </summary>
		void PresentView(bool result)
		{
			bool changed = !(result ? ResultView : PaymentView).gameObject.activeSelf;
			PaymentView.gameObject.SetActive(!result); ResultView.gameObject.SetActive(result);
			if (changed && isActiveAndEnabled && mContentMotion.Visibility > 0f && !mContentMotion.IsTransitioning && !Backdrop.IsPreparingBackdrop)
			{
				var motion = result ? mResultMotion : mPaymentMotion; motion.HideImmediate(); motion.Show();
			}
		}
		string ResolveProductName()
		{
			// A known order with a different SKU takes its name from the recharge catalog, or a
			// pending-order label if it is not listed.
			if (mOrder == null || string.IsNullOrEmpty(mData.SkuId) || mOrder.skuId == mData.SkuId) return mData.ProductName;
			foreach (var sku in this.GetModel<RechargeModel>().GetSkusSnapshot())
				if (sku.skuId == mOrder.skuId) return sku.displayName;
			return LanKit.GetLan("payment.pendingOrder");
		}
		/// <summary>
		/// The order's amount wins over the requested one. Minor units are divided by 100; for
		/// example, 1999 CNY gives "¥19.99", and 2000 USD gives "USD 20".
		/// </summary>
		string Price()
		{
			long amount = mOrder != null ? mOrder.totalAmount : mData.PriceAmount;
			string currency = mOrder != null ? mOrder.currency : mData.Currency;
			return (currency == "CNY" ? "¥" : currency + " ") + (amount / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		}
		void SetControls(bool enabled)
		{
			// Close and back depend only on mClosing, so the user can still leave while other
			// controls are disabled.
			BtnAlipay.interactable = BtnWechat.interactable = BtnRetry.interactable = enabled;
			BtnClose.interactable = BtnBack.interactable = !mClosing;
			if (mData?.CreditsProduct != null)
			{
				BtnAlipay.interactable = enabled && SupportsCreditsMethod("alipay");
				BtnWechat.interactable = enabled && SupportsCreditsMethod("wechat_pay");
			}
		}
		/// <summary>
		/// The implicit bool on this catches a destroyed component; an inactive panel or an older
		/// version also fails.
		/// </summary>
		bool IsAlive(int version) { return this && gameObject.activeInHierarchy && version == mVersion; }
		bool IsCurrent(PaymentOrderDto order) => order != null && IsShowingOrder(order.orderId);
		/// <summary>
		/// An empty id never matches, even if the order's id is empty.
		/// </summary>
		public bool IsShowingOrder(string id) => mOrder != null && !string.IsNullOrEmpty(id) && mOrder.orderId == id;
		/// <summary>
		/// Destroys the generated QR assets and also forgets the browser URL, so callers set a new
		/// URL after clearing.
		/// </summary>
		void ClearQr() {
			ImgQRCode.sprite = null;
			if (mQrSprite != null) Destroy(mQrSprite);
			if (mQrTexture != null) Destroy(mQrTexture);
			mQrSprite = null; mQrTexture = null; mBrowserUrl = null;
		}
		public IArchitecture GetArchitecture() { return GameApp.Interface; }
		readonly System.Collections.Generic.List<QFramework.IUnRegister> mEvents = new System.Collections.Generic.List<QFramework.IUnRegister>();
		public UIPopUpOfficialPaymentData Data => mData;
		protected override void ClearUIComponents()
		{
			BackdropFrameRoot = null; PaymentView = null; ResultView = null;
			BtnAlipay = null; BtnWechat = null; BtnClose = null; BtnBack = null;
			BtnRetry = null; BtnBrowser = null; ImgQRCode = null; ImgAlipaySelected = null; ImgWechatSelected = null;
			ImgSuccess = null; ImgFailure = null; TmpProduct = null; TmpPrice = null;
			TmpPaymentStatus = null; TmpScanHint = null; TmpResultTitle = null; TmpResultMessage = null;
			TmpResultProduct = null; TmpResultPrice = null; TmpResultMethod = null; TmpResultAction = null;
			mData = null;
		}
		/// <summary>
		/// Unlike Open, this always replaces an existing panel; the currency defaults to CNY when
		/// no product is given.
		/// </summary>
		public static void OpenSteamOrder(string orderId, CreditsProduct product = null)
		{
			var existing = UIKit.GetPanel<UIPopUpOfficialPayment>();
			if (existing != null) UIKit.ClosePanel(existing);
			UIKit.OpenPanel<UIPopUpOfficialPayment>(new UIPopUpOfficialPaymentData("alipay", null, null,
				product?.displayName, 0, product?.currency ?? "CNY", null)
			{ SteamOrderRecovery = true, CreditsOrderId = orderId, CreditsProduct = product });
		}
		/// <summary>
		/// Repurchase quote waiting for user confirmation. While it is set, the result button
		/// confirms the purchase and the back button abandons it.
		/// </summary>
		CreditsQuote mSteamQuote;
		string mSteamRepurchaseOrderId;
		/// <summary>
		/// Steam recovery treats the order as foreign. Pushes are ignored while closing, for other
		/// ids, or while a request runs unless the order completed. They are also ignored while a
		/// quote is offered for an order that can still be repurchased. A cached order renders
		/// immediately, then a fresh query follows.
		/// </summary>
		void OpenSteamRecovery()
		{
			mCreditsOrder = null; mSteamQuote = null; mSteamRepurchaseOrderId = null; mForeignOrder = true;
			mEvents.Add(this.RegisterEvent<CreditsUpdatedEvent>(e => {
				if (e.Resource == "session") CloseSelf();
			}));
			mEvents.Add(this.RegisterEvent<CreditsOrderUpdatedEvent>(e => {
				if (mClosing || e.Order.orderId != mData.CreditsOrderId || ((mBusy || mRequesting) && e.Order.status != "completed")
					|| (mSteamQuote != null && CreditsOrderState.CanRepurchase(e.Order))) return;
				RenderSteamOrder(e.Order);
			}));
			ShowSteamMessage(LanKit.GetLan("payment.querying"), LanKit.GetLan("payment.checkingStatus"), LanKit.GetLan("payment.queryResult"));
			if (string.IsNullOrEmpty(mData.CreditsOrderId))
			{
				ShowSteamMessage(LanKit.GetLan("payment.creationUnconfirmed"), LanKit.GetLan("payment.avoidDuplicate"), LanKit.GetLan("payment.queryOriginal"));
				return;
			}
			if (this.GetModel<CreditsModel>().Orders.TryGetValue(mData.CreditsOrderId, out var order))
				RenderSteamOrder(order);
			QuerySteamOrder();
		}
		/// <summary>
		/// Shared result layout for Steam recovery: neutral icon, explicit texts, retry shown and
		/// back hidden.
		/// </summary>
		void ShowSteamMessage(string title, string message, string action)
		{
			ShowResult(false, message); ImgFailure.gameObject.SetActive(false);
			TmpResultTitle.text = title; TmpResultMessage.text = message;
			TmpResultMethod.text = LanKit.GetLan("payment.steamWallet");
			TmpResultAction.text = action; BtnRetry.gameObject.SetActive(true); BtnBack.gameObject.SetActive(false);
		}
		void RenderSteamOrder(CreditsOrder order)
		{
			// Completion raises mVersion so in-flight cancel or repurchase callbacks cannot
			// overwrite the success view.
			if (order.status == "completed") { mVersion++; if (mCancelConfirmation != null) UIKit.ClosePanel(mCancelConfirmation); mCancelConfirmation = null; }
			mBusy = mRequesting = false; mSteamQuote = null; mCreditsOrder = order;
			mData.CreditsOrderId = order.orderId; mData.ProductName = order.productName;
			mData.PriceAmount = order.amountCents; mData.Currency = order.currency;
			mOrder = new PaymentOrderDto {
				orderId = order.orderId, totalAmount = order.amountCents, currency = order.currency,
				status = order.status == "completed" ? "Granted" : "Paying"
			};
			RenderSteamOrderView(order, Credits.IsCancellationUnconfirmed(order.orderId));
		}
		/// <summary>
		/// The title follows a priority chain: completed or paid states, then verification, cancel,
		/// release, ended, and waiting for Steam. Back is offered only when the order can be
		/// cancelled and the policy allows its channel.
		/// </summary>
		void RenderSteamOrderView(CreditsOrder order, bool cancellationUnconfirmed)
		{
			bool success = order.status == "completed";
			bool ended = order.status == "cancelled" || order.status == "closed";
			bool retry = CreditsOrderState.CanRepurchase(order) && CreditsPaymentPolicy.Allows(order.channel, order.method);
			string title = success ? LanKit.GetLan("payment.success")
				: order.status == "paid_pending_fulfillment" ? LanKit.GetLan("payment.success")
				: order.verificationPending == true ? LanKit.GetLan("payment.verifying")
				: order.cancelPending == true || cancellationUnconfirmed ? LanKit.GetLan("payment.cancelVerifying")
				: order.releasePending == true ? LanKit.GetLan("payment.restoringEligibility")
				: ended ? LanKit.GetLan("payment.ended")
				: order.status == "pending_payment" ? LanKit.GetLan("payment.waitingSteam") : LanKit.GetLan("payment.orderStatus");
			string action = success ? LanKit.GetLan("common.done") : retry ? LanKit.GetLan("payment.buyAgain") : LanKit.GetLan("payment.queryResult");
			ShowSteamMessage(title, CreditsOrderState.Message(order, cancellationUnconfirmed), action);
			mSuccess = success;
			ImgSuccess.gameObject.SetActive(success); ImgFailure.gameObject.SetActive(ended && !CreditsOrderState.HasPendingWork(order));
			if (success) TmpResultMessage.text = LanKit.GetLan("payment.fulfilled");
			else if (CreditsOrderState.CanPay(order, cancellationUnconfirmed)) TmpResultMessage.text = LanKit.GetLan("payment.steamInstructions");
			bool backAllowed = CreditsOrderState.CanCancel(order, cancellationUnconfirmed)
				&& CreditsPaymentPolicy.Allows(order.channel, order.method);
			mResultBackLabel.text = LanKit.GetLan("payment.cancelThis");
			BtnBack.gameObject.SetActive(backAllowed); SetControls(true);
		}
		void OnBackAction()
		{
			if (!mData.SteamOrderRecovery) { RequestClose(); return; }
			if (mBusy || mRequesting) return;
			// Abandoning an offered quote re-queries the original order.
			if (mSteamQuote != null) { mSteamQuote = null; QuerySteamOrder(); return; }
			if (mCreditsOrder == null || !CreditsOrderState.CanCancel(
				mCreditsOrder, Credits.IsCancellationUnconfirmed(mCreditsOrder.orderId))) return;
			int version = mVersion;
			mCancelConfirmation = UIPopUpConfirmCancel.Open(new UIPopUpConfirmCancelData(LanKit.GetLan("payment.cancelConfirm"), () => {
				mCancelConfirmation = null;
				if (!IsAlive(version)) return;
				// Rechecked when the user confirms, because the order may have changed while the
				// dialog was open.
				if (!CreditsOrderState.CanCancel(
					mCreditsOrder, Credits.IsCancellationUnconfirmed(mCreditsOrder.orderId)))
				{
					RenderSteamOrder(mCreditsOrder);
					return;
				}
				SetSteamBusy(LanKit.GetLan("payment.cancelling"));
				this.SendCommand(new CancelCreditsOrderCommand(mCreditsOrder.orderId,
					order => { if (IsAlive(version)) RenderSteamOrder(order); },
					error => { if (IsAlive(version)) SteamRecoveryError(error); }));
			}, () => mCancelConfirmation = null, LanKit.GetLan("payment.cancelBeforeRebuy"), LanKit.GetLan("payment.cancelOrder"), LanKit.GetLan("payment.keepWaiting"))
			{ OwnerPanel = this, OnDismissed = () => mCancelConfirmation = null });
		}
		void SetSteamBusy(string message)
		{
			mBusy = true; SetControls(false); BtnBack.interactable = false;
			TmpResultMessage.text = message;
		}
		/// <summary>
		/// Checked in order: success closes, an offered quote is confirmed, a repurchasable order
		/// prepares a quote, and anything else re-queries.
		/// </summary>
		void SteamResultAction()
		{
			if (mBusy || mRequesting || mClosing) return;
			if (mSuccess) { RequestClose(); return; }
			if (mSteamQuote != null) { ConfirmSteamRepurchase(); return; }
			if (mCreditsOrder != null && CreditsOrderState.CanRepurchase(mCreditsOrder) && CreditsPaymentPolicy.Allows(mCreditsOrder.channel, mCreditsOrder.method))
			{ PrepareSteamRepurchase(); return; }
			QuerySteamOrder();
		}
		/// <summary>
		/// With an id it queries the order; an unconfirmed create that is not currently running is
		/// retried; otherwise it explains the state and clears the busy flag that SetSteamBusy set.
		/// </summary>
		void QuerySteamOrder()
		{
			if (mBusy || mRequesting || mClosing) return;
			int version = mVersion; SetSteamBusy(LanKit.GetLan("payment.queryingResult"));
			Action<CreditsOrder> success = order => { if (IsAlive(version)) RenderSteamOrder(order); };
			Action<CreditsError> failure = error => { if (IsAlive(version)) SteamRecoveryError(error); };
			if (!string.IsNullOrEmpty(mData.CreditsOrderId)) Credits.QueryOrder(mData.CreditsOrderId, success, failure);
			else if (Credits.HasPendingCreate && !Credits.IsCreating) this.SendCommand(new RetryCreditsOrderCommand(success, failure));
			else
			{
				mBusy = false; ShowSteamMessage(LanKit.GetLan("payment.creationUnconfirmed"), Credits.IsCreating ? LanKit.GetLan("payment.originalProcessing") : LanKit.GetLan("payment.previousUpdatedReturn"), LanKit.GetLan("payment.queryOriginal"));
			}
		}
		/// <summary>
		/// An active order named by the error replaces the tracked id and is queried. Otherwise a
		/// cached order is rendered, and for completed or unconfirmed-cancel orders no error toast
		/// follows.
		/// </summary>
		void SteamRecoveryError(CreditsError error)
		{
			mBusy = mRequesting = false; mSteamQuote = null;
			if (!string.IsNullOrEmpty(error.activeOrderId))
			{
				mData.CreditsOrderId = error.activeOrderId; mCreditsOrder = null; mOrder = null;
				ShowSteamMessage(LanKit.GetLan("payment.orderNeedsAttention"), LanKit.GetLan("payment.confirmOriginalFirst"), LanKit.GetLan("payment.queryResult"));
				QuerySteamOrder();
				return;
			}
			if (!string.IsNullOrEmpty(mData.CreditsOrderId) && this.GetModel<CreditsModel>().Orders.TryGetValue(mData.CreditsOrderId, out var order))
			{
				RenderSteamOrder(order);
				if (order.status == "completed" || Credits.IsCancellationUnconfirmed(order.orderId)) return;
			}
			else
				ShowSteamMessage(LanKit.GetLan("payment.resultUnconfirmed"), LanKit.GetLan("payment.noDoublePayment"), LanKit.GetLan("payment.queryOriginal"));
			this.GetSystem<HintTopToastSystem>()?.Show(error.ToString(), 2f);
		}
		/// <summary>
		/// Re-queries the original order, refreshes the catalog and finds the product, preferring
		/// the stored product id. Only a first allowed option on the "steam" channel is accepted.
		/// The quote and original id are stored and offered for confirmation.
		/// </summary>
		void PrepareSteamRepurchase()
		{
			int version = mVersion; string originalId = mCreditsOrder.orderId;
			SetSteamBusy(LanKit.GetLan("payment.checkingEligibility"));
			Credits.QueryOrder(originalId, latest =>
			{
				if (!IsAlive(version)) return;
				if (!CreditsOrderState.CanRepurchase(latest)) { RenderSteamOrder(latest); return; }
				Credits.RefreshCatalog(error => { if (IsAlive(version)) SteamRecoveryError(error); }, () =>
				{
					if (!IsAlive(version)) return;
					var productId = mData.CreditsProduct?.productId ?? latest.productId;
					var product = this.GetModel<CreditsModel>().Catalog?.products?.FirstOrDefault(p => p.productId == productId);
					var option = product?.paymentOptions?.FirstOrDefault(CreditsPaymentPolicy.Allows);
					if (product == null || option == null || option.channel != "steam") { RenderSteamOrder(latest); TmpResultMessage.text = LanKit.GetLan("payment.originalUnavailable"); return; }
					Credits.Quote(product, option, quote =>
					{
						if (!IsAlive(version)) return;
						mBusy = false; mSteamQuote = quote; mSteamRepurchaseOrderId = originalId;
						mData.CreditsProduct = product; mData.ProductName = product.displayName; mOrder = null;
						mData.PriceAmount = quote.payableAmountCents;
						string benefit = LanKit.Format("payment.grant", CreditsDisplay.Points(quote.immediateGrantPoints));
						// For example, a quote with credit gets the credit amount placed before
						// the points grant; membership products add an entitlement hint.
						if (quote.creditAmountCents > 0) benefit = LanKit.Format("payment.creditGrant", CreditsDisplay.Money(quote.creditAmountCents), benefit);
						if (product.kind == "membership") benefit += LanKit.GetLan("payment.finalEntitlementHint");
						ShowSteamMessage(LanKit.GetLan("payment.confirmRebuy"), benefit, quote.payableAmountCents == 0 ? LanKit.GetLan("payment.claim") : LanKit.GetLan("payment.pay"));
						mResultBackLabel.text = LanKit.GetLan("common.back"); BtnBack.gameObject.SetActive(true);
					}, error => { if (IsAlive(version)) SteamRecoveryError(error); });
				});
			}, error => { if (IsAlive(version)) SteamRecoveryError(error); });
		}
		void ConfirmSteamRepurchase()
		{
			var expiresAt = CreditsDisplay.Time(mSteamQuote.expiresAt);
			// An expired quote is discarded and a fresh one prepared instead of buying at a stale
			// price.
			if (expiresAt.HasValue && expiresAt.Value <= Credits.ServerNow) { mSteamQuote = null; PrepareSteamRepurchase(); return; }
			var quote = mSteamQuote; int version = mVersion;
			SetSteamBusy(LanKit.GetLan("payment.confirmingOrder"));
			Credits.QueryOrder(mSteamRepurchaseOrderId, latest =>
			{
				if (!IsAlive(version)) return;
				// The original must still allow repurchase immediately before the new order is
				// created.
				if (!CreditsOrderState.CanRepurchase(latest)) { RenderSteamOrder(latest); return; }
				mSteamQuote = null;
				this.SendCommand(new CreateCreditsOrderCommand(quote, order =>
				{
					if (IsAlive(version)) RenderSteamOrder(order);
				}, error =>
				{
					if (!IsAlive(version)) return;
					// While a create is still unconfirmed, the tracked order is forgotten so later
					// queries take the retry-create path.
					if (Credits.HasPendingCreate) { mData.CreditsOrderId = null; mCreditsOrder = null; mOrder = null; }
					SteamRecoveryError(error);
				}));
			}, error => { if (IsAlive(version)) SteamRecoveryError(error); });
		}
	}
}
