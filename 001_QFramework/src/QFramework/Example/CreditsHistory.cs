/*
 * Shows a paged list of credit orders with one row per order id, loaded through
 * CreditsSystem.History using a cursor. CreditsHistoryView owns the rows and the paging state. A
 * reply is used only if the revision counter still equals the value captured when its request
 * began. Refresh, Close and disabling each increment that counter, so any reply still pending is
 * dropped. While enabled, the view rebinds shown rows on order updates and closes at once on a
 * session update. Open can be called during a fade-out; it cuts the fade and shows the view again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Fills one history line from an order summary; it can be rebound any number of times, as
    /// happens on each page reply and on order update events.
    /// </summary>
    public sealed class CreditsHistoryRow : MonoBehaviour
    {
        [SerializeField] private TMP_Text mOrderId, mProduct, mAmount, mMethod, mStatus, mDate;
        [SerializeField] private Image mStatusBackground;
        [SerializeField] private Sprite mPaid, mUnpaid;

        public void Bind(CreditsOrderSummary order)
        {
            // Ids longer than 24 characters get a line break at the midpoint, so a 30-character id
            // splits after character 15; shorter or null ids pass through as they are.
            mOrderId.text = order.orderId != null && order.orderId.Length > 24
                ? order.orderId.Insert(order.orderId.Length / 2, "\n")
                : order.orderId;
            mProduct.text = CreditsDisplay.OrderName(order);
            mAmount.text = CreditsDisplay.Money(order.amountCents);
            // Zero-amount orders show the free label instead of a payment method.
            mMethod.text = order.amountCents == 0 ? LanKit.GetLan("payment.free") : CreditsDisplay.Method(order.method);
            var completed = order.status == "completed";
            // Four known status strings map to localized labels; any other status falls back to
            // CreditsDisplay.Status. Only completed gets the paid sprite and green tint; the
            // fulfilling and verifying states look unpaid.
            mStatus.text = completed ? LanKit.GetLan("payment.paid")
                : order.status == "pending_payment" ? LanKit.GetLan("payment.unpaid")
                : order.status == "paid_pending_fulfillment" ? LanKit.GetLan("payment.fulfilling")
                : order.status == "processing_exception" ? LanKit.GetLan("payment.verifyingShort")
                : CreditsDisplay.Status(order.status);
            mStatusBackground.sprite = completed ? mPaid : mUnpaid;
            mStatus.color = completed ? new Color(.25f, .45f, .27f) : new Color(.49f, .29f, .22f);
            // If the timestamp yields no time, the null-conditional chain gives null and a dash is
            // shown.
            mDate.text = CreditsDisplay.Time(order.createdAt)?.ToLocalTime().ToString("yyyy-MM-dd") ?? "—";
        }
    }

    public sealed class CreditsHistoryView : MonoBehaviour, IController
    {
        [SerializeField] private Button mBack, mRefresh, mMore;
        [SerializeField] private TMP_Text mStatus, mMoreLabel;
        [SerializeField] private RectTransform mContent;
        [SerializeField] private ScrollRect mScroll;
        [SerializeField] private CreditsHistoryRow mTemplate;
        [SerializeField] private CreditsTemporaryDialog mDialogs;
        [SerializeField] private CreditsMembershipView mMembership;
        [SerializeField] private ObviTroVisibilityMotion mMotion, mStatusMotion;

        /// <summary>
        /// Rows are keyed by order id, so an order seen on two pages or in an update event reuses
        /// one row.
        /// </summary>
        readonly Dictionary<string, CreditsHistoryRow> rows = new();
        /// <summary>
        /// Cursors already requested since the last refresh; a next cursor found in this set means
        /// the pages loop, and paging stops.
        /// </summary>
        readonly HashSet<string> cursors = new();
        IUnRegister sessionRegistration;
        IUnRegister orderRegistration;
        string cursor;
        bool busy;
        bool closing;
        bool returnToMembership;
        /// <summary>
        /// Captured by each request and compared in Alive, so replies from earlier requests are
        /// ignored.
        /// </summary>
        int revision;

        public IArchitecture GetArchitecture() => GameApp.Interface;

        void Awake()
        {
            mBack.onClick.AddListener(Close);
            mRefresh.onClick.AddListener(Refresh);
            mMore.onClick.AddListener(LoadMore);
        }

        void OnDestroy()
        {
            mBack.onClick.RemoveListener(Close);
            mRefresh.onClick.RemoveListener(Refresh);
            mMore.onClick.RemoveListener(LoadMore);
        }

        void OnEnable()
        {
            sessionRegistration = this.RegisterEvent<CreditsUpdatedEvent>(e =>
            {
                if (e.Resource == "session") CloseImmediate();
            });
            orderRegistration = this.RegisterEvent<CreditsOrderUpdatedEvent>(e =>
            {
                // Updates only rebind orders already shown; an unknown order id adds no row.
                if (!closing && rows.TryGetValue(e.Order.orderId, out var row)) row.Bind(e.Order);
            });
        }

        void OnDisable()
        {
            StopObserving();
            // CloseImmediate deactivates the view in the middle of a close, so closing is reset
            // here for the next Open to start clean.
            closing = false;
            mMotion.CancelAndRestore();
            mStatusMotion.CancelAndRestore();
        }

        void StopObserving()
        {
            revision++;
            busy = false;
            sessionRegistration?.UnRegister();
            orderRegistration?.UnRegister();
            sessionRegistration = orderRegistration = null;
        }

        void Update()
        {
            // Escape closes the view only when no temporary dialog blocks input beneath it.
            if (!closing && !mDialogs.BlocksUnderlyingInput && NativeUIInput.For(this).GetKeyDown(KeyCode.Escape)) Close();
        }

        public void Open(bool fromMembership = false)
        {
            // A view that is inactive or still fading out counts as opening and replays the show
            // motion; an already shown view only refreshes.
            var opening = !gameObject.activeSelf || closing;
            if (closing) CloseImmediate();
            returnToMembership = fromMembership;
            closing = false;
            gameObject.SetActive(true);
            transform.SetAsLastSibling();
            if (opening) mMotion.ShowFrom(.75f);
            Refresh();
        }

        public void Close()
        {
            if (closing || !gameObject.activeSelf) return;
            // Order updates stop at once. The session listener stays until disable, so a session
            // change during the fade still closes the view immediately.
            closing = true;
            revision++;
            busy = false;
            orderRegistration?.UnRegister();
            orderRegistration = null;
            mStatusMotion.CancelAndRestore();
            mMotion.FadeOut(() =>
            {
                // When the view was opened from the membership panel, that panel is reopened after
                // the fade ends; CloseImmediate on its own does not reopen it.
                var reopenMembership = returnToMembership;
                CloseImmediate();
                if (reopenMembership) mMembership.Open();
            });
        }

        public void CloseImmediate()
        {
            mMotion.CancelAndRestore();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// True only while this instance exists, is active, is not closing, and no refresh or close
        /// has happened since the expected revision was captured.
        /// </summary>
        bool Alive(int expected) => this != null && isActiveAndEnabled && !closing && revision == expected;

        void SetStatus(string text)
        {
            // The status motion plays only when the text goes from empty to non-empty and the
            // panel itself is not animating; replacing one message with another only swaps the
            // text.
            var showing = string.IsNullOrEmpty(mStatus.text) && !string.IsNullOrEmpty(text);
            mStatus.text = text;
            if (string.IsNullOrEmpty(text)) mStatusMotion.CancelAndRestore();
            else if (showing && !mMotion.IsTransitioning) mStatusMotion.ShowFrom(.85f);
        }

        void Refresh()
        {
            if (closing) return;
            revision++;
            busy = false;
            cursor = null;
            cursors.Clear();
            // Destroy takes effect at the end of the frame, so rows are hidden first to keep them
            // from showing next to the new page.
            foreach (var row in rows.Values) { row.gameObject.SetActive(false); Destroy(row.gameObject); }
            rows.Clear();
            mScroll.verticalNormalizedPosition = 1f;
            LoadMore();
        }

        void LoadMore()
        {
            // busy blocks overlapping page requests. Refresh clears it after incrementing
            // revision, so a new load can start while the old reply is discarded.
            if (busy || closing) return;
            busy = true;
            mRefresh.interactable = false;
            mMore.interactable = false;
            SetStatus(LanKit.GetLan("common.loading"));
            var expected = revision;
            // Captured so that only the cursor actually sent is recorded as visited.
            var requested = cursor;
            this.GetSystem<CreditsSystem>().History(requested, page =>
            {
                if (!Alive(expected)) return;
                busy = false;
                mRefresh.interactable = true;
                foreach (var order in page.items ?? Array.Empty<CreditsOrderSummary>())
                {
                    if (string.IsNullOrEmpty(order.orderId)) continue;
                    if (!rows.TryGetValue(order.orderId, out var candidate))
                    {
                        candidate = Instantiate(mTemplate, mContent, false);
                        rows.Add(order.orderId, candidate);
                    }
                    candidate.Bind(order);
                    candidate.gameObject.SetActive(true);
                }
                if (requested != null) cursors.Add(requested);
                cursor = page.nextCursor;
                // Example: requests go out with null, then A, then B, so the set holds A and B. If
                // B's reply returns next cursor A, paging stops and the pagination error shows. A
                // next cursor equal to the one just sent is caught the same way.
                var repeated = cursor != null && cursors.Contains(cursor);
                if (repeated) cursor = null;
                // An empty string clears the status when rows exist and the paging is sound.
                SetStatus(repeated ? LanKit.GetLan("payment.paginationError") : rows.Count == 0 ? LanKit.GetLan("payment.noHistory") : "");
                mMoreLabel.text = LanKit.GetLan("common.loadMore");
                // The load-more button shows only when another page exists.
                mMore.gameObject.SetActive(cursor != null);
                mMore.interactable = true;
            }, error =>
            {
                if (!Alive(expected)) return;
                busy = false;
                mRefresh.interactable = true;
                // Existing rows stay and the cursor is unchanged, so the retry button requests the
                // same page again.
                SetStatus(error.ToString());
                mMoreLabel.text = LanKit.GetLan("common.retry");
                mMore.gameObject.SetActive(true);
                mMore.interactable = true;
            });
        }
    }
}
