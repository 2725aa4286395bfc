/*
 * A membership panel, a notice popup, and the popup presentation both of them use.
 * CreditsMembershipView renders wallet and subscription data from CreditsModel and asks
 * CreditsSystem to refresh both on open. It re-renders whenever a credits or subscription event
 * arrives, and a session event closes it at once. CreditsNoticeView is a reusable two-button popup
 * whose callbacks are cleared as soon as closing starts. CreditsPopupPresentation holds the popup
 * content hidden until the backdrop blur is ready, waiting at least one frame. Both views close by
 * fading their content and then deactivating in CloseImmediate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class CreditsMembershipView : MonoBehaviour, IController
    {
        [SerializeField] private Button mClose, mHistory, mRenew, mSchedule, mHelp, mRefresh;
        [SerializeField] private TMP_Text mTier, mExpiry, mUsed, mRemaining, mPercent, mTotal, mExpiring, mStatus, mRenewLabel;
        [SerializeField] private TMP_Text[] mSourceAmounts, mSourceExpiries;
        [SerializeField] private Image mProgress;
        [SerializeField] private GameObject mProgressTrack, mExpiryNotice;
        [SerializeField] private CreditsTemporaryDialog mDialogs;
        [SerializeField] private UIMainNew_RechargePanel mPage;
        [SerializeField] private CreditsNoticeView mNotice;
        [SerializeField] private CreditsHistoryView mHistoryView;
        [SerializeField] private CreditsRulesView mRulesView;
        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        [SerializeField] private CreditsPopupPresentation mPresentation;
        bool closing;
        IUnRegister subscription;
        /// <summary>
        /// Incremented by StopObserving and by each Refresh, so failure callbacks from an earlier
        /// refresh, or from before a close, leave mStatus alone.
        /// </summary>
        int revision;

        public IArchitecture GetArchitecture() => GameApp.Interface;
        CreditsModel Model => this.GetModel<CreditsModel>();
        CreditsSystem System => this.GetSystem<CreditsSystem>();

        void Awake()
        {
            mClose.onClick.AddListener(Close);
            mHistory.onClick.AddListener(History);
            mRenew.onClick.AddListener(Renew);
            mSchedule.onClick.AddListener(Schedule);
            mHelp.onClick.AddListener(Help);
            mRefresh.onClick.AddListener(Refresh);
        }

        void OnEnable()
        {
            subscription = this.RegisterEvent<CreditsUpdatedEvent>(e =>
            {
                // A closing panel ignores events; deactivation then removes the subscription in
                // OnDisable.
                if (closing) return;
                if (e.Resource == "session") CloseImmediate();
                else if (e.Resource == "credits" || e.Resource == "subscription") Render();
            });
        }

        void OnDisable()
        {
            closing = false;
            // try/finally restores the content motion even if unregistering throws; the restore is
            // skipped when the motion reference is missing.
            try { StopObserving(); }
            finally { if (mContentMotion != null) mContentMotion.CancelAndRestore(); }
        }

        void StopObserving()
        {
            revision++;
            subscription?.UnRegister();
            subscription = null;
        }

        void Update()
        {
            // Escape closes this panel only when no dialog, notice or rules view above it blocks
            // input; the rules view may be unset.
            if (!closing && NativeUIInput.For(this).GetKeyDown(KeyCode.Escape) && !mDialogs.BlocksUnderlyingInput && !mNotice.BlocksUnderlyingInput && (mRulesView == null || !mRulesView.BlocksUnderlyingInput)) Close();
        }

        public void Open()
        {
            // An inactive or fading panel counts as opening and replays the presentation; an
            // already open panel only re-renders and refreshes.
            var opening = !gameObject.activeSelf || closing;
            if (closing) CloseImmediate();
            closing = false;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            // Render shows the cached model data at once. Refresh reports only failures here, so
            // new data appears when a credits or subscription event triggers Render.
            Render();
            Refresh();
            if (opening) mPresentation.ShowContent();
        }

        public void Close()
        {
            if (closing || !gameObject.activeSelf) return;
            closing = true;
            // If starting the fade throws, the exception is logged and the panel is hidden at
            // once, so it does not stay stuck in the closing state.
            try
            {
                StopObserving();
                mPresentation.CancelPreparation();
                mContentMotion.FadeOut(CloseImmediate);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                CloseImmediate();
            }
        }

        public void CloseImmediate()
        {
            try
            {
                if (mRulesView != null) mRulesView.CloseImmediate();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
            }
            finally
            {
                // finally hides the panel and resets closing even if closing the rules view
                // throws.
                closing = false;
                gameObject.SetActive(false);
            }
        }

        void History()
        {
            // Hides at once with no fade and passes true, so the history view reopens this panel
            // when it closes.
            CloseImmediate();
            mHistoryView.Open(true);
        }

        void Schedule()
        {
            mDialogs.OpenMembership();
        }

        void Renew()
        {
            // Fades this panel out and moves the recharge page to its monthly selection.
            Close();
            mPage.SelectMonthly();
        }

        void Help()
        {
            // A missing rules view is logged and reported in the status line; nothing is thrown.
            if (mRulesView == null)
            {
                Debug.LogError("[CreditsMembershipView] 使用说明未绑定 mRulesView，请检查 RechargePanel 资源。", this);
                mStatus.text = LanKit.GetLan("membership.helpUnavailable");
                return;
            }
            mRulesView.Open();
        }

        void Refresh()
        {
            // The pre-increment gives this refresh its own revision. Both requests share one
            // failure handler, so if both fail, the later message stays.
            var expected = ++revision;
            mStatus.text = "";
            Action<CreditsError> failed = error =>
            {
                if (this != null && isActiveAndEnabled && !closing && revision == expected)
                    mStatus.text = error.ToString();
            };
            System.RefreshWallet(failed);
            System.RefreshSubscription(failed);
        }

        /// <summary>
        /// Parses with invariant culture; null or unparsable text yields 0.
        /// </summary>
        static decimal Number(string text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;

        /// <summary>
        /// Rounds through CreditsDisplay.RoundedPoints and prints without decimals.
        /// </summary>
        static string Points(decimal value) => CreditsDisplay.RoundedPoints(value).ToString("0", CultureInfo.InvariantCulture);

        public void Render()
        {
            var wallet = Model.Wallet;
            var subscription = Model.Subscription;
            var period = subscription?.currentPeriod;
            // Tier shows unknown when no subscription is loaded, and the none label when
            // PeriodName gives null.
            mTier.text = subscription != null ? CreditsDisplay.PeriodName(period) ?? LanKit.GetLan("membership.none") : LanKit.GetLan("membership.unknown");
            mRenewLabel.text = period == null ? LanKit.GetLan("membership.start") : LanKit.GetLan("membership.renew");
            var active = subscription?.stages?.FirstOrDefault(stage => stage.status == "active");
            // Expiry prefers the end of the active stage and falls back to the end of the current
            // period.
            var expires = active?.endsAt ?? period?.endsAt;
            var expiry = CreditsDisplay.Time(expires);
            // With no period, a start hint shows; an end time that parses shows the remaining time
            // against server time; otherwise the unknown label shows.
            mExpiry.text = period == null ? LanKit.GetLan("membership.startHint") : expiry.HasValue ? CreditsDisplay.RemainingTime(expiry.Value, System.ServerNow) : LanKit.GetLan("membership.expiryUnknown");
            var progress = wallet?.membershipProgress;
            mUsed.text = CreditsDisplay.MemberUsed(progress);
            mRemaining.text = progress == null ? "— / —" : CreditsDisplay.DetailedPoints(progress.remainingPoints) + "<size=60%> / " + CreditsDisplay.DetailedPoints(progress.quotaPoints) + "</size>";
            var percent = CreditsDisplay.MemberPercent(progress);
            mPercent.text = percent == null ? "—" : percent.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            mProgressTrack.SetActive(percent.HasValue);
            // Percent becomes a 0 to 1 bar width, so 37.5 gives 0.375 and 120 clamps to 1; at zero
            // the fill image is disabled.
            var normalized = percent == null ? 0f : Mathf.Clamp01((float)percent.Value / 100f);
            mProgress.rectTransform.anchorMax = new Vector2(normalized, 1f);
            mProgress.enabled = normalized > 0f;
            mTotal.text = CreditsDisplay.TotalPoints(wallet);
            // Four source buckets indexed by CreditsDisplay.SourceIndex, which must return 0 to 3;
            // each bucket collects an amount and its earliest expiry.
            var amounts = new decimal[4];
            DateTimeOffset?[] earliest = new DateTimeOffset?[4];
            decimal expiring = 0;
            var now = System.ServerNow;
            var groups = wallet?.breakdown ?? Array.Empty<CreditsGroup>();
            // Display points per breakdown group, read by position, so points must follow the same
            // order as groups.
            var points = CreditsDisplay.BreakdownPoints(wallet);
            for (var position = 0; position < groups.Length; position++)
            {
                var group = groups[position];
                var index = CreditsDisplay.SourceIndex(group.sourceType);
                // The raw remaining value decides whether a group counts toward expiry; the
                // display points feed the amounts.
                var value = Number(group.remainingPoints);
                amounts[index] += points[position];
                var expiresAt = CreditsDisplay.Time(group.expiresAt);
                // Groups with nothing left or no expiry still add to the amount, but not to the
                // earliest expiry or the expiring total.
                if (value <= 0 || expiresAt == null) continue;
                if (earliest[index] == null || expiresAt < earliest[index]) earliest[index] = expiresAt;
                // Expiring covers groups that end after now and within seven days: with now at day
                // 0, a group ending at day 3 counts and one ending at day 8 does not.
                if (expiresAt > now && expiresAt <= now.AddDays(7)) expiring += points[position];
            }
            for (var index = 0; index < amounts.Length; index++)
            {
                mSourceAmounts[index].text = wallet == null ? "—" : Points(amounts[index]);
                // No amount and no expiry shows no value; an amount with no dated group shows
                // indefinite; otherwise the time to the earliest expiry shows.
                mSourceExpiries[index].text = amounts[index] == 0 && earliest[index] == null ? LanKit.GetLan("membership.noValue") : earliest[index] == null ? LanKit.GetLan("membership.indefinite") : CreditsDisplay.RemainingTime(earliest[index].Value, now);
            }
            mExpiryNotice.SetActive(expiring > 0);
            mExpiring.text = LanKit.Format("membership.expiring", Points(expiring));
            // Priority order: a pending grant first; then remaining points above zero that round
            // to 0, such as 0.3; then zero or negative remaining as exhausted; otherwise blank.
            mStatus.text = period?.grantStatus == "pending" ? LanKit.GetLan("membership.grantPending")
                : progress != null && Number(progress.remainingPoints) > 0 && CreditsDisplay.RoundedPoints(Number(progress.remainingPoints)) == 0 ? LanKit.GetLan("membership.lessThanOne")
                : progress != null && Number(progress.remainingPoints) <= 0 ? LanKit.GetLan("membership.exhausted")
                : "";
        }
    }

    public sealed class CreditsNoticeView : MonoBehaviour
    {
        [SerializeField] private TMP_Text mTitle, mBody, mPrimaryLabel, mSecondaryLabel;
        [SerializeField] private Button mClose, mPrimary, mSecondary;
        [SerializeField] private Image mIcon;
        [SerializeField] private Sprite mInsufficientIcon, mUpgradeIcon, mSuccessIcon;
        [SerializeField] private GameObject mCat;
        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        [SerializeField] private CreditsPopupPresentation mPresentation;
        bool closing;
        Action primary, secondary;
        /// <summary>
        /// The frame in which the notice was last hidden. BlocksUnderlyingInput stays true for that
        /// frame, so a view checking later in the same frame does not act on the same Escape press.
        /// </summary>
        int closedFrame = -1;

        /// <summary>
        /// True only when the content is fully shown and not animating.
        /// </summary>
        public bool IsContentVisible => mContentMotion.Visibility >= 1f && !mContentMotion.IsTransitioning;
        public bool BlocksUnderlyingInput => gameObject.activeSelf || closedFrame == Time.frameCount;

        void Awake()
        {
            mClose.onClick.AddListener(Close);
            mPrimary.onClick.AddListener(Primary);
            mSecondary.onClick.AddListener(Secondary);
        }

        void Update()
        {
            if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape)) Close();
        }

        void OnDisable()
        {
            primary = secondary = null;
            closing = false;
            mContentMotion.CancelAndRestore();
        }

        public void Close()
        {
            if (closing || !gameObject.activeSelf) return;
            closing = true;
            // Callbacks are dropped when closing starts, so a click during the fade runs nothing.
            primary = secondary = null;
            mPresentation.CancelPreparation();
            mContentMotion.FadeOut(CloseImmediate);
        }

        public void CloseImmediate()
        {
            closedFrame = Time.frameCount;
            mContentMotion.CancelAndRestore();
            gameObject.SetActive(false);
            closing = false;
        }

        void Primary()
        {
            if (closing) return;
            // The action is read before Close clears it, then invoked after the close has begun.
            var action = primary;
            Close();
            action?.Invoke();
        }

        void Secondary()
        {
            if (closing) return;
            var action = secondary;
            Close();
            action?.Invoke();
        }

        public void ShowInsufficient(Action plans) => Show(LanKit.GetLan("chat.insufficientPoints"), LanKit.GetLan("membership.insufficient"), mInsufficientIcon, false, LanKit.GetLan("membership.start"), plans, LanKit.GetLan("membership.later"), null);
        public void ShowUpgrade(string details, Action confirm) => Show(LanKit.GetLan("membership.upgrade"), details, mUpgradeIcon, false, LanKit.GetLan("membership.confirmUpgrade"), confirm, LanKit.GetLan("membership.later"), null);
        /// <summary>
        /// The completed notice shows the cat; its primary button only closes, and the secondary
        /// one runs viewCredits.
        /// </summary>
        public void ShowCompleted(string product, Action viewCredits) => Show(LanKit.GetLan("membership.purchased"), product + LanKit.GetLan("membership.completedHint"), mSuccessIcon, true, LanKit.GetLan("membership.continue"), null, LanKit.GetLan("membership.viewPoints"), viewCredits);

        void Show(string title, string body, Sprite icon, bool cat, string first, Action onFirst, string second, Action onSecond)
        {
            // Reusing a notice that is already open only swaps texts and callbacks; an inactive or
            // fading notice restarts the presentation.
            var opening = !gameObject.activeSelf || closing;
            closing = false;
            if (opening) mContentMotion.CancelAndRestore();
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            mTitle.text = title;
            mBody.text = body;
            mIcon.sprite = icon;
            mCat.SetActive(cat);
            mPrimaryLabel.text = first;
            mSecondaryLabel.text = second;
            primary = onFirst;
            secondary = onSecond;
            if (opening) mPresentation.ShowContent();
        }
    }

    public sealed class CreditsPopupPresentation : MonoBehaviour
    {
        [SerializeField] private UIBackdropBlurHost mBackdrop;
        [SerializeField] private ObviTroVisibilityMotion mContentMotion;
        Coroutine mPreparation;
        UIPopupFrameFollow mFrame;

        public void ShowContent()
        {
            CancelPreparation();
            // The frame follower is created once and reused, and rebound to the notification frame
            // on each show.
            mFrame ??= new UIPopupFrameFollow((RectTransform)transform);
            mFrame.Bind(null, UIPopupFrameFollow.CaptureNotificationFrame());
            mContentMotion.HideImmediate();
            mBackdrop.BeginBackdrop();
            // The content stays hidden until the coroutine finds the backdrop ready.
            mPreparation = StartCoroutine(ShowAfterCapture());
        }

        System.Collections.IEnumerator ShowAfterCapture()
        {
            // One frame is always waited before IsPreparingBackdrop is polled.
            yield return null;
            while (mBackdrop.IsPreparingBackdrop) yield return null;
            mPreparation = null;
            mContentMotion.ShowWhenReady();
        }

        public void CancelPreparation()
        {
            // ShowAfterCapture clears mPreparation when it finishes, so a completed coroutine is
            // not stopped again.
            if (mPreparation != null) StopCoroutine(mPreparation);
            mPreparation = null;
        }

        /// <summary>
        /// Syncs the popup frame after the frame's Update calls, once a follower exists.
        /// </summary>
        void LateUpdate() => mFrame?.Sync();

        void OnDisable()
        {
            CancelPreparation();
            // Disabling cancels a pending show and stops the backdrop.
            mBackdrop.StopBackdrop();
        }
    }
}
