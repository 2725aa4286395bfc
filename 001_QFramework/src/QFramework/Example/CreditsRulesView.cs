/*
 * A popup that shows the credits balance, membership expiry and membership status from
 * CreditsModel. It is shown with Open and dismissed by the close or confirm buttons, by Escape, or
 * by a left click on its own background. While enabled it listens for CreditsUpdatedEvent: a
 * "session" update hides it at once, and "credits" or "subscription" updates re-render it unless a
 * fade-out is running. Close drops the listener and starts a fade-out through mMotion, passing
 * CloseImmediate as the callback that deactivates the object.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class CreditsRulesView : MonoBehaviour, IController, IPointerClickHandler
    {
        [SerializeField]
        private Button mClose;
        [SerializeField]
        private Button mConfirm;
        [SerializeField]
        private TMPro.TMP_Text mBalance;
        [SerializeField]
        private TMPro.TMP_Text mExpiry;
        [SerializeField]
        private TMPro.TMP_Text mMembership;
        [SerializeField]
        private ObviTroVisibilityMotion mMotion;

        private IUnRegister registration;
        /// <summary>
        /// True from the moment Close starts a fade-out until CloseImmediate or OnDisable; while
        /// set it suppresses re-renders, Escape and repeated Close calls.
        /// </summary>
        private bool closing;
        private UIPopupFrameFollow mFrame;
        /// <summary>
        /// Frame on which the panel was last hidden; -1 matches no real frame count.
        /// </summary>
        private int closedFrame = -1;

        public bool BlocksUnderlyingInput
        {
            get
            {
                // Stays true for the rest of the frame the panel was hidden on, so later checks in
                // that frame still treat input as blocked.
                return this.gameObject.activeSelf || this.closedFrame == Time.frameCount;
            }
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        private void Awake()
        {
            this.mClose.onClick.AddListener(this.Close);
            this.mConfirm.onClick.AddListener(this.Close);
        }

        private void OnDestroy()
        {
            this.mClose.onClick.RemoveListener(this.Close);
            this.mConfirm.onClick.RemoveListener(this.Close);
        }

        private void OnEnable()
        {
            this.registration = this.RegisterEvent<CreditsUpdatedEvent>(update =>
            {
                if (update.Resource == "session")
                {
                    this.CloseImmediate();
                    return;
                }
                if (!this.closing && (update.Resource == "credits" || update.Resource == "subscription"))
                    this.Render();
            });
        }

        private void OnDisable()
        {
            // Resetting here also covers deactivation that did not come through CloseImmediate.
            this.closing = false;
            try
            {
                this.registration?.UnRegister();
            }
            finally
            {
                this.registration = null;
                if (this.mMotion != null)
                    this.mMotion.CancelAndRestore();
            }
        }

        private void Update()
        {
            if (!this.closing && NativeUIInput.For(this).GetKeyDown(KeyCode.Escape))
                this.Close();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Both the press and the current raycast must hit this object itself rather than a
            // child, so clicks on the content or drags out of it do not close the popup.
            if (eventData.button == PointerEventData.InputButton.Left
                && eventData.pointerPressRaycast.gameObject == this.gameObject
                && eventData.pointerCurrentRaycast.gameObject == this.gameObject)
                this.Close();
        }

        public void Open()
        {
            // A fade-out still in progress is finished at once, so its pending callback does not
            // hide the popup that is being reopened.
            if (this.closing)
                this.CloseImmediate();
            try
            {
                this.closing = false;
                this.gameObject.SetActive(true);
                this.transform.SetAsLastSibling();
                // The frame follower is created on the first Open and reused afterwards.
                if (this.mFrame == null)
                    this.mFrame = new UIPopupFrameFollow((RectTransform)this.transform, null, null);
                this.mFrame.Bind(null, UIPopupFrameFollow.CaptureNotificationFrame());
                this.Render();
                this.mMotion.ShowWhenReady(null);
            }
            catch (Exception exception)
            {
                // Any failure while opening is logged and the popup is hidden instead of being
                // left half shown.
                Debug.LogException(exception, this);
                this.CloseImmediate();
            }
        }

        private void LateUpdate()
        {
            this.mFrame?.Sync();
        }

        public void Render()
        {
            var model = this.GetModel<CreditsModel>();
            var subscription = model.Subscription;
            var period = subscription != null ? subscription.currentPeriod : null;
            // The balance shows "—" while the wallet is not loaded, and "0" when the wallet has no
            // membership progress.
            this.mBalance.text = LanKit.GetLan("membership.remainingPrefix")
                + (model.Wallet == null ? "—" : model.Wallet.membershipProgress == null ? "0" : CreditsDisplay.Points(model.Wallet.membershipProgress.remainingPoints));
            // Expiry uses the end of the first stage whose status is "active", falling back to the
            // current period's end.
            var activeStage = subscription?.stages?.FirstOrDefault(value => value.status == "active");
            var endedAt = CreditsDisplay.Time(activeStage?.endsAt ?? period?.endsAt);
            // With no end time, expiry shows "—" if there is no subscription, the inactive text if
            // the subscription has no current period, and "—" otherwise.
            this.mExpiry.text = LanKit.GetLan("membership.expiryPrefix") + (endedAt != null
                ? CreditsDisplay.RemainingTime(endedAt.Value, this.GetSystem<CreditsSystem>().ServerNow)
                : subscription == null ? "—" : period == null ? LanKit.GetLan("membership.inactive") : "—");
            // Status reads as loading without a subscription, as a grant hint without a current
            // period, and otherwise names the period.
            this.mMembership.text = subscription == null ? LanKit.GetLan("membership.loadingStatus")
                : period == null ? LanKit.GetLan("membership.grantHint")
                : LanKit.Format("membership.alreadyHave", CreditsDisplay.PeriodName(period));
        }

        public void Close()
        {
            if (this.closing || !this.gameObject.activeSelf)
                return;
            this.closing = true;
            try
            {
                // The listener is dropped before the fade, so updates no longer re-render the
                // fading popup.
                this.registration?.UnRegister();
                this.registration = null;
                this.mMotion.FadeOut(this.CloseImmediate);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                this.CloseImmediate();
            }
        }

        public void CloseImmediate()
        {
            // Recording the frame lets BlocksUnderlyingInput stay true for the rest of this frame.
            this.closedFrame = Time.frameCount;
            this.closing = false;
            this.gameObject.SetActive(false);
        }
    }
}
