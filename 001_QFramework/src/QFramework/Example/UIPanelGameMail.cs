/*
 * Drives a mail panel that lists the mailbox held in GameMailModel, shows the selected mail's
 * detail, and lets the player claim, delete, refresh and retry. It never edits the model directly;
 * every action goes out as a command to the architecture. OnShow subscribes to mail, detail,
 * arrival, language and account-session events, and each of these funnels into Render, which
 * rebuilds rows, buttons and status text from the model and requests the selected mail's detail.
 * OnDetailChanged fills the detail view through RenderDetail, which then schedules a read command
 * one frame later. mDisplayVersion and mViewSession are counters bumped on context changes so
 * deferred callbacks can tell they have gone stale, and Detach undoes OnShow from hide, close and
 * destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using QFramework;

namespace QFramework.Example
{
	public class UIPanelGameMail : UIPanel, IController, ICanSendCommand, ICanGetSystem, ICanGetModel
	{
		public const string Name = "UIPanelGameMail";

		GameMailModel mModel;
		GameMailSystem mSystem;
		/// <summary>
		/// Id of the mail whose detail is shown, or null; Render re-points it to the first item
		/// whenever the model no longer contains it.
		/// </summary>
		string mSelectedId;
		/// <summary>
		/// Together with mRequestedSnapshot this records the last detail request; Render resends
		/// only when the selection or the model's SnapshotVersion differs, so -1 forces a resend.
		/// </summary>
		string mRequestedId;
		int mRequestedSnapshot = -1;
		/// <summary>
		/// Bumped whenever the detail on screen may be outdated (open, selection change, hide,
		/// session change); MarkAfterDisplay compares its captured copy against it.
		/// </summary>
		int mDisplayVersion;
		bool mVisible;
		/// <summary>
		/// Set on open and on session change so the first Render after a snapshot exists selects
		/// the first mail.
		/// </summary>
		bool mInitialSelection;
		/// <summary>
		/// Unscaled time of the next once-per-second Render from Update.
		/// </summary>
		float mNextClock;
		/// <summary>
		/// Detail currently on screen; null means the body shows a loading or error placeholder.
		/// </summary>
		GameMailDetail mDisplayed;
		readonly List<UIPanelGameMail_ItemMail> mRows = new List<UIPanelGameMail_ItemMail>();
		readonly List<UIPanelGameMail_ItemAttachment> mAttachments = new List<UIPanelGameMail_ItemAttachment>();
		readonly List<IUnRegister> mSubscriptions = new List<IUnRegister>();
		/// <summary>
		/// Mail id mapped to the unscaled time until which its row is highlighted; only OnOpen
		/// clears it.
		/// </summary>
		readonly Dictionary<string, float> mHighlights = new Dictionary<string, float>();
		readonly UIBackNavigation mBackNavigation = new UIBackNavigation();
		bool mDeleting;
		readonly HashSet<string> mDeleteSelection = new HashSet<string>();
		/// <summary>
		/// Row count at the last layout rebuild; -1 makes the first Render rebuild.
		/// </summary>
		int mRenderedRowCount = -1;
		/// <summary>
		/// Incremented on open, hide and session change; the delete confirmation callback compares
		/// its captured copy.
		/// </summary>
		int mViewSession;
		[SerializeField] ObviTroVisibilityMotion mDetailMotion;
		/// <summary>
		/// True when the last detail event for the selection carried no detail, so Render shows
		/// error text instead of loading.
		/// </summary>
		bool mDetailFailed;
		/// <summary>
		/// Set only by a user selection, so just the next RenderDetail of a different mail plays
		/// the show motion.
		/// </summary>
		bool mAnimateNextDetail;

		[SerializeField] public Button BtnConfirmDelete;
		[SerializeField] public Button BtnCancelDelete;
		[SerializeField] public GameObject TransEmpty;
		[SerializeField] public GameObject TransAttachmentArea;
		[SerializeField] public GameObject TransClaimed;
		[SerializeField] public TextMeshProUGUI TmpUnreadCount;
		[SerializeField] public TextMeshProUGUI TmpEmptyLeft;
		[SerializeField] public TextMeshProUGUI TmpEmptyRight;
		[SerializeField] public TextMeshProUGUI TmpClaimedOverlay;
		[SerializeField] public Button BtnRefresh;
		[SerializeField] public Button BtnRetry;
		[SerializeField] public ScrollRect BodyScroll;
		[SerializeField] public RectTransform TransPanel;
		[SerializeField] public Button BtnBack;
		[SerializeField] public TextMeshProUGUI TmpCount;
		[SerializeField] public Button BtnClaimAll;
		[SerializeField] public Button BtnDeleteRead;
		[SerializeField] public ScrollRect MailScroll;
		[SerializeField] public RectTransform TransMailContent;
		[SerializeField] public UIPanelGameMail_ItemMail ItemMail;
		[SerializeField] public RectTransform TransDetail;
		[SerializeField] public TextMeshProUGUI TmpTitle;
		[SerializeField] public TextMeshProUGUI TmpSender;
		[SerializeField] public TextMeshProUGUI TmpExpiry;
		[SerializeField] public TextMeshProUGUI TmpBody;
		[SerializeField] public TextMeshProUGUI TmpSignature;
		[SerializeField] public RectTransform TransAttachments;
		[SerializeField] public UIPanelGameMail_ItemAttachment ItemAttachment;
		[SerializeField] public Button BtnClaim;
		[SerializeField] public Button BtnDelete;
		[SerializeField] public TextMeshProUGUI TmpStatus;

		UIPanelGameMailData mPrivateData;

		public IArchitecture GetArchitecture() => GameApp.Interface;

		protected override void OnInit(IUIData uiData = null)
		{
			// Missing or wrongly typed data falls back to a fresh UIPanelGameMailData, so
			// PreviousPanel may be null.
			mData = uiData as UIPanelGameMailData ?? new UIPanelGameMailData();
			mModel = this.GetModel<GameMailModel>();
			mSystem = this.GetSystem<GameMailSystem>();
			// The templates stay hidden; Render and RenderDetail clone them into the pools.
			ItemMail.gameObject.SetActive(false);
			ItemAttachment.gameObject.SetActive(false);
			// Listeners are added once here and removed in OnBeforeDestroy, not per show.
			BtnBack.onClick.AddListener(OnBackClicked);
			BtnClaim.onClick.AddListener(OnClaimClicked);
			BtnDelete.onClick.AddListener(OnDeleteClicked);
			BtnClaimAll.onClick.AddListener(OnClaimAllClicked);
			BtnDeleteRead.onClick.AddListener(OnDeleteReadClicked);
			BtnRefresh.onClick.AddListener(OnRefreshClicked);
			BtnRetry.onClick.AddListener(OnRetryClicked);
			BtnConfirmDelete.onClick.AddListener(OnConfirmDeleteClicked);
			BtnCancelDelete.onClick.AddListener(OnCancelDeleteClicked);
		}

		protected override void OnOpen(IUIData uiData = null)
		{
			mData = uiData as UIPanelGameMailData ?? new UIPanelGameMailData();
			mSelectedId = null;
			mRequestedId = null;
			mRequestedSnapshot = -1;
			mDisplayed = null;
			mInitialSelection = true;
			mHighlights.Clear();
			// Bumping the version invalidates any read coroutine left from the previous opening.
			mDisplayVersion++;
			mDetailFailed = mAnimateNextDetail = false;
			ResetDeleteSelection();
			mViewSession++;
			TmpBody.text = TmpSignature.text = string.Empty;
		}

		protected override void OnShow()
		{
			// This guard keeps repeated OnShow calls from registering handlers twice; only Detach
			// clears mVisible.
			if (mVisible) return;
			mVisible = true;
			var architecture = GetArchitecture();
			mSubscriptions.Add(architecture.RegisterEvent<GameMailChangedEvent>(_ => Render()));
			mSubscriptions.Add(architecture.RegisterEvent<GameMailDetailChangedEvent>(OnDetailChanged));
			mSubscriptions.Add(architecture.RegisterEvent<GameMailArrivedEvent>(OnArrived));
			mSubscriptions.Add(architecture.RegisterEvent<LanguageDisplayChangedEvent>(_ =>
			{
				Render();
				// Language changes redraw the current detail with markRead false, so no second
				// read command is sent.
				if (mDisplayed != null) RenderDetail(mDisplayed, false);
			}));
			// On account change everything tied to the old selection is dropped, and
			// mInitialSelection makes the next snapshot pick its first mail.
			mSubscriptions.Add(architecture.RegisterEvent<AccountSessionChangedEvent>(_ =>
			{
				ResetDeleteSelection(); mViewSession++;
				mSelectedId = mRequestedId = null; mDisplayed = null; mRequestedSnapshot = -1;
				mInitialSelection = true; mDisplayVersion++;
				Render();
			}));
			UIMainNew.NotifyWindowPageShown(this, mData.PreviousPanel);
			this.SendCommand(new GameMailVisibleCommand { Visible = true });
			Render();
		}

		/// <summary>
		/// Hide and close share Detach; its guard makes the second call a no-op when close follows
		/// hide.
		/// </summary>
		protected override void OnHide() => Detach();
		protected override void OnClose() { Detach(); UIMainNew.NotifyWindowPageClosed(this); }

		void Detach()
		{
			if (!mVisible) return;
			mVisible = false;
			mDisplayVersion++;
			mDetailMotion.CancelAndRestore(); mAnimateNextDetail = false;
			ResetDeleteSelection(); mViewSession++;
			// Clearing the list after unregistering lets the next OnShow add fresh subscriptions.
			foreach (var subscription in mSubscriptions) subscription.UnRegister();
			mSubscriptions.Clear();
			this.SendCommand(new GameMailVisibleCommand { Visible = false });
		}

		protected override void OnBeforeDestroy()
		{
			// Detach runs first so subscriptions and the visibility command are released before
			// the listeners go.
			Detach();
			BtnBack.onClick.RemoveListener(OnBackClicked);
			BtnClaim.onClick.RemoveListener(OnClaimClicked);
			BtnDelete.onClick.RemoveListener(OnDeleteClicked);
			BtnClaimAll.onClick.RemoveListener(OnClaimAllClicked);
			BtnDeleteRead.onClick.RemoveListener(OnDeleteReadClicked);
			BtnRefresh.onClick.RemoveListener(OnRefreshClicked);
			BtnRetry.onClick.RemoveListener(OnRetryClicked);
			BtnConfirmDelete.onClick.RemoveListener(OnConfirmDeleteClicked);
			BtnCancelDelete.onClick.RemoveListener(OnCancelDeleteClicked);
			base.OnBeforeDestroy();
		}

		void Update()
		{
			mBackNavigation.Handle(this, BtnBack, true);
			// Unscaled time keeps this ticking when timeScale is 0; the periodic Render lets
			// highlights lapse and expiry text follow ServerNow without any event.
			if (mVisible && Time.unscaledTime >= mNextClock)
			{
				mNextClock = Time.unscaledTime + 1f;
				Render();
			}
		}

		void OnBackClicked()
		{
			// Captured at click time, before the exit motion and CloseSelf run.
			var pageBack = mData.PreviousPanel;
			ObviTroExitMotion.Play(this, () => { CloseSelf(); pageBack?.Show(); });
		}
		/// <summary>
		/// Resetting the snapshot marker makes the next Render re-request the selected detail even
		/// if SnapshotVersion does not change.
		/// </summary>
		void OnRefreshClicked() { mRequestedSnapshot = -1; this.SendCommand(new GameMailRefreshCommand()); }
		void OnRetryClicked()
		{
			// A pending operation is retried as a whole; otherwise failed rows are re-run, and
			// with no failures Retry falls back to refresh.
			if (mModel.Pending != null) { this.SendCommand(new GameMailRetryCommand()); return; }
			// Retry only the rows that failed, never the display selection.
			if (mModel.LastResult?.failedCount > 0)
			{
				// Example: results A succeeded and B failed give ids [B], and deletes still go
				// through the confirmation popup.
				var ids = mModel.LastResult.results.Where(r => r.result == "failed").Select(r => r.mailId).ToArray();
				if (mModel.LastOperation == "delete") ConfirmDelete(ids, mModel.LastOnlyIfRead);
				else Operate(mModel.LastOperation, ids, mModel.LastOnlyIfRead);
			}
			else OnRefreshClicked();
		}
		void OnClaimClicked() => Operate("claim", new string[] { mSelectedId }, false);
		void OnDeleteClicked()
		{
			// Delete mode cannot be entered while an operation runs or one is pending.
			if (mModel.Operating || mModel.Pending != null) return;
			mDeleting = true;
			mDeleteSelection.Clear();
			Render();
		}
		void ResetDeleteSelection() { mDeleting = false; mDeleteSelection.Clear(); }
		void OnCancelDeleteClicked() { ResetDeleteSelection(); Render(); }
		void OnConfirmDeleteClicked() => ConfirmDelete(mDeleteSelection.ToArray(), false);
		/// <summary>
		/// Claim-all sends only claimable, unexpired mails by ServerNow; an empty array makes
		/// Operate send nothing.
		/// </summary>
		void OnClaimAllClicked() => Operate("claim", mModel.Items.Where(m => m.canClaim && !GameMailText.Expired(m, mSystem.ServerNow)).Select(m => m.mailId).ToArray(), false);
		/// <summary>
		/// Only read (no reddot), deletable, unexpired mails qualify, and onlyRead true travels on
		/// as OnlyIfRead.
		/// </summary>
		void OnDeleteReadClicked() => ConfirmDelete(mModel.Items.Where(m => m.reddot == null && m.canDelete && !GameMailText.Expired(m, mSystem.ServerNow)).Select(m => m.mailId).ToArray(), true);

		void ConfirmDelete(string[] ids, bool onlyRead)
		{
			// Re-check at the confirmation boundary. The generation guards the
			// shared popup against returning after navigation/session changes.
			if (ids.Length == 0 || mModel.Operating || mModel.Pending != null) return;
			var session = mViewSession;
			// The callback also checks this, since a destroyed Unity object compares equal to
			// null, then filters ids again through CanDelete because mails may change while the
			// popup is open; with three ids and one since expired, two are sent.
			UIPopUpConfirmCancel.Open(GameMailText.Local(onlyRead ? "confirmDeleteRead" : "confirmDeleteSelected", ids.Length),
				() => { if (!this || !mVisible || session != mViewSession || mModel.Operating || mModel.Pending != null) return; var valid = ids.Where(id => CanDelete(mModel.Find(id), onlyRead)).ToArray(); ResetDeleteSelection(); Operate("delete", valid, onlyRead); Render(); },
				null, "", GameMailText.Local("confirmDelete"), GameMailText.Local("cancel"),
				this);
		}
		/// <summary>
		/// A null mail, meaning the id is no longer in the model, is never deletable.
		/// </summary>
		bool CanDelete(GameMailEntry mail, bool onlyRead = false) => mail != null && mail.canDelete && !GameMailText.Expired(mail, mSystem.ServerNow) && (!onlyRead || mail.reddot == null);

		void Operate(string operation, string[] ids, bool onlyRead)
		{
			// Common gate for every operation: an empty id list or a busy model sends nothing.
			if (ids.Length == 0 || mModel.Operating || mModel.Pending != null) return;
			this.SendCommand(new GameMailOperateCommand { Operation = operation, MailIds = ids, OnlyIfRead = onlyRead });
		}
		void OnArrived(GameMailArrivedEvent e)
		{
			// Each arrived id is highlighted for 5 seconds; a repeat arrival extends the window.
			foreach (var id in e.MailIds) mHighlights[id] = Time.unscaledTime + 5f;
			Render();
		}
		void SelectMail(string id)
		{
			if (mDeleting)
			{
				// Delete mode toggles the selection from the whole row.
				if (mModel.Operating || mModel.Pending != null) return;
				if (!CanDelete(mModel.Find(id)))
				{
					UIPopUpConfirmCancel.Open(GameMailText.Local("cannotDelete"), null, null, "", "", "", this);
				}
				else
				{
					// HashSet.Add returns false for an id already present, so a second tap removes
					// it.
					if (!mDeleteSelection.Add(id)) mDeleteSelection.Remove(id);
					Render();
				}
				return;
			}
			// Reselecting the shown mail is ignored, avoiding a reload.
			if (mSelectedId == id) return;
			mAnimateNextDetail = true;
			mDetailFailed = false;
			mSelectedId = id;
			// Clearing the displayed detail, the request marker and the text makes Render show
			// loading and send a fresh detail command.
			mDisplayed = null;
			mRequestedId = null;
			mDisplayVersion++;
			TmpBody.text = string.Empty;
			TmpSignature.text = string.Empty;
			Render();
		}

		void Render()
		{
			if (!mVisible) return;
			// The first selection waits until the model holds a snapshot.
			if (mInitialSelection && mModel.HasSnapshot)
			{
				mInitialSelection = false;
				mSelectedId = mModel.Items.FirstOrDefault()?.mailId;
			}
			// Example: with the selected mail deleted and items [X, Y], selection moves to X; with
			// an empty list it becomes null.
			if (mModel.Find(mSelectedId) == null && (mSelectedId != null || mModel.Items.Count > 0))
			{
				mSelectedId = mModel.Items.FirstOrDefault()?.mailId;
				mDisplayed = null;
				mRequestedId = null;
				// Old text must never show over the selected mail.
				TmpBody.text = TmpSignature.text = string.Empty;
				mDisplayVersion++;
			}

			// Drops picked ids whose mails vanished or are no longer deletable.
			mDeleteSelection.RemoveWhere(id => !CanDelete(mModel.Find(id)));
			if (mModel.Items.Count == 0) ResetDeleteSelection();
			var scroll = TransMailContent.anchoredPosition;
			for (var i = 0; i < mModel.Items.Count; i++)
			{
				// The pool grows one row at a time, only when every existing row is already used.
				if (i == mRows.Count) mRows.Add(Instantiate(ItemMail, TransMailContent, false));
				var mail = mModel.Items[i];
				var row = mRows[i];
				row.gameObject.SetActive(true);
				// Stale highlight entries stay in the dictionary but fail the time test.
				var highlighted = mHighlights.TryGetValue(mail.mailId, out var until) && until > Time.unscaledTime;
				row.SetData(mail, mail.mailId == mSelectedId, highlighted, SelectMail, mDeleting,
					mDeleteSelection.Contains(mail.mailId));
			}
			for (var i = mModel.Items.Count; i < mRows.Count; i++) mRows[i].gameObject.SetActive(false);
			// Layout is rebuilt only when the row count changes; steady renders skip it.
			if (mRenderedRowCount != mModel.Items.Count)
			{
				// Ignore a transient pointer-derived scroll offset before
				// ScrollRect clamps it to the rebuilt content height.
				LayoutRebuilder.ForceRebuildLayoutImmediate(TransMailContent);
				TransMailContent.anchoredPosition = scroll;
				mRenderedRowCount = mModel.Items.Count;
			}
			// Delete mode shows picked versus total, normal mode total versus capacity; with 12
			// mails and no Summary the values are 12 and 100.
			GameMailText.Set(TmpCount, mDeleting ? "selectedCount" : "count", mDeleting ? mDeleteSelection.Count : mModel.Items.Count, mDeleting ? mModel.Items.Count : mModel.Summary?.capacity ?? 100);
			GameMailText.Set(TmpUnreadCount, "unreadCount", mModel.Items.Count(m => m.reddot != null));
			var hasItems = mModel.Items.Count > 0;
			// The empty state needs a loaded snapshot with no items, no loading and no error, so a
			// failed load never looks like an empty mailbox.
			TransEmpty.SetActive(mModel.HasSnapshot && !hasItems && !mModel.Loading && string.IsNullOrEmpty(mModel.ErrorCode));
			GameMailText.Set(TmpEmptyLeft, "emptyShort");
			GameMailText.Set(TmpEmptyRight, "emptyShort");
			GameMailText.Set(TmpClaimedOverlay, "claimed");
			MailScroll.gameObject.SetActive(hasItems);
			TmpCount.gameObject.SetActive(hasItems);
			TmpUnreadCount.gameObject.SetActive(hasItems && !mDeleting);
			BtnClaimAll.gameObject.SetActive(hasItems && !mDeleting);
			BtnDeleteRead.gameObject.SetActive(hasItems && !mDeleting);
			BtnDelete.gameObject.SetActive(hasItems && !mDeleting);
			BtnConfirmDelete.gameObject.SetActive(hasItems && mDeleting);
			BtnCancelDelete.gameObject.SetActive(hasItems && mDeleting);
			// Actions are locked while an operation runs or an outcome is pending.
			var disabled = mModel.Operating || mModel.Pending != null;
			BtnDelete.interactable = !disabled;
			BtnConfirmDelete.interactable = !disabled && mDeleteSelection.Count > 0;
			BtnClaimAll.interactable = !disabled && mModel.Items.Any(m => m.canClaim && !GameMailText.Expired(m, mSystem.ServerNow));
			BtnDeleteRead.interactable = !disabled && mModel.Items.Any(m => m.reddot == null && m.canDelete && !GameMailText.Expired(m, mSystem.ServerNow));
			BtnRefresh.interactable = !mModel.Loading;
			BtnRetry.gameObject.SetActive(mModel.Pending != null || mModel.LastResult?.failedCount > 0 || !string.IsNullOrEmpty(mModel.ErrorCode));
			BtnRetry.interactable = !mModel.Operating && !mModel.Loading;

			TransDetail.gameObject.SetActive(mSelectedId != null);
			var detailMail = mModel.Find(mSelectedId);
			if (detailMail != null)
			{
				var expired = GameMailText.Expired(detailMail, mSystem.ServerNow);
				BtnClaim.gameObject.SetActive(detailMail.hasAttachments && detailMail.attachmentStatus != "claimed");
				BtnClaim.interactable = !disabled && detailMail.canClaim && !expired;
				TransAttachmentArea.SetActive(detailMail.hasAttachments);
				TransClaimed.SetActive(detailMail.hasAttachments && detailMail.attachmentStatus == "claimed");
				foreach (var item in mAttachments) if (item.gameObject.activeSelf) item.SetClaimed(detailMail.attachmentStatus == "claimed");
				// Days left round up with a floor of 1: 1.2 days shows 2, 0.3 shows 1; an
				// unparseable date leaves the text empty.
				if (expired) GameMailText.Set(TmpExpiry, "expired");
				else if (DateTimeOffset.TryParse(detailMail.expiresAt, out var expiry)) GameMailText.Set(TmpExpiry, "expiry", Math.Max(1, (int)Math.Ceiling((expiry - mSystem.ServerNow).TotalDays)));
				else TmpExpiry.text = string.Empty;
				// Until detail arrives, the header comes from the list entry, and attachment slots
				// are hidden so another mail's attachments never show.
				if (mDisplayed == null)
				{
				GameMailText.Frozen(TmpTitle, detailMail.title, "zh-CN");
				GameMailText.Set(TmpSender, "sender", detailMail.senderName);
					foreach (var item in mAttachments) item.gameObject.SetActive(false);
				}
				// Do not resend while unavailable; Refresh/Retry uses the model
				// generation. Recovery arrives via the snapshot event or button.
				if (mRequestedId != mSelectedId || mRequestedSnapshot != mModel.SnapshotVersion)
				{
					// The request is recorded before sending so renders during the wait do not
					// resend it.
					mRequestedId = mSelectedId; mRequestedSnapshot = mModel.SnapshotVersion; mDetailFailed = false;
					this.SendCommand(new GameMailDetailCommand { MailId = mSelectedId });
				}
				if (mDisplayed == null)
				{
					if (mDetailFailed) GameMailText.Set(TmpBody, "error", GameMailText.Error(mModel.ErrorCode));
					else GameMailText.Set(TmpBody, "loading");
				}
			}
			// Status uses the first matching case: operating, pending, loading, error, last
			// result, empty, queued deliveries, hint.
			if (mModel.Operating) GameMailText.Set(TmpStatus, "working");
			else if (mModel.Pending != null) GameMailText.Set(TmpStatus, "unknown");
			else if (mModel.Loading) GameMailText.Set(TmpStatus, "loading");
			else if (!string.IsNullOrEmpty(mModel.ErrorCode)) GameMailText.Set(TmpStatus, "error", GameMailText.Error(mModel.ErrorCode));
			else if (mModel.LastResult != null)
			{
				var result = mModel.LastResult;
				// Localized error texts of failed rows are deduplicated and joined; two failures
				// with the same code give one text.
				var errors = string.Join(" / ", result.results.Where(x => x.result == "failed").Select(x => GameMailText.Error(x.errorCode)).Distinct());
				GameMailText.Set(TmpStatus, "result", result.succeededCount, result.alreadyProcessedCount, result.failedCount, errors);
			}
			else if (mModel.Items.Count == 0) GameMailText.Set(TmpStatus, "empty");
			else if (mModel.Summary?.pendingDeliveryCount > 0) GameMailText.Set(TmpStatus, "queued", mModel.Summary.pendingDeliveryCount);
			else GameMailText.Set(TmpStatus, "hint");
			// The empty and hint texts are set above but kept hidden, since none of these
			// conditions covers them.
			TmpStatus.gameObject.SetActive(mModel.Operating || mModel.Pending != null || !string.IsNullOrEmpty(mModel.ErrorCode) || mModel.LastResult != null || mModel.Loading || mModel.Summary?.pendingDeliveryCount > 0);
		}

		void OnDetailChanged(GameMailDetailChangedEvent e)
		{
			// Events for a mail that is no longer selected, or arriving while hidden, are dropped.
			if (!mVisible || e.MailId != mSelectedId) return;
			var detail = mModel.Detail(e.MailId);
			// A null detail counts as failure, so the following Render shows the error
			// placeholder.
			mDetailFailed = detail == null;
			if (detail != null) RenderDetail(detail, true);
			Render();
		}

		void RenderDetail(GameMailDetail mail, bool markRead)
		{
			// Computed before overwriting mDisplayed; a redraw of the same mail keeps its scroll
			// position and skips the motion.
			var sameMail = mDisplayed?.mailId == mail.mailId;
			mDisplayed = mail;
			GameMailText.Frozen(TmpTitle, mail.title, mail.contentLocale);
			GameMailText.Frozen(TmpBody, mail.body, mail.contentLocale);
			GameMailText.Set(TmpSender, "sender", mail.senderName);
			GameMailText.Frozen(TmpSignature, mail.signature + "\n" + GameMailText.Date(mail.sentAt), mail.contentLocale);
			// A vertical normalized position of 1 is the top of the ScrollRect.
			if (!sameMail) BodyScroll.verticalNormalizedPosition = 1;

			// Pool instances are display slots; never retain a previous mail's meaning.
			for (var i = 0; i < mail.attachments.Length; i++)
			{
				if (i == mAttachments.Count) mAttachments.Add(Instantiate(ItemAttachment, TransAttachments, false));
				mAttachments[i].gameObject.SetActive(true);
				mAttachments[i].SetData(mail.attachments[i], mail.attachmentStatus == "claimed", mail.contentLocale);
			}
			for (var i = mail.attachments.Length; i < mAttachments.Count; i++) mAttachments[i].gameObject.SetActive(false);
			// The motion plays only for a newly selected, different mail when no transition is
			// already running.
			if (!sameMail && mAnimateNextDetail && !mDetailMotion.IsTransitioning)
				mDetailMotion.ShowFrom(0.85f);
			mAnimateNextDetail = false;
			// Required physical display precedes read.
			if (markRead && mail.reddot != null) StartCoroutine(MarkAfterDisplay(mail.mailId, mDisplayVersion));
		}

		IEnumerator MarkAfterDisplay(string id, int version)
		{
			// Ensure the assigned detail and pooled attachment pixels were delivered.
			yield return null;
			// Every condition must still hold a frame later; a selection change, hide or version
			// bump cancels the read.
			if (mVisible && isActiveAndEnabled && version == mDisplayVersion && mSelectedId == id && mDisplayed?.mailId == id)
				this.SendCommand(new GameMailReadCommand { MailId = id });
		}

		/// <summary>
		/// Setting mData to null also clears mPrivateData, so the next access builds an empty data
		/// object.
		/// </summary>
		protected override void ClearUIComponents()
		{
			BtnConfirmDelete = null;
			BtnCancelDelete = null;
			TransEmpty = null;
			TransAttachmentArea = null;
			TransClaimed = null;
			TmpUnreadCount = null;
			TmpEmptyLeft = null;
			TmpEmptyRight = null;
			TmpClaimedOverlay = null;
			TransPanel = null;
			BtnRefresh = null;
			BtnRetry = null;
			BodyScroll = null;
			BtnBack = null;
			TmpCount = null;
			BtnClaimAll = null;
			BtnDeleteRead = null;
			MailScroll = null;
			TransMailContent = null;
			ItemMail = null;
			TransDetail = null;
			TmpTitle = null;
			TmpSender = null;
			TmpExpiry = null;
			TmpBody = null;
			TmpSignature = null;
			TransAttachments = null;
			ItemAttachment = null;
			BtnClaim = null;
			BtnDelete = null;
			TmpStatus = null;
			mData = null;
		}

		public UIPanelGameMailData Data => mData;

		/// <summary>
		/// The getter creates data on demand; the setter mirrors the value into the base mUIData.
		/// </summary>
		UIPanelGameMailData mData
		{
			get => mPrivateData ?? (mPrivateData = new UIPanelGameMailData());
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
